/*
 * Shows a prefab window that asks the player to update; its button opens the Android market page
 * for this application's identifier.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Client.UI
{
    public class NeedUpdateWindow : MonoBehaviour
    {
        [SerializeField]
        private Button updateButton;
        private static NeedUpdateWindow instance;

        void Awake()
        {

            updateButton.onClick.AddListener(() => 
                {
                    Application.OpenURL("market://details?id=" + Application.identifier); 
                });
        }

        public static void Show()
        {
            // A window is created only while instance is null, and its Awake wires the button.
            if (instance == null)
                instance = Instantiate(Resources.Load<NeedUpdateWindow>("Prefabs/UI/NeedUpdateCanvas"));
        }
    }
}
