/*
 * Turns qualifying server-side hits into networked impact effects that play sound only on the
 * attacking player's client. Callers wrap an attack in BeginStrike, which pushes a Strike onto a
 * static stack held in current; disposing it pops that strike. While a strike is current,
 * OnDamageDealt filters the damage report, picks a material from the victim, and spawns that
 * material's effect at most once per strike. CreateDefinitions must run first to build the effect
 * prefabs, and each spawned instance's DeltaImpactContact decides on the client whether to call
 * DeltaImpactAudio.PlayAtPoint.
 */
using System;
using System.Collections.Generic;
using EntityStates;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace FendaVel
{
    internal static class DeltaImpactEffects
    {
        private static readonly string[] Materials = { "flesh", "mech", "armor_physics", "armor_energy", "other" };
        private static readonly Dictionary<string, GameObject> prefabs = new Dictionary<string, GameObject>();
        private static GameObject holder;
        private static bool initialized, reported;
        /// <summary>
        /// Innermost active strike; nested strikes link back through Strike.previous.
        /// </summary>
        private static Strike current;

        internal static IDisposable BeginStrike(CharacterBody owner, DeltaSourceKind kind)
        {
            return new Strike(owner, kind);
        }

        internal static void Init()
        {
            if (initialized) return;
            initialized = true;
            GlobalEventManager.onServerDamageDealt += OnDamageDealt;
        }

        /// <summary>
        /// Throws if called again before Shutdown destroys holder. The templates sit under an
        /// inactive, persistent holder, so they stay out of the scene's active hierarchy and their
        /// components do not run even after SetActive(true).
        /// </summary>
        internal static EffectDef[] CreateDefinitions()
        {
            if (holder) throw new InvalidOperationException("Original impact effects already registered.");
            holder = new GameObject("DeltaOriginalImpactTemplates");
            holder.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(holder);
            List<EffectDef> defs = new List<EffectDef>();
            foreach (string material in Materials)
            {
                GameObject prefab = new GameObject("DeltaOriginalImpact_" + material);
                prefab.SetActive(false); prefab.transform.SetParent(holder.transform, false);
                EffectComponent effect = prefab.AddComponent<EffectComponent>();
                effect.applyScale = false;
                effect.positionAtReferencedTransform = false;
                effect.parentToReferencedTransform = false;
                VFXAttributes attributes = prefab.AddComponent<VFXAttributes>();
                attributes.DoNotPool = true;
                attributes.vfxPriority = VFXAttributes.VFXPriority.Always;
                // Spawned instances remove themselves after two seconds.
                prefab.AddComponent<DestroyOnTimer>().duration = 2f;
                prefab.AddComponent<DeltaImpactContact>().Material = material;
                prefab.SetActive(true); prefabs.Add(material, prefab); defs.Add(new EffectDef(prefab));
            }
            return defs.ToArray();
        }

        private static void OnDamageDealt(DamageReport report)
        {
            Strike strike = current;
            // Only the server reacts, and only to the first hit in the current strike where the
            // owner damages a living, non-allied body other than itself.
            if (!NetworkServer.active || !Run.instance || strike == null || strike.Played || !strike.Owner ||
                report == null || report.attackerBody != strike.Owner || !report.victimBody ||
                report.victimBody == strike.Owner || report.damageDealt <= 0f || report.combinedHealthBeforeDamage <= 0f ||
                report.isFriendlyFire || report.attackerTeamIndex == report.victimTeamIndex) return;
            DamageInfo info = report.damageInfo;
            if (info == null || info.rejected || info.procCoefficient <= 0f ||
                info.inflictor != strike.Owner.gameObject || strike.Kind == DeltaSourceKind.Weapon) return;
            DeltaController delta = strike.Owner.GetComponent<DeltaController>();
            // The controller's active source kind must still match the kind the strike was opened
            // with.
            if (!delta || delta.CurrentSourceKind != strike.Kind) return;
            // Only flesh, mech and armor_energy are chosen here. A victim with any shield left
            // counts as armor_energy, even if it is mechanical.
            string material = (report.victimBody.bodyFlags & CharacterBody.BodyFlags.Mechanical) != 0 ? "mech" : "flesh";
            if (report.victim && report.victim.shield > 0f) material = "armor_energy";
            GameObject prefab;
            if (!prefabs.TryGetValue(material, out prefab) || !prefab) return;
            try
            {
                // The strike is marked as played before spawning, so a throwing spawn is not
                // retried within the same strike.
                strike.Played = true;
                EffectData data = new EffectData { origin = info.position, rotation = Quaternion.identity, scale = 1f };
                // The owner reference is sent with the effect so each client's DeltaImpactContact
                // can resolve which body made the hit.
                data.SetNetworkedObjectReference(strike.Owner.gameObject);
                EffectManager.SpawnEffect(prefab, data, true);
            }
            catch (Exception error)
            {
                if (!reported) { reported = true; CorePlugin.LogInfo("Original impact contact unavailable: " + error.Message); }
            }
        }

        internal static void Shutdown()
        {
            if (initialized) GlobalEventManager.onServerDamageDealt -= OnDamageDealt;
            initialized = false;
            current = null;
            // Clearing prefabs makes OnDamageDealt return early even if a strike is still open
            // elsewhere.
            prefabs.Clear();
            if (holder) UnityEngine.Object.Destroy(holder);
            holder = null;
        }

        /// <summary>
        /// Scoped marker meant for a using block. Each new strike saves the previous current and
        /// replaces it.
        /// </summary>
        internal sealed class Strike : IDisposable
        {
            internal readonly CharacterBody Owner;
            internal readonly DeltaSourceKind Kind;
            internal bool Played;
            private readonly Strike previous;
            internal Strike(CharacterBody owner, DeltaSourceKind kind)
            {
                Owner = owner; Kind = kind; previous = current; current = this;
            }
            public void Dispose()
            {
                // Disposing out of order leaves current untouched, so only the innermost strike
                // restores its predecessor.
                if (ReferenceEquals(current, this)) current = previous;
            }
        }
    }

    /// <summary>
    /// Runs on each spawned effect instance. It plays the material's sound only on the client where
    /// a local user's body matches the body referenced in the effect data, then stops at the first
    /// match.
    /// </summary>
    public sealed class DeltaImpactContact : MonoBehaviour
    {
        public string Material;
        private void Start()
        {
            if (Application.isBatchMode) return;
            EffectComponent effect = GetComponent<EffectComponent>();
            if (!effect) return;
            GameObject body = effect.effectData.ResolveNetworkedObjectReference();
            if (!body) return;
            foreach (LocalUser user in LocalUserManager.readOnlyLocalUsersList)
                if (user != null && user.cachedBodyObject == body)
                { DeltaImpactAudio.PlayAtPoint(gameObject, Material); break; }
        }
    }
}
