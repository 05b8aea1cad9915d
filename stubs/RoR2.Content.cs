// Stand-in for the host game's content system: content packs, providers driven as coroutines, catalog
// indexes for buffs and items, content definitions and the language table, so the plug-in's code runs.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using RoR2.Skills;

namespace RoR2.ContentManagement {
    public interface IContentPackProvider {
        string identifier { get; }
        IEnumerator LoadStaticContentAsync(LoadStaticContentAsyncArgs args);
        IEnumerator GenerateContentPackAsync(GetContentPackAsyncArgs args);
        IEnumerator FinalizeAsync(FinalizeAsyncArgs args);
    }

    public class ProgressArgs {
        public float progress { get; private set; }
        public void ReportProgress(float value) { progress = value; }
    }
    public class LoadStaticContentAsyncArgs : ProgressArgs { }
    public class FinalizeAsyncArgs : ProgressArgs { }
    public class GetContentPackAsyncArgs : ProgressArgs {
        public readonly ContentPack output;
        public GetContentPackAsyncArgs(ContentPack output) { this.output = output; }
    }

    public class NamedAssetCollection<T> : IEnumerable<T> {
        readonly List<T> items = new List<T>();
        public int Count => items.Count;
        public T this[int i] => items[i];
        public void Add(T[] values) { items.AddRange(values); }
        public T[] ToArray() => items.ToArray();
        public IEnumerator<T> GetEnumerator() => items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => items.GetEnumerator();
        internal void CopyTo(NamedAssetCollection<T> other) { other.items.Clear(); other.items.AddRange(items); }
    }

    public class ContentPack {
        public string identifier { get; internal set; }
        public NamedAssetCollection<GameObject> bodyPrefabs = new NamedAssetCollection<GameObject>();
        public NamedAssetCollection<GameObject> masterPrefabs = new NamedAssetCollection<GameObject>();
        public NamedAssetCollection<BuffDef> buffDefs = new NamedAssetCollection<BuffDef>();
        public NamedAssetCollection<EffectDef> effectDefs = new NamedAssetCollection<EffectDef>();
        public NamedAssetCollection<Type> entityStateTypes = new NamedAssetCollection<Type>();
        public NamedAssetCollection<ItemDef> itemDefs = new NamedAssetCollection<ItemDef>();
        public NamedAssetCollection<SkillDef> skillDefs = new NamedAssetCollection<SkillDef>();
        public NamedAssetCollection<SkillFamily> skillFamilies = new NamedAssetCollection<SkillFamily>();
        public NamedAssetCollection<SurvivorDef> survivorDefs = new NamedAssetCollection<SurvivorDef>();
        public NamedAssetCollection<UnlockableDef> unlockableDefs = new NamedAssetCollection<UnlockableDef>();

        public static void Copy(ContentPack src, ContentPack dest) {
            dest.identifier = src.identifier;
            src.bodyPrefabs.CopyTo(dest.bodyPrefabs); src.masterPrefabs.CopyTo(dest.masterPrefabs);
            src.buffDefs.CopyTo(dest.buffDefs); src.effectDefs.CopyTo(dest.effectDefs);
            src.entityStateTypes.CopyTo(dest.entityStateTypes); src.itemDefs.CopyTo(dest.itemDefs);
            src.skillDefs.CopyTo(dest.skillDefs); src.skillFamilies.CopyTo(dest.skillFamilies);
            src.survivorDefs.CopyTo(dest.survivorDefs); src.unlockableDefs.CopyTo(dest.unlockableDefs);
        }
    }

    public static class ContentManager {
        public delegate void AddContentPackProviderDelegate(IContentPackProvider provider);
        public static event Action<AddContentPackProviderDelegate> collectContentPackProviders;

        public static readonly List<ContentPack> allLoadedContentPacks = new List<ContentPack>();
        public static BuffDef[] buffDefs = new BuffDef[0];
        public static ItemDef[] itemDefs = new ItemDef[0];

        // Stand-in entry: collects providers (the host's own pack first), drives each provider's three
        // coroutines to their end, then indexes every buff and item.
        public static void LoadAll() {
            // All three steps of every provider run to their end inside this one call, one step
            // for all providers before the next step, whereas the game spreads content loading
            // over several frames.
            var providers = new List<IContentPackProvider> { new HostContentProvider() };
            collectContentPackProviders?.Invoke(providers.Add);
            foreach (var p in providers) Drive(p.LoadStaticContentAsync(new LoadStaticContentAsyncArgs()));
            allLoadedContentPacks.Clear();
            foreach (var p in providers) {
                var pack = new ContentPack { identifier = p.identifier };
                Drive(p.GenerateContentPackAsync(new GetContentPackAsyncArgs(pack)));
                allLoadedContentPacks.Add(pack);
            }
            foreach (var p in providers) Drive(p.FinalizeAsync(new FinalizeAsyncArgs()));
            var buffs = new List<BuffDef>(); var items = new List<ItemDef>();
            foreach (var pack in allLoadedContentPacks) { buffs.AddRange(pack.buffDefs); items.AddRange(pack.itemDefs); }
            for (int i = 0; i < buffs.Count; i++) buffs[i].buffIndex = (BuffIndex)i;
            for (int i = 0; i < items.Count; i++) items[i].itemIndex = (ItemIndex)i;
            buffDefs = buffs.ToArray(); itemDefs = items.ToArray();
        }

