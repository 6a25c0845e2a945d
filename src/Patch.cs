/*
 * Applies three loader-time changes to the Shaman add-on and the game through Harmony. ShamanFix
 * finds Prefabs methods by reflection and prefixes CreateBodyPrefab so clashing body names are
 * renamed. It also has FieldToPropertyReEmit build a copy of SetupCharacterModel that uses the
 * invisibilityCount property setter, then rewrites that method's two call sites to use the copy.
 * SkinFix postfixes SkinDef.ApplyAsync so the enumerator it returns is wrapped by
 * SkinBones.Follow. That wrapper trims the body renderer's bones while the second-skin mesh is set
 * and restores them when the mesh changes back.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace ShamanUnofficialPatch
{
    internal static class ShamanFix
    {
        /// <summary>
        /// Reflection lookups with these flags see public and non-public, static and instance
        /// members alike.
        /// </summary>
        private const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;

        /// <summary>
        /// A body whose bodyName is in this set is registered as "Shaman" plus its name, so
        /// "AcolyteBody" becomes "ShamanAcolyteBody".
        /// </summary>
        internal static readonly HashSet<string> ClashingBodies = new HashSet<string> { "AcolyteBody" };

        /// <summary>
        /// Harmony patch methods are static and get no context, so Apply leaves what they need in
        /// these fields before patching.
        /// </summary>
        private static FieldInfo bodyNameField;
        private static MethodInfo original;
        private static MethodInfo rebuilt;
        /// <summary>
        /// Reset before patching and raised by RedirectTranspiler for each call site it rewrites,
        /// so ApplyRebuild can check the total afterwards.
        /// </summary>
        private static int redirected;

        public static void Apply(Harmony h, Assembly shaman)
        {
            var prefabs = shaman.GetType("ShamanMod.Modules.Prefabs");
            if (prefabs == null)
            {
                Preloader.Log.LogWarning("ShamanMod.Modules.Prefabs not found (a different Shaman version?), so nothing was changed");
                return;
            }

            // Read once and shared by both changes. Each change catches its own exceptions, so one
            // can fail while the other still applies.
            var methods = prefabs.GetMethods(Any);
            ApplyRename(h, methods);
            ApplyRebuild(h, shaman, methods);
        }

        private static void ApplyRename(Harmony h, MethodInfo[] methods)
        {
            try
            {
                // BodyInfo is an add-on type this code doesn't reference, so the third parameter
                // is matched by its type name.
                var create = methods.FirstOrDefault(m =>
                    m.Name == "CreateBodyPrefab" && m.GetParameters().Length == 3 &&
                    m.GetParameters()[0].ParameterType == typeof(string) &&
                    m.GetParameters()[1].ParameterType == typeof(string) &&
                    m.GetParameters()[2].ParameterType.Name == "BodyInfo");

                bodyNameField = create?.GetParameters()[2].ParameterType.GetField("bodyName", Any);
                if (create == null || bodyNameField == null || bodyNameField.FieldType != typeof(string))
                {
                    Preloader.Log.LogWarning("Body rename not applied: Prefabs.CreateBodyPrefab(string, string, BodyInfo) or BodyInfo.bodyName not found (a different Shaman version?). Its AcolyteBody will clash with the game's own and stall loading at 99%");
                    return;
                }

                // Harmony binds prefix arguments by parameter name, so RenamePrefix's bodyInfo
                // must match the name of CreateBodyPrefab's BodyInfo parameter.
                h.Patch(create, prefix: M("RenamePrefix"));
                Preloader.Log.LogInfo("Body rename ready: a Shaman body named like one of the game's own (AcolyteBody) will be registered as Shaman<name>");
            }
            catch (Exception e)
            {
                Preloader.Log.LogError("Body rename failed to apply: " + e);
            }
        }

        private static void ApplyRebuild(Harmony h, Assembly shaman, MethodInfo[] methods)
        {
            try
            {
                // The two-parameter overload is the one rebuilt. The one-parameter overload and
                // InitializeCharacterModel are patched only so that their calls to it go to the
                // copy.
                original = methods.FirstOrDefault(m => m.Name == "SetupCharacterModel" && m.GetParameters().Length == 2);
                var overload = methods.FirstOrDefault(m => m.Name == "SetupCharacterModel" && m.GetParameters().Length == 1);
                var baseClass = shaman.GetType("ShamanMod.Modules.Characters.CharacterBase");
                var initialize = baseClass?.GetMethod("InitializeCharacterModel", Any);
                if (original == null || overload == null || initialize == null)
                {
                    Preloader.Log.LogWarning("Model setup not changed: Prefabs.SetupCharacterModel or CharacterBase.InitializeCharacterModel not found (a different Shaman version?)");
                    return;
                }

                var characterModel = Type.GetType("RoR2.CharacterModel, RoR2");
                // Passing true also returns a non-public setter. The rebuilt method is only
                // created when a one-argument setter exists.
                var setter = characterModel?.GetProperty("invisibilityCount", Any)?.GetSetMethod(true);
                if (setter == null || setter.GetParameters().Length != 1)
                {
                    Preloader.Log.LogWarning("Model setup not changed: the game has no CharacterModel.invisibilityCount property setter (game updated?)");
                    return;
                }

                // Location can be empty for an assembly loaded from bytes. The fallback takes the
                // first ShamanMod.dll under the plugin folder, and may leave path null.
                var path = shaman.Location;
                if (string.IsNullOrEmpty(path) || !File.Exists(path))
                {
                    path = Directory.GetFiles(Paths.PluginPath, "ShamanMod.dll", SearchOption.AllDirectories).FirstOrDefault();
                }

                string why;
                bool notNeeded;
                // notNeeded means the method no longer writes the old field, so there is nothing
                // to change. Otherwise a null result comes with the reason in why.
                rebuilt = FieldToPropertyReEmit.Build(original, path, "RoR2.CharacterModel", "invisibilityCount", setter, out why, out notNeeded);
                if (notNeeded)
                {
                    Preloader.Log.LogInfo("Model setup needs no change: this Shaman no longer writes the old invisibilityCount field");
                    return;
                }
                if (rebuilt == null)
                {
                    Preloader.Log.LogWarning("Model setup not changed: " + why);
                    return;
                }

                redirected = 0;
                // Harmony runs the transpiler while Patch runs, so redirected already holds both
                // counts when the check below reads it.
                h.Patch(initialize, transpiler: M("RedirectTranspiler"));
                h.Patch(overload, transpiler: M("RedirectTranspiler"));
                if (redirected == 2)
                {
                    Preloader.Log.LogInfo("Model setup changed: Shaman now sets invisibilityCount through the game's property, so the Shaman and its Acolytes can load");
                }
                else
                {
                    Preloader.Log.LogWarning($"Model setup only partly changed: {redirected} of 2 call sites found (a different Shaman version?)");
                }
            }
            catch (Exception e)
            {
                Preloader.Log.LogError("Model setup change failed to apply: " + e);
            }
        }

        /// <summary>
        /// Finds patch methods only among ShamanFix's static non-public methods.
        /// </summary>
        private static HarmonyMethod M(string name) =>
            new HarmonyMethod(typeof(ShamanFix).GetMethod(name, BindingFlags.Static | BindingFlags.NonPublic));

        /// <summary>Renames a Shaman body whose name clashes with one of the game's own before it is registered.</summary>
        private static void RenamePrefix(object bodyInfo)
        {
            try
            {
                if (bodyInfo == null || bodyNameField == null)
                {
                    return;
                }

                // A missing, non-string or unlisted name leaves BodyInfo untouched.
                if (!(bodyNameField.GetValue(bodyInfo) is string name) || !ClashingBodies.Contains(name))
                {
                    return;
                }

                bodyNameField.SetValue(bodyInfo, "Shaman" + name);
                Preloader.Log.LogInfo($"Registered Shaman's '{name}' as 'Shaman{name}' (the game has its own {name})");
            }
            catch (Exception e)
            {
                // The exception is logged and not rethrown, so CreateBodyPrefab still runs with
                // the name it was given.
                Preloader.Log.LogError("Renaming a clashing body failed: " + e);
            }
        }

        private static IEnumerable<CodeInstruction> RedirectTranspiler(IEnumerable<CodeInstruction> instructions)
        {
            var list = instructions.ToList();
            // Without a rebuilt method the instructions go back unchanged.
            if (rebuilt == null || original == null)
            {
                return list;
            }

            foreach (var ins in list)
            {
                // Methods are compared by metadata token and module rather than by reference, so a
                // different MethodInfo instance for the same method still matches.
                if ((ins.opcode != OpCodes.Call && ins.opcode != OpCodes.Callvirt) ||
                    !(ins.operand is MethodInfo called) || called.MetadataToken != original.MetadataToken || called.Module != original.Module)
                {
                    continue;
                }

                // Both call and callvirt become a plain call to the rebuilt method, with the
                // arguments already on the stack left as they are.
                ins.opcode = OpCodes.Call;
                ins.operand = rebuilt;
                redirected++;
            }

            return list;
        }
    }

    /// <summary>
    /// Switches the bone array of the Shaman body renderer between the full set and the set the
    /// second-skin mesh was built for.
    /// </summary>
    internal static class SkinBones
    {
        private const string BodyPart = "shaman";
        private const string SecondSkinMesh = "shamanMasteryMesh";

        /// <summary>
        /// Ten bones, present on the body, that the second-skin mesh leaves out. LeaveOutExtraBones
        /// expects exactly this many to match.
        /// </summary>
        private static readonly HashSet<string> NotInSecondSkin = new HashSet<string>
        {
            "Pupil", "StaffOrb",
            "Coat1.L", "Coat2.L", "Coat3.L", "Coat4.L",
            "Coat1.R", "Coat2.R", "Coat3.R", "Coat4.R",
        };

        /// <summary>
        /// Keyed by renderer instance ID, it holds the full Transform[] while that renderer is
        /// trimmed. Having a key is how Match knows the renderer is trimmed.
        /// </summary>
        private static readonly Dictionary<int, Transform[]> originals = new Dictionary<int, Transform[]>();
        private static bool logged;
        private static bool warned;

        public static SkinnedMeshRenderer BodyOf(GameObject model)
        {
            // Unity's bool conversion also treats a destroyed object as missing.
            var part = model ? model.transform.Find(BodyPart) : null;
            return part ? part.GetComponent<SkinnedMeshRenderer>() : null;
        }

        /// <summary>
        /// Yields the same values as the game's enumerator, but calls Match after every step, the
        /// last one included. This catches the mesh change whenever it happens during skin
        /// application.
        /// </summary>
        public static IEnumerator Follow(IEnumerator game, SkinnedMeshRenderer body)
        {
            while (true)
            {
                var next = game.MoveNext();
                Match(body);
                if (!next)
                {
                    yield break;
                }
                yield return game.Current;
            }
        }

        /// <summary>
        /// Compares the current mesh with the trimmed state. Second mesh and not yet trimmed means
        /// trim. Any other mesh while trimmed means restore the saved bones. Anything else is left
        /// alone.
        /// </summary>
        public static void Match(SkinnedMeshRenderer body)
        {
            try
            {
                if (!body)
                {
                    return;
                }

                var mesh = body.sharedMesh;
                var secondSkin = mesh && mesh.name == SecondSkinMesh;
                var id = body.GetInstanceID();
                if (secondSkin == originals.ContainsKey(id))
                {
                    return;
                }

                if (secondSkin)
                {
                    LeaveOutExtraBones(body, id, mesh);
                }
                else
                {
                    body.bones = originals[id];
                    originals.Remove(id);
                }
            }
            catch (Exception e)
            {
                Warn("matching the bones failed: " + e);
            }
        }

        private static void LeaveOutExtraBones(SkinnedMeshRenderer body, int id, Mesh mesh)
        {
            var current = body.bones;
            // Null bones are kept. Only named bones in NotInSecondSkin are dropped.
            var kept = Array.FindAll(current, b => !b || !NotInSecondSkin.Contains(b.name));
            var forMesh = mesh.bindposes.Length;
            // Nothing to do if no listed bone is present, or if the mesh already has one bindpose
            // per bone.
            if (kept.Length == current.Length || forMesh == current.Length)
            {
                return;
            }

            // The change is made only if exactly the ten listed bones were dropped and the mesh
            // has no bindposes or one per kept bone. For example, 60 bones on the body, 50 kept
            // and 50 bindposes is trimmed, but 49 bindposes is not.
            if (current.Length - kept.Length != NotInSecondSkin.Count || (forMesh != 0 && forMesh != kept.Length))
            {
                Warn($"not changed, its bones aren't the ones expected (a different Shaman version?): {current.Length} on the body, " +
                     $"{kept.Length} kept, {forMesh} in the mesh");
                return;
            }

            // Pruned before adding, so entries for destroyed models don't build up.
            ForgetRemovedModels();
            // The full array is saved before it is replaced, so Match can put it back later.
            originals[id] = current;
            body.bones = kept;
            if (!logged)
            {
                logged = true;
                Preloader.Log.LogInfo($"Second skin: using {kept.Length} of the body's {current.Length} bones (its mesh has {forMesh})");
            }
        }

        /// <summary>Drops the saved bones of any model that's since been destroyed, so they can't point at it or grow.</summary>
        private static void ForgetRemovedModels()
        {
            foreach (var id in new List<int>(originals.Keys))
            {
                // A destroyed first bone is taken to mean the model is gone.
                if (!originals[id][0])
                {
                    originals.Remove(id);
                }
            }
        }

        /// <summary>
        /// Only the first warning is logged, so a problem that repeats on every skin step doesn't
        /// flood the log.
        /// </summary>
        private static void Warn(string what)
        {
            if (warned)
            {
                return;
            }
            warned = true;
            Preloader.Log.LogWarning("Second skin: " + what);
        }
    }

    internal static class SkinFix
    {
        public static void Apply(Harmony h)
        {
            try
            {
                // GetMethods() without flags lists only public methods. The candidate must return
                // IEnumerator and take a GameObject named modelObject, which the postfix binds by
                // that name.
                var applies = typeof(RoR2.SkinDef).GetMethods().Where(m =>
                    m.Name == "ApplyAsync" && m.ReturnType == typeof(IEnumerator) &&
                    m.GetParameters().Any(p => p.Name == "modelObject" && p.ParameterType == typeof(GameObject))).ToArray();

                // Zero or several matches leave the game's skin code unpatched.
                if (applies.Length != 1)
                {
                    Preloader.Log.LogWarning($"Second skin not changed: expected one SkinDef.ApplyAsync(modelObject, ...), found {applies.Length} (a different game version?)");
                    return;
                }

                h.Patch(applies[0], postfix: new HarmonyMethod(AccessTools.Method(typeof(SkinFix), nameof(ApplyPostfix))));
                Preloader.Log.LogInfo("Second skin ready: Shaman's second skin will use the bones its mesh was made for");
            }
            catch (Exception e)
            {
                Preloader.Log.LogError("Second skin change failed to apply: " + e);
            }
        }

        /// <summary>
        /// __result is the enumerator ApplyAsync returned. Swapping it here means the caller
        /// iterates the wrapper. If there is no Shaman body, the game's enumerator is left as it
        /// is.
        /// </summary>
        private static void ApplyPostfix(GameObject modelObject, ref IEnumerator __result)
        {
            var body = SkinBones.BodyOf(modelObject);
            if (body && __result != null)
            {
                __result = SkinBones.Follow(__result, body);
            }
        }
    }
}
