/*
 * Replaces the minimap pin picker's button sprites with override sprites from Assets, and puts the
 * originals back when the override goes away, the button changes or the minimap changes.
 * RefreshButton keeps one record per pin type with the button image, its original sprite and the
 * applied sprite, and Reset undoes the swaps that are still shown.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace AutoMapPins.Icons
{
    internal static class PickerIconOverrides
    {
        /// <summary>
        /// An entry exists only while this class has replaced that button's sprite.
        /// </summary>
        private static readonly Dictionary<Minimap.PinType, ButtonState> States = new Dictionary<Minimap.PinType, ButtonState>();
        private static Minimap _owner;

        private sealed class ButtonState
        {
            internal Image Image;
            internal Sprite Original;
            internal Sprite Applied;
        }

        internal static void Refresh(Minimap minimap)
        {
            // A different minimap, including null, undoes every swap made for the previous one.
            if (!ReferenceEquals(_owner, minimap)) { Reset(); _owner = minimap; }
            if (minimap == null) return;
            RefreshButton(minimap, Minimap.PinType.Icon0, minimap.m_selectedIcon0);
            RefreshButton(minimap, Minimap.PinType.Icon1, minimap.m_selectedIcon1);
            RefreshButton(minimap, Minimap.PinType.Icon2, minimap.m_selectedIcon2);
            RefreshButton(minimap, Minimap.PinType.Icon3, minimap.m_selectedIcon3);
            RefreshButton(minimap, Minimap.PinType.Icon4, minimap.m_selectedIcon4);
            RefreshButton(minimap, Minimap.PinType.Death, minimap.m_selectedIconDeath);
            RefreshButton(minimap, Minimap.PinType.Boss, minimap.m_selectedIconBoss);
        }

        private static void RefreshButton(Minimap minimap, Minimap.PinType type, Image selectedOverlay)
        {
            // The picker button is the Image on the selected overlay's parent.
            Image button = selectedOverlay && selectedOverlay.transform.parent ? selectedOverlay.transform.parent.GetComponent<Image>() : null;
            // Restores and drops a record whose button is gone or is now a different Image.
            if (States.TryGetValue(type, out ButtonState staleState) && (!button || !ReferenceEquals(button, staleState.Image))) { Restore(staleState); States.Remove(type); }
            if (!button) return;
            bool hasOverride = Assets.TryGetVanillaMapOverride(type, out Sprite overrideSprite, out _);
            if (States.TryGetValue(type, out ButtonState state))
            {
                // If something else changed the sprite afterwards, the record is dropped without
                // restoring, so that change is kept.
                if (!ReferenceEquals(button.sprite, state.Applied)) { States.Remove(type); return; }
                if (hasOverride) { button.sprite = overrideSprite; state.Applied = overrideSprite; }
                else { Restore(state); States.Remove(type); }
                return;
            }
            if (!hasOverride) return;
            Sprite original = null;
            foreach (Minimap.SpriteData icon in minimap.m_icons)
                if (icon.m_name == type) { original = icon.m_icon; break; }
            // A swap happens only while the button shows the game's own sprite for this type, so
            // sprites set by anything else are left alone.
            if (!original || !ReferenceEquals(button.sprite, original)) return;
            States[type] = new ButtonState { Image = button, Original = original, Applied = overrideSprite };
            button.sprite = overrideSprite;
        }

        private static void Restore(ButtonState state)
        {
            // Restoring only while the applied sprite is still shown avoids overwriting another
            // change.
            if (state.Image && ReferenceEquals(state.Image.sprite, state.Applied)) state.Image.sprite = state.Original;
        }

        internal static void Reset()
        {
            foreach (ButtonState state in States.Values) Restore(state);
            States.Clear();
            _owner = null;
        }
    }
}