        // Runs a coroutine to its end, stepping nested IEnumerators (and load handles) it yields.
        public static void Drive(IEnumerator routine) {
            var stack = new Stack<IEnumerator>(); stack.Push(routine);
            while (stack.Count > 0) {
                var top = stack.Peek();
                if (!top.MoveNext()) { stack.Pop(); continue; }
                // A yielded value that is not an IEnumerator is stepped past at once, so no step
                // here waits a frame or for an asynchronous load to finish, unlike a Unity
                // coroutine.
                if (top.Current is IEnumerator nested) stack.Push(nested);
            }
        }

        sealed class HostContentProvider : IContentPackProvider {
            /// <summary>
            /// The host's pack holds only the one Weak buff and no items, bodies or survivors,
            /// unlike the game's base content.
            /// </summary>
            readonly ContentPack pack = new ContentPack { identifier = "RoR2.BaseContent" };
            public string identifier => pack.identifier;
            public IEnumerator LoadStaticContentAsync(LoadStaticContentAsyncArgs args) { pack.buffDefs.Add(new[] { RoR2Content.Buffs.Weak }); yield break; }
            public IEnumerator GenerateContentPackAsync(GetContentPackAsyncArgs args) { ContentPack.Copy(pack, args.output); yield break; }
            public IEnumerator FinalizeAsync(FinalizeAsyncArgs args) { yield break; }
        }
    }
}

namespace RoR2 {
    public enum BuffIndex { None = -1 }
    public enum ItemIndex { None = -1 }
    public enum ItemTier { Tier1, Tier2, Tier3, NoTier }
    public enum ItemTag { Damage, Utility }

    public class BuffDef : ScriptableObject {
        public BuffIndex buffIndex = BuffIndex.None;
        public Color buffColor = Color.white;
        public bool canStack;
        public bool isDebuff;
        public Sprite iconSprite;
    }

    public class ItemTierDef : ScriptableObject {
        public ItemTier tier;
    }

    public class ItemDef : ScriptableObject {
        public ItemIndex itemIndex = ItemIndex.None;
        ItemTierDef _itemTierDef;
        public ItemTier tier => _itemTierDef ? _itemTierDef.tier : ItemTier.NoTier;
        public string nameToken, pickupToken, descriptionToken, loreToken;
        public bool hidden, canRemove = true;
        public ItemTag[] tags = new ItemTag[0];
        public Sprite pickupIconSprite;
        public GameObject pickupModelPrefab;
        public UnlockableDef unlockableDef;
        public ScriptableObject requiredExpansion;
    }

    public class UnlockableDef : ScriptableObject {
        public string cachedName;
        public string nameToken;
        public bool hidden;
    }

    public class SurvivorDef : ScriptableObject {
        public string cachedName;
        public GameObject bodyPrefab, displayPrefab;
        public string displayNameToken, descriptionToken, outroFlavorToken, mainEndingEscapeFailureFlavorToken;
        public Color primaryColor;
        public float desiredSortPosition;
        public bool hidden;
        public UnlockableDef unlockableDef;
        public string unlockableName;
    }

    public class EffectDef {
        public GameObject prefab;
        public EffectDef(GameObject prefab) { this.prefab = prefab; }
    }

    public static class RoR2Content {
        public static class Buffs {
            public static readonly BuffDef Weak = MakeBuff("bdWeak", true);
        }
        static BuffDef MakeBuff(string name, bool debuff) {
            var b = ScriptableObject.CreateInstance<BuffDef>(); b.name = name; b.isDebuff = debuff; return b;
        }
    }

    public class Language {
        public static Language currentLanguage { get; private set; }
        public readonly string name;
        readonly Dictionary<string, string> strings = new Dictionary<string, string>();
        public Language(string name) { this.name = name; }

        // Stand-in entry: makes the current language and loads its strings through the hookable LoadStrings.
        public static Language Init(string name = "en") {
            currentLanguage = new Language(name);
            currentLanguage.LoadStrings();
            return currentLanguage;
        }

        /// <summary>
        /// With no hook attached the step loads nothing, so the table holds only what hooks or
        /// SetStringByToken put there, unlike the game, which reads its language files.
        /// </summary>
        public void LoadStrings() => On.RoR2.Language.Run_LoadStrings(self => { }, this);
        public void SetStringByToken(string token, string value) { strings[token] = value; }
        public string GetLocalizedStringByToken(string token) => strings.TryGetValue(token, out var s) ? s : token;
        public static string GetString(string token) => currentLanguage != null ? currentLanguage.GetLocalizedStringByToken(token) : token;
    }
}
