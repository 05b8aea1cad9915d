/*
 * Checks what loading all content packs produces for this plug-in: one survivor with its body,
 * master, display, skills, buffs and item. A second test checks that a tampered start-up manifest
 * stops the load. Each test starts its own host in a fresh temporary folder and stops it in a
 * finally block, so a failed assertion still shuts the host down.
 */
using System;
using System.IO;
using System.Linq;
using HostExample;
using RoR2;
using RoR2.ContentManagement;
using Xunit;

namespace FendaVel.Tests
{
    public class ContentTests
    {
        /// <summary>
        /// Each call creates a new randomly named folder under the temp path, so no two tests hand
        /// the host the same directory.
        /// </summary>
        static Host StartHost() => Host.Start(Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "delta-" + Path.GetRandomFileName())).FullName);

        [Fact]
        public void ProviderRegistersSurvivorWithItsSkills()
        {
            Host host = StartHost();
            try
            {
                ContentManager.LoadAll();
                ContentPack pack = ContentManager.allLoadedContentPacks.Single(p => p.identifier == CorePlugin.PluginGuid);
                SurvivorDef survivor = pack.survivorDefs.Single();
                Assert.Equal("DELTA_NAME", survivor.displayNameToken);
                Assert.Same(pack.bodyPrefabs.Single(), survivor.bodyPrefab);
                Assert.Same(survivor.bodyPrefab, pack.masterPrefabs.Single().GetComponent<CharacterMaster>().bodyPrefab);
                Assert.NotNull(survivor.displayPrefab);
                Assert.Equal(155f, survivor.bodyPrefab.GetComponent<CharacterBody>().baseMaxHealth);
                SkillLocator skills = survivor.bodyPrefab.GetComponent<SkillLocator>();
                // The skills are taken in primary, secondary, utility, special order, using the
                // first variant of each family, so the asserts below compare them by position.
                var slots = new[] { skills.primary, skills.secondary, skills.utility, skills.special }.Select(s => s.skillFamily.variants[0].skillDef).ToArray();
                Assert.Equal(new[] { typeof(DeltaPrimary), typeof(DeltaDodge), typeof(DeltaDreamWeapon), typeof(DeltaParry) }, slots.Select(d => d.activationState.stateType));
                Assert.Equal(new[] { "Weapon", "Body", "Body", "Weapon" }, slots.Select(d => d.activationStateMachineName));
                // slots[1] is the secondary skill, the dodge, which holds two charges.
                Assert.Equal(2, slots[1].baseMaxStock);
                Assert.Equal(6, pack.buffDefs.Count);
                Assert.Equal(ItemTier.Tier3, pack.itemDefs.Single().tier);
                Assert.Contains(typeof(DeltaCounter), pack.entityStateTypes);
            }
            finally { host.Stop(); }
        }

        [Fact]
        public void BrokenStartUpFileStopsTheLoadWithTheLoadersMessage()
        {
            // The manifest sits beside the built plug-in assembly, so this test edits a shared
            // file and has to put it back.
            string manifest = Path.Combine(Path.GetDirectoryName(typeof(CorePlugin).Assembly.Location), "Assets", "Audio", "voices.json");
            string original = File.ReadAllText(manifest);
            Host host = StartHost();
            try
            {
                // Putting a 0 right after every sha256 key's opening quote changes each hash while
                // the JSON stays valid.
                File.WriteAllText(manifest, original.Replace("\"sha256\":\"", "\"sha256\":\"0"));
                // The load must fail with exactly this exception type; the assert then checks that
                // the loader's own message is passed through.
                var error = Assert.Throws<InvalidDataException>(ContentManager.LoadAll);
                Assert.StartsWith("Original voice identity/hash mismatch", error.Message);
            }
            finally { File.WriteAllText(manifest, original); host.Stop(); }
        }
    }
}
