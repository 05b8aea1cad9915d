// The host example: does the loader's and the game's part and no more. It creates the plug-in the way the loader
// does, lets the game load its language (and, with the word "content", its content), then stops the plug-in.
using System;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using FendaVel;
using RoR2;

namespace HostExample
{
    public sealed class Host
    {
        public CorePlugin Plugin { get; private set; }
        public string ConfigFile => Path.Combine(BepInEx.Paths.ConfigPath, CorePlugin.PluginGuid + ".cfg");

        // The loader's part: a kept object carrying the plug-in, so its Awake runs; then the game's language load.
        public static Host Start(string configDirectory)
        {
            BepInEx.Paths.ConfigPath = configDirectory;
            Directory.CreateDirectory(configDirectory);
            var host = new Host { Plugin = Chainloader.LoadPlugin<CorePlugin>() };
            Language.Init("en");
            return host;
        }

        public void Stop() => UnityEngine.Object.DestroyImmediate(Plugin.gameObject);
    }

    public static class Program
    {
        public static int Main(string[] args)
        {
            string configDirectory = Path.Combine(Environment.CurrentDirectory, "config");
            Console.WriteLine("== loader starts the plug-in (config in " + configDirectory + ")");
            Host host = Host.Start(configDirectory);
            string[] settings = File.ReadAllLines(host.ConfigFile);
            Console.WriteLine("== settings file " + host.ConfigFile + ": " + settings.Count(l => l.Contains(" = ")) + " settings");
            foreach (string line in settings.Where(l => l.StartsWith("[") || l.Contains(" = "))) Console.WriteLine("   " + line);
            Console.WriteLine("== game language: DELTA_* tokens");
            foreach (string token in CorePlugin.Tokens.Keys.OrderBy(t => t)) Console.WriteLine("   " + token + " = " + Language.GetString(token));
            Console.WriteLine("== hooks installed: " + string.Join(", ", On.Hooks.Installed().Select(h => h.Key + " x" + h.Value)));
            host.Stop();
            Console.WriteLine("== plug-in destroyed; hooks installed: " + On.Hooks.Installed().Count);
            return 0;
        }
    }
}
