/*
 * Runs the built example as a separate dotnet process, once with its plugins folder and once with
 * plugins-compatshield, and checks the console lines it prints. Each run's output is kept in a
 * Lazy, so the tests reading one run share a single process, started when a test first reads it. A
 * run with a nonzero exit code fails whichever test started it.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace ShamanUnofficialPatch.Tests
{
    // Each job of the patcher, through the example as a user runs it.
    public class JobTests
    {
        // The example's build, beside this one: tests/bin/<configuration>/net10.0 becomes example/bin/...
        internal static readonly string ExampleFolder = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../example",
            Path.GetRelativePath(Path.Combine(AppContext.BaseDirectory, "../../.."), AppContext.BaseDirectory)));

        private static readonly Lazy<string> Alone = new Lazy<string>(() => Run("plugins"));
        private static readonly Lazy<string> WithCompatShield = new Lazy<string>(() => Run("plugins-compatshield"));

        private static string Run(string plugins)
        {
            var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
            start.ArgumentList.Add(Path.Combine(ExampleFolder, "Example.dll"));
            // The folder name becomes the example's first argument, which it joins to its own
            // folder as the plugins path.
            start.ArgumentList.Add(plugins);
            using Process example = Process.Start(start);
            // Reading to the end before waiting keeps the child from blocking on a full output
            // pipe while this process waits for it to exit.
            string output = example.StandardOutput.ReadToEnd();
            example.WaitForExit();
            Assert.Equal(0, example.ExitCode);
            return output;
        }

        [Fact]
        public void StartPatchesOnceWhenShamanLoads()
        {
            Assert.Single(Alone.Value.Split('\n'), l => l.StartsWith("[Info: Shaman Unofficial Patch] Shaman found"));
            Assert.DoesNotContain("[Error", Alone.Value);
        }

        [Fact]
        public void CompatShieldTakesRenameAndModelSetupOnly()
        {
            string output = WithCompatShield.Value;
            Assert.Contains("CompatShield's ShamanModelFix is on", output);
            Assert.DoesNotContain("Body rename ready", output);
            // With CompatShield's fix on, ShamanBody gets no CharacterModel here, while the
            // display and skin lines match the run without it.
            Assert.Contains("Body ShamanBody: has no CharacterModel", output);
            Assert.Contains("Shaman's displays: displaysyringe, displaybehemoth, displaybear, displaylightningarmright, displaylightningarmcustom", output);
            // The second skin's mesh has 15 − 10 = 5 bindposes, and the renderer is expected to
            // end with that many bones.
            Assert.Contains("Skin shamanMasteryMesh: the body renderer has 5 bones", output);
        }

        [Fact]
        public void ClashingBodyIsRenamedAndOthersKeepTheirName()
        {
            Assert.Contains("Body ShamanBody:", Alone.Value);
            // Shaman names its Acolyte AcolyteBody; the run must show it as ShamanAcolyteBody
            // while ShamanBody keeps its name.
            Assert.Contains("Body ShamanAcolyteBody:", Alone.Value);
        }

        [Fact]
        public void ModelSetupLoadsShamansCharacters()
        {
            Assert.Contains("Body ShamanBody: has its CharacterModel", Alone.Value);
            Assert.Contains("Body ShamanAcolyteBody: has its CharacterModel", Alone.Value);
        }

        [Fact]
        public void DisplaysKnownByAValidAddressAreAdded()
        {
            Assert.Contains("Shaman's displays: displaysyringe, displaybehemoth, displaybear,", Alone.Value);
            // Of the four address-only rules the example registers, the three with GUID keys are
            // counted: DisplayBehemoth and DisplayBear load, the GUID with no asset fails, and
            // DisplayOldBear's key is not a GUID.
            Assert.Contains("3 of the game's rules have only an address; added 2 display(s) to Shaman's list, 1 failed to load", Alone.Value);
        }

        [Fact]
        public void ArmIsLoadedByItsAddressForShamansOwnArm()
        {
            Assert.Contains("loaded the Royal Capacitor arm", Alone.Value);
            Assert.Contains("displaylightningarmright, displaylightningarmcustom", Alone.Value);
        }

        [Fact]
        public void SecondSkinUsesItsBonesAndTheDefaultSkinGetsThemBack()
        {
            Assert.Contains("Skin shamanMasteryMesh: the body renderer has 5 bones", Alone.Value);
            // After the second skin, the default skin's 15 bindposes give the renderer 15 bones
            // again.
            Assert.Contains("Skin shamanMesh: the body renderer has 15 bones", Alone.Value);
        }
    }
}
