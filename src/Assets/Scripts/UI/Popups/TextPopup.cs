/*
 * Builds a popup that shows a Text component loaded from a Resources prefab, with configurators
 * for its content and size fitting. Once the prefab instance is bound, the text configurator
 * pushes its stored settings onto the Text component.
 */
using Client.UI.Popups.Configurators;

namespace Client.UI.Popups
{
    class TextPopup : PopupObject
    {
        public TextConfigurator Configurator { get; private set; }
        public ContentSizeFitterConfigurator SizeConfigurator { get; private set; }

        public TextPopup() : base()
        {
            Configurator = new TextConfigurator();
            SizeConfigurator = new ContentSizeFitterConfigurator();
        }

        protected override UnityEngine.Transform DownloadPrefab()
        {
            return
                UnityEngine.Resources.Load<UnityEngine.Transform>
                (ResourcesInfo.textPopupPrefabPath);
        }

        protected override void BindGameObjects(UnityEngine.Transform transform)
        {
            base.BindGameObjects(transform);

            // The Text is taken from the popup's root object itself, not from a child as in
            // ButtonPopup.
            Configurator.
                SetText(transform.GetComponent
                <UnityEngine.UI.Text>());
        }
    }

}
