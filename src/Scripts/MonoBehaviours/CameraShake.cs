/*
 * Provides a shared camera shake through static state. Shake restarts it, and Update then decays a
 * random offset in positionOffset from power down to zero over duration. Nothing here applies the
 * offset to a transform.
 */
namespace Client.MonoBehaviours
{
	using UnityEngine;

	public class CameraShake : MonoBehaviour
	{
		private static Transform tr;
		private static float elapsed;
		private static float duration;
		private static float power;
		private static float percentComplete;
		public static Vector3 positionOffset;

		private void Start()
		{
			percentComplete = 1.0f;
			tr = GetComponent<Transform>();
		}

		public static void Shake(float duration, float power)
		{
			elapsed = 0f;
			CameraShake.duration = duration;
			CameraShake.power = power;
		}

		void Update()
		{
			if(elapsed < duration)
			{
				elapsed += Time.deltaTime;

				percentComplete = elapsed / duration;
				percentComplete = Mathf.Clamp01(percentComplete);

				// Example: with power 0.5, halfway through, the offset lies within a 0.25 radius.
				positionOffset = Random.insideUnitSphere * power * (1F - percentComplete);
			}
		}
	}
}
