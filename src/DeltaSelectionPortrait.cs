/*
 * Loads a portrait image from Assets/UI beside the plugin assembly and applies it to character
 * selection. GetTexture, GetSprite and Apply all load lazily through EnsureLoaded, which caches
 * one texture and a sprite built from it in static fields. Apply puts the texture on every
 * CharacterBody portrait and the sprite on every skin icon in the given hierarchy.
 */
using System;
using System.IO;
using RoR2;
using UnityEngine;

namespace FendaVel
{
    internal static class DeltaSelectionPortrait
    {
        static Texture2D texture;
        static Sprite sprite;

        internal static Texture2D GetTexture()
        {
            EnsureLoaded();
            return texture;
        }

        internal static Sprite GetSprite()
        {
            EnsureLoaded();
            return sprite;
        }

        internal static void Apply(GameObject bodyOrDisplay)
        {
            if (!bodyOrDisplay) throw new ArgumentNullException("bodyOrDisplay");
            EnsureLoaded();
            // Passing true includes inactive children in both searches.
            foreach (CharacterBody body in bodyOrDisplay.GetComponentsInChildren<CharacterBody>(true))
                body.portraitIcon = texture;
            foreach (ModelSkinController controller in bodyOrDisplay.GetComponentsInChildren<ModelSkinController>(true))
            {
                if (controller.skins == null) continue;
                foreach (SkinDef skin in controller.skins) if (skin) skin.icon = sprite;
            }
        }

        static void EnsureLoaded()
        {
            // Reloads whenever either cached object is missing, for example after Unity destroyed
            // it.
            if (texture && sprite) return;
            string adapterDirectory = Path.GetDirectoryName(typeof(DeltaSelectionPortrait).Assembly.Location);
            string path = Path.Combine(adapterDirectory, "Assets", "UI", "SelectionPortrait.png");
            // The 2x2 size is only a starting size; LoadImage resizes the texture to the image,
            // and false keeps the pixels readable.
            Texture2D loaded = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            loaded.name = "DeltaUserSelectionPortrait";
            loaded.wrapMode = TextureWrapMode.Clamp;
            loaded.filterMode = FilterMode.Bilinear;
            // A missing file throws from ReadAllBytes; undecodable data destroys the new texture
            // and throws, so the cache keeps its previous state.
            if (!ImageConversion.LoadImage(loaded, File.ReadAllBytes(path), false))
            {
                UnityEngine.Object.Destroy(loaded);
                throw new InvalidDataException("The supplied Delta selection portrait could not be loaded.");
            }
            // The sprite covers the whole image, with a centered pivot at 100 pixels per unit.
            Sprite converted = Sprite.Create(loaded, new Rect(0, 0, loaded.width, loaded.height), new Vector2(.5f, .5f), 100f, 0, SpriteMeshType.FullRect);
            converted.name = "DeltaUserSelectionPortraitSprite";
            texture = loaded;
            sprite = converted;
        }
    }
}
