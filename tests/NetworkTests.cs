/*
 * Runs a host with a client copy of the same body and checks that the copy matches the server. It
 * compares entity states, motion keys, clip times, meters and the parry and fracture windows after
 * each step of input. It also checks that only the server's attacks deal hits and that the copy
 * never pays costs again. SameMotion holds the shared checks, comparing locomotion by key alone
 * and skill clips also by time. The last tests check DeltaController's dirty-bit serialization and
 * the DeltaSkillAnimationSnapshot wire format on their own.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EntityStates;
using HostExample;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;

namespace FendaVel.Tests
{
    public class NetworkTests : PlayTestBase
    {

        /// <summary>
        /// The rig lives on the model transform, not on the body object.
        /// </summary>
        static DeltaRig Rig(CharacterBody body) => body.modelLocator.modelTransform.GetComponent<DeltaRig>();
        /// <summary>
        /// Lists each state machine as "name=StateType". A machine with no state shows an empty
        /// type.
        /// </summary>
        static string States(CharacterBody body) => string.Join(" ", body.GetComponents<EntityStateMachine>().Select(m => m.customName + "=" + m.state?.GetType().Name));
        static EntityState Weapon(CharacterBody body) => EntityStateMachine.FindByCustomName(body.gameObject, "Weapon").state;
        // The meters and windows part of the example's line (meters, saved bars, combo, parry flags, fracture and its sequence).
        static string Windows(CharacterBody body) => string.Join(" | ", ClientCopy.View(body).Split(" | ").Take(2));
        /// <summary>
        /// Asserts that both peers are in the same states under the same motion key, and for skill
        /// clips also at the same clip time to two decimals.
        /// </summary>
        static void SameMotion(Play play)
        {
            Assert.Equal(States(play.Body), States(play.Client.Body));
            Assert.Equal(Rig(play.Body).CurrentMotionKey, Rig(play.Client.Body).CurrentMotionKey);
            // Idle and run are each peer's own locomotion; a skill's clip time comes from the server.
            if (Rig(play.Body).CurrentMotionKey is not ("idle" or "run")) Assert.Equal(Rig(play.Body).CurrentClipTime, Rig(play.Client.Body).CurrentClipTime, 2);
        }

        [Fact]
        public void TheClientCopyFollowsTheHostsMetersStatesAndAnimationThroughTheWords()
        {
            using var play = new Play();
            play.Do("client");
            var copy = play.Client.Body;
            // Checks that the copy and its master were spawned under these fixed asset ids.
            Assert.Equal("fde14cf47bba4b329048cde5a3245a81", copy.GetComponent<NetworkIdentity>().assetId.ToString());
            Assert.Equal("f52c3e119ff34ae6a17710fd6c4b9103", play.Client.Master.GetComponent<NetworkIdentity>().assetId.ToString());
            // The server body has authority and the copy does not, so only the host's input drives
            // the run.
            Assert.True(play.Body.hasEffectiveAuthority);
            Assert.False(copy.hasEffectiveAuthority);
            // SameMotion runs after every step, so the copy must match the server through the
            // swings, the fill, the charge hold and release, and the frenzy, not just at the end.
            foreach (string words in new[] { "press1", "wait 0.3", "press1", "wait 0.7", "wait 1.5", "fill", "hold1 1", "release1", "wait 0.4", "press2", "wait 0.1" })
            {
                play.Do(words);
                SameMotion(play);
            }
            var (host, client) = (play.Meters, copy.GetComponent<DeltaController>().Meters);
            Assert.True(host.Frenzy && client.Frenzy);
            // Bars, SP and the saved bars must match exactly.
            Assert.Equal((host.Blue, host.Pink, host.Sp, host.SavedBlue, host.SavedPink), (client.Blue, client.Pink, client.Sp, client.SavedBlue, client.SavedPink));
            // Energy may be ahead on the copy by at most a fifth of a second of drain: FrenzyDrain
            // per FrenzyInterval times 0.2.
            Assert.InRange(client.Energy - host.Energy, 0, CorePlugin.FrenzyDrain.Value * .2f / CorePlugin.FrenzyInterval.Value);
            // Only the server's blades strike: three swings (the hold starts one) and the charge, none from the copy.
            Assert.Equal(4, play.Hits.Count);
            // Every hit names the server body as its attacker.
            Assert.All(play.Hits, h => Assert.Same(play.Body, h.attackerBody));
        }

        [Fact]
        public void AClientJoiningMidSwingResumesAtTheServersClipTimeAndStateAge()
        {
            using var play = new Play();
            // The client joins 0.3 s into the first swing.
            play.Do("press1", "wait 0.3", "client");
            // The copy enters the swing state itself, and its state age matches the server's to
            // three decimals.
            Assert.IsType<DeltaPrimary>(Weapon(play.Client.Body));
            Assert.Equal(ClientCopy.Age(Weapon(play.Body)), ClientCopy.Age(Weapon(play.Client.Body)), 3);
            // The clip time resumes between 0.3 and 0.4 s, so it is not restarted from zero.
            Assert.InRange(Rig(play.Client.Body).CurrentClipTime, .3f, .4f);
            SameMotion(play);
            play.Do("wait 0.2");
            SameMotion(play);
            Assert.Equal(ClientCopy.Age(Weapon(play.Body)), ClientCopy.Age(Weapon(play.Client.Body)), 3);
        }

        [Fact]
        public void ThePerfectParrysFlagsFractureAndSequenceReachTheClientWhileItsServerPathsStayOff()
        {
            using var play = new Play();
            // 120 SP so that the parry can be paid for.
            play.Meters.Sp = 120;
            play.Do("client", "press1", "wait 0.8", "press4", "wait 0.1");
            var controller = play.Delta;
            // A clean controller in an update that another component fills writes and reads only its dirty bits.
            var update = new NetworkWriter();
            // With nothing dirty, OnSerialize writes no data and reports false.
            Assert.False(controller.OnSerialize(update, false));
            // Stands for whatever the next component writes into the same update.
            update.Write(7);
            var reader = new NetworkReader(update.ToArray());
            // Deserializes on the client side, where the copy must consume nothing when no bits
            // are dirty.
            using (NetworkClient.RunAsClient()) play.Client.Body.GetComponent<DeltaController>().OnDeserialize(reader, false);
            // The 7 is still next in the stream, which proves the copy read nothing of its own.
            Assert.Equal(7, reader.ReadInt32());
            // An initial-state write always reports that it wrote data.
            Assert.True(controller.OnSerialize(new NetworkWriter(), true));
            // A 30-point hit from the target lands during the parry window.
            play.Body.healthComponent.TakeDamage(new DamageInfo { attacker = play.Target.gameObject, damage = 30f, position = play.Body.corePosition });
            play.Do("wait 0.1");
            var copy = play.Client.Body.GetComponent<DeltaController>();
            // Health stays at the starting 155, so the parry took the whole hit.
            Assert.Equal(155, play.Body.healthComponent.health);
            Assert.True(copy.ParryHit && copy.ParryPerfect);
            // The first fracture carries sequence 1, and its remaining time matches the server's.
            Assert.Equal(1u, copy.FractureSequence);
            Assert.Equal(controller.FractureRemaining, copy.FractureRemaining, 3);
            Assert.Equal(Windows(play.Body), Windows(play.Client.Body));
            Assert.IsType<DeltaCounter>(Weapon(play.Client.Body));
            // The copy follows into the counter state and its animation key.
            Assert.Equal("counter", Rig(play.Client.Body).CurrentMotionKey);
            // The copy neither paid the parry again nor struck: only the server's counter hits land.
            Assert.Equal(play.Meters.Sp, copy.Meters.Sp);
            play.Do("wait 1.5");
            Assert.All(play.Hits, h => Assert.Same(play.Body, h.attackerBody));
            // Expects exactly one earlier hit plus one for each event in the counter plan.
            Assert.Equal(1 + DeltaCombatData.Plan("counter").events.Length, play.Hits.Count);
        }

        [Fact]
        public void ASkillAnimationSnapshotTravelsOnlyWhenValid()
        {
            var writer = new NetworkWriter();
            // A valid snapshot round-trips every field.
            new DeltaSkillAnimationSnapshot { Key = "attack3", Rate = 1.5f, Remaining = .4f, SourceTime = .7f, StateAge = .3f }.Write(writer);
            var read = DeltaSkillAnimationSnapshot.Read(new NetworkReader(writer.ToArray()));
            Assert.True(read.Valid);
            Assert.Equal(("attack3", 1.5f, .4f, .7f, .3f), (read.Key, read.Rate, read.Remaining, read.SourceTime, read.StateAge));
            // Each snapshot is invalid for a different reason: a locomotion key, a zero rate, a
            // NaN source time or a negative state age.
            foreach (var bad in new[] {
                new DeltaSkillAnimationSnapshot { Key = "idle", Rate = 1f },
                new DeltaSkillAnimationSnapshot { Key = "dodge", Rate = 0f },
                new DeltaSkillAnimationSnapshot { Key = "parry", Rate = 1f, SourceTime = float.NaN },
                new DeltaSkillAnimationSnapshot { Key = "counter", Rate = 1f, StateAge = -.1f } })
            {
                writer = new NetworkWriter();
                bad.Write(writer);
                // An invalid snapshot writes a single byte and reads back as invalid.
                Assert.Single(writer.ToArray());
                Assert.False(DeltaSkillAnimationSnapshot.Read(new NetworkReader(writer.ToArray())).Valid);
            }
        }
    }
}
