// Stand-in for the Unity engine (UnityEngine.SceneManagement): SceneManager. Scenes are not here: a loaded scene is blank,
// its objects made on their first look-up. The load happens at the end of the frame, as in Unity.
using System.Linq;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode
    {
        Single,
        Additive
    }

    public struct Scene
    {
        public string name { get; internal set; }
    }

    public static class SceneManager
    {
        private static string pendingScene;

        /// <summary>Raised when a scene has loaded: a test lays out there the scene objects that the game looks up.</summary>
        public static event Events.UnityAction<Scene, LoadSceneMode> sceneLoaded;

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
            Time.LevelLoaded();
            Debug.Log("Scene loaded: " + sceneName);
            sceneLoaded?.Invoke(new Scene { name = sceneName }, LoadSceneMode.Single);
        }

        internal static void ResetScenes()
        {
            pendingScene = null;
        }
    }
}
