/*
 * Scales an explosion's particle systems to a requested radius. Initialize must run first to cache
 * the child systems and their original gravity. The Radius setter scales each system uniformly and
 * multiplies that cached gravity by the same factor. With originalRadius 4, a radius of 8 doubles
 * both.
 */
namespace Client.MonoBehaviours
{
	using UnityEngine;

	public class ExplosionSettings : MonoBehaviour
	{
		public float originalRadius = 4f;

		private ParticleSystem[] particleSystems;
		private float[] gravityModifier;

		public void Initialize()
		{
			particleSystems = GetComponentsInChildren<ParticleSystem>();

            gravityModifier = new float[particleSystems.Length];
			for (int i = 0; i < particleSystems.Length; i++)
			{
                // Originals are cached so that repeated Radius sets start from them instead of
                // compounding.
                gravityModifier[i] = particleSystems[i].main.gravityModifier.constant;
			}
        }

        public float Radius
        {
            get
            {
                // Reads the first system's scale, so at least one child ParticleSystem is
                // required.
                return particleSystems[0].transform.localScale.x * originalRadius;
            }
            set
            {
                float scale = value / originalRadius;
                for (int i = 0; i < particleSystems.Length; i++)
                {
                    var data = particleSystems[i];
					var trData = data.transform;

					trData.localScale = new Vector3(scale, scale, scale);
                    var main = data.main;
                    var gravityModifier = main.gravityModifier;
					gravityModifier.constant = this.gravityModifier[i] * scale;
                    // MinMaxCurve is a struct, so the edited copy has to be assigned back.
                    main.gravityModifier = gravityModifier;
                }
            }
        }
	}
}
