/*
 * Draws one chosen renderer, with copies of its materials switched to a reflection shader, into a
 * half-screen-size texture over a sky backdrop, then publishes that texture globally as
 * _ReflectionTex. The constructor builds the texture and a command buffer attached to the main
 * camera after forward opaque rendering. Nothing is drawn into the texture until
 * SetReflectableObject records the commands into that buffer.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace Client.Game {
    public class ReflectionManager {
        private readonly RenderTexture reflectionTexture;
        private readonly Shader reflectionShader;
        private readonly CommandBuffer cb;
        private readonly Texture sky;

        public Renderer renderer;

        private Material[] materials;

        internal ReflectionManager() {
            reflectionShader = Shader.Find("Custom/UnlitReflected");
            reflectionTexture = new RenderTexture(Screen.width / 2, Screen.height / 2, 16);

            sky = Resources.Load<Texture>("Textures/sky");

            cb = new CommandBuffer();
            Camera.main.AddCommandBuffer(CameraEvent.AfterForwardOpaque, cb);
        }

        internal void SetReflectableObject(Renderer renderer) {
            var somematerials = renderer.materials;
            materials = new Material[somematerials.Length];
            for (var i = 0; i < somematerials.Length; i++) {
                materials[i] = new Material(somematerials[i]) {shader = reflectionShader};
            }

            this.renderer = renderer;

            cb.SetRenderTarget(reflectionTexture);
            cb.ClearRenderTarget(true, true, Color.blue);
            cb.Blit(sky, reflectionTexture);
            // Submesh index i pairs each material copy with the submesh that held the original
            // material at the same index on the renderer.
            for (var i = 0; i < somematerials.Length; i++) {
                cb.DrawRenderer(this.renderer, materials[i], i);
            }

            cb.SetGlobalTexture("_ReflectionTex", reflectionTexture);
        }
    }
}
