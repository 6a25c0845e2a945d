/*
 * Stand-in for the Shaman add-on (ShamanMod.dll), compiled against the game as it was when Shaman
 * was made (stubs/RoR2Old), so its model setup stores the old invisibilityCount field. Its plugin's
 * start does what the add-on's own would: Shaman's item displays, Shaman, and its Acolyte.
 */
using System.Collections.Generic;
using BepInEx;
using RoR2;
using ShamanMod.Modules;
using ShamanMod.Modules.Characters;
using UnityEngine;

namespace ShamanMod
{
    [BepInPlugin("shaman.mod", "Shaman", "1.0.0")]
    public class ShamanPlugin : BaseUnityPlugin
    {
        private void Awake()
        {
            ItemDisplays.PopulateDisplays();
            new CharacterBase().Initialize();
            new Acolyte().Initialize();
        }
    }

    // Shaman's summon. It has no item displays of its own.
    internal class Acolyte : CharacterBase
    {
        internal Acolyte()
        {
            bodyName = "AcolyteBody";
            bodyPart = "acolyte";
        }

        protected override void InitializeCharacterModel() => Prefabs.SetupCharacterModel(bodyPrefab);
    }
}

namespace ShamanMod.Modules.Characters
{
    // Shaman itself, and the base of its other characters.
    internal class CharacterBase
    {
        internal string bodyName = "ShamanBody", bodyPart = "shaman";
        internal GameObject bodyPrefab;

        internal void Initialize()
        {
            bodyPrefab = Prefabs.CreateBodyPrefab("mdl" + bodyName, bodyPart, new BodyInfo { bodyName = bodyName });
            InitializeCharacterModel();
        }

        protected virtual void InitializeCharacterModel() =>
            Prefabs.SetupCharacterModel(bodyPrefab, new ItemDisplayRuleSet { name = "idrs" + bodyName });
    }
}

namespace ShamanMod.Modules
{
    internal class BodyInfo
    {
        internal string bodyName;
    }

    internal static class Prefabs
    {
        // The bones of a body renderer; the second skin's mesh has none for the first ten.
        private static readonly string[] Bones =
        {
            "Pupil", "StaffOrb", "Coat1.L", "Coat2.L", "Coat3.L", "Coat4.L", "Coat1.R", "Coat2.R", "Coat3.R", "Coat4.R",
            "Root", "Spine", "Head", "Hand.L", "Hand.R",
        };

        // Every body Shaman created, as it hands them to the game.
        internal static readonly List<GameObject> bodyPrefabs = new List<GameObject>();

        // The body, named bodyInfo.bodyName, and its model, whose child bodyPart renders it in one of two skins.
        internal static GameObject CreateBodyPrefab(string modelName, string bodyPart, BodyInfo bodyInfo)
        {
            var body = new GameObject(bodyInfo.bodyName);
            var model = new GameObject(modelName);
            model.transform.parent = body.transform;
            body.AddComponent<ModelLocator>().modelTransform = model.transform;

            var renderer = new GameObject(bodyPart).AddComponent<SkinnedMeshRenderer>();
            renderer.transform.parent = model.transform;
            renderer.bones = new Transform[Bones.Length];
            for (int i = 0; i < Bones.Length; i++)
            {
                renderer.bones[i] = new GameObject(Bones[i]).transform;
                renderer.bones[i].parent = model.transform;
            }
            SkinDef first = Skin(bodyPart, bodyPart + "Mesh", Bones.Length), second = Skin(bodyPart, bodyPart + "MasteryMesh", Bones.Length - 10);
            model.AddComponent<ModelSkinController>().skins = new[] { first, second };
            renderer.sharedMesh = first.meshReplacements[0].mesh;

            bodyPrefabs.Add(body);
            return body;
        }

        private static SkinDef Skin(string bodyPart, string mesh, int bindposes) => new SkinDef
        {
            name = mesh,
            meshReplacements = new[]
            {
                new SkinDef.MeshReplacement { rendererPath = bodyPart, mesh = new Mesh { name = mesh, bindposes = new Matrix4x4[bindposes] } },
            },
        };

        internal static void SetupCharacterModel(GameObject prefab) => SetupCharacterModel(prefab, null);

        internal static void SetupCharacterModel(GameObject prefab, ItemDisplayRuleSet itemDisplayRuleSet)
        {
            CharacterModel characterModel = ModelOf(prefab).AddComponent<CharacterModel>();
            characterModel.itemDisplayRuleSet = itemDisplayRuleSet;
            characterModel.invisibilityCount = 0;
        }

        private static GameObject ModelOf(GameObject prefab) => prefab.GetComponent<ModelLocator>().modelTransform.gameObject;
    }

    internal static class ItemDisplays
    {
        // Shaman's displays by lower-case name, with its count and the key asset each was found under.
        internal static Dictionary<string, GameObject> itemDisplayPrefabs = new Dictionary<string, GameObject>();
        internal static Dictionary<string, int> itemDisplayCheckCount = new Dictionary<string, int>();
        internal static Dictionary<string, Object> itemDisplayCheckAsset = new Dictionary<string, Object>();

        internal static void PopulateDisplays()
        {
            PopulateDisplaysFromBody("CommandoBody");
            AddCustomLightningArm();
        }

        // Takes the displays of one of the game's bodies; a rule known only by its address is passed over.
        internal static void PopulateDisplaysFromBody(string bodyName)
        {
            ItemDisplayRuleSet ruleSet = LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterBodies/" + bodyName)
                .GetComponent<ModelLocator>().modelTransform.GetComponent<CharacterModel>().itemDisplayRuleSet;
            foreach (ItemDisplayRuleSet.KeyAssetRuleGroup group in ruleSet.keyAssetRuleGroups)
            {
                foreach (ItemDisplayRule rule in group.displayRuleGroup.rules)
                {
                    string name = rule.followerPrefab ? rule.followerPrefab.name.ToLowerInvariant() : null;
                    if (name == null || itemDisplayPrefabs.ContainsKey(name)) continue;
                    itemDisplayPrefabs[name] = rule.followerPrefab;
                    itemDisplayCheckCount[name] = 0;
                    itemDisplayCheckAsset[name] = group.keyAsset;
                }
            }
        }

        // Shaman's own Royal Capacitor arm, built around the game's arm display.
        internal static void AddCustomLightningArm()
        {
            GameObject arm = itemDisplayPrefabs["displaylightningarmright"];
            var custom = new GameObject("DisplayLightningArmCustom");
            new GameObject(arm.name).transform.parent = custom.transform;
            itemDisplayPrefabs["displaylightningarmcustom"] = custom;
        }
    }
}
