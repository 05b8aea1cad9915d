/*
 * Starts a host on a fresh temporary config directory, then checks the bound settings, the hooks
 * and the localized tokens, and checks that stopping the host restores the earlier hook counts. A
 * second test checks that an older saved charge-hold value is rewritten when loaded. Tests run one
 * at a time because they compare process-wide hook counts and static settings.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using FendaVel;
using HostExample;
using RoR2;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FendaVel.Tests
{
    public class StartTests
    {
        /// <summary>
        /// Each call creates a uniquely named temp directory, so no config file carries over
        /// between tests.
        /// </summary>
        static string NewConfigDirectory() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "delta-" + Path.GetRandomFileName())).FullName;

        [Fact]
        public void AwakeBindsSettingsHooksAndTokensAndOnDestroyUndoesThem()
        {
            // Each hook is checked against this snapshot plus one, so hooks installed before the
            // test don't affect the checks.
            var before = On.Hooks.Installed();
            Host host = Host.Start(NewConfigDirectory());
            try
            {
                string[] lines = File.ReadAllLines(host.ConfigFile);
                Assert.Equal(52, lines.Count(l => l.Contains(" = ")));
                var hooks = On.Hooks.Installed();
                foreach (string hook in new[] { "On.RoR2.Language.LoadStrings", "On.RoR2.HealthComponent.TakeDamageProcess", "On.RoR2.CharacterBody.RecalculateStats", "On.RoR2.HealthComponent.GetBarrierDecayRate", "On.RoR2.GlobalEventManager.OnHitEnemy" })
                    Assert.Equal(before.GetValueOrDefault(hook) + 1, hooks.GetValueOrDefault(hook));
                Assert.Equal("狂热蓝调Δ", Language.GetString("DELTA_NAME"));
                Assert.Equal("孪星之徽", Language.GetString("DELTA_CHROMATIC_FINALE_NAME"));
            }
            finally { host.Stop(); }
            Assert.Equal(before, On.Hooks.Installed());
        }

        [Fact]
        public void ChargeHoldOfOldFilesIsMigrated()
        {
            string directory = NewConfigDirectory();
            File.WriteAllText(Path.Combine(directory, CorePlugin.PluginGuid + ".cfg"), "[RoR2适配]\n双满长按普攻蓄力秒 = 0.35\n普攻断连秒 = 2\n");
            Host host = Host.Start(directory);
            try
            {
                // The old 0.35 is not kept. It loads as 0.6333333, checked to five decimal places,
                // and the new value is saved back to the file.
                Assert.Equal(.6333333f, CorePlugin.ChargeHold.Value, 5);
                // An unrelated key in the same old file keeps its value.
                Assert.Equal(2f, CorePlugin.ComboTimeout.Value);
                Assert.Contains(File.ReadAllLines(host.ConfigFile), l => l == "双满长按普攻蓄力秒 = 0.6333333");
            }
            finally { host.Stop(); }
        }
    }
}
