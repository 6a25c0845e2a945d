/*
 * Entry point for the BepInEx preloader: Patch does nothing and TargetDLLs is empty, while Finish
 * creates the shared log source and hooks assembly loading. OnAssemblyLoad waits for the assembly
 * named ShamanMod. On the first match only, it applies ShamanFix unless CompatShield already makes
 * those changes, then applies DisplayFix and SkinFix, all on one Harmony instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using BepInEx.Logging;
using HarmonyLib;
using Mono.Cecil;
using LogManager = BepInEx.Logging.Logger;

namespace ShamanUnofficialPatch
{
    // A BepInEx preloader patcher. It rewrites no assembly itself; it only uses the
    // preloader's early start to wait for Shaman to be loaded and then patch it
    // with Harmony.
    public static class Preloader
    {
        /// <summary>
        /// One id for every patch, so they are all grouped under a single Harmony owner.
        /// </summary>
        internal const string HarmonyId = "shaman.unofficialpatch";

        /// <summary>The log source used by every part of the patch.</summary>
        internal static ManualLogSource Log;

        // Set once Shaman has been handled, so the patches are applied only once.
        private static int seen;

        public static void Patch(AssemblyDefinition assembly)
        {
            // No assembly is rewritten here; everything is done once Shaman is loaded.
        }

        public static void Finish()
        {
            // Log must be assigned before any OnAssemblyLoad call, since every fix logs through
            // it.
            Log = LogManager.CreateLogSource("Shaman Unofficial Patch");

            // Hooked before the scan below, so an assembly that loads in between is still seen;
            // the seen flag keeps a double sighting from patching twice.
            AppDomain.CurrentDomain.AssemblyLoad += (_, e) => OnAssemblyLoad(e.LoadedAssembly);
            // Anything already loaded before the event was hooked is checked too.
            foreach (Assembly asm in AppDomain.CurrentDomain.GetAssemblies()) OnAssemblyLoad(asm);
        }

        private static void OnAssemblyLoad(Assembly asm)
        {
            // Interlocked.Exchange sets seen to 1 and returns the old value, so only the first
            // matching call gets through, even if the event and the scan run on two threads at
            // once. A failure inside never resets it, so there is no retry.
            if (NameOf(asm) != "ShamanMod" || Interlocked.Exchange(ref seen, 1) != 0) return;
            try
            {
                Log.LogInfo($"Shaman found (assembly {asm.GetName().Version})");
                var harmony = new Harmony(HarmonyId);
                if (CompatShieldHandlesShaman())
                {
                    // CompatShield makes the same changes on the same methods, so they are
                    // left to it.
                    Log.LogInfo("CompatShield's ShamanModelFix is on and makes the body rename and model setup changes, so this patch leaves those two to it");
                }
                else
                {
                    ShamanFix.Apply(harmony, asm);
                }
                // DisplayFix and SkinFix are applied whether or not CompatShield took over
                // ShamanFix's changes.
                DisplayFix.Apply(harmony, asm);
                SkinFix.Apply(harmony);
            }
            catch (Exception e)
            {
                // An exception from one step also stops every step after it.
                Log.LogError("Not applied: " + e);
            }
        }

        // Whether CompatShield is loaded with its ShamanModelFix turned on. Its switch is
        // read when present; a CompatShield that has the fix but no readable switch
        // counts as on.
        private static bool CompatShieldHandlesShaman()
        {
            Assembly compat = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(
                a => NameOf(a) == "CompatShield");
            // Without CompatShield, or without its ShamanModelFix type, this patch makes those
            // changes itself.
            if (compat == null || compat.GetType("CompatShield.ShamanModelFix") == null) return false;
            FieldInfo f = compat.GetType("CompatShield.CompatShieldPatcher")
                ?.GetField("shamanModelFix",
                    BindingFlags.NonPublic | BindingFlags.Static);
            // Example: a shamanModelFix field of type int, or no field at all, counts as on and
            // skips ShamanFix; only a readable bool holding false returns false.
            return f == null || f.FieldType != typeof(bool) || (bool)f.GetValue(null);
        }

        private static string NameOf(Assembly asm)
        {
            // An assembly whose name can't be read gives null, which matches neither name checked
            // above.
            try { return asm.GetName().Name; } catch { return null; }
        }

        // No assembly is handed to the preloader; the fix is applied at load time through Harmony.
        public static IEnumerable<string> TargetDLLs { get; } = new string[0];
    }
}
