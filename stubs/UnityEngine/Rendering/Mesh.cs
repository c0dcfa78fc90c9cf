// Stand-in for the Unity engine (UnityEngine): Mesh, an art asset that only passes between renderers.
namespace UnityEngine
{
    public sealed class Mesh : Object
    {
        private Mesh()
        {
        }
    }
}
