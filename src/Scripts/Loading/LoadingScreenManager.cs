/*
 * Builds a loading canvas under a given parent and shows the panel named after the game type, or
 * else one random panel from the "Default" group. Progress fills a bar on that canvas and Hide
 * destroys it.
 */
using UnityEngine;

namespace Client.Loading
{
    internal class LoadingScreenManager
    {
        internal void Show(Transform parent, Main.GameType gameType)
        {
            // Only one canvas exists at a time; Show does nothing until Hide clears root.
            if (root != null)
                return;
            var prefab = Resources.Load<GameObject>("Prefabs/Loading/LoadingCanvas");
            root = Object.Instantiate(prefab, parent);
            var specialLoading = root.transform.Find(gameType.ToString());
            if (!specialLoading)
            {
                specialLoading = root.transform.Find("Default");
                // The int upper bound is excluded, so 3 children give 0, 1 or 2, and only that
                // child stays active.
                var rnd = Random.Range(0, specialLoading.childCount);
                var i = 0;
                foreach (Transform child in specialLoading)
                {
                    child.gameObject.SetActive(i == rnd);
                    ++i;
                }
            }
            specialLoading.gameObject.SetActive(true);
        }

        internal void Hide()
        {
            if (root)
            {
                Object.Destroy(root);
                root = null;
            }
        }

        internal void Progress(float value)
        {
            if (!progress)
            {
                var bar = Object.Instantiate(Resources.Load<Transform>("Prefabs/Loading/ProgressBar"), root.transform);
                progress = bar.Find("Progress");
            }
            progress.localScale = new Vector3(value, 1, 1);
        }

        private GameObject root;
        private Transform progress;
    }
}
