// Stand-in for the LethalSmokes plugin: the cigarette Item, whose prefab is registered for
// replication, and smoking: using a held cigarette raises the holder's movementSpeed by a boost
// for some seconds, then lowers it by the same boost.
using System.Collections;
using System.Runtime.CompilerServices;
using BepInEx;
using GameNetcodeStuff;
using LethalLib.Modules;
using UnityEngine;

namespace LethalSmokes
{
    [BepInPlugin("com.roandegraaf.lethalsmokes", "LethalSmokes", "1.0.0")]
    [BepInDependency("evaisa.lethallib", "1.2.0")]
    public sealed class Plugin : BaseUnityPlugin
    {
        private void Awake()
        {
            var prefab = NetworkPrefabs.CreateNetworkPrefab("Cigarette");
            var item = new Item { name = "Cigarette", spawnPrefab = prefab, restingRotation = new Vector3(0f, 0f, 90f), floorYOffset = 90 };
            var cigarette = prefab.AddComponent<Cigarette>();
            cigarette.itemProperties = item;
            cigarette.scrapValue = 5;
            CigarettePrefab.Item = item;
        }
    }

    public static class CigarettePrefab
    {
        public static Item Item { get; internal set; }
    }

    public sealed class Cigarette : GrabbableObject
    {
        public const float SpeedBoost = 2f, BoostSeconds = 10f;

        public override void ItemActivate(bool used, bool buttonDown = true)
        {
            if (playerHeldBy) StartCoroutine(Smoke(playerHeldBy));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private IEnumerator Smoke(PlayerControllerB player)
        {
            player.movementSpeed += SpeedBoost;
            yield return new WaitForSeconds(BoostSeconds);
            player.movementSpeed -= SpeedBoost;
        }
    }
}
