/*
 * Plays a one-shot shock wave by feeding curve values to the material each frame. Enabling
 * restarts t at 0. Update advances t by speed per second and deactivates the object once t reaches
 * 1, so enabling it again replays the wave.
 */
using Client.Game;
using UnityEngine;

namespace Client.MonoBehaviours
{
    public sealed class ShockWave : MonoBehaviour
    {
        private static readonly int ParamPropertyId = Shader.PropertyToID("_ShockWaveParams");

        public AnimationCurve radiusOverTime;
        public AnimationCurve amplitudeOverTime;
        public AnimationCurve waveSizeOverTime;

        public float speed;
        public float scale;

        private Material material;

        private float t;

        private void Awake()
        {
            // Reading .material gives this object its own material instance, so each wave keeps
            // its own parameters.
            material = GetComponent<MeshRenderer>().material;
        }

        private void OnEnable()
        {
            t = 0;
            UpdateShaderParams();
        }

        private void Update()
        {
            t += speed * Time.deltaTime;
            UpdateShaderParams();

            if (t >= 1)
            {
                gameObject.SetActive(false);
            }
        }

        private void UpdateShaderParams()
        {
            // Packs radius, amplitude and wave size at t, plus scale, into one shader vector.
            material.SetVector(ParamPropertyId, new Vector4(radiusOverTime.Evaluate(t), amplitudeOverTime.Evaluate(t),
                waveSizeOverTime.Evaluate(t), scale));
        }
    }
}
