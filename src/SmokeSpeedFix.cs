using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using GameNetcodeStuff;
using HarmonyLib;

namespace ShipSmokeDispenser;

/// <summary>
/// With an unlimited dispenser a player can light one cigarette after another, and LethalSmokes
/// adds its speed boost for each. This keeps one boost per player: a cigarette lit while a boost
/// runs adds none, and the speed returns to the player's own once the last one ends.
/// </summary>
internal static class SmokeSpeedFix
{
    private sealed class Boost
    {
        internal float Own;
        internal float Raised;
        internal int Smoking;
    }

    private static readonly Dictionary<PlayerControllerB, Boost> boosts = new Dictionary<PlayerControllerB, Boost>();

    internal static void Apply(Harmony harmony, Assembly smokes, ManualLogSource log)
    {
        // The smoking coroutine is found by name, as Awake finds CigarettePrefab.
        var smoke = smokes.GetType("LethalSmokes.Cigarette")
            ?.GetMethod("Smoke", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
        if (smoke == null)
        {
            log.LogWarning("LethalSmokes smoking code not found; cigarette speed boosts are left as they are.");
            return;
        }
        harmony.Patch(smoke, postfix: new HarmonyMethod(typeof(SmokeSpeedFix), nameof(Postfix)));
        log.LogInfo("Patched LethalSmokes smoking: one speed boost per player at a time.");
    }

    private static void Postfix(PlayerControllerB player, ref IEnumerator __result) => __result = OneBoost(player, __result);

    private static IEnumerator OneBoost(PlayerControllerB player, IEnumerator smoke)
    {
        bool first = !boosts.TryGetValue(player, out var boost);
        if (first) boosts[player] = boost = new Boost { Own = player.movementSpeed };
        boost.Smoking++;
        // The first step of the smoke raises the speed. Only the first cigarette keeps its raise.
        bool running = smoke.MoveNext();
        if (first) boost.Raised = player.movementSpeed;
        else player.movementSpeed = boost.Raised;
        while (running)
        {
            yield return smoke.Current;
            running = smoke.MoveNext();
        }
        // The smoke's own drop is overruled until the last cigarette ends.
        if (--boost.Smoking > 0)
        {
            player.movementSpeed = boost.Raised;
            yield break;
        }
        player.movementSpeed = boost.Own;
        boosts.Remove(player);
    }
}
