/*
 * Receives a callback with the SkillImage whose scroll element became active.
 */
namespace Client.UI
{
    public interface IScrollElementStateListenter
    {
        void OnElementActive( SkillImage image );
    }
}
