/*
 * Passive damage constants and helpers that combine them into one damage multiplier: additive
 * bonuses are summed, then the ultimate and frenzy bonuses each multiply.
 */
namespace FendaVel {
public static class DeltaPassiveRules {
    public const float BaseCritChance=15f, BaseCritDamage=0.15f, CritTriggeredDamage=0.15f, CritTriggeredSeconds=5f;
    public const float UltimateCritChance=15f, UltimatePhysicalDamage=0.15f, UltimateSeconds=9f;
    public const float PerfectCounterCritChance=30f, PerfectCounterCritDamage=0.20f;
    public const float VulnerableEnemyTotalDamage=0.40f, BiologicalTotalDamage=0.50f, FrenzyIndependentPhysical=0.18f;
    public const float Normal4To6Incoming=0.60f, NearEnemyHealingPerSecond=15f;

    public static float ComboTotalDamageBonus(int combo)
    {
        // Step table: combo 10 gives 0, combo 20 gives 0.20, combo 31 gives 0.50.
        if(combo<=10)return 0f; if(combo<=30)return PerfectCounterCritDamage; return BiologicalTotalDamage;
    }
    public static bool HasBiologicalSkill(DeltaSourceKind kind)
    {
        return kind==DeltaSourceKind.Frenzy||kind==DeltaSourceKind.Counter||kind==DeltaSourceKind.PerfectCounter;
    }
    public static float DamageMultiplier(int combo,bool weakOrTimeSlowed,bool biologicalAdaptation,bool frenzyPhysical,bool ultimateBuff,DeltaSourceKind kind)
    {
        float total=ComboTotalDamageBonus(combo);
        if(weakOrTimeSlowed) total+=VulnerableEnemyTotalDamage;
        // The biological bonus needs the adaptation flag together with either frenzy physical
        // damage or a Frenzy, Counter or PerfectCounter source.
        if(biologicalAdaptation && (frenzyPhysical || HasBiologicalSkill(kind))) total+=BiologicalTotalDamage;
        float ult=ultimateBuff?(1f+UltimatePhysicalDamage):1f;
        float physical=frenzyPhysical?(1f+FrenzyIndependentPhysical):1f;
        // E.g. combo 20, weak target, frenzy physical, ultimate active, no adaptation:
        // (1+0.2+0.4)×1.15×1.18 = 2.1712.
        return (1f+total)*ult*physical;
    }
}
}
