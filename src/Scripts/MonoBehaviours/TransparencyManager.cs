/*
 * Static helpers that switch a material between opaque and alpha-blended rendering and set its
 * opacity. They write the _BlendSrcFactor, _BlendDstFactor and _Opacity shader properties. The
 * array overloads apply the single-material version to each element. Property IDs are resolved
 * once, when the class initializes.
 */
namespace Client.MonoBehaviours
{
	using UnityEngine;

	internal static class TransparencyManager
    {
        private static int opacityId = Shader.PropertyToID("_Opacity");
        private static int blendSourceFactorId = Shader.PropertyToID("_BlendSrcFactor");
        private static int blendDestinationFactorId = Shader.PropertyToID("_BlendDstFactor");

        internal static void SetOpacity(Material[] materials, float opacity)
        {
            foreach (var m in materials)
            {
                SetOpacity(m, opacity);
            }
        }
        internal static void SetOpacity(Material material, float opacity)
        {
            material.SetFloat(opacityId, opacity);
        }
        internal static void MakeOpaque(Material[] materials)
        {
            foreach (var m in materials)
            {
                MakeOpaque(m);
            }
        }
        internal static void MakeTransparent(Material[] materials)
        {
            foreach (var m in materials)
            {
                MakeTransparent(m);
            }
        }
        internal static void MakeOpaque(Material material)
        {
            // Restores the shader's own queue with One/Zero blending, so the source fully replaces
            // what is behind it.
            material.renderQueue = material.shader.renderQueue;
            material.SetInt(blendSourceFactorId, (int)UnityEngine.Rendering.BlendMode.One);
            material.SetInt(blendDestinationFactorId, (int)UnityEngine.Rendering.BlendMode.Zero);
        }
        internal static void MakeTransparent(Material material)
        {
            // 3000 is Unity's Transparent queue. SrcAlpha/OneMinusSrcAlpha is standard alpha
            // blending.
            material.renderQueue = 3000;
            material.SetInt(blendSourceFactorId, (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
            material.SetInt(blendDestinationFactorId, (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
        }
    }

}
