// Stand-in for the Unity engine (UnityEngine.SceneManagement): SceneManager. Scenes are not here: a loaded scene is blank,
// its objects made on their first look-up. The load happens at the end of the frame, as in Unity.
using System.Linq;

namespace UnityEngine.SceneManagement
{
    public static class SceneManager
    {
        private static string pendingScene;

        public static string ActiveSceneName { get; private set; } = "";

        public static void LoadScene(string sceneName)
        {
            pendingScene = sceneName;
        }

        internal static void FinishPendingLoad()
        {
            if (pendingScene == null)
                return;
            var sceneName = pendingScene;
            pendingScene = null;
            foreach (var go in EngineLoop.LiveObjects.Where(go => go.transform.parent == null && !go.keptOnLoad).ToArray())
                EngineLoop.DestroyNow(go);
            ActiveSceneName = sceneName;
            Time.LevelLoaded();
            Debug.Log("Scene loaded: " + sceneName);
        }

        internal static void ResetScenes()
        {
            pendingScene = null;
            ActiveSceneName = "";
        }
    }
}
