/*
 * Builds a popup from a button prefab loaded from Resources and exposes configurators for its
 * image, label, size fitting and click event. The constructor stores default settings on the
 * configurators before any component exists: a sliced image that receives raycasts, and a centered
 * label of size 20. When the prefab instance is bound, each configurator receives its component
 * and pushes the stored settings onto it, so callers may change settings before or after binding.
 */
using Client.UI.Popups.Configurators;
using UnityEngine.UI;

namespace Client.UI.Popups
{
    class ButtonPopup : PopupObject
    {
        public ImageConfigurator ImageConfigurator { get; private set; }
        public TextConfigurator TextConfigurator { get; private set; }
        public ContentSizeFitterConfigurator TextSizeFitterConfigurator { get; private set; }
        public ButtonConfigurator ButtonConfigurator { get; private set; }

        public ButtonPopup() : base()
        {
            ImageConfigurator = new ImageConfigurator();
            // These settings are only stored now; they reach the Image when BindGameObjects hands
            // it over.
            ImageConfigurator.SetRaycastTarget(true);
            ImageConfigurator.SetType(Image.Type.Sliced);
            TextConfigurator = new TextConfigurator();
            TextSizeFitterConfigurator = new ContentSizeFitterConfigurator();
            TextConfigurator.SetFontSize(20);
            TextConfigurator.SetAlignment(UnityEngine.TextAnchor.MiddleCenter);
            TextSizeFitterConfigurator.SetSizeFitter(ContentSizeFitter.FitMode.PreferredSize, ContentSizeFitter.FitMode.PreferredSize);
            ButtonConfigurator = new ButtonConfigurator();
        }

        protected override UnityEngine.Transform DownloadPrefab()
        {
            return
                UnityEngine.Resources.Load<UnityEngine.Transform>
                (ResourcesInfo.buttonPopupPrefabPath);
        }

        protected override void BindGameObjects(UnityEngine.Transform transform)
        {
            // The base binding runs first, so the popup's own transform is set up before its
            // children are looked up.
            base.BindGameObjects(transform);

            // The Image and the Button are both taken from the child named "Button"; SetImage and
            // SetButton ignore a null result.
            ImageConfigurator.
                SetImage(transform.FindChildComponent<UnityEngine.UI.Image>("Button"));
            TextConfigurator.
                SetText(transform.FindChildComponent<Text>("Text"));
            Button button =
                transform.FindChildComponent<Button>("Button");
            ButtonConfigurator.SetButton(button);
        }
    }
}
