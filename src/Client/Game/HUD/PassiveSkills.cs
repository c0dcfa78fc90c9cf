/*
 * Fills a HUD row of passive skill icons from a skill set, using one child Image of an
 * instantiated prefab per icon. SetSkills redraws only when the set object or its Version has
 * changed. It packs non-empty slots into the first images and hides the rest.
 */
using Client.Network.Lobby.Skills;
using UnityEngine;
using UnityEngine.UI;

namespace Client.Game.HUD
{
    internal class PassiveSkills
    {
        private Image[] images;

        private Transform transform;
        private SkillSet skillSet;

        /// <summary>
        /// Version of skillSet at the last redraw. Together with the reference, it detects changes
        /// made in place to the same set.
        /// </summary>
        private int skillSetVersion;

        public PassiveSkills(Transform parent)
        {
            var prefab = Resources.Load<Transform>("Prefabs/UI/HUD/PassiveSkills");
            this.transform = GameObject.Instantiate(prefab, parent, false);
            InitImages();
        }

        public bool Enabled
        {
            get => transform.gameObject.activeSelf;
            set
            {
                if (transform.gameObject.activeSelf == value)
                    return;
                
                transform.gameObject.SetActive(value);
            }
        }

        public void SetSkills(SkillSet passiveSkillSet)
        {
            if (!ValidateSkillSet(passiveSkillSet))
                return;

            // The first call always redraws, because skillSet starts null and a null set never
            // passes validation.
            if (skillSet == passiveSkillSet && skillSetVersion == skillSet.Version)
                return;

            int imageIndex = 0; 
            // Empty slots are skipped without using an image, so slots [A, empty, B] fill images 0
            // and 1. Because the bound is on i, slots at or past the image count are never shown.
            for (int i = 0; i < passiveSkillSet.SlotsCount && i < images.Length; i++)
            {
                Skill skill = passiveSkillSet.GetSkill(i);
                if (skill == null)
                    continue;

                var image = images[imageIndex++];
                
                image.gameObject.SetActive(true);
                image.sprite = GetSkillSprite(skill);
            }

            for (; imageIndex < images.Length; imageIndex++)
            {
                images[imageIndex].gameObject.SetActive(false);
            } 
            
            this.skillSet = passiveSkillSet;
            this.skillSetVersion = skillSet.Version;
        }

        private void InitImages()
        {
            images = new Image[transform.childCount]; 
            for (int i = 0; i < images.Length; i++)
            {
                images[i] = transform.GetChild(i).GetComponent<Image>();
            }
        }

        private bool ValidateSkillSet(SkillSet skillSet)
        {
            if (skillSet == null)
            {
                Debug.LogWarning("SkillSet == null");
                return false;
            }

            // A set with more slots than images is logged but still accepted, and its extra slots
            // are dropped.
            if (skillSet.SlotsCount > images.Length)
            {
                Debug.LogWarning("Passive skill set has more slots than images count!");
            }

            return true;
        }

        private Sprite GetSkillSprite(Skill skill)
        {
            // Icons are looked up by skill name under the consumables sprite folder.
            return Resources.Load<Sprite>("Sprites/Items/Consumables/" + skill.Name);
        }
    }
}
