/*
 * Harmony patches that send game calls to Plugin.Instance: marked triggers' Interact goes to
 * Plugin.Interact, each Terminal.Awake has the plugin set up furniture, and each item's Start
 * first goes through AlignDispensedCigarette.
 */
using HarmonyLib;
using UnityEngine;

namespace ShipSmokeDispenser;

[HarmonyPatch(typeof(InteractTrigger), "Interact")]
internal static class InteractionPatch
{
    [HarmonyPrefix, HarmonyPriority(Priority.First)]
    private static bool Prefix(InteractTrigger __instance, Transform __0)
    {
        if (!__instance.GetComponent<DispenserMarker>()) return true;
        if (__instance.interactable && __0 && Plugin.Instance) Plugin.Instance.Interact(__0.GetComponent<GameNetcodeStuff.PlayerControllerB>());
        // Returning false skips the game's own Interact for every marked trigger, even when it is
        // not interactable or no plugin instance exists; unmarked triggers return true above and
        // run normally.
        return false;
    }
}

[HarmonyPatch(typeof(Terminal), "Awake")]
internal static class TerminalFurniturePatch
{
    [HarmonyPostfix]
    private static void Postfix(Terminal __instance)
    {
        Plugin.Instance.ConfigureFurniture();
    }
}

/// <summary>
/// Hands each item to Plugin.AlignDispensedCigarette before Start reads its floorYRot.
/// </summary>
[HarmonyPatch(typeof(GrabbableObject), "Start")]
internal static class DispensedCigarettePatch
{
    [HarmonyPrefix]
    private static void Prefix(GrabbableObject __instance)
    {
        if (Plugin.Instance) Plugin.Instance.AlignDispensedCigarette(__instance);
    }
}
