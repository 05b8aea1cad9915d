/*
 * Replaces each qualifying SkinnedMeshRenderer under a Delta rig with a hidden child MeshRenderer
 * whose mesh is rebaked from the skinned source every LateUpdate. Start builds one binding per
 * source, moves the model's visibility checker and renderer infos onto the proxies, and hides the
 * sources. Each LateUpdate keeps the infos pointed at the proxies, hides the sources again and
 * rebakes them unless the model is invisible. A skin change recopies materials onto the proxies.
 * The bindings list and bySource map are shared by all of these, and DisposePresentation reverses
 * the swap.
 */
using System;
using System.Collections.Generic;
using RoR2;
using UnityEngine;
namespace FendaVel {
/// <summary>
/// The high execution order runs Start and LateUpdate after scripts with lower order in the same
/// frame, so the repair and hiding in LateUpdate come after their changes.
/// </summary>
[DefaultExecutionOrder(10000)]
public sealed class DeltaMeshPresentation:MonoBehaviour {
    static readonly System.Reflection.BindingFlags PrivateFields=System.Reflection.BindingFlags.NonPublic|System.Reflection.BindingFlags.Instance;
    /// <summary>
    /// GetField returns null when a private field is absent, and every use checks for null, so a
    /// missing field only skips that step.
    /// </summary>
    static readonly System.Reflection.FieldInfo MainSkinField=typeof(CharacterModel).GetField("mainSkinnedMeshRenderer",PrivateFields);
    static readonly System.Reflection.FieldInfo MaterialsDirtyField=typeof(CharacterModel).GetField("materialsDirty",PrivateFields);
    /// <summary>
    /// Keeps the source's original enabled and forceRenderingOff values so a failed start can put
    /// them back.
    /// </summary>
    sealed class Binding { internal SkinnedMeshRenderer Source; internal MeshRenderer Proxy; internal GameObject ProxyObject; internal Mesh Baked;
        internal bool OriginalEnabled; internal bool OriginalForceRenderingOff; }
    /// <summary>
    /// bySource maps source renderers only, so a renderer info that already points at a proxy is
    /// never matched again.
    /// </summary>
    readonly List<Binding> bindings=new List<Binding>(9); readonly Dictionary<Renderer,Binding> bySource=new Dictionary<Renderer,Binding>();
    CharacterModel model; ModelSkinController skins; SkinnedMeshRenderer mainSource; RendererVisiblity proxyVisibility; bool initialized,disposing,reportedFailure;
    /// <summary>
    /// Settings copied from the original visibility checker before it is destroyed, used for the
    /// proxy checker and for rebuilding the original on failure.
    /// </summary>
    bool hadVisibility,visibilityWasVisible,visibilityShouldUpdate; RendererVisiblity.DistanceClass visibilityDistance; Animator visibilityAnimator;
    public static void Install(GameObject bodyOrDisplay)
    { if(!bodyOrDisplay) throw new ArgumentNullException("bodyOrDisplay"); foreach(var rig in bodyOrDisplay.GetComponentsInChildren<DeltaRig>(true)) if(!rig.GetComponent<DeltaMeshPresentation>()) rig.gameObject.AddComponent<DeltaMeshPresentation>(); }
    /// <summary>
    /// On any build error, the partial proxies are torn down with the sources restored, the error
    /// is logged once, and the component is disabled so LateUpdate never runs.
    /// </summary>
    void Start(){ try{BuildPresentation();}catch(Exception e){DisposePresentation(true);ReportFailure("initialization kept the original skin renderers",e);enabled=false;}}
    void BuildPresentation()
    {
        if(initialized) return;
        model=GetComponent<CharacterModel>(); if(!model || !GetComponent<DeltaRig>()) throw new InvalidOperationException("CPU mesh presentation requires this instance's Delta CharacterModel and rig.");
        var oldChecker=model.visibilityChecker; if(oldChecker) {hadVisibility=true;visibilityWasVisible=oldChecker.isVisible;visibilityShouldUpdate=oldChecker.shouldUpdateVisuals;visibilityDistance=oldChecker.approxDistance;visibilityAnimator=oldChecker.animatorToUpdateOnceWhenVisible;mainSource=oldChecker.GetComponent<SkinnedMeshRenderer>();}
        foreach(var r in GetComponentsInChildren<SkinnedMeshRenderer>(true))
        {
            // A renderer qualifies only with a mesh and at least one matching material, checked by
            // IsSourceSkin.
            if(!r||!r.sharedMesh||!IsSourceSkin(r)) continue;
            var b=new Binding{Source=r,OriginalEnabled=r.enabled,OriginalForceRenderingOff=r.forceRenderingOff};bindings.Add(b);bySource.Add(r,b);
            // The largest source by vertex count wins over the checker's own renderer; e.g. a
            // 5000-vertex skin replaces a 2000-vertex one.
            if(!mainSource || !mainSource.sharedMesh || r.sharedMesh.vertexCount>mainSource.sharedMesh.vertexCount) mainSource=r;
            // Parented at the source transform with zero offset so the baked vertices, which are
            // relative to the source renderer, line up; kept inactive until the source is hidden.
            var proxyObject=new GameObject(r.name+"_MeshPresentation"); b.ProxyObject=proxyObject; proxyObject.SetActive(false); proxyObject.layer=r.gameObject.layer; proxyObject.transform.SetParent(r.transform,false);
            // HideAndDontSave meshes are not cleaned up with the scene, so DisposePresentation
            // destroys them explicitly.
            var baked=new Mesh(); b.Baked=baked; baked.name=r.sharedMesh.name+" (Delta CPU instance)"; baked.hideFlags=HideFlags.HideAndDontSave;
            // Copying the index format lets sources that need 32-bit indices bake without
            // truncation.
            baked.indexFormat=r.sharedMesh.indexFormat; baked.MarkDynamic();
            var filter=proxyObject.AddComponent<MeshFilter>(); filter.sharedMesh=baked;
            var proxy=proxyObject.AddComponent<MeshRenderer>();
            b.Proxy=proxy; proxy.sharedMaterials=r.sharedMaterials; proxy.enabled=b.OriginalEnabled; proxy.forceRenderingOff=b.OriginalForceRenderingOff; proxy.shadowCastingMode=r.shadowCastingMode;
            proxy.receiveShadows=r.receiveShadows; proxy.lightProbeUsage=r.lightProbeUsage; proxy.reflectionProbeUsage=r.reflectionProbeUsage; proxy.probeAnchor=r.probeAnchor;
            // The first bake validates the layout; a mismatch throws and Start rolls everything
            // back.
            proxy.sortingLayerID=r.sortingLayerID; proxy.sortingOrder=r.sortingOrder; Bake(b,true);
        }
        if(bindings.Count==0) throw new InvalidOperationException("No original Delta skinned surfaces were available for CPU presentation.");
        // The old checker is removed before the proxy checker is installed, then the renderer
        // infos are pointed at the proxies.
        if(oldChecker) UnityEngine.Object.DestroyImmediate(oldChecker); InstallProxyVisibility(); RepairRendererBindings();
        foreach(var b in bindings){DeltaRenderBridge.Unregister(b.Source);b.Source.enabled=false;b.Source.forceRenderingOff=true;DeltaRenderBridge.Register(b.Proxy);b.ProxyObject.SetActive(true);}
        // initialized is set before subscribing so OnSkinApplied passes its guard.
        initialized=true; BindSkinLifecycle(); RequestNativeRefresh(); CorePlugin.LogInfo("Delta CPU mesh presentation: "+bindings.Count+" original skin surfaces now use per-instance ordinary MeshRenderers.");
    }
    bool IsSourceSkin(SkinnedMeshRenderer source)
    {
        // A renderer counts if either its default material in the renderer infos or any current
        // shared material uses a shader whose name starts with the fixed prefix.
        if(model.baseRendererInfos!=null) foreach(var info in model.baseRendererInfos) if(info.renderer==source && IsSourceMaterial(info.defaultMaterial)) return true;
        foreach(var material in source.sharedMaterials) if(IsSourceMaterial(material)) return true; return false;
    }
    static bool IsSourceMaterial(Material material){return material && material.shader && material.shader.name.StartsWith("miHoYo/",StringComparison.Ordinal);}
    void InstallProxyVisibility()
    {
        // Falls back to the first binding when the checker's renderer was not a qualifying source.
        Binding selected; if(!mainSource || !bySource.TryGetValue(mainSource,out selected)) selected=bindings[0]; mainSource=selected.Source;
        proxyVisibility=selected.ProxyObject.AddComponent<RendererVisiblity>(); proxyVisibility.parentModel=model; proxyVisibility.isVisible=true; proxyVisibility.shouldUpdateVisuals=true;
        proxyVisibility.approxDistance=visibilityDistance; proxyVisibility.animatorToUpdateOnceWhenVisible=visibilityAnimator; model.visibilityChecker=proxyVisibility; model.CharacterOnScreen=true;
        if(model.body && model.body.modelLocator) model.body.modelLocator.modelVisibility=proxyVisibility;
        // Only fills the main skin field when it is empty, and always with a source renderer, not
        // a proxy.
        if(MainSkinField!=null && !(MainSkinField.GetValue(model) as SkinnedMeshRenderer)) MainSkinField.SetValue(model,mainSource);
    }
    /// <summary>
    /// Detaching from the previous controller first means each controller is subscribed at most
    /// once.
    /// </summary>
    void BindSkinLifecycle(){var next=GetComponent<ModelSkinController>(); if(skins==next) return; if(skins) skins.onSkinApplied-=OnSkinApplied; skins=next; if(skins) skins.onSkinApplied+=OnSkinApplied;}
    void OnSkinApplied(int skinIndex)
    {
        if(!initialized || disposing) return;
        // After a skin is applied the proxies take the sources' new materials, the infos are
        // re-pointed and the sources hidden again.
        try { RepairRendererBindings(); foreach(var b in bindings) if(b.Source && b.Proxy){b.Proxy.sharedMaterials=b.Source.sharedMaterials;DeltaRenderBridge.Unregister(b.Source);} SuppressSources(); RequestNativeRefresh(); }
        catch(Exception e){ReportFailure("skin binding refresh",e);}
    }
    internal void RepairRendererBindings()
    {
        if(!model || model.baseRendererInfos==null || bindings.Count==0) return;
        // Copy-on-write: the array is cloned only when an entry still names a source. E.g.
        // [sourceA, other] becomes [proxyA, other]; on the next call proxyA is not a key, so
        // nothing is allocated or refreshed.
        var original=model.baseRendererInfos; CharacterModel.RendererInfo[] replacement=null;
        for(int i=0;i<original.Length;i++)
        {
            Binding binding; if(!original[i].renderer || !bySource.TryGetValue(original[i].renderer,out binding) || !binding.Proxy) continue;
            if(replacement==null) replacement=(CharacterModel.RendererInfo[])original.Clone(); var info=replacement[i]; info.renderer=binding.Proxy; replacement[i]=info;
        }
        if(replacement!=null){model.baseRendererInfos=replacement;RequestNativeRefresh();}
    }
    void RequestNativeRefresh(){if(!model)return;model.forceUpdate=true;if(MaterialsDirtyField!=null)MaterialsDirtyField.SetValue(model,true);}
    void LateUpdate()
    {
        if(!initialized || disposing || !model)return;
        try{
        // Sources are hidden even while the model is invisible; only the bake is skipped, and
        // inactive sources are never baked.
        RepairRendererBindings();SuppressSources();if(model.invisibilityCount>0)return;foreach(var b in bindings) if(b.Source&&b.Proxy&&b.Source.gameObject.activeInHierarchy) Bake(b,false);}
        catch(Exception e){ReportFailure("pose snapshot update",e);}
    }
    void SuppressSources(){foreach(var b in bindings) if(b.Source){if(b.Source.enabled)b.Source.enabled=false;if(!b.Source.forceRenderingOff)b.Source.forceRenderingOff=true;}}
    static void Bake(Binding binding,bool validate)
    {
        var sourceMesh=binding.Source.sharedMesh; if(!sourceMesh) throw new InvalidOperationException("Original source skin mesh disappeared: "+binding.Source.name);
        // BakeMesh reuses the same mesh each frame; bounds are recalculated afterward so they
        // follow the current pose.
        binding.Source.BakeMesh(binding.Baked,false); if(validate&&(binding.Baked.vertexCount!=sourceMesh.vertexCount || binding.Baked.subMeshCount!=sourceMesh.subMeshCount)) throw new InvalidOperationException("CPU snapshot changed the original vertex/submesh layout: "+binding.Source.name);
        binding.Baked.RecalculateBounds();
    }
    /// <summary>
    /// Only the first failure per component is logged, so an error repeating every frame does not
    /// flood the log.
    /// </summary>
    void ReportFailure(string operation,Exception error){if(reportedFailure)return;reportedFailure=true;Debug.LogWarning("Delta CPU mesh presentation "+operation+": "+error);}
    void OnDestroy() { DisposePresentation(false); }
    /// <summary>
    /// restoreSources is true only on the Start failure path; from OnDestroy the sources are left
    /// hidden.
    /// </summary>
    void DisposePresentation(bool restoreSources)
    {
        // The guard stops a second teardown and makes LateUpdate and OnSkinApplied return early
        // from here on.
        if(disposing) return; disposing=true;
        if(skins) skins.onSkinApplied-=OnSkinApplied; skins=null; if(proxyVisibility) UnityEngine.Object.DestroyImmediate(proxyVisibility); proxyVisibility=null;
        // Reverse of RepairRendererBindings: each info naming a proxy is set back to its source,
        // again cloning only when needed.
        if(model && model.baseRendererInfos!=null) { var original=model.baseRendererInfos; CharacterModel.RendererInfo[] replacement=null; for(int i=0;i<original.Length;i++) foreach(var b in bindings) if(original[i].renderer==b.Proxy && b.Source){if(replacement==null)replacement=(CharacterModel.RendererInfo[])original.Clone();var info=replacement[i];info.renderer=b.Source;replacement[i]=info;break;} if(replacement!=null)model.baseRendererInfos=replacement; }
        foreach(var b in bindings) { if(b.Proxy) DeltaRenderBridge.Unregister(b.Proxy); if(restoreSources&&b.Source){b.Source.forceRenderingOff=b.OriginalForceRenderingOff;b.Source.enabled=b.OriginalEnabled;DeltaRenderBridge.Register(b.Source);}
            if(b.ProxyObject) UnityEngine.Object.Destroy(b.ProxyObject); if(b.Baked) UnityEngine.Object.Destroy(b.Baked);}
        // The original checker is rebuilt only if one existed before and none is set now.
        if(restoreSources&&model&&hadVisibility&&mainSource&&!model.visibilityChecker)
        {var checker=mainSource.GetComponent<RendererVisiblity>(); if(!checker) checker=mainSource.gameObject.AddComponent<RendererVisiblity>(); checker.parentModel=model;checker.isVisible=visibilityWasVisible;checker.shouldUpdateVisuals=visibilityShouldUpdate;checker.approxDistance=visibilityDistance;checker.animatorToUpdateOnceWhenVisible=visibilityAnimator;model.visibilityChecker=checker;if(model.body&&model.body.modelLocator)model.body.modelLocator.modelVisibility=checker;}
        // Clearing the bindings leaves nothing for a later OnDestroy to undo.
        initialized=false;bindings.Clear();bySource.Clear();if(restoreSources)RequestNativeRefresh();
    }
}
}
