/*
 * Popup that shows an object's name in a Text child of a prefab loaded from Resources.
 */
using UnityEngine;
using Client.UI;
using Client.UI.Popups;
using UnityEngine.UI;

namespace Client.Game.HUD
{
    class ObjNamePopup : PopupObject
    {
        protected override Transform DownloadPrefab()
        {
            Transform prefab = Resources.Load<Transform>(Client.UI.ResourcesInfo.objNamePopupPrefabPath);
            // A missing prefab is only logged; null is still returned to the base class.
            if (prefab == null)
            {
                Debug.LogWarning("Can not find prefab at path: " + Client.UI.ResourcesInfo.objNamePopupPrefabPath);
            }
            return prefab;
        }

        public void SetObjName(string name)
        {
            // The name is stored so that a call made before binding still takes effect, because
            // BindGameObjects applies it once the label exists.
            this.name = name;
            if (label != null)
            {
                ApplyName();
            }
        }

        protected override void BindGameObjects(Transform transform)
        {
            base.BindGameObjects(transform);
            label = transform.FindChildComponent<Text>("Text");
            ApplyName();
        }

        private void ApplyName()
        {
            label.text = name;
        }


        private Text label;
        private string name;
    }
}
