using Client.Network.Lobby.Skills;
using UnityEngine;

namespace Client.UI
{
    /// <summary>
    /// Describles skill image drag behavior
    /// </summary>
    public interface ISkillImageDragProvider
    {
        /// <summary>
        /// Called when ui image dragging process is started
        /// </summary>
        /// <param name="pos">Drag position</param>
        /// <param name="skill">Dragging skill</param>
        void OnImageDragStart(Vector2 pos, Skill skill);

        /// <summary>
        /// Called when ui image is dragging by user
        /// </summary>
        /// <param name="pos">Drag position</param>
        /// <param name="skill">Dragging skill</param>
        void OnImageDrag(Vector2 pos, Skill skill);

        /// <summary>
        /// Called when ui image draggning process is ended by user 
        /// </summary>
        /// <param name="pos">Drag position</param>
        /// <param name="skill">Dragging skill</param>
        void OnImageDragStop(Vector2 pos, Skill skill);
    }
}
