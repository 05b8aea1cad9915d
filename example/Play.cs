// The host example's play: after the content has loaded, the game starts a run as the server, spawns the plug-in's
// survivor from its master and a plain enemy target in front of it, then turns the words on the command line into
// button presses and frames, printing what the game shows: each hit, the meters, the state machines, the meter buffs.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using FendaVel;
using RoR2;
using UnityEngine;

namespace HostExample
{
    public sealed partial class Play : IDisposable
    {
        // The word table: a word, how many arguments follow it, and what it does. Other files add words with
        // `static readonly int myWords = Add("word", 1, (play, args) => ...);`.
        public delegate void WordAction(Play play, string[] args);
        private static Dictionary<string, (int Arguments, WordAction Action)> words;
        public static Dictionary<string, (int Arguments, WordAction Action)> Words => words ??= new Dictionary<string, (int, WordAction)>(StringComparer.OrdinalIgnoreCase);
        static Play() { }
        private static int Add(string word, int arguments, WordAction action) { Words[word] = (arguments, action); return 1; }
        // More lines printed after each word's status: other files add them with `static readonly int myLines = Line(play => "...");`.
        private static List<Func<Play, string>> lines;
        private static int Line(Func<Play, string> line) { (lines ??= new List<Func<Play, string>>()).Add(line); return 1; }
        // Notes added to each hit's line: other files add them with `static readonly int myNotes = HitNote((play, report) => " ...");`.
        private static List<Func<Play, DamageReport, string>> hitNotes;
        private static int HitNote(Func<Play, DamageReport, string> note) { (hitNotes ??= new List<Func<Play, DamageReport, string>>()).Add(note); return 1; }

        private static readonly int baseWords = Add("wait", 1, (p, a) => p.Wait(Number(a[0])))
            + Add("fill", 0, (p, a) => { p.Meters.Blue = p.Meters.Pink = CorePlugin.MeterMax.Value; })
            + Add("set", 2, (p, a) => p.Set(a[0], a[1]))
            + Add("target", 2, (p, a) => p.Target.transform.position = new Vector3(Number(a[0]), 0f, Number(a[1])))
            + Enumerable.Range(1, 4).Sum(n => Add("press" + n, 0, (p, a) => p.Press(n))
                + Add("hold" + n, 1, (p, a) => p.Hold(n, Number(a[0]))) + Add("release" + n, 0, (p, a) => p.Release(n)));

        public readonly Run Run;
        public readonly CharacterBody Body, Target;
        public readonly List<DamageReport> Hits = new List<DamageReport>();
        public readonly string SpawnState;
        private readonly TextWriter output;
        private readonly bool[] held = new bool[5];
        private readonly List<(ConfigEntryBase Entry, object Value)> changed = new List<(ConfigEntryBase, object)>();

        public DeltaController Delta => Body.GetComponent<DeltaController>();
        public DeltaMeters Meters => Delta.Meters;

        // Starts a run, spawns the survivor at the origin facing +z and a target 3 m ahead, and lets the spawn state end.
        public Play(TextWriter output = null, float targetHealth = 5000f)
        {
            this.output = output ?? TextWriter.Null;
            Run = Run.Begin();
            Body = Run.SpawnPlayer(DeltaContent.MasterPrefab, Vector3.zero, Quaternion.identity);
            Target = Run.SpawnTarget(new Vector3(0f, 0f, 3f), targetHealth);
            HostLoop.BeforeFixedUpdate += PushInput;
            GlobalEventManager.onServerDamageDealt += OnDamage;
            Tick();
            SpawnState = StateOf("Body");
            for (int i = 0; i < 100 && !(StateOf("Body") is "GenericCharacterMain"); i++) Tick();
        }

        public void Dispose()
        {
            HostLoop.BeforeFixedUpdate -= PushInput;
            GlobalEventManager.onServerDamageDealt -= OnDamage;
            foreach (var (entry, value) in Enumerable.Reverse(changed)) entry.GetType().GetProperty("Value").SetValue(entry, value);
            Run.End();
        }

