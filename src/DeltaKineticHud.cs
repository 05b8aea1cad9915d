/*
 * Adds a kinetic-meter overlay to the game HUD for bodies that have a DeltaController. Init hooks
 * HUD.Awake and attaches a DeltaKineticHudView to existing and future HUDs. GetSource reads a JSON
 * layout and decodes its PNG layers into shared sprites once; each view builds its image tree from
 * that layout the first time the meter should be visible. Each frame, LateUpdate then toggles
 * layers and sets fill amounts from DeltaMeters. Shutdown removes the hook and views and destroys
 * the sprites and textures, which lets the next GetSource reload everything.
 */
using System;
using System.Collections.Generic;
using System.IO;
using RoR2;
using RoR2.UI;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace FendaVel
{
    internal static class DeltaKineticHud
    {
        /// <summary>
        /// Sprites keyed by each layer's texture path, so layers that share a file share one
        /// sprite.
        /// </summary>
        private static readonly Dictionary<string, Sprite> sprites = new Dictionary<string, Sprite>();
        private static bool initialized, attempted;
        private static Layout source;

        internal static void Init()
        {
            if (initialized) return;
            initialized = true;
            On.RoR2.UI.HUD.Awake += AfterHudAwake;
            // Covers HUDs created before the hook was installed; Attach skips any HUD that already
            // has a view.
            foreach (HUD hud in HUD.readOnlyInstanceList) Attach(hud);
        }

        private static void AfterHudAwake(On.RoR2.UI.HUD.orig_Awake orig, HUD self)
        {
            // The original Awake runs first so the HUD is set up before the view is attached.
            orig(self);
            Attach(self);
        }

        private static void Attach(HUD hud)
        {
            if (!hud || hud.GetComponent<DeltaKineticHudView>()) return;
            hud.gameObject.AddComponent<DeltaKineticHudView>().Bind(hud);
        }

        internal static Layout GetSource()
        {
            // The load runs at most once until Shutdown; after a failure source stays null and
            // every caller gets null without a retry.
            if (attempted) return source;
            attempted = true;
            string directory = Path.Combine(Path.GetDirectoryName(typeof(DeltaKineticHud).Assembly.Location), "Assets", "UI", "Kinetic");
            try
            {
                Layout layout = Newtonsoft.Json.JsonConvert.DeserializeObject<Layout>(File.ReadAllText(Path.Combine(directory, "kinetic.json")));
                if (layout == null || layout.layers == null || layout.layers.Length == 0 || layout.width <= 0f || layout.height <= 0f)
                    throw new InvalidDataException("The source kinetic-meter layout is empty.");
                foreach (Layer layer in layout.layers)
                {
                    if (layer == null || string.IsNullOrEmpty(layer.texture) || layer.width <= 0f || layer.height <= 0f)
                        throw new InvalidDataException("An original kinetic-meter sprite is missing its layout.");
                    if (sprites.ContainsKey(layer.texture)) continue;
                    string path = Path.GetFullPath(Path.Combine(directory, layer.texture));
                    // The resolved path must stay inside the asset directory, compared without
                    // regard to case; a texture like "../x.png" resolves outside it and is
                    // rejected.
                    if (!path.StartsWith(Path.GetFullPath(directory) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidDataException("A kinetic sprite path leaves the asset directory.");
                    // The 2x2 size is a placeholder; LoadImage resizes the texture to the decoded
                    // image, with no mipmaps.
                    Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                    texture.name = "DeltaSourceKinetic_" + Path.GetFileNameWithoutExtension(layer.texture);
                    texture.wrapMode = TextureWrapMode.Clamp;
                    texture.filterMode = FilterMode.Bilinear;
                    if (!texture.LoadImage(File.ReadAllBytes(path), false)) { UnityEngine.Object.Destroy(texture); throw new InvalidDataException("Cannot decode source kinetic sprite " + layer.texture); }
                    // The sprite covers the whole texture with a centred pivot and a full-rect
                    // mesh.
                    Sprite sprite = Sprite.Create(texture, new Rect(0f, 0f, texture.width, texture.height), new Vector2(0.5f, 0.5f), 100f, 0u, SpriteMeshType.FullRect);
                    sprite.name = texture.name;
                    sprites.Add(layer.texture, sprite);
                }
                source = layout;
                CorePlugin.LogInfo("Delta original PinkBlue kinetic-meter sprites loaded.");
            }
            catch (Exception error) { Debug.LogError("Delta kinetic HUD could not load: " + error.Message); }
            return source;
        }

        /// <summary>
        /// Throws for a texture that was never loaded; Build calls this only after GetSource
        /// returned a layout, which means every layer's texture loaded.
        /// </summary>
        internal static Sprite GetSprite(string texture) { return sprites[texture]; }

        internal static void Shutdown()
        {
            if (initialized) On.RoR2.UI.HUD.Awake -= AfterHudAwake;
            initialized = false;
            foreach (HUD hud in HUD.readOnlyInstanceList)
                if (hud)
                {
                    DeltaKineticHudView view = hud.GetComponent<DeltaKineticHudView>();
                    if (view) UnityEngine.Object.Destroy(view);
                }
            // Each sprite's texture is taken before the sprite is destroyed, since it cannot be
            // read from a destroyed sprite.
            foreach (Sprite sprite in sprites.Values)
                if (sprite)
                { Texture texture = sprite.texture; UnityEngine.Object.Destroy(sprite); if (texture) UnityEngine.Object.Destroy(texture); }
            sprites.Clear(); source = null; attempted = false;
        }

        internal sealed class Layout
        {
            /// <summary>
            /// Size of the meter root, plus its offset from the bottom centre of the main UI panel.
            /// </summary>
            public float width, height, x, bottom;
            public Layer[] layers;
        }

        internal sealed class Layer
        {
            /// <summary>
            /// role selects fill or glow behaviour (a null role is treated as static), and
            /// visibleIn limits a layer to "normal" or "frenzy" mode; any other value shows it in
            /// both.
            /// </summary>
            public string texture, role, visibleIn;
            public float x, y, width, height;
            public int fillOrigin;
            /// <summary>
            /// Optional RGBA tint; anything other than four values gives white.
            /// </summary>
            public float[] color;
        }
    }

    /// <summary>
    /// A higher execution order runs this LateUpdate after default-order scripts in the same frame.
    /// </summary>
    [DefaultExecutionOrder(2000)]
    internal sealed class DeltaKineticHudView : MonoBehaviour
    {
        private HUD hud;
        private GameObject target;
        private DeltaController delta;
        private CharacterBody body;
        private RectTransform meterRoot;
        private DeltaKineticHud.Layout layout;
        /// <summary>
        /// Parallel to layout.layers: images[i] draws layers[i], and LateUpdate relies on that
        /// index match.
        /// </summary>
        private Image[] images;

        internal void Bind(HUD owner) { hud = owner; }

        private void LateUpdate()
        {
            if (!hud) return;
            GameObject current = hud.targetBodyObject;
            // The cache is refreshed when the target changes or a cached component has been
            // destroyed while the target remains.
            if (current != target || (current && (!delta || !body)))
            {
                target = current; delta = target ? target.GetComponent<DeltaController>() : null; body = target ? target.GetComponent<CharacterBody>() : null;
            }
            // The meter shows only when the HUD's own local user controls the target, so it stays
            // hidden while spectating another body.
            bool focus = hud.localUserViewer != null && hud.localUserViewer.cachedBodyObject == target;
            bool visible = delta && body && body.healthComponent && body.healthComponent.alive && focus &&
                           hud.mainUIPanel && hud.mainUIPanel.activeInHierarchy &&
                           (!hud.scoreboardPanel || !hud.scoreboardPanel.activeInHierarchy) && !PauseManager.PauseScreenIsOpen();
            // Build runs lazily; if the layout failed to load, meterRoot stays null and later
            // frames return here cheaply because GetSource returns its cached null.
            if (visible && !meterRoot) Build();
            if (!meterRoot) return;
            if (meterRoot.gameObject.activeSelf != visible) meterRoot.gameObject.SetActive(visible);
            if (!visible) return;
            DeltaMeters meters = delta.Meters;
            // A missing config falls back to 1200, and the minimum of 1 avoids dividing by zero;
            // Blue 600 with max 1200 gives a half-filled bar.
            float max = CorePlugin.MeterMax == null ? 1200f : Mathf.Max(1f, CorePlugin.MeterMax.Value);
            float initial = CorePlugin.FrenzyInitial == null ? 2400f : Mathf.Max(1f, CorePlugin.FrenzyInitial.Value);
            float blue = Mathf.Clamp01(meters.Blue / max), pink = Mathf.Clamp01(meters.Pink / max);
            float energy = Mathf.Clamp01(meters.Energy / initial);
            for (int i = 0; i < images.Length; i++)
            {
                Image image = images[i]; DeltaKineticHud.Layer layer = layout.layers[i];
                // A "normal" layer hides during frenzy, a "frenzy" layer shows only during frenzy,
                // and other values show in both modes.
                bool show = (layer.visibleIn != "normal" || !meters.Frenzy) && (layer.visibleIn != "frenzy" || meters.Frenzy);
                string role = layer.role ?? "static";
                // The 0.9999 threshold allows for float error, so 1199.95 out of 1200 (about
                // 0.99996) still counts as full.
                if (role == "blueGlow") show &= !meters.Frenzy && blue >= .9999f;
                if (role == "pinkGlow") show &= !meters.Frenzy && pink >= .9999f;
                // The ready layer needs both meters full and no frenzy.
                if (role == "ready") show &= !meters.Frenzy && blue >= .9999f && pink >= .9999f;
                if (image.gameObject.activeSelf != show) image.gameObject.SetActive(show);
                if (!show) continue;
                // During frenzy, the blue and pink bars both show the remaining energy instead of
                // their own meters.
                if (role == "blue") image.fillAmount = meters.Frenzy ? energy : blue;
                else if (role == "pink") image.fillAmount = meters.Frenzy ? energy : pink;
                else if (role == "energy") image.fillAmount = energy;
            }
        }

        private void Build()
        {
            layout = DeltaKineticHud.GetSource();
            // A failed layout or missing panel returns before meterRoot is set, so no partial
            // meter is left behind.
            if (layout == null || !hud.mainUIPanel) return;
            GameObject root = new GameObject("DeltaOriginalKineticMeter", typeof(RectTransform), typeof(CanvasGroup));
            meterRoot = root.GetComponent<RectTransform>();
            meterRoot.SetParent(hud.mainUIPanel.transform, false);
            // The root is anchored to the bottom centre of the main panel; layout.x and
            // layout.bottom offset it from there.
            meterRoot.anchorMin = meterRoot.anchorMax = new Vector2(.5f, 0f);
            meterRoot.pivot = new Vector2(.5f, .5f);
            meterRoot.anchoredPosition = new Vector2(layout.x, layout.bottom);
            meterRoot.sizeDelta = new Vector2(layout.width, layout.height);
            CanvasGroup group = root.GetComponent<CanvasGroup>();
            // The meter neither takes input nor blocks raycasts, so clicks pass through to the
            // HUD.
            group.interactable = false; group.blocksRaycasts = false;
            images = new Image[layout.layers.Length];
            for (int i = 0; i < images.Length; i++)
            {
                DeltaKineticHud.Layer layer = layout.layers[i];
                GameObject child = new GameObject("Source_" + Path.GetFileNameWithoutExtension(layer.texture), typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
                RectTransform rect = child.GetComponent<RectTransform>();
                rect.SetParent(meterRoot, false);
                rect.anchorMin = rect.anchorMax = new Vector2(.5f, .5f);
                rect.pivot = new Vector2(.5f, .5f);
                rect.anchoredPosition = new Vector2(layer.x, layer.y);
                rect.sizeDelta = new Vector2(layer.width, layer.height);
                Image image = child.GetComponent<Image>();
                image.sprite = DeltaKineticHud.GetSprite(layer.texture);
                image.raycastTarget = false;
                image.color = layer.color != null && layer.color.Length == 4 ? new Color(layer.color[0], layer.color[1], layer.color[2], layer.color[3]) : Color.white;
                // Only fill roles become horizontal filled images. They start empty until
                // LateUpdate sets their amount.
                if (layer.role == "blue" || layer.role == "pink" || layer.role == "energy")
                {
                    image.type = Image.Type.Filled;
                    image.fillMethod = Image.FillMethod.Horizontal;
                    image.fillOrigin = layer.fillOrigin;
                    image.fillAmount = 0f;
                }
                images[i] = image;
            }
        }

        private void OnDestroy()
        {
            // The meter is parented to the HUD's main panel rather than to this object, so it must
            // be destroyed explicitly when the view goes away.
            if (meterRoot) UnityEngine.Object.Destroy(meterRoot.gameObject);
        }
    }
}
