// Stand-in for the Unity engine (UnityEngine): Graphics; copying a texture on the GPU draws nothing here.
namespace UnityEngine
{
    public static class Graphics
    {
        public static void Blit(Texture source, RenderTexture dest)
        {
        }
    }
}
