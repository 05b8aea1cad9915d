/*
 * Loads a JSON combat file that sits next to the assembly the first time a hit plan is looked up,
 * validates it, and indexes each plan under an animation key. DeltaMeters holds the blue, pink, SP
 * and frenzy-energy bars, with the rules for filling them, spending them, and entering or leaving
 * frenzy. Plan fills the static dictionary in a fixed order: the nine attacks first, then the
 * charge plan and the two counter plans. Each plan must also match the clip that
 * DeltaAssets.Aliases reports for its key, so the JSON and the animation aliases have to change
 * together. CheckInvariants runs a scripted sequence on a fresh DeltaMeters and throws at the
 * first rule that breaks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace FendaVel {
    internal static class DeltaCombatData {
        /// <summary>
        /// Null until a load succeeds. It is set back to null when validation fails, so the next
        /// Plan call tries the load again.
        /// </summary>
        private static DeltaCombatDocument data;
        /// <summary>
        /// Returns the plan for a key such as attack3 or counter. Only the first call reads and
        /// validates the file; later calls just look up the dictionary. It throws
        /// InvalidDataException for a bad file or an unknown key.
        /// </summary>
        internal static DeltaHitPlan Plan(string key) {
            if (data == null) {
                string path = Path.Combine(Path.GetDirectoryName(typeof(DeltaCombatData).Assembly.Location), "Assets", "combat.json");
                data = JsonConvert.DeserializeObject<DeltaCombatDocument>(File.ReadAllText(path));
                try
                {
                    // The document must be schema 2 with exactly nine attacks, because the loop
                    // below reads indexes 0 to 8 with no further checks.
                    if (data == null || data.schemaVersion != 2 || data.attacks == null || data.attacks.Length != 9) throw new InvalidDataException("Delta source skill coefficients and declared timing evidence are required.");
                    foreach (DeltaHitPlan attack in data.attacks)
                    {
                        Validate(attack);
                    }
                    Validate(data.charge);
                    Validate(data.counterNormal);
                    Validate(data.counterPerfect);
                    for (int i = 0; i < 9; i++)
                    {
                        // Indexes 0–5 become attack1 to attack6 and indexes 6–8 become frenzy1 to
                        // frenzy3. For example, i = 7 gives "frenzy" + 2.
                        plans[i < 6 ? "attack" + (i + 1) : "frenzy" + (i - 5)] = data.attacks[i];
                    }
                    plans["chargeRelease"] = data.charge;
                    plans["counterAuto"] = data.counterNormal;
                    plans["counter"] = data.counterPerfect;
                    foreach (KeyValuePair<string, DeltaHitPlan> pair in plans)
                    {
                        // Each plan's clip name must equal the alias registered for its key, which
                        // keeps the damage timing tied to the animation that plays it.
                        if (pair.Value.clip != DeltaAssets.Aliases.Get(pair.Key)) throw new InvalidDataException("Combat/source animation mismatch: " + pair.Key);
                    }
                }
                catch { data = null; throw; }
            }
            DeltaHitPlan result;
            if (!plans.TryGetValue(key, out result)) throw new InvalidDataException("Delta damage plan missing: " + key);
            return result;
        }
        /// <summary>
        /// Rejects a plan unless it has events, a positive speed, duration and total, event times
        /// in non-decreasing order within [0, rawClipDuration), and a positive coefficient on every
        /// event. Starting last at -1 lets a first event at 0 seconds pass.
        /// </summary>
        private static void Validate(DeltaHitPlan plan) {
            if (plan == null || plan.events == null || plan.events.Length == 0 || plan.stateSpeed <= 0f || plan.rawClipDuration <= 0f || plan.totalDamageCoefficient <= 0f) throw new InvalidDataException("Invalid Delta damage plan.");
            float last = -1f, sum = 0f;
            foreach (DeltaHitEvent hit in plan.events) {
                if (hit.clipSeconds < last || hit.clipSeconds >= plan.rawClipDuration || hit.Coefficient <= 0f) throw new InvalidDataException("Invalid declared hit event in " + plan.clip);
                last = hit.clipSeconds; sum += hit.Coefficient;
            }
            // Example: events of 0.4 and 0.6 pass against a total of 1.0. Events of 0.4 and 0.5
            // fail, because the gap of 0.1 is larger than the 0.001 tolerance.
            if (Math.Abs(sum - plan.totalDamageCoefficient) > .001f) throw new InvalidDataException("Hit coefficients do not sum to the source total: " + plan.clip);
        }
        /// <summary>
        /// Uses ordinal comparison, so keys are case-sensitive.
        /// </summary>
        private static readonly Dictionary<string, DeltaHitPlan> plans = new Dictionary<string, DeltaHitPlan>(StringComparer.Ordinal);
    }
    internal sealed class DeltaCombatDocument { public int schemaVersion; public DeltaHitPlan[] attacks; public DeltaHitPlan charge, counterNormal, counterPerfect; }
    internal sealed class DeltaHitPlan { public string clip; public float stateSpeed, rawClipDuration, totalDamageCoefficient; public bool inferredTiming; public DeltaHitEvent[] events; }
    /// <summary>
    /// Coefficient uses the explicit damageCoefficient first, then the equal-split value, and gives
    /// 0 when both are null, which Validate rejects. PlaybackSeconds turns clip time into real time
    /// by dividing by a speed floored at 0.05. For example, 0.5 s of clip at speed 2 plays at 0.25
    /// s.
    /// </summary>
    internal sealed class DeltaHitEvent { public float clipSeconds; public float? damageCoefficient, adaptationCoefficientIfEqualSplit; internal float Coefficient { get { return damageCoefficient ?? adaptationCoefficientIfEqualSplit ?? 0f; } } internal float PlaybackSeconds(float speed) { return clipSeconds / Math.Max(.05f, speed); } }

    /// <summary>
    /// Blue and pink fill only outside frenzy, and both must reach the maximum before a charge is
    /// allowed. Starting frenzy zeroes them; when asked, it first stashes them in SavedBlue and
    /// SavedPink, which are restored when Energy drains to zero.
    /// </summary>
    public sealed class DeltaMeters {
        public float Blue, Pink, Sp, Energy, SavedBlue, SavedPink;
        public bool Frenzy;
        private static float Clamp(float value, float maximum) { return Math.Max(0, Math.Min(maximum, value)); }
        public void AddBlue(float value, float maximum) { if (!Frenzy) Blue = Clamp(Blue + value, maximum); }
        public void AddPink(float value, float maximum) { if (!Frenzy) Pink = Clamp(Pink + value, maximum); }
        public void AddSp(float value) { Sp = Clamp(Sp + value, 200); }
        /// <summary>
        /// Spends only when the whole amount is available. Otherwise Sp is left unchanged and the
        /// method returns false.
        /// </summary>
        public bool SpendSp(float value) { if (Sp < value) return false; Sp -= value; return true; }
        public bool ChargeReady(float maximum) { return !Frenzy && Blue >= maximum && Pink >= maximum; }
        public void BeginFrenzy(float initial, float maximum, bool preserveBars) {
            // Calling this again while already in frenzy only adds energy up to the cap and keeps
            // the earlier saved bars, so repeated calls cannot overwrite them with zeros.
            if (Frenzy) { Energy = Clamp(Energy + initial, maximum); return; }
            SavedBlue = preserveBars ? Blue : 0; SavedPink = preserveBars ? Pink : 0;
            Blue = Pink = 0; Frenzy = true; Energy = Clamp(initial, maximum);
        }
        public void Drain(float amount) {
            // A negative amount counts as zero, so Drain never raises energy.
            if (!Frenzy) return; Energy = Math.Max(0, Energy - Math.Max(0, amount));
            if (Energy == 0) { Frenzy = false; Blue = SavedBlue; Pink = SavedPink; SavedBlue = SavedPink = 0; }
        }
        public static string CheckInvariants() {
            DeltaMeters m = new DeltaMeters();
            // 8 × 150 and 6 × 200 both land exactly on the 1200 cap, so ChargeReady must be true.
            for (int i = 0; i < 8; i++) m.AddBlue(150, 1200); for (int i = 0; i < 6; i++) m.AddPink(200, 1200);
            if (!m.ChargeReady(1200)) throw new InvalidOperationException("Double meter charge invariant failed.");
            m.BeginFrenzy(2400, 4800, false); m.AddBlue(150, 1200); m.AddPink(400, 1200);
            if (m.Blue != 0 || m.Pink != 0) throw new InvalidOperationException("Frenzy bar freeze invariant failed.");
            m.Drain(2400); if (m.Blue != 0 || m.Pink != 0 || m.Frenzy) throw new InvalidOperationException("Charge consumption invariant failed.");
            // Three calls of 2400 with a cap of 4800 give 2400, then 4800, then 4800 again. The
            // saved bars stay at the 450 and 200 captured by the first call.
            m.AddBlue(450, 1200); m.AddPink(200, 1200); m.BeginFrenzy(2400, 4800, true); m.BeginFrenzy(2400, 4800, true); m.BeginFrenzy(2400, 4800, true);
            if (m.Energy != 4800 || m.SavedBlue != 450 || m.SavedPink != 200) throw new InvalidOperationException("Repeated R preservation invariant failed.");
            m.Drain(4800); if (m.Blue != 450 || m.Pink != 200) throw new InvalidOperationException("R restoration invariant failed.");
            m.Sp = 49; if (m.SpendSp(50) || m.Sp != 49) throw new InvalidOperationException("SP gate invariant failed.");
            m.AddSp(1); if (!m.SpendSp(50) || m.Sp != 0) throw new InvalidOperationException("SP payment invariant failed.");
            return "Meter invariants PASS (caps, charge, frenzy freeze, R extension/restoration, SP).";
        }
    }
}