        // The program's part: play the words, printing the state after each.
        public static void Show(string[] args, TextWriter output)
        {
            using var play = new Play(output);
            output.WriteLine($"== run started: {play.Body.name} (team {play.Body.teamComponent.teamIndex}) and {play.Target.name} (team {play.Target.teamComponent.teamIndex}, health {play.Target.healthComponent.health}) 3 m ahead; body state {play.SpawnState} then main");
            output.WriteLine("   " + play.Status());
            play.Do(args);
        }

        public void Do(params string[] args)
        {
            var queue = new Queue<string>(args.SelectMany(a => a.Split(' ', StringSplitOptions.RemoveEmptyEntries)));
            while (queue.Count > 0)
            {
                string word = queue.Dequeue();
                if (!Words.TryGetValue(word, out var entry) || queue.Count < entry.Arguments)
                    throw new ArgumentException("unknown word or missing argument: " + word + " (words: " + string.Join(", ", Words.Keys) + ")");
                string[] arguments = Enumerable.Range(0, entry.Arguments).Select(_ => queue.Dequeue()).ToArray();
                output.WriteLine("> " + string.Join(" ", arguments.Prepend(word)));
                entry.Action(this, arguments);
                output.WriteLine("   " + Status());
                foreach (var text in (lines ?? new List<Func<Play, string>>()).Select(line => line(this)).Where(t => t != null)) output.WriteLine("   " + text);
            }
        }

        public void Tick() => HostLoop.Frame(Time.fixedDeltaTime);
        public void Wait(float seconds) { for (int i = Math.Max(1, (int)Math.Round(seconds / Time.fixedDeltaTime)); i > 0; i--) Tick(); }
        public void Press(int button) { held[button] = true; Tick(); held[button] = false; Tick(); }
        public void Hold(int button, float seconds) { held[button] = true; Wait(seconds); }
        public void Release(int button) { held[button] = false; Tick(); }

        // Sets one of the plug-in's settings by its field name (restored when the play ends).
        public void Set(string setting, string value)
        {
            var entry = (ConfigEntryBase)typeof(CorePlugin).GetField(setting, System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic).GetValue(null);
            var property = entry.GetType().GetProperty("Value");
            changed.Add((entry, property.GetValue(entry)));
            property.SetValue(entry, Convert.ChangeType(value, property.PropertyType, CultureInfo.InvariantCulture));
        }

        private static float Number(string text) => float.Parse(text, CultureInfo.InvariantCulture);

        // The host's player input: the wanted buttons reach the input bank before each fixed step.
        private void PushInput()
        {
            var bank = Body ? Body.inputBank : null;
            if (!bank) return;
            bank.skill1.PushState(held[1]); bank.skill2.PushState(held[2]); bank.skill3.PushState(held[3]); bank.skill4.PushState(held[4]);
        }

        private void OnDamage(DamageReport report)
        {
            Hits.Add(report);
            var health = report.victim;
            output.WriteLine(F($"   t={Time.fixedTime:0.00} hit {report.victimBody.name}: {report.damageDealt:0.##}{(report.damageInfo.crit ? " crit" : "")} -> health {health.health:0.##}/{health.fullHealth:0.##}") + string.Concat((hitNotes ?? new List<Func<Play, DamageReport, string>>()).Select(n => n(this, report))));
        }

        public int BuffCount(BuffDef buff) => Body.GetBuffCount(buff);
        public string StateOf(string machine) => EntityStateMachine.FindByCustomName(Body.gameObject, machine)?.state?.GetType().Name;

        public string Status()
        {
            var m = Meters;
            string machines = string.Join(" ", Body.GetComponents<EntityStateMachine>().Select(e => e.customName + "=" + e.state?.GetType().Name));
            return F($"t={Time.fixedTime:0.00} blue {m.Blue:0.#} pink {m.Pink:0.#} SP {m.Sp:0.#} energy {m.Energy:0.#} frenzy {m.Frenzy} | {machines} | buffs blue {BuffCount(DeltaContent.BlueMeterBuff)} pink {BuffCount(DeltaContent.PinkMeterBuff)} SP {BuffCount(DeltaContent.SpMeterBuff)} frenzy {BuffCount(DeltaContent.FrenzyMeterBuff)}");
        }

        private static string F(FormattableString text) => text.ToString(CultureInfo.InvariantCulture);
    }
}
