/*
 * Writes a character's name, description and base stats (health, armor, movement speed) into five
 * child labels. The constructor finds the labels once by name, so Init only sets text and can be
 * called any number of times.
 */
using Client.UI;
using UnityEngine;

namespace Client.MainMenu.UI.SkillsWindow
{
    internal class CharacterDescription
    {
        private ITextMeshProUGUIAdapter name;
        private ITextMeshProUGUIAdapter descr;
        private ITextMeshProUGUIAdapter healthPoints;
        private ITextMeshProUGUIAdapter armorPoints;
        private ITextMeshProUGUIAdapter moveSpeed;

        public CharacterDescription(Transform transform)
        {
            name = transform.FindChildComponent<ITextMeshProUGUIAdapter>("Name");
            descr = transform.FindChildComponent<ITextMeshProUGUIAdapter>("Description");
            healthPoints = transform.FindChildComponent<ITextMeshProUGUIAdapter>("HP");
            armorPoints = transform.FindChildComponent<ITextMeshProUGUIAdapter>("AP");
            moveSpeed = transform.FindChildComponent<ITextMeshProUGUIAdapter>("MS");
        }

        public void Init(string name, string description, int maxHealth, int startArmor, float movementSpeed)
        {
            this.name.Text = name;
            this.descr.Text = description;
            this.healthPoints.Text = maxHealth.ToString();
            this.armorPoints.Text = startArmor.ToString();
            // Speed is rounded to two decimals before display, so 3.14159 shows as 3.14, with the
            // decimal separator of the current culture.
            this.moveSpeed.Text = System.Math.Round(movementSpeed, 2).ToString();
        }
    }
}
