/*
 * Holds Resources-folder paths for item prefabs and the character ragdoll prefab.
 */
namespace Client.Game
{
    public class ResourcesInfo
    {
        public static string itemsPrefabsPath = "Prefabs/Items";
        public static string characterRagdollPrefabPath = "Prefabs/CharacterRagdoll";
    }
}
