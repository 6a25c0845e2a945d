/*
 * The host's part, played as BepInEx inside the game would: it sets the plugins folder, registers
 * the game's content, runs the patcher as BepInEx's preloader does, loads the plugins folder's DLLs
 * and starts their plugins as its chainloader does, then, as the game, applies Shaman's second skin
 * and its default skin, and prints what came of each job.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using Mono.Cecil;
using RoR2;
using UnityEngine;
using UnityEngine.AddressableAssets;
using LogManager = BepInEx.Logging.Logger;

namespace ShamanUnofficialPatch.Example
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            // The folder the build fills with ShamanMod.dll, or the one the first argument names.
            Paths.PluginPath = Path.Combine(AppContext.BaseDirectory, args.Length > 0 ? args[0] : "plugins");
            RegisterGameContent();

            // BepInEx's preloader: each DLL the patcher names is read from the game's folder and handed to
            // Patch, then Finish runs before the game starts.
            foreach (string dll in Preloader.TargetDLLs)
            {
                Preloader.Patch(AssemblyDefinition.ReadAssembly(Path.Combine(AppContext.BaseDirectory, dll)));
            }
            Preloader.Finish();

            // BepInEx's chainloader: every plugin class of every DLL is started on the manager object.
            var log = LogManager.CreateLogSource("BepInEx");
            var manager = new GameObject("BepInEx_Manager");
            foreach (string dll in Directory.GetFiles(Paths.PluginPath, "*.dll").OrderBy(f => f))
            {
                foreach (Type type in Assembly.LoadFrom(dll).GetTypes().Where(t => t.IsSubclassOf(typeof(BaseUnityPlugin))))
                {
                    var plugin = type.GetCustomAttribute<BepInPlugin>();
                    log.LogInfo($"Loading [{plugin.Name} {plugin.Version}]");
                    try
                    {
                        manager.AddComponent(type);
                    }
                    catch (Exception e)
                    {
                        log.LogError($"Error loading [{plugin.Name} {plugin.Version}]: {e}");
                    }
                }
            }

            // What came of it, as the game sees Shaman's content.
            Type shaman = Type.GetType("ShamanMod.Modules.Prefabs, ShamanMod");
            var bodies = (IList)shaman.GetField("bodyPrefabs", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
            foreach (GameObject body in bodies)
            {
                bool ready = body.GetComponent<ModelLocator>().modelTransform.GetComponent<CharacterModel>();
                Console.WriteLine($"Body {body.name}: {(ready ? "has its CharacterModel" : "has no CharacterModel")}");
            }
            var displays = (IDictionary)shaman.Assembly.GetType("ShamanMod.Modules.ItemDisplays")
                .GetField("itemDisplayPrefabs", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
            Console.WriteLine("Shaman's displays: " + string.Join(", ", displays.Keys.Cast<string>()));

            GameObject model = ((GameObject)bodies[0]).GetComponent<ModelLocator>().modelTransform.gameObject;
            var renderer = model.transform.Find("shaman").GetComponent<SkinnedMeshRenderer>();
            SkinDef[] skins = model.GetComponent<ModelSkinController>().skins;
            foreach (SkinDef skin in new[] { skins[1], skins[0] })
            {
                IEnumerator apply = skin.ApplyAsync(model);
                while (apply.MoveNext())
                {
                }
                Console.WriteLine($"Skin {skin.name}: the body renderer has {renderer.bones.Length} bones");
            }
        }

        // One game body whose display rules hold a prefab, two displays known by their address, an address
        // the game lacks and a key that isn't valid; and the Royal Capacitor arm at its address.
        private static void RegisterGameContent()
        {
            var model = new GameObject("mdlCommando");
            model.AddComponent<CharacterModel>().itemDisplayRuleSet = new ItemDisplayRuleSet
            {
                keyAssetRuleGroups = new[]
                {
                    Group("Syringe", new ItemDisplayRule { followerPrefab = new GameObject("DisplaySyringe") }),
                    Group("Behemoth", ByAddress(Guid.NewGuid().ToString("N"), "DisplayBehemoth")),
                    Group("Bear", ByAddress(Guid.NewGuid().ToString("N"), "DisplayBear"),
                        ByAddress(Guid.NewGuid().ToString("N"), null), ByAddress("DisplayOldBear", "DisplayOldBear")),
                },
            };
            var body = new GameObject("CommandoBody");
            body.AddComponent<ModelLocator>().modelTransform = model.transform;
            Addressables.Assets["Prefabs/CharacterBodies/CommandoBody"] = body;
            Addressables.Assets["RoR2/Base/Lightning/DisplayLightningArmRight.prefab"] = new GameObject("DisplayLightningArmRight");
        }

        private static ItemDisplayRuleSet.KeyAssetRuleGroup Group(string item, params ItemDisplayRule[] rules) =>
            new ItemDisplayRuleSet.KeyAssetRuleGroup { keyAsset = new GameObject(item), displayRuleGroup = new DisplayRuleGroup { rules = rules } };

        // A rule known only by its address, whose display the game has under that key unless display is null.
        private static ItemDisplayRule ByAddress(string key, string display)
        {
            if (display != null) Addressables.Assets[key] = new GameObject(display);
            return new ItemDisplayRule { followerPrefabAddress = new AssetReferenceGameObject(key) };
        }
    }
}
