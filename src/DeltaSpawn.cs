/*
 * Holds three small pieces: a short spawn state with an empty spawn sound, a network snapshot of
 * the running skill animation, and a component for certain weapon effects. The snapshot writes a
 * validity flag before its payload, and RestoreSourceClock uses reflection to push a received clip
 * time into the rig's private clock and resample it. The component moves world-space particles of
 * the chosen effects into a hidden custom frame that follows the effect, so already emitted
 * particles travel with their owner.
 */
using BepInEx.Configuration;
using EntityStates;
using HG;
using RoR2.CharacterAI;
using RoR2;
using RoR2.Audio;
using RoR2.Networking;
using RoR2.Skills;
using RoR2.UI;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Networking;
using System.Security.Cryptography;
using System.Linq;
using System.Reflection;
using System;

namespace FendaVel
{
	public sealed class DeltaSpawn : EntityStates.GenericCharacterSpawnState
	{
		public override void OnEnter()
		{
			// Both values are assigned before base.OnEnter runs.
			this.duration = 0.25f;
			this.spawnSoundString = ""; // DisableAudio
			base.OnEnter();
		}
	}

	/// <summary>Skill animation sample carried over the network, and the
	/// bridge that restores the rig's clock to an authoritative sample.</summary>
	internal struct DeltaSkillAnimationSnapshot
	{
		internal string Key;
		internal float Rate;
		internal float Remaining;
		internal float SourceTime;
		internal float StateAge;
		/// <summary>
		/// The rig's private members are looked up once; a renamed member leaves null here, and
		/// RestoreSourceClock throws on that.
		/// </summary>
		static readonly System.Reflection.BindingFlags Fields=System.Reflection.BindingFlags.NonPublic|System.Reflection.BindingFlags.Instance;
		static readonly System.Reflection.FieldInfo ClipTime=typeof(DeltaRig).GetField("clipTime",Fields);
		static readonly System.Reflection.FieldInfo BlendTime=typeof(DeltaRig).GetField("blendTime",Fields);
		static readonly System.Reflection.FieldInfo BlendDuration=typeof(DeltaRig).GetField("blendDuration",Fields);
		static readonly System.Reflection.MethodInfo Sample=typeof(DeltaRig).GetMethod("Sample",Fields);
		static bool Finite(float value){return !float.IsNaN(value)&&!float.IsInfinity(value);}
		/// <summary>
		/// A snapshot is valid only for the listed skill keys, with every float finite and
		/// non-negative and Rate strictly positive.
		/// </summary>
		internal bool Valid{get{switch(Key){case"attack1":case"attack2":case"attack3":case"attack4":case"attack5":case"attack6":
			case"frenzy1":case"frenzy2":case"frenzy3":case"charge":case"chargeRelease":case"dodge":case"dodgeBackward":
			case"parryStart":case"parry":case"counter":case"counterAuto":
			return Finite(Rate)&&Rate>0f&&Finite(Remaining)&&Remaining>=0f&&Finite(SourceTime)&&SourceTime>=0f&&Finite(StateAge)&&StateAge>=0f;default:return false;}}}
		internal void Write(NetworkWriter writer)
		{
			// An invalid snapshot is sent as a single false, and Read stops after that flag.
			writer.Write(Valid);
			if(!Valid)return;
			writer.Write(Key);
			writer.Write(Rate);
			writer.Write(Remaining);
			writer.Write(SourceTime);
			writer.Write(StateAge);
		}
		/// <summary>
		/// Fields are read in Write's order; a false flag returns a default snapshot with a null
		/// Key, which fails Valid.
		/// </summary>
		internal static DeltaSkillAnimationSnapshot Read(NetworkReader reader)
		{
			DeltaSkillAnimationSnapshot result=new DeltaSkillAnimationSnapshot();
			if(reader.ReadBoolean())
			{
				result.Key=reader.ReadString();
				result.Rate=reader.ReadSingle();
				result.Remaining=reader.ReadSingle();
				result.SourceTime=reader.ReadSingle();
				result.StateAge=reader.ReadSingle();
			}
			return result;
		}
		internal static void RestoreSourceClock(DeltaRig rig,float sourceTime,float rate)
		{
			if(!rig)return;
			if(ClipTime==null||BlendTime==null||BlendDuration==null||Sample==null)throw new InvalidOperationException("Frozen source rig network clock bridge changed.");
			// The rate is floored at 0.05 so the division below stays bounded.
			float effectiveRate=Mathf.Max(.05f,rate);
			// Converts the clip-time lead into elapsed blend time. Example: source 1.2, rig 1.0,
			// rate 0.5 gives 0.4 s; a rig already ahead gives 0.
			float correction=Mathf.Max(0f,sourceTime-rig.CurrentClipTime)/effectiveRate;
			float restoredAge=(float)BlendTime.GetValue(rig)+correction;
			float blendDuration=(float)BlendDuration.GetValue(rig);
			ClipTime.SetValue(rig,sourceTime);
			BlendTime.SetValue(rig,restoredAge);
			// The blend weight is the restored age over the blend duration, clamped to [0,1]; a
			// zero duration samples fully blended.
			Sample.Invoke(rig,new object[]{sourceTime,blendDuration>0f?Mathf.Clamp01(restoredAge/blendDuration):1f});
		}
	}

