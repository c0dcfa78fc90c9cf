/*
 * Callback signature taking a skill and the number of its slot.
 */
using Client.Network.Lobby.Skills;

namespace Client.MainMenu.UI.PassiveSkills
{
    internal delegate void SkillSlotAction(Skill skill, int slotNum);

}
