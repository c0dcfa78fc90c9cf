/*
 * Wraps a button whose Enabled and Disabled children show its two states. Setting Enabled
 * activates exactly one of them, and reading it reports the Enabled child's own active flag.
 */
namespace Client.MainMenu.UI {
    using UnityEngine;
    using UnityEngine.UI;

    class SelectionButton {
        private GameObject enabledObj;
        private GameObject disabledObj;

        public Button button;

        public SelectionButton(Transform transform) {
            this.button = transform.GetComponent<Button>();
            this.enabledObj = transform.Find("Enabled").gameObject;
            this.disabledObj = transform.Find("Disabled").gameObject;
        }

        public bool Enabled {
            get { return this.enabledObj.activeSelf; }
            set {
                this.enabledObj.SetActive(value);
                this.disabledObj.SetActive(!value);
            }
        }
    }
}
