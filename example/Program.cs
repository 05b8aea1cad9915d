// The host example: does the loader's and the game's part and no more. It creates the plug-in the way the loader
// does, lets the game load its language (and, with the word "content", its content), then stops the plug-in.
using System;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using FendaVel;
using RoR2;
using RoR2.ContentManagement;

namespace HostExample
{
    /// <summary>
    /// Start sets the config path and creates the plug-in; ConfigFile and Stop rely on both.
    /// </summary>
    public sealed class Host
    {
        public CorePlugin Plugin { get; private set; }
        /// <summary>
        /// Reads BepInEx.Paths.ConfigPath on every access, so it names the intended file only after
        /// Start has set that path.
        /// </summary>
        public string ConfigFile => Path.Combine(BepInEx.Paths.ConfigPath, CorePlugin.PluginGuid + ".cfg");

        // The loader's part: a kept object carrying the plug-in, so its Awake runs; then the game's language load.
        public static Host Start(string configDirectory)
        {
            // The directory is set and created before the plug-in loads, so anything placed under
            // the config path during loading has a folder to go to.
            BepInEx.Paths.ConfigPath = configDirectory;
            Directory.CreateDirectory(configDirectory);
            var host = new Host { Plugin = Chainloader.LoadPlugin<CorePlugin>() };
            Language.Init("en");
            return host;
        }

        /// <summary>
        /// Main reads the installed hooks again after this, to show what destroying the plug-in
        /// removed.
        /// </summary>
        public void Stop() => UnityEngine.Object.DestroyImmediate(Plugin.gameObject);
    }

    public static class Program
    {
        /// <summary>
        /// Returns 1 when content loading throws, after stopping the plug-in as on the normal path,
        /// and 0 otherwise.
        /// </summary>
        public static int Main(string[] args)
        {
            string configDirectory = Path.Combine(Environment.CurrentDirectory, "config");
            Console.WriteLine("== loader starts the plug-in (config in " + configDirectory + ")");
            Host host = Host.Start(configDirectory);
            string[] settings = File.ReadAllLines(host.ConfigFile);
            // A line counts as a setting when it contains " = ", so "Key = Value" counts while
            // comments and blank lines do not. The next line lists these together with "[section]"
            // headers.
            Console.WriteLine("== settings file " + host.ConfigFile + ": " + settings.Count(l => l.Contains(" = ")) + " settings");
            foreach (string line in settings.Where(l => l.StartsWith("[") || l.Contains(" = "))) Console.WriteLine("   " + line);
            Console.WriteLine("== game language: DELTA_* tokens");
            // The tokens are sorted so that the listing order does not depend on dictionary order.
            foreach (string token in CorePlugin.Tokens.Keys.OrderBy(t => t)) Console.WriteLine("   " + token + " = " + Language.GetString(token));
            Console.WriteLine("== game collects and loads content");
            try { ContentManager.LoadAll(); }
            catch (Exception error) { Console.WriteLine("== content load stopped: " + error.GetBaseException().Message); host.Stop(); return 1; }
            // First throws if no loaded pack has the plug-in's GUID as its identifier.
            PrintContent(ContentManager.allLoadedContentPacks.First(p => p.identifier == CorePlugin.PluginGuid));
            Play.Show(args, Console.Out);
            // Each hook is printed as its key and count, for example "name x2".
            Console.WriteLine("== hooks installed: " + string.Join(", ", On.Hooks.Installed().Select(h => h.Key + " x" + h.Value)));
            host.Stop();
            Console.WriteLine("== plug-in destroyed; hooks installed: " + On.Hooks.Installed().Count);
            return 0;
        }

        static void PrintContent(ContentPack pack)
        {
            // The master list shows every master prefab in the pack, not one tied to this
            // survivor. A missing unlockable prints "none".
            foreach (SurvivorDef survivor in pack.survivorDefs)
                Console.WriteLine($"   survivor {survivor.cachedName} \"{Language.GetString(survivor.displayNameToken)}\": body {survivor.bodyPrefab.name}, master {string.Join(",", pack.masterPrefabs.Select(m => m.name))}, display {survivor.displayPrefab.name}, sort {survivor.desiredSortPosition}, hidden {survivor.hidden}, unlockable {(survivor.unlockableDef ? survivor.unlockableDef.cachedName : "none")}");
            foreach (UnityEngine.GameObject prefab in pack.bodyPrefabs)
            {
                // Assumes each body prefab has both a CharacterBody and a SkillLocator.
                CharacterBody body = prefab.GetComponent<CharacterBody>();
                Console.WriteLine($"   body {prefab.name}: health {body.baseMaxHealth} (+{body.levelMaxHealth}/level), damage {body.baseDamage}, armour {body.baseArmor}, speed {body.baseMoveSpeed}, jumps {body.baseJumpCount}, crit {body.baseCrit}");
                SkillLocator skills = prefab.GetComponent<SkillLocator>();
                foreach (var (slot, skill) in new[] { ("primary", skills.primary), ("secondary", skills.secondary), ("utility", skills.utility), ("special", skills.special) })
                {
                    // Only the first variant of each slot's skill family is shown.
                    var def = skill.skillFamily.variants[0].skillDef;
                    Console.WriteLine($"   {slot}: {def.skillName} ({def.GetType().Name}) state {def.activationState.stateType.Name} on {def.activationStateMachineName}, cooldown {def.baseRechargeInterval} s, stocks {def.baseMaxStock}");
                }
            }
            // The flags are appended only when set, giving for example "Name stacking debuff".
            Console.WriteLine("   buffs: " + string.Join(", ", pack.buffDefs.Select(b => $"{b.name}{(b.canStack ? " stacking" : "")}{(b.isDebuff ? " debuff" : "")}")));
            Console.WriteLine("   unlockables: " + string.Join(", ", pack.unlockableDefs.Select(u => u.cachedName)));
            Console.WriteLine("   items: " + string.Join(", ", pack.itemDefs.Select(i => i.name + " " + i.tier)));
            Console.WriteLine("   effects: " + string.Join(", ", pack.effectDefs.Select(e => e.prefab.name)));
            Console.WriteLine("   entity states: " + string.Join(", ", pack.entityStateTypes.Select(t => t.Name)));
        }
    }
}
