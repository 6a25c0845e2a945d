/*
 * Fills gaps in a display list held by the loaded Shaman assembly, using two Harmony patches that
 * Apply installs only once reflection finds both target methods and the static itemDisplayPrefabs
 * dictionary. After PopulateDisplaysFromBody runs for a body name, PopulatePostfix walks that
 * body's ItemDisplayRuleSet. It loads every prefab-less rule that has a valid address through
 * Addressables and inserts it under its lower-cased prefab name. Before AddCustomLightningArm
 * runs, ArmPrefix makes sure the arm entry exists, loading it by address if needed. Both patches
 * depend on the FieldInfo statics that Apply sets and share the loadedByKey cache, so Apply must
 * run first.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using RoR2;
using UnityEngine;
using UnityEngine.AddressableAssets;
using Object = UnityEngine.Object;

namespace ShamanUnofficialPatch
{
    // Shaman's item displays. Shaman reads the game's per-character display rules and
    // keeps only those that hold a prefab. Rules that only carry an address are skipped,
    // so Shaman's display list ends up missing them.
    //
    // Two fixes:
    //
    //  - after Shaman has read a body's display rules, every rule that has no prefab but
    //    a valid address is loaded by that address and added to Shaman's display list.
    //  - Shaman's custom Royal Capacitor arm display needs the game's arm display in that
    //    list. When it's not there, it is loaded by its address and put into the list
    //    before Shaman's own code looks for it.
    internal static class DisplayFix
    {
        /// <summary>
        /// Covers instance and static members of any visibility, so lookups work however Shaman
        /// declared them.
        /// </summary>
        private const BindingFlags Any = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static;
        // Shaman's own name for the arm display, and the address the game has for it now.
        private const string ArmKey = "displaylightningarmright";
        /// <summary>
        /// Load uses this string directly as the Addressables key, so it is cached in loadedByKey
        /// under this exact text.
        /// </summary>
        private const string ArmAddress = "RoR2/Base/Lightning/DisplayLightningArmRight.prefab";

        // Shaman's display list, and the two dictionaries it checks its displays with.
        // Found by reflection, so a different version of the mod is left alone rather
        // than broken.
        private static FieldInfo prefabsField, checkCountField, checkAssetField;

        // The displays loaded at runtime, so the same address is not loaded twice.
        private static Dictionary<string, GameObject> loadedByKey;

        /// <summary>
        /// Every failure path logs and returns without patching, and any throw, including one from
        /// h.Patch, is caught so the caller's later fixes still run. Only the two methods and the
        /// display list are required; the check dictionaries are optional.
        /// </summary>
        public static void Apply(Harmony h, Assembly shaman)
        {
            try
            {
                // The game's own ItemDisplayRule type is checked first; when it lacks the address
                // field, no patch is installed and the reflected fields stay null.
                if (typeof(ItemDisplayRule).GetField("followerPrefabAddress", Any) == null)
                {
                    // A version of the game that doesn't store displays by address has
                    // nothing for this to add.
                    Preloader.Log.LogInfo("Item displays need no change: this game's display rules have no addresses");
                    return;
                }
                // GetType returns null for an unknown name, and the ?. calls carry that null
                // through to the check below instead of throwing.
                Type itemDisplays = shaman.GetType("ShamanMod.Modules.ItemDisplays");
                // The parameter list selects the overload that takes a single string, the body
                // name that PopulatePostfix later reads back from __args.
                MethodInfo populate = itemDisplays?.GetMethod("PopulateDisplaysFromBody", Any,
                    null, new[] { typeof(string) }, null);
                MethodInfo arm = itemDisplays?.GetMethod("AddCustomLightningArm", Any,
                    null, Type.EmptyTypes, null);
                // StaticDictionary gives null on a wrong name, a non-static field or a wrong type,
                // and any of these leaves both patches uninstalled.
                prefabsField = StaticDictionary(itemDisplays, "itemDisplayPrefabs",
                    typeof(IDictionary<string, GameObject>));
                if (populate == null || arm == null || prefabsField == null)
                {
                    // A different version of the mod than this one knows. Leaving it alone
                    // is better than breaking it.
                    Preloader.Log.LogWarning("Item displays not changed: ItemDisplays.PopulateDisplaysFromBody, AddCustomLightningArm or itemDisplayPrefabs not found (a different Shaman version?)");
                    return;
                }
                // Unlike the display list, these two may stay null; AddAddressOnlyDisplays then
                // skips its bookkeeping for them.
                checkCountField = StaticDictionary(itemDisplays, "itemDisplayCheckCount",
                    typeof(IDictionary<string, int>));
                checkAssetField = StaticDictionary(itemDisplays, "itemDisplayCheckAsset",
                    typeof(IDictionary<string, Object>));

                // As a postfix it runs after Shaman has filled the list for the body, so the
                // ContainsKey check below sees everything Shaman added.
                h.Patch(populate, postfix: M(nameof(PopulatePostfix)));
                h.Patch(arm, prefix: M(nameof(ArmPrefix)));
                Preloader.Log.LogInfo("Item displays ready: displays the game now loads by address will be added to Shaman's display list");
            }
            catch (Exception e)
            {
                Preloader.Log.LogError("Item display change failed to apply: " + e);
            }
        }

        // A static field of the given name whose type can be used as the wanted
        // dictionary type, or null.
        private static FieldInfo StaticDictionary(Type type, string name, Type want)
        {
            // Returns null for a null type, so an unresolved type can be passed straight in.
            FieldInfo f = type?.GetField(name, Any);
            // IsAssignableFrom lets a field declared as Dictionary<string, GameObject> pass the
            // IDictionary<string, GameObject> check while rejecting unrelated types; instance
            // fields are rejected because the values are read with a null target.
            if (f == null || !f.IsStatic || !want.IsAssignableFrom(f.FieldType)) return null;
            return f;
        }

        /// <summary>
        /// Looks up one of this class's private static handlers by name; Harmony then fills their
        /// parameters by name, such as __args in PopulatePostfix.
        /// </summary>
        private static HarmonyMethod M(string name) =>
            new HarmonyMethod(typeof(DisplayFix).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static));

        /// <summary>Shaman's display list, or null if it can't be read.</summary>
        private static IDictionary<string, GameObject> Prefabs() =>
            prefabsField?.GetValue(null) as IDictionary<string, GameObject>;

        // === item displays ===

        // Runs after Shaman has read a body's display rules, and adds the displays it
        // skipped because they only have an address.
        private static void PopulatePostfix(object[] __args)
        {
            // A missing or non-string first argument gives null, which AddAddressOnlyDisplays
            // treats as nothing to do.
            string body = __args != null && __args.Length > 0 ? __args[0] as string : null;
            // Caught here so that a failure doesn't propagate out of Shaman's patched method.
            try { AddAddressOnlyDisplays(body); }
            catch (Exception e)
            {
                Preloader.Log.LogError($"Item displays from {body}: adding the address-only displays failed: {e}");
            }
        }

        private static void AddAddressOnlyDisplays(string bodyName)
        {
            IDictionary<string, GameObject> prefabs = Prefabs();
            // Returns silently when the list can't be read or no body name was given.
            if (prefabs == null || string.IsNullOrEmpty(bodyName)) return;
            ItemDisplayRuleSet rules = RuleSetOf(bodyName);
            // Uses Unity's bool conversion, so a destroyed rule set counts as missing too.
            if (!rules || rules.keyAssetRuleGroups == null) return;

            IDictionary<string, int> counts = checkCountField?.GetValue(null) as IDictionary<string, int>;
            IDictionary<string, Object> assets = checkAssetField?.GetValue(null) as IDictionary<string, Object>;

            // seen counts address-only rules, added counts those inserted, and missing counts
            // those whose load gave nothing; a rule dropped for a duplicate or empty name counts
            // only in seen.
            int seen = 0, added = 0, missing = 0;
            foreach (ItemDisplayRuleSet.KeyAssetRuleGroup group in rules.keyAssetRuleGroups)
            {
                ItemDisplayRule[] all = group.displayRuleGroup.rules;
                if (all == null) continue;
                foreach (ItemDisplayRule rule in all)
                {
                    if (rule.followerPrefab) continue; // Shaman already has this one
                    AssetReferenceGameObject address = rule.followerPrefabAddress;
                    // An address that isn't set, or whose runtime key isn't valid, is passed over
                    // without being counted.
                    if (address == null || !address.RuntimeKeyIsValid()) continue;
                    seen++;
                    // The runtime key's text is the cache key, so rules that point at the same
                    // address share one load.
                    GameObject prefab = Load(address.RuntimeKey?.ToString());
                    if (!prefab) { missing++; continue; }
                    // Same name rule as Shaman itself uses, so a display Shaman already
                    // has isn't replaced.
                    string name = prefab.name?.ToLowerInvariant();
                    // Example: a prefab named DisplayFoo becomes displayfoo; if Shaman or an
                    // earlier rule in this loop already put displayfoo in the list, this rule is
                    // skipped and the first entry stays.
                    if (string.IsNullOrEmpty(name) || prefabs.ContainsKey(name)) continue;

                    prefabs[name] = prefab;
                    // Shaman's own bookkeeping for the displays it holds.
                    if (counts != null) counts[name] = 0;
                    // The count starts at zero and the asset is the group's key asset, both stored
                    // under the same lower-cased name as the display.
                    if (assets != null) assets[name] = group.keyAsset;
                    added++;
                }
            }
            // Logged once for each populated body, even when nothing was added.
            Preloader.Log.LogInfo($"Item displays from {bodyName}: {seen} of the game's rules have only an address; " +
                                  $"added {added} display(s) to Shaman's list" +
                                  (missing > 0 ? $", {missing} failed to load" : ""));
        }

        /// <summary>The body's display rules, the way the model's own component holds them.</summary>
        private static ItemDisplayRuleSet RuleSetOf(string bodyName)
        {
            // Finds the body by name under the legacy resources path; an unknown name ends here
            // with null, and no displays are added.
            GameObject body = LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterBodies/" + bodyName);
            if (!body) return null;
            ModelLocator locator = body.GetComponent<ModelLocator>();
            // The rule set sits on the CharacterModel of the body's model transform, not on the
            // body prefab itself.
            if (!locator || !locator.modelTransform) return null;
            CharacterModel model = locator.modelTransform.GetComponent<CharacterModel>();
            return model ? model.itemDisplayRuleSet : null;
        }

        private static GameObject Load(string key)
        {
            // An empty key is neither loaded nor cached.
            if (string.IsNullOrEmpty(key)) return null;
            loadedByKey ??= new Dictionary<string, GameObject>();
            // A cached hit is returned without touching Addressables, and a cached miss comes back
            // as null.
            if (loadedByKey.TryGetValue(key, out GameObject prev)) return prev;
            GameObject loaded = null;
            try
            {
                // WaitForCompletion blocks until the load finishes, so the result is ready for the
                // caller's checks.
                loaded = Addressables.LoadAssetAsync<GameObject>(key).WaitForCompletion();
            }
            catch (Exception e)
            {
                // Only the message is logged; loaded stays null and is cached below like any other
                // result.
                Preloader.Log.LogWarning($"Item display at address {key} failed to load: {e.Message}");
            }
            // A miss is remembered too, so a display the game doesn't have isn't retried
            // every time a body is set up again.
            loadedByKey[key] = loaded;
            return loaded;
        }

        // Runs before Shaman adds its custom Royal Capacitor arm display, which needs the
        // game's arm display in Shaman's display list. Returning false skips Shaman's method.
        private static bool ArmPrefix()
        {
            try
            {
                IDictionary<string, GameObject> prefabs = Prefabs();
                if (prefabs == null)
                {
                    Preloader.Log.LogWarning("Item displays: Shaman's display list is missing, so its custom Royal Capacitor arm display was skipped");
                    // With no list to hold the arm, Shaman's method is skipped rather than run
                    // without it.
                    return false;
                }

                // Already in the list: Shaman's own method can go ahead.
                if (prefabs.TryGetValue(ArmKey, out GameObject prev) && prev) return true;

                // Also reached when the key is present but holds a null or destroyed object; a
                // successful load then overwrites that entry.
                GameObject found = Load(ArmAddress);
                if (found)
                {
                    // Put where Shaman's own method looks for it.
                    prefabs[ArmKey] = found;
                    Preloader.Log.LogInfo("Item displays: loaded the Royal Capacitor arm (DisplayLightningArmRight) by its address for Shaman's custom arm display");
                    return true;
                }

                Preloader.Log.LogWarning("Item displays: the game's Royal Capacitor arm (DisplayLightningArmRight) wasn't found, so Shaman's custom arm display was skipped. Shaman still loads; only that one display is missing on it");
                // Returning false keeps Shaman's method from running without the arm it looks up.
                return false;
            }
            catch (Exception e)
            {
                Preloader.Log.LogError("Item displays: checking for the Royal Capacitor arm failed, so Shaman's custom arm display was skipped: " + e);
                // Any exception also skips Shaman's method rather than letting it run unchecked.
                return false;
            }
        }
    }
}
