// The host example's sound view: words that let the target strike the survivor (hurt lines, perfect dodges) and pick
// the target's material, and after each word a line with every sound event the plug-in posted to the sound engine
// during it (event name, playing id, emitter, gain as the distance-gain RTPC in dB or the emitter's bus volume) and
// the playing ids it stopped.
using System.Linq;
using RoR2;
using UnityEngine;

namespace HostExample
{
    public sealed partial class Play
    {
        private static readonly int soundWords = Add("strike", 1, (p, a) => p.Strike(Number(a[0])))
            + Add("material", 1, (p, a) => p.Material(a[0]))
            + Line(p => p.SoundLine());

        private int postsShown, stopsShown;

        // The target strikes the survivor once for the given damage, then a frame passes.
        public void Strike(float damage)
        {
            Body.healthComponent.TakeDamage(new DamageInfo { attacker = Target.gameObject, inflictor = Target.gameObject, damage = damage, position = Body.corePosition });
            Tick();
        }

        // The target's kind as the game tells it: flesh, mech (a mechanical body) or shield (an energy shield up).
        public void Material(string kind)
        {
            Target.bodyFlags = kind == "mech" ? CharacterBody.BodyFlags.Mechanical : CharacterBody.BodyFlags.None;
            Target.healthComponent.shield = kind == "shield" ? 1000f : 0f;
        }

        // The sound events posted and stopped since the last line.
        private string SoundLine()
        {
            var posts = AkSoundEngine.Posted.Skip(postsShown).Select(p => F($"{Name(p.EventId)} #{p.PlayingId} on {((object)p.GameObject == null ? "nothing" : p.GameObject.name)} {Gain(p)}")).ToList();
            var stops = AkSoundEngine.StoppedIds.Skip(stopsShown).Distinct().ToList();
            postsShown = AkSoundEngine.Posted.Count; stopsShown = AkSoundEngine.StoppedIds.Count;
            return "sound: " + (posts.Count == 0 ? "none posted" : string.Join("; ", posts)) + (stops.Count == 0 ? "" : " | stopped #" + string.Join(" #", stops));
        }

        // An event's name; a private graph event named after its source event's id also shows that source event's name.
        public static string Name(uint eventId)
        {
            if (!AkSoundEngine.Names.TryGetValue(eventId, out string name)) return eventId.ToString();
            return uint.TryParse(name.Substring(name.LastIndexOf('_') + 1), out uint source) && AkSoundEngine.Names.TryGetValue(source, out string sourceName) ? name + " (" + sourceName + ")" : name;
        }

        private static string Gain(AkSoundEngine.Post post) => post.Rtpcs.Length > 0
            ? string.Join(" ", post.Rtpcs.Select(r => F($"at {r.Value:0.#} dB")))
            : F($"at bus volume {post.BusVolume:0.##}");
    }
}
