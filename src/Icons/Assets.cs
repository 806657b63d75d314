/*
 * Supplies the sprites for pins: custom icons and overrides per pin type, made from PNG files
 * named in the icon config, and built-in icons from the assembly's resources, which are made on
 * first use and cached. LoadIcons builds both new tables on the side and swaps them in only when
 * every file has loaded, so GetPinSprite and TryGetVanillaMapOverride never see a half-loaded set.
 * Icon paths are resolved against the BepInEx config folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using AutoMapPins.Config;
using BepInEx;
using UnityEngine;

namespace AutoMapPins.Icons
{
    internal static class Assets
    {
        private static Dictionary<string, Sprite> _customIcons = new Dictionary<string, Sprite>();
        private static Dictionary<string, (Sprite Sprite, CustomIconConfig Config)> _vanillaOverrides =
            new Dictionary<string, (Sprite Sprite, CustomIconConfig Config)>();
        private static readonly Dictionary<string, Sprite> BuiltInIcons = new Dictionary<string, Sprite>();

        /// <summary>
        /// Replaces the custom icons and overrides with those of the file. When any PNG cannot be
        /// read, nothing is replaced, so the last good icons stay until a later load succeeds.
        /// </summary>
        internal static bool LoadIcons(IconConfigFile file)
        {
            var customIcons = new Dictionary<string, Sprite>();
            var vanillaOverrides = new Dictionary<string, (Sprite Sprite, CustomIconConfig Config)>();
            try
            {
                if (file.Icons != null)
                    foreach (var icon in file.Icons)
                        customIcons[icon.Key] = LoadSprite(icon.Key, icon.Value);
                if (file.VanillaOverrides != null)
                    foreach (var icon in file.VanillaOverrides)
                        vanillaOverrides[icon.Key] = (LoadSprite(icon.Key, icon.Value), icon.Value);
            }
            catch (Exception e)
            {
                AutoMapPinsPlugin.Log.LogWarning("Unable to load icons, keeping the previous ones: " + e.Message);
                return false;
            }

            _customIcons = customIcons;
            _vanillaOverrides = vanillaOverrides;
            return true;
        }

        private static Sprite LoadSprite(string iconName, CustomIconConfig config)
        {
            var fileName = Path.Combine(Paths.ConfigPath, config.Path);
            return CreateSprite(iconName, File.ReadAllBytes(fileName))
                ?? throw new InvalidDataException("'" + fileName + "' is not a PNG");
        }

        private static Sprite CreateSprite(string iconName, byte[] bytes)
        {
            // The 2x2 size is only a starting value; LoadImage resizes the texture to the image's
            // own size, and it returns false for bytes that are not an image.
            var texture = new Texture2D(2, 2);
            if (!texture.LoadImage(bytes)) return null;
            // The sprite covers the whole texture, with its pivot at the centre.
            var sprite = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(0.5f, 0.5f));
            sprite.name = iconName;
            return sprite;
        }

        /// <summary>
        /// A custom icon of that name, else the built-in icon of that name, else null (also for a pin
        /// without an icon).
        /// </summary>
        internal static Sprite GetPinSprite(string iconName)
        {
            if (iconName == null) return null;
            // Custom icons are looked up first, so a custom icon with a built-in icon's name
            // replaces it.
            if (_customIcons.TryGetValue(iconName, out var sprite)) return sprite;
            if (BuiltInIcons.TryGetValue(iconName, out sprite)) return sprite;
            // A name with no resource is not cached and is looked up again on each call.
            if (!(Properties.Resources.ResourceManager.GetObject(iconName) is byte[] bytes)) return null;
            // A resource that does not decode is cached as null, so it is not decoded again.
            return BuiltInIcons[iconName] = CreateSprite(iconName, bytes);
        }

        internal static bool TryGetVanillaMapOverride(Minimap.PinType type, out Sprite sprite, out CustomIconConfig config)
        {
            // The key is the enum name, so PinType.Boss looks up "Boss"; when it is missing, both
            // outputs are null.
            var found = _vanillaOverrides.TryGetValue(type.ToString(), out var entry);
            sprite = entry.Sprite;
            config = entry.Config;
            return found;
        }
    }
}
