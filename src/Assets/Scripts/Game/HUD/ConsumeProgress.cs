/*
 * Shows a timed progress bar with a caption on the HUD canvas, loaded from a prefab and hidden at
 * first. A caller sets the caption and the timing, then calls Update each frame; Update counts the
 * time down, fills the bar and keeps the object visible only while time remains.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Client.Game.HUD
{
    class ConsumeProgress
    {
        readonly GameObject gameObject;
        readonly Transform progress;
        readonly Text text;

		float remainingTime;
		/// <summary>
		/// Starts at 1 so the ratio in Update never divides by zero before SetProgress is called.
		/// </summary>
		float totalTime = 1f;
		
        internal ConsumeProgress(HUDView hud)
        {
            Transform transform = Object.Instantiate(Resources.Load<Transform>("Prefabs/UI/HUD/ConsumeProgress"), hud.canvas.transform);
            gameObject = transform.gameObject;
            text = gameObject.GetComponent<Text>();
            progress = transform.Find("ProgressBar/Progress");

            gameObject.SetActive(false);
        }

        internal void Update()
        {
            remainingTime -= Time.deltaTime;
            
            // Bar width is the elapsed fraction: with 0.5 s left of 2 s, x scale is 1 - 0.25 =
            // 0.75.
            progress.localScale = new Vector3(1 - (remainingTime / totalTime), 1, 1);

            gameObject.SetActive(remainingTime > 0);
        }

        internal void SetText(string text)
        {
            this.text.text = text;
        }

        /// <summary>
        /// A positive remainingTime makes the next Update show the bar again.
        /// </summary>
        internal void SetProgress(float remainingTime, float totalTime)
        {
            this.remainingTime = remainingTime;
            this.totalTime = totalTime;
        }
    }
}
