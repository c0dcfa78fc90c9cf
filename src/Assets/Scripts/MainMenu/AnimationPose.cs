/*
 * Lists three animation poses, Inspection being zero and the default.
 */
namespace Client.MainMenu
{
    public enum AnimationPose
    {
        Inspection,
        Preparation,
        Unlocked
    }
}
