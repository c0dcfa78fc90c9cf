// Stand-in for the Unity engine (UnityEngine): Renderer and its kinds (mesh, skinned mesh, sprite, line), MeshFilter; they hold what is set and draw nothing.
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class Renderer : Component
    {
        private Material[] sharedMaterialsValue = new Material[0];
        private bool instanced;

        public bool enabled { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;

        /// <summary>Seen when enabled, active and its position lies in the view of a live, enabled camera (the renderer's size is not here).</summary>
        public bool isVisible
        {
            get { return enabled && gameObject != null && gameObject.activeInHierarchy && Camera.SeesPoint(transform.position); }
        }

        /// <summary>The materials as assets; a renderer of a blank placeholder holds one blank material, made on the first look-up.</summary>
        internal Material[] sharedMaterials
        {
            get
            {
                if (sharedMaterialsValue.Length == 0 && gameObject != null && gameObject.blank)
                    sharedMaterialsValue = new[] { new Material { name = name } };
                return (Material[])sharedMaterialsValue.Clone();
            }
            set
            {
                sharedMaterialsValue = value == null ? new Material[0] : (Material[])value.Clone();
                instanced = false;
            }
        }

        public Material sharedMaterial
        {
            get
            {
                var all = sharedMaterials;
                return all.Length > 0 ? all[0] : null;
            }
            set { sharedMaterials = new[] { value }; }
        }

        /// <summary>The renderer's own copies of its materials, made on the first look-up (as Unity does).</summary>
        public Material[] materials
        {
            get
            {
                var all = sharedMaterials;
                if (!instanced)
                {
                    for (var i = 0; i < all.Length; i++)
                        if (all[i] != null)
                            all[i] = new Material(all[i]) { name = all[i].name + " (Instance)" };
                    sharedMaterialsValue = all;
                    instanced = true;
                }
                return (Material[])sharedMaterialsValue.Clone();
            }
            set
            {
                sharedMaterials = value;
                instanced = true;
            }
        }

        public Material material
        {
            get
            {
                var all = materials;
                return all.Length > 0 ? all[0] : null;
            }
            set { materials = new[] { value }; }
        }

        internal override void ResetForClone()
        {
            sharedMaterialsValue = (Material[])sharedMaterialsValue.Clone();
            instanced = false;
        }
    }

    public class MeshRenderer : Renderer
    {
    }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        public Transform[] bones { get; set; } = new Transform[0];
    }

    public class SpriteRenderer : Renderer
    {
        public Color color { get; set; } = Color.white;
        public Vector2 size { get; set; } = new Vector2(1f, 1f);
    }

    public class LineRenderer : Renderer
    {
        private Vector3[] positions = new Vector3[0];

        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public bool loop { get; set; }
        public LineAlignment alignment { get; set; }
        public LineTextureMode textureMode { get; set; }

        public int positionCount
        {
            get { return positions.Length; }
            set
            {
                var resized = positions;
                System.Array.Resize(ref resized, Mathf.Max(0, value));
                positions = resized;
            }
        }

        public void SetPositions(Vector3[] newPositions)
        {
            var count = Mathf.Min(newPositions.Length, positions.Length);
            System.Array.Copy(newPositions, positions, count);
        }
    }

    public enum LineAlignment
    {
        View = 0,
        TransformZ = 1
    }

    /// <summary>
    /// Unity's LineTextureMode also has DistributePerSegment and RepeatPerSegment, which this stub
    /// leaves out.
    /// </summary>
    public enum LineTextureMode
    {
        Stretch = 0,
        Tile = 1
    }

    /// <summary>
    /// This stub has no mesh or sharedMesh property; Unity's MeshFilter holds the mesh that a
    /// MeshRenderer draws.
    /// </summary>
    public class MeshFilter : Component
    {
    }
}
