// Stand-in for the Unity engine (UnityEngine): LayerMask, with the project's layer names (Unity's built-in ones and the game's, from 8 on).
namespace UnityEngine
{
    public struct LayerMask
    {
        /// <summary>
        /// Layer names are this fixed table, not the project's settings as in Unity.
        /// </summary>
        private static readonly string[] layerNames =
        {
            "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "",
            "Vehicle", "VehicleBody", "Bounding", "Shield", "Item", "Player", "PlayerHitCollider"
        };

        public int value { get; set; }

        public static implicit operator int(LayerMask mask)
        {
            return mask.value;
        }

        public static implicit operator LayerMask(int intVal)
        {
            return new LayerMask { value = intVal };
        }

        public static int NameToLayer(string layerName)
        {
            return string.IsNullOrEmpty(layerName) ? -1 : System.Array.IndexOf(layerNames, layerName);
        }

        public static int GetMask(params string[] layerNames)
        {
            var mask = 0;
            foreach (var layerName in layerNames)
            {
                var layer = NameToLayer(layerName);
                if (layer >= 0)
                    mask |= 1 << layer;
            }
            return mask;
        }
    }
}
