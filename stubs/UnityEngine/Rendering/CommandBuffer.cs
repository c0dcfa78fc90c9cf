// Stand-in for the Unity engine (UnityEngine.Rendering): CommandBuffer (takes the commands and draws nothing), CameraEvent, ShadowCastingMode and BlendMode.
namespace UnityEngine.Rendering
{
    /// <summary>
    /// Each method here records nothing, unlike Unity's CommandBuffer, which queues commands that
    /// run when the buffer executes.
    /// </summary>
    public class CommandBuffer
    {
        public void SetRenderTarget(RenderTexture rt)
        {
        }

        public void ClearRenderTarget(bool clearDepth, bool clearColor, Color backgroundColor)
        {
        }

        public void Blit(Texture source, RenderTexture dest)
        {
        }

        public void DrawRenderer(Renderer renderer, Material material, int submeshIndex)
        {
        }

        public void SetGlobalTexture(string name, RenderTexture value)
        {
        }
    }

    public enum CameraEvent
    {
        AfterForwardOpaque = 4
    }

    public enum ShadowCastingMode
    {
        Off = 0,
        On = 1,
        TwoSided = 2,
        ShadowsOnly = 3
    }

    public enum BlendMode
    {
        Zero = 0,
        One = 1,
        DstColor = 2,
        SrcColor = 3,
        OneMinusDstColor = 4,
        SrcAlpha = 5,
        OneMinusSrcColor = 6,
        DstAlpha = 7,
        OneMinusDstAlpha = 8,
        SrcAlphaSaturate = 9,
        OneMinusSrcAlpha = 10
    }
}
