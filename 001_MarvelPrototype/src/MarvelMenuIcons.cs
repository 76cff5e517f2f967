/*
 * Builds menu icon sprites from embedded image bytes, caches them by name, and lets menu wrappers
 * receive them through a reflected Icon setter. Get decodes on first use and returns the cached
 * sprite afterward; Assign turns any load or setter failure into a single warning per name;
 * Release destroys the sprites and their textures and empties the cache.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace MarvelPrototype
{
    /// <summary>Menu icon sprites loaded from embedded assets and cached by name; Release destroys
    /// the sprites and their textures.</summary>
    internal static class MarvelMenuIcons
    {
        readonly static Dictionary<string, Sprite> sprites = new Dictionary<string, Sprite>();
        internal static Sprite Get(string name)
        {
            Sprite existing;
            // A cached sprite that Unity has already destroyed fails the check and is rebuilt.
            if (sprites.TryGetValue(name, out existing) && existing) return existing;
            // The 2x2 size is only a placeholder; LoadImage resizes the texture to the decoded
            // image and, with its last argument true, drops the CPU-side copy.
            var texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            try
            {
                if (!ImageConversion.LoadImage(texture, Assets.Bytes(name), true)) throw new IOException("Invalid menu icon: " + name);
                texture.name = "Marvel_Menu_" + name;
                texture.wrapMode = TextureWrapMode.Clamp;
                texture.filterMode = FilterMode.Bilinear;
                // Pivot at the centre and 100 pixels per world unit.
                existing = Sprite.Create(texture, new Rect(0f, 0f, texture.width, texture.height), new Vector2(0.5f, 0.5f), 100f);
                existing.name = "Marvel_Menu_" + name;
                sprites[name] = existing;
                return existing;
            }
            catch
            {
                // A failed decode destroys the half-built texture and rethrows, leaving nothing
                // cached for that name.
                UnityEngine.Object.Destroy(texture);
                throw;
            }
        }
        internal static void Assign(object wrapper, string name)
        {
            // R.Set returning false means no usable Icon setter; the warning key is per icon name,
            // so each name warns once.
            try { if (!R.Set(wrapper, "Icon", Get(name))) Launcher.WarnOnce("menu_icon_" + name, "Menu icon setter unavailable: " + name); }
            catch (Exception e) { Launcher.WarnOnce("menu_icon_" + name, "Menu icon could not be applied: " + name + "; " + e.GetBaseException().Message); }
        }
        internal static void Release()
        {
            foreach (var sprite in sprites.Values)
            {
                if (!sprite) continue;
                var texture = sprite.texture;
                UnityEngine.Object.Destroy(sprite);
                // The texture is read before the sprite is destroyed, then freed as well.
                if (texture) UnityEngine.Object.Destroy(texture);
            }
            sprites.Clear();
        }
    }
}
