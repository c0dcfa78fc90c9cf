/*
 * Shows a character's level badge: the level number, an icon chosen by character type, and a
 * background chosen by level band. Awake finds the label once, and Set then updates all three
 * parts. The label or icon is skipped when unset, and a warning is logged when a sprite index
 * falls outside its array.
 */
using Client.Game;
using Client.UI;
using UnityEngine;
using UnityEngine.UI;

namespace Client.MainMenu.UI.Level
{
    public class LevelObject : MonoBehaviour
    {
        /// <summary>
        /// Indexed by the CharacterType integer value; by default it has one entry per enum value.
        /// </summary>
        [SerializeField, Header("0 - BigGuy icon")]
        [Header("1 - SpecialForce icon")]
        [Header("2 - Scout icon")]
        [Header("3 - Bandit icon (ignored)")]
        private Sprite[] characterSprites = new Sprite[System.Enum.GetValues(typeof(CharacterType)).Length];
        [SerializeField, Header("0 - sprite for level 1-4")]
        [Header("1 - sprite for level 5-9")]
        [Header("2 - sprite for level 10-14")]
        [Header("3 - sprite for level 15-19")]
        [Header("4 - sprite for level 20-24")]
        [Header("5 - sprite for level 25-29")]
        private Sprite[] characterBgSprites = new Sprite[5];
        [SerializeField]
        private SpriteIcon characterIcon = null;
        [SerializeField]
        private SpriteIcon bgIcon = null;
        /// <summary>
        /// Not serialized. FindLabel fills it in Awake from a child named LevelText, and it stays
        /// null when that child or component is absent, which makes SetLevelLabel do nothing.
        /// </summary>
        private ITextMeshProUGUIAdapter levelLabel = null;

        public void Set(CharacterType characterType, int level)
        {
            SetLevelLabel(level);
            SetLevelSprite(characterType);
            SetBgSprite(level);
        }

        private void Awake()
        {
            FindLabel();
        }

        private void FindLabel()
        {
            Transform textObject = transform.Find("LevelText");
            if (textObject)
            {
                levelLabel = textObject.GetComponent<ITextMeshProUGUIAdapter>();
            }
        }

        private void SetLevelLabel(int level)
        {
            if (levelLabel == null)
            {
                return;
            }

            levelLabel.Text = level.ToString();
        }

        private void SetLevelSprite(CharacterType characterType)
        {
            if (characterIcon == null)
            {
                return;
            }

            int iconIndex = (int)characterType;
            // An index beyond the array logs a warning and leaves the current icon in place.
            if (characterSprites.Length <= iconIndex)
            {
                Debug.LogWarning("Sprite for " + characterType.ToString() + " doesn't set");
                return;
            }

            var icon = characterSprites[(int)characterType];
            characterIcon.SetSprite(icon);
        }

        private void SetBgSprite(int level)
        {
            if (characterBgSprites == null)
            {
                return;
            }

            // Five levels per band: level 3 gives 0, level 12 gives 2, level 29 gives 5. An index
            // past the array logs a warning and keeps the current background.
            int spriteIndex = level / 5;
            if (characterBgSprites.Length <= spriteIndex)
            {
                Debug.LogWarning("Sprite for level bg " + level.ToString() + " doesn't set");
                return;
            }

            var icon = characterBgSprites[spriteIndex];
            bgIcon.SetSprite(icon);
        }
    }
}
