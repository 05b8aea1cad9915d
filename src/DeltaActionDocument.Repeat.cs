/*
 * Serializable data for a versioned set of timed actions: each action names a clip, a playback
 * speed, normalized phase marks and outgoing transitions, and converts its raw duration into
 * seconds.
 */
using System;

namespace FendaVel;

[Serializable]
internal sealed class DeltaActionDocument
{
    public int version;
    public string source;
    public DeltaActionData[] actions;
}

[Serializable]
internal sealed class DeltaActionData
{
    public string key;
    public string sourceState;
    public string clip;
    public float speed;
    public float rawDuration;
    public float chainNormalized;
    public float moveNormalized;
    public float recoveryNormalized;
    public float releaseNormalized;
    public float releaseBlendNormalized;
    public DeltaTransitionData[] transitions;

    /// <summary>
    /// Attack speed below 0.1 counts as 0.1; for example, rawDuration 2, speed 1 and attackSpeed 2
    /// give 1 second.
    /// </summary>
    public float FullSeconds(float attackSpeed) { return rawDuration / (speed * Math.Max(0.1f, attackSpeed)); }
    public float ChainSeconds(float attackSpeed) { return FullSeconds(attackSpeed) * chainNormalized; }
}

[Serializable]
internal sealed class DeltaTransitionData
{
    public string destination;
    public string user;
    public float duration;
    public float offset;
    public float exitTime;
    public bool hasExitTime;
    public bool hasFixedDuration;
}
