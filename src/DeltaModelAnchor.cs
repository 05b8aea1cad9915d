/*
 * Align zeroes the horizontal position of the model's SourceRig child, after checking that its
 * root attachment sits at the horizontal origin. DeltaParryEffects builds one hidden effect
 * prefab, returns its EffectDef for registration, and spawns it from the server on a parry
 * success. DeltaParrySuccess runs on each spawned instance and plays the visual on the referenced
 * body. NotifySuccess does nothing until CreateDefinition has run, and Shutdown clears the state
 * so CreateDefinition can run again.
 */
using System;
using RoR2;
using UnityEngine;
namespace FendaVel {
public static class DeltaModelAnchor {
    public static void Align(GameObject model)
    {
        if(!model) throw new ArgumentNullException("model"); var rig=model.GetComponent<DeltaRig>();
        var source=model.transform.Find("SourceRig"); var root=rig?rig.GetSourceAttachment("RootNode"):null;
        // The root must be a direct child of SourceRig, otherwise zeroing SourceRig would not
        // place the root at the origin.
        if(!rig||!source||!root||root.parent!=source) throw new InvalidOperationException("Original Delta Avatar/source visual anchor missing.");
        if(Mathf.Abs(root.localPosition.x)>0.00001f||Mathf.Abs(root.localPosition.z)>0.00001f) throw new InvalidOperationException("Original Delta Avatar no longer has its authored horizontal origin.");
        // Only x and z are zeroed; the height is kept.
        var p=source.localPosition; p.x=0; p.z=0; source.localPosition=p;
    }
}
internal static class DeltaParryEffects {
    internal const string SuccessSourceName="Avatar_Twins_BS_AF01_Ultra_Hint";
    static GameObject holder,prefab;
    static bool reported;

    internal static EffectDef CreateDefinition()
    {
        if(holder) throw new InvalidOperationException("Parry success effect already registered.");
        // The inactive holder keeps the prefab inactive in the hierarchy, so the template never
        // runs Start, and DontDestroyOnLoad keeps it across scene loads.
        holder=new GameObject("DeltaParrySuccessTemplate");holder.SetActive(false);UnityEngine.Object.DontDestroyOnLoad(holder);
        prefab=new GameObject("DeltaOriginalParrySuccess");prefab.SetActive(false);prefab.transform.SetParent(holder.transform,false);
        var component=prefab.AddComponent<EffectComponent>();component.applyScale=false;component.positionAtReferencedTransform=false;component.parentToReferencedTransform=false;
        // DoNotPool gives every spawn a fresh instance, so Start runs each time.
        var attributes=prefab.AddComponent<VFXAttributes>();attributes.DoNotPool=true;attributes.vfxPriority=VFXAttributes.VFXPriority.Always;
        prefab.AddComponent<DestroyOnTimer>().duration=2f;prefab.AddComponent<DeltaParrySuccess>();prefab.SetActive(true);
        CorePlugin.LogInfo("Original parry success feedback registered: "+SuccessSourceName);
        return new EffectDef(prefab);
    }

    internal static void NotifySuccess(CharacterBody body)
    {
        // Only the server spawns the effect; clients receive it through the transmitted spawn.
        if(!UnityEngine.Networking.NetworkServer.active||!body||!prefab) return;
        // The body reference travels with the effect data so each receiver can find the body in
        // DeltaParrySuccess.
        try{EffectData data=new EffectData{origin=body.corePosition,rotation=Quaternion.identity,scale=1f};data.SetNetworkedObjectReference(body.gameObject);EffectManager.SpawnEffect(prefab,data,true);}
        catch(Exception error){if(!reported){reported=true;CorePlugin.LogInfo("Parry success feedback unavailable: "+error.Message);}}
    }
    internal static void Shutdown(){if(holder)UnityEngine.Object.Destroy(holder);holder=prefab=null;reported=false;}
}
public sealed class DeltaParrySuccess:MonoBehaviour {
    /// <summary>
    /// Batch mode has no visuals, so nothing is played there.
    /// </summary>
    void Start(){if(Application.isBatchMode)return;var component=GetComponent<EffectComponent>();if(!component||component.effectData==null)return;
        GameObject networked=component.effectData.ResolveNetworkedObjectReference();var body=networked?networked.GetComponent<CharacterBody>():null;
        if(body&&body.GetComponent<DeltaController>()) DeltaEffects.TryPlay(body,DeltaParryEffects.SuccessSourceName);}
}
}
