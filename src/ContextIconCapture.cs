/*
 * Captures sprites from two game methods so that later notification code can attach icons to them.
 * The station icon is set only for the duration of CraftingStation.CheckUsable: a prefix saves the
 * previous value in Harmony's __state, and a finalizer restores it even if the method throws. The
 * fish icon is recorded after FishingFloat.Catch for the local player and handed out once by
 * TryTakeFishIcon within three seconds.
 */
using HarmonyLib;
using UnityEngine;

namespace WiresNotificationOverhaul
{
    /// <summary>
    /// Carries just enough state from vanilla gameplay methods to their
    /// subsequent notification calls. Prefix/finalizer pairs keep the
    /// thread-static a proper stack, so reentrant calls cannot leak sprites.
    /// </summary>
    internal static class ContextIconCapture
    {
        /// <summary>
        /// Each thread sees its own value; the fish fields below are ordinary statics shared by all
        /// threads.
        /// </summary>
        [System.ThreadStatic]
        private static Sprite _stationIcon;

        /// <summary>
        /// Holds a single pending fish capture; a newer catch overwrites it, and a successful
        /// TryTakeFishIcon clears it.
        /// </summary>
        private static Sprite _fishIcon;
        private static string _fishRaw;
        private static string _fishLocalized;
        /// <summary>
        /// Uses unscaledTime, so the three-second window is not stretched or shrunk by changes to
        /// the game's time scale.
        /// </summary>
        private static float _fishCapturedAt;

        internal static Sprite CurrentStationIcon => _stationIcon;

        /// <summary>
        /// Succeeds when the raw text matches the stored raw or localized text, or the localized
        /// text matches the stored localized text. On success it clears the capture so only one
        /// notification gets the icon. An expired capture is not cleared here; it stays until the
        /// next catch overwrites it.
        /// </summary>
        internal static bool TryTakeFishIcon(string raw, string localized, out Sprite sprite)
        {
            sprite = null;
            if (_fishIcon == null || Time.unscaledTime - _fishCapturedAt > 3f)
                return false;

            var matches = string.Equals(raw, _fishRaw, System.StringComparison.Ordinal) ||
                          string.Equals(raw, _fishLocalized, System.StringComparison.Ordinal) ||
                          string.Equals(localized, _fishLocalized, System.StringComparison.Ordinal);
            if (!matches)
                return false;

            sprite = _fishIcon;
            _fishIcon = null;
            _fishRaw = null;
            _fishLocalized = null;
            return true;
        }

        // Vanilla only displays the roofed/exposed failure message after the
        // station grid has been created; its own icon resolution can then fail.
        // CraftingStation.m_icon is the exact authored sprite for the station.
        [HarmonyPatch(typeof(CraftingStation), nameof(CraftingStation.CheckUsable))]
        private static class StationUse
        {
            [HarmonyPrefix]
            private static void Prefix(CraftingStation __instance, out Sprite __state)
            {
                // Saving the outer value lets nested CheckUsable calls restore their caller's icon
                // instead of leaving null behind.
                __state = _stationIcon;
                var icon = __instance != null ? __instance.m_icon : null;
                // Falls back to the Piece icon when the station has no icon of its own; the result
                // may still be null, which hides any outer icon for this call.
                if (icon == null && __instance != null)
                {
                    var piece = __instance.GetComponent<Piece>();
                    if (piece != null)
                        icon = piece.m_icon;
                }

                _stationIcon = icon;
            }

            [HarmonyFinalizer]
            private static System.Exception Finalizer(System.Exception __exception, Sprite __state)
            {
                _stationIcon = __state;
                // Returning the exception unchanged lets it propagate as if there were no
                // finalizer.
                return __exception;
            }
        }

        [HarmonyPatch(typeof(FishingFloat), nameof(FishingFloat.Catch))]
        private static class FishingCatch
        {
            [HarmonyPrefix]
            private static void Prefix(Fish fish, Character owner, out Sprite __state)
            {
                __state = null;
                // Other characters' catches leave __state null, which makes the postfix do
                // nothing.
                if (fish == null || owner != Player.m_localPlayer)
                    return;

                // Looks for the ItemDrop on the fish first, then on its pickup item.
                var data = fish.GetComponent<ItemDrop>();
                if (data == null && fish.m_pickupItem != null)
                    data = fish.m_pickupItem.GetComponent<ItemDrop>();
                if (data != null && data.m_itemData != null)
                    __state = data.m_itemData.GetIcon();
            }

            [HarmonyPostfix]
            private static void Postfix(Sprite __state, string __result)
            {
                // __result is the string Catch returns; without an icon or text there is nothing
                // to match later.
                if (__state == null || string.IsNullOrEmpty(__result))
                    return;

                _fishIcon = __state;
                _fishRaw = __result;
                // Stores a localized copy so a notification shown after localization still
                // matches; it falls back to the raw string when no Localization instance exists.
                _fishLocalized = Localization.instance != null
                    ? Localization.instance.Localize(__result)
                    : __result;
                _fishCapturedAt = Time.unscaledTime;
            }
        }
    }
}