	/// <summary>
	/// The high execution order makes the frame update run after scripts with the default order.
	/// </summary>
	[DefaultExecutionOrder(1100)]
	internal sealed class DeltaWeaponEffectFollow : MonoBehaviour
	{
		Transform simulationFrame=null;
		internal static void Attach(GameObject effect,string sourceName)
		{
			if(!effect)return;
			// Only these four source effect names are handled; every other effect returns
			// unchanged.
			bool weaponCharge=sourceName=="Avatar_Twins_BS_AF01_Trail_Branch_01_Charge"||sourceName=="Avatar_Twins_BS_AF01_Trail_Branch_02_Charge";
			bool h29=sourceName=="Twins_Weapon_Skill_ClaymoreH29_SelfAttackHint"||sourceName=="Twins_Weapon_Skill_ClaymoreH29_Buff";
			if(!weaponCharge&&!h29)return;
			ParticleSystem[] particles=effect.GetComponentsInChildren<ParticleSystem>(true);
			bool anyWorldSpace=false;
			foreach(ParticleSystem particle in particles)
				if(particle.main.simulationSpace==ParticleSystemSimulationSpace.World){anyWorldSpace=true;break;}
			// An effect with no world-space particles needs no frame.
			if(!anyWorldSpace)return;
			var follow=effect.AddComponent<DeltaWeaponEffectFollow>();
			// The frame takes the effect's position with identity rotation and unit scale, so it
			// passes on movement only, never rotation.
			GameObject frame=new GameObject(weaponCharge?"Delta charge translation space":"Delta H29 translation space");
			frame.hideFlags=HideFlags.HideInHierarchy;
			follow.simulationFrame=frame.transform;
			frame.transform.position=effect.transform.position;
			frame.transform.rotation=Quaternion.identity;
			frame.transform.localScale=Vector3.one;
			foreach(ParticleSystem particle in particles)
			{
				ParticleSystem.MainModule main=particle.main;
				if(main.simulationSpace!=ParticleSystemSimulationSpace.World)continue;
				main.customSimulationSpace=frame.transform;
				main.simulationSpace=ParticleSystemSimulationSpace.Custom;
			}
		}
		// MonoBehaviour caches Transform. Native Destroy(GameObject) clears that
		// reference on Unity's fake-null proxy without executing OnDestroy. Drop
		// the child even through that vanished-wrapper path; never call
		// forgiving UnityEngine ?. or ?? on the MonoBehaviour itself.
		void Update(){MoveFrame();}
		void LateUpdate(){MoveFrame();}
		/// <summary>
		/// Called from both Update and LateUpdate, so the frame catches movement made before and
		/// after other scripts run.
		/// </summary>
		void MoveFrame(){if(simulationFrame)simulationFrame.position=transform.position;}
		void OnDestroy()
		{
			// The hidden frame is destroyed along with the effect so it does not outlive it.
			if(simulationFrame)UnityEngine.Object.Destroy(simulationFrame.gameObject);
			simulationFrame=null;
		}
	}
}
