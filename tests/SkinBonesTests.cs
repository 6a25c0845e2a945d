using System;
using System.IO;
using System.Linq;
using RoR2;
using UnityEngine;
using Xunit;

// The log is the console, which the tests read, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ShamanUnofficialPatch.Tests
{
    public class SkinBonesTests
    {
        private static readonly string[] Listed =
            { "Pupil", "StaffOrb", "Coat1.L", "Coat2.L", "Coat3.L", "Coat4.L", "Coat1.R", "Coat2.R", "Coat3.R", "Coat4.R" };

        // A model with the "shaman" body renderer, its 15 bones and its default mesh, and two skins:
        // the default one and the second one, whose mesh has the given number of bindposes.
        private static (GameObject model, SkinnedMeshRenderer body, SkinDef first, SkinDef second) Model(int secondBindposes)
        {
            var model = new GameObject("mdlShaman");
            var body = new GameObject("shaman").AddComponent<SkinnedMeshRenderer>();
            body.transform.parent = model.transform;
            body.bones = Listed.Concat(new[] { "Root", "Spine", "Head", "Hand.L", "Hand.R" })
                .Select(n => new GameObject(n).transform).ToArray();
            SkinDef first = Skin("shamanMesh", 15), second = Skin("shamanMasteryMesh", secondBindposes);
            body.sharedMesh = first.meshReplacements[0].mesh;
            return (model, body, first, second);
        }

        private static SkinDef Skin(string mesh, int bindposes) => new SkinDef
        {
            meshReplacements = new[]
            {
                new SkinDef.MeshReplacement { rendererPath = "shaman", mesh = new Mesh { name = mesh, bindposes = new Matrix4x4[bindposes] } },
            },
        };

        private static void Apply(SkinDef skin, GameObject model, SkinnedMeshRenderer body)
        {
            var run = SkinBones.Follow(skin.ApplyAsync(model), body);
            while (run.MoveNext())
            {
            }
        }

        [Fact]
        public void SecondSkinLeavesOutTheListedBonesOnlyWhenTheyFit()
        {
            Preloader.Log ??= BepInEx.Logging.Logger.CreateLogSource("Shaman Unofficial Patch");
            var log = new StringWriter();
            Console.SetOut(log);

            var (model, body, first, second) = Model(5);
            Transform[] full = body.bones;
            Apply(second, model, body);
            Assert.Equal(5, body.bones.Length);
            Assert.DoesNotContain(body.bones, b => Listed.Contains(b.name));
            Apply(first, model, body);
            Assert.Same(full, body.bones);

            // A second-skin mesh whose bindposes match neither the body nor the kept bones.
            var (other, otherBody, _, misfit) = Model(4);
            Apply(misfit, other, otherBody);
            Apply(misfit, other, otherBody);
            Assert.Equal(15, otherBody.bones.Length);
            Assert.Single(log.ToString().Split('\n'), l => l.Contains("[Warning") && l.Contains("bones aren't the ones expected"));
        }
    }
}
