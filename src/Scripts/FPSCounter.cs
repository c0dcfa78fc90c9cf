/*
 * Shows smoothed FPS, game time as minutes and seconds, and the multiplayer ping. It uses strings
 * for 0–999 built once in Awake, so no numbers are formatted per frame.
 */
namespace Client.MonoBehaviours
{
	using Game;
	using UnityEngine;
	using UnityEngine.UI;

	public class FPSCounter : MonoBehaviour
	{
		private float deltaTime;

		public Text FPS;

		public Text Minutes;
		public Text Seconds;
		public Text Ping;
		private string[] cachedText;

		internal GameManager gameManager;

		private void Awake()
		{
			cachedText = new string[1000];
			for (var i = 0; i < cachedText.Length; i++)
			{
				cachedText[i] = i.ToString();
			}
		}

		float timer = 0;
		int lastTimerTick = 0;
		void Update()
		{
			timer += Time.deltaTime;

			if (gameManager == null)
			{
				return;
			}

			var result = gameManager.GameTime;

			// Exponential smoothing with weight 0.1. An average of 0.02 s and a 0.03 s frame give
			// 0.021 s, which rounds to 48 fps.
			deltaTime += (Time.deltaTime - deltaTime) * 0.1f;
			int fps = Mathf.RoundToInt(1.0f / deltaTime);

			if (fps < 10)
			{
				FPS.color = Color.red;
			}

			if (fps > 10 && fps < 25)
			{
				FPS.color = Color.yellow;
			}

			if (fps > 25)
			{
				FPS.color = Color.green;
			}

			int finalMinutes = Mathf.FloorToInt(result / 60);
			int finalSeconds = Mathf.FloorToInt(result - finalMinutes * 60);

			// Caps FPS at 999 so it fits in the cache.
			if (fps >= cachedText.Length)
			{
				fps = cachedText.Length - 1;
			}

			FPS.text = cachedText[fps];
			Minutes.text = cachedText[finalMinutes];
			Seconds.text = cachedText[finalSeconds];

			// The ping updates once per whole second of timer, and timer advances even before
			// gameManager is set.
			int curSec = Mathf.FloorToInt(timer);
			if (curSec != lastTimerTick)
			{
				lastTimerTick = curSec;

				var multiplayerGameManager = gameManager as MultiplayerGameManager;
				if (multiplayerGameManager != null)
				{
					// Latency in seconds becomes milliseconds, clamped to 0–999.
					var ms = Mathf.FloorToInt(Mathf.Clamp(multiplayerGameManager.Latency * 1000f, 0f, 999f));
					Ping.text = cachedText[ms];
				}
			}

		}
	}
}
