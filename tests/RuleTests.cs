/*
 * Tests two pieces in process: FieldToPropertyReEmit.Build, which rebuilds a Counter method so
 * that its stores to field go to Property's setter, and Shaman's display loading once
 * Preloader.Finish has run. The display test registers its own body and keys in
 * Addressables.Assets, a static table that keeps them for the rest of the test process.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using RoR2;
using UnityEngine;
using UnityEngine.AddressableAssets;
using Xunit;

namespace ShamanUnofficialPatch.Tests
{
    /// <summary>
    /// field and Property are separate stores, so after a call the pair shows which of them the
    /// method wrote.
    /// </summary>
    public class Counter
    {
        public int field;

        public int Property { get; set; }

        public static void Store(Counter counter, int value) => counter.field = value;

        public static int Read(Counter counter) => counter.field;

        /// <summary>
        /// The argument changes before the store, so a rebuilt copy must keep that step: 7 arrives
        /// in Property as 8.
        /// </summary>
        public void Next(int value)
        {
            value++;
            field = value;
        }
    }

    public class RuleTests
    {
        private const BindingFlags Internal = BindingFlags.Static | BindingFlags.NonPublic;

        /// <summary>
        /// path names the assembly file Build works from; when it is missing, Build returns no
        /// method and a reason.
        /// </summary>
        private static MethodInfo Build(string method, string path, out string why, out bool notNeeded) =>
            FieldToPropertyReEmit.Build(typeof(Counter).GetMethod(method), path, typeof(Counter).FullName, "field",
                typeof(Counter).GetProperty("Property").SetMethod, out why, out notNeeded);

        [Fact]
        public void RebuiltMethodSetsThePropertyInsteadOfTheField()
        {
            string here = typeof(Counter).Assembly.Location;
            var counter = new Counter();
            Build("Store", here, out string why, out _).Invoke(null, new object[] { counter, 7 });
            Assert.Null(why);
            Assert.Equal((0, 7), (counter.field, counter.Property));
            // An instance method's copy takes the instance first, and its own argument after it.
            Build("Next", here, out why, out _).Invoke(null, new object[] { counter, 7 });
            Assert.Equal((0, 8), (counter.field, counter.Property));

            // Read only loads the field: Build returns no method, sets notNeeded and gives no
            // reason.
            Assert.Null(Build("Read", here, out why, out bool notNeeded));
            Assert.True(notNeeded);
            Assert.Null(why);

            Assert.Null(Build("Store", Path.Combine(AppContext.BaseDirectory, "missing.dll"), out why, out notNeeded));
            Assert.False(notNeeded);
            Assert.Equal("the installed ShamanMod.dll was not found", why);
        }

        [Fact]
        public void DisplaysKeepTheFirstOfOneNameAndTheArmIsSkippedWithoutTheGames()
        {
            // A game body whose rules give Shaman DisplayFoo, then two displays named DISPLAYFOO and
            // displaybar by address, and DisplayBar, and no Royal Capacitor arm anywhere.
            GameObject foo = new GameObject("DisplayFoo"), bar = new GameObject("displaybar");
            var model = new GameObject("mdlTest");
            model.AddComponent<CharacterModel>().itemDisplayRuleSet = new ItemDisplayRuleSet
            {
                keyAssetRuleGroups = new[]
                {
                    new ItemDisplayRuleSet.KeyAssetRuleGroup
                    {
                        displayRuleGroup = new DisplayRuleGroup
                        {
                            rules = new[]
                            {
                                new ItemDisplayRule { followerPrefab = foo },
                                ByAddress(new GameObject("DISPLAYFOO")), ByAddress(bar), ByAddress(new GameObject("DisplayBar")),
                            },
                        },
                    },
                },
            };
            var body = new GameObject("TestBody");
            body.AddComponent<ModelLocator>().modelTransform = model.transform;
            // PopulateDisplaysFromBody loads Prefabs/CharacterBodies/ plus the body name, so this
            // key makes TestBody found.
            Addressables.Assets["Prefabs/CharacterBodies/TestBody"] = body;

            // Shaman is loaded before the patcher starts, so its start finds it among the loaded assemblies.
            Assembly shaman = Assembly.LoadFrom(Path.Combine(JobTests.ExampleFolder, "plugins", "ShamanMod.dll"));
            Preloader.Finish();
            Type displays = shaman.GetType("ShamanMod.Modules.ItemDisplays");
            displays.GetMethod("PopulateDisplaysFromBody", Internal).Invoke(null, new object[] { "TestBody" });
            var prefabs = (Dictionary<string, GameObject>)displays.GetField("itemDisplayPrefabs", Internal).GetValue(null);
            // Names are lower-cased before the check: foo takes displayfoo first, so DISPLAYFOO is
            // passed over; bar takes displaybar, and DisplayBar, lower-cased to the same key,
            // leaves bar in place.
            Assert.Same(foo, prefabs["displayfoo"]);
            Assert.Same(bar, prefabs["displaybar"]);

            // No asset is registered at the arm's address and the body's rules hold none, yet the
            // call must not throw.
            displays.GetMethod("AddCustomLightningArm", Internal).Invoke(null, null);
            Assert.Equal(new[] { "displayfoo", "displaybar" }, prefabs.Keys);
        }

        private static ItemDisplayRule ByAddress(GameObject display)
        {
            // A new GUID per rule keeps the keys apart, and its hyphenated form passes
            // RuntimeKeyIsValid's Guid.TryParse.
            string key = Guid.NewGuid().ToString();
            Addressables.Assets[key] = display;
            return new ItemDisplayRule { followerPrefabAddress = new AssetReferenceGameObject(key) };
        }
    }
}
