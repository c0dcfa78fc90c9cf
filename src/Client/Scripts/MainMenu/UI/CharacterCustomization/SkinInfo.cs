/*
 * Shows a skin's localized name, its character's localized name and one icon slot for each child
 * under Skills. It looks up its child widgets on the first SetSkinData call instead of in a Unity
 * callback.
 */
using Client.Game;
using Client.Lobby.CharCustomization;
using Client.UI;
using UnityEngine;
using UnityEngine.UI;

namespace Client.MainMenu.UI.CharacterCustomization
{
    /// <summary>
    /// Name of a character's skin and the icons of the skills it brings
    /// </summary>
    internal class SkinInfo : MonoBehaviour
    {
        private ITextMeshProUGUIAdapter nameLabel;
        private ITextMeshProUGUIAdapter characterLabel;
        private Transform skillsRoot;

        private bool inited;

        public void SetSkinData(SkinItemData skinItemData, CharacterType characterType)
        {
            if (!inited)
            {
                Init();
            }

            // Both localization keys are a fixed prefix followed by the skin name or the character
            // enum name.
            nameLabel.Text = LocalizationManager.GetLocalizedValue("vGoodName" + skinItemData.name);
            characterLabel.Text = LocalizationManager.GetLocalizedValue("characterName" + characterType);
            for (var i = 0; i < skillsRoot.childCount; i++)
            {
                var skillObject = skillsRoot.GetChild(i).gameObject;
                // Slot i shows only when the skill array has a non-null entry at i. With 3 slots
                // and 2 skills, the third slot hides, and skills beyond the slot count are not
                // shown.
                var hasSkill = skinItemData.skills != null && i < skinItemData.skills.Length && skinItemData.skills[i] != null;
                skillObject.SetActive(hasSkill);
                if (hasSkill)
                {
                    skillObject.GetComponent<Image>().sprite = skinItemData.skills[i].iconSprite;
                }
            }
        }

        private void Init()
        {
            // Setting the flag first means the lookups below run only once.
            inited = true;
            nameLabel = transform.FindChildComponent<ITextMeshProUGUIAdapter>("NameText");
            characterLabel = transform.FindChildComponent<ITextMeshProUGUIAdapter>("CharacterText");
            skillsRoot = transform.Find("Skills");
        }
    }
}
