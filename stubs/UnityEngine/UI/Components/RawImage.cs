// Stand-in for the Unity engine (UnityEngine.UI): RawImage, holding its texture.
namespace UnityEngine.UI
{
    public class RawImage : MaskableGraphic
    {
        public Texture texture { get; set; }
    }
}
