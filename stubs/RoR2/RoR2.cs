/*
 * Stand-in for the game's assembly RoR2.dll: the members that the patcher, the Shaman add-on's
 * stand-in and the example use. Built as the game is now, where CharacterModel.invisibilityCount is
 * a property; stubs/RoR2Old builds the same file with OLD_GAME, as the game was when Shaman was made.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace RoR2
{
    public class CharacterModel : MonoBehaviour
    {
#if OLD_GAME
        public int invisibilityCount;
#else
        public int invisibilityCount { get; set; }
#endif
        public ItemDisplayRuleSet itemDisplayRuleSet;
    }

    public class ModelLocator : MonoBehaviour
    {
        public Transform modelTransform;
    }

    public class ItemDisplayRuleSet : Object
    {
        public KeyAssetRuleGroup[] keyAssetRuleGroups;

        public struct KeyAssetRuleGroup
        {
            public Object keyAsset;
            public DisplayRuleGroup displayRuleGroup;
        }
    }

    public struct DisplayRuleGroup
    {
        public ItemDisplayRule[] rules;
    }

    public struct ItemDisplayRule
    {
        public GameObject followerPrefab;
        public AssetReferenceGameObject followerPrefabAddress;
    }

    public static class LegacyResourcesAPI
    {
        // A legacy path is a key of the game's assets like any other.
        public static T Load<T>(string path) where T : Object => Addressables.LoadAssetAsync<T>(path).WaitForCompletion();
    }

    public class SkinDef : Object
    {
        public MeshReplacement[] meshReplacements;

        public struct MeshReplacement
        {
            // The renderer's child name under the model.
            public string rendererPath;
            public Mesh mesh;
        }

        // Sets each replacement's mesh on its renderer of the model, one step a yield.
        public IEnumerator ApplyAsync(GameObject modelObject)
        {
            foreach (MeshReplacement replacement in meshReplacements)
            {
                modelObject.transform.Find(replacement.rendererPath).GetComponent<SkinnedMeshRenderer>().sharedMesh = replacement.mesh;
                yield return null;
            }
        }
    }

    // A model's skins, in the order the game lists them.
    public class ModelSkinController : MonoBehaviour
    {
        public SkinDef[] skins;
    }
}
