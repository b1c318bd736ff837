/*
 * Wraps Player.Repair so the hovered piece is captured before the method runs and cleared
 * afterwards; the finalizer runs even when Repair throws, and it hands the same exception back so
 * the exception still propagates.
 */
using HarmonyLib;

namespace WiresNotificationOverhaul
{
    [HarmonyPatch(typeof(Player), "Repair")]
    internal static class BuildingRepairCapturePatch
    {
        [HarmonyPrefix]
        private static void Prefix(Player __instance)
        {
            BuildingRepairCapture.Begin(__instance);
        }

        [HarmonyFinalizer]
        private static System.Exception Finalizer(System.Exception __exception)
        {
            BuildingRepairCapture.End();
            return __exception;
        }
    }
}
