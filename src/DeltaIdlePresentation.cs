/*
 * Controls the idle animation of a Delta rig by rewriting that rig's per-model idle aliases. A
 * standing, grounded body first plays a standby clip, then a flourish clip after 7 idle seconds,
 * then standby again. Select, called with the body's movement state, attaches the component, binds
 * it and starts or cancels the idle request. LateUpdate then runs the timer and switches clips,
 * restarting the rig's "idle" motion on each switch. Private DeltaRig fields are reached through
 * reflection.
 */
using System;
using System.Reflection;
using JetBrains.Annotations;
using RoR2;
using UnityEngine;

namespace FendaVel
{
	[DefaultExecutionOrder(1200)]
	public sealed class DeltaIdlePresentation : MonoBehaviour
	{
		private const float IdleDelay = 7f;
		private static readonly BindingFlags Fields = BindingFlags.Instance | BindingFlags.NonPublic;
		private static readonly FieldInfo AliasesField = typeof(DeltaRig).GetField("aliases", Fields);
		private static readonly FieldInfo ClipsField = typeof(DeltaRig).GetField("clips", Fields);
		private static readonly FieldInfo LoopingField = typeof(DeltaRig).GetField("looping", Fields);
		private const string Standby = "Avatar_Twins_C2_Ani_AF01_Standby";
		private const string Flourish = "Avatar_Twins_C2_Ani_AF01_Idle";
		private CharacterBody body;
		private DeltaRig rig;
		private DeltaAnimationAliases aliases;
		private float idleSeconds;
		private float flourishDuration;
		private bool idleRequested;
		private bool playingFlourish;

		/// <summary>
		/// Returns true when an idle request starts, or when movement ends a flourish that was
		/// playing. Otherwise it returns false, including on repeat calls while the idle request
		/// stays active.
		/// </summary>
		public static bool Select(CharacterBody body, bool moving)
		{
			if (!body)
			{
				return false;
			}
			DeltaRig deltaRig = DeltaEffects.GetBodyRig(body);
			if (!deltaRig)
			{
				return false;
			}
			DeltaIdlePresentation presentation = deltaRig.GetComponent<DeltaIdlePresentation>();
			if (!presentation)
			{
				presentation = deltaRig.gameObject.AddComponent<DeltaIdlePresentation>();
			}
			presentation.Bind(body, deltaRig);
			if (moving || !presentation.IsStationaryGrounded())
			{
				bool wasFlourishing = presentation.playingFlourish;
				presentation.Reset();
				return wasFlourishing;
			}
			if (presentation.idleRequested)
			{
				return false;
			}
			presentation.idleRequested = true;
			presentation.idleSeconds = 0f;
			presentation.UseClip(Standby);
			return true;
		}

		public static void Interrupt(CharacterBody body)
		{
			if ((bool)body)
			{
				DeltaRig deltaRig = DeltaEffects.GetBodyRig(body);
				if ((bool)deltaRig)
				{
					DeltaIdlePresentation presentation = deltaRig.GetComponent<DeltaIdlePresentation>();
					if ((bool)presentation)
					{
						presentation.Reset();
					}
				}
			}
		}

		private void Bind(CharacterBody owner, DeltaRig deltaRig)
		{
			body = owner;
			rig = deltaRig;
			// Nothing is rebound while the rig still holds the same aliases object. The shared
			// DeltaAssets.Aliases is refused, because UseClip writes into the aliases object it is
			// given.
			DeltaAnimationAliases owned = (DeltaAnimationAliases)AliasesField.GetValue(deltaRig);
			if (aliases == owned)
			{
				return;
			}
			if (object.ReferenceEquals(owned, DeltaAssets.Aliases))
			{
				throw new InvalidOperationException("Delta idle requires the per-model locomotion aliases first.");
			}
			aliases = owned;
			System.Collections.Generic.Dictionary<string, DeltaAnimationData> clips = (System.Collections.Generic.Dictionary<string, DeltaAnimationData>)ClipsField.GetValue(deltaRig);
			if (!clips.TryGetValue(Standby, out DeltaAnimationData standby) || !clips.TryGetValue(Flourish, out DeltaAnimationData flourish))
			{
				throw new InvalidOperationException("Original Delta standby and idle clips are required.");
			}
			// The stored standby entry is replaced by a copy with the same tracks and sample rate
			// but a 2-second duration.
			clips[Standby] = new DeltaAnimationData
			{
				name = standby.name,
				sampleRate = standby.sampleRate,
				duration = 2f,
				tracks = standby.tracks
			};
			flourishDuration = flourish.duration;
			Reset();
		}

		private bool IsStationaryGrounded()
		{
			if (!body || !body.characterMotor || !body.characterMotor.isGrounded)
			{
				return false;
			}
			if ((bool)body.healthComponent && !body.healthComponent.alive)
			{
				return false;
			}
			if ((bool)body.inputBank && body.inputBank.moveVector.sqrMagnitude > 0.01f)
			{
				return false;
			}
			Vector3 velocity = body.characterMotor.velocity;
			// Horizontal speed squared must be at most 0.4, roughly 0.63 units per second;
			// vertical velocity is ignored.
			return velocity.x * velocity.x + velocity.z * velocity.z <= 0.4f;
		}

		private void UseClip([CanBeNull] string name)
		{
			if (aliases != null)
			{
				aliases.idle = name;
				aliases.frenzyIdle = name;
			}
		}

		/// <summary>
		/// The rig restarts its idle motion only when returnToStandby is set, a flourish was
		/// playing and the rig is still on "idle", so it goes back to standby at once.
		/// </summary>
		private void Reset(bool returnToStandby = false)
		{
			bool wasFlourishing = playingFlourish;
			idleRequested = false;
			playingFlourish = false;
			idleSeconds = 0f;
			UseClip(Standby);
			if (returnToStandby && wasFlourishing && (bool)rig && rig.CurrentMotionKey == "idle")
			{
				rig.Play("idle", 1f, 0f);
			}
		}

		private void LateUpdate()
		{
			if (!rig || !idleRequested)
			{
				return;
			}
			if (!IsStationaryGrounded() || rig.CurrentMotionKey != "idle")
			{
				Reset(returnToStandby: true);
			}
			else if (playingFlourish)
			{
				// The flourish ends once the rig's clip time reaches the flourish clip's original
				// duration.
				if (!(rig.CurrentClipTime < flourishDuration))
				{
					playingFlourish = false;
					idleSeconds = 0f;
					UseClip(Standby);
					rig.Play("idle", 1f, 0f);
				}
			}
			else
			{
				idleSeconds += Time.deltaTime;
				if (!(idleSeconds < IdleDelay))
				{
					idleSeconds = 0f;
					playingFlourish = true;
					UseClip(Flourish);
					rig.Play("idle", 1f, 0f);
					// Looping is turned off after Play, so the flourish runs once, and its end can
					// then be found by comparing clip time against flourishDuration.
					LoopingField.SetValue(rig, false);
				}
			}
		}
	}
}
