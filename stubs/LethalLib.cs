// Stand-in for the LethalLib plugin: network prefabs made inactive and registered for
// replication, and unlockables kept with their price for StartOfRound's list and the store.
using System.Collections.Generic;
using BepInEx;
using Unity.Netcode;
using UnityEngine;

namespace LethalLib
{
    [BepInPlugin("evaisa.lethallib", "LethalLib", "1.2.0")]
    public sealed class Plugin : BaseUnityPlugin { }
}

namespace LethalLib.Modules
{
    public enum StoreType { ShipUpgrade = 1 }

    public static class NetworkPrefabs
    {
        private static GameObject holder;

        public static GameObject CreateNetworkPrefab(string name)
        {
            if (!holder)
            {
                holder = new GameObject("LethalLib network prefabs");
                holder.SetActive(false);
            }
            var prefab = new GameObject(name);
            prefab.transform.SetParent(holder.transform);
            prefab.AddComponent<NetworkObject>().GlobalObjectIdHash = (uint)NetworkManager.Prefabs.Count + 1;
            NetworkManager.Prefabs.Add(prefab);
            return prefab;
        }
    }

    public static class Unlockables
    {
        public static readonly List<(UnlockableItem Item, int Price)> Registered = new List<(UnlockableItem, int)>();

        /// <summary>
        /// storeType is ignored in this stub and nothing reaches the terminal's store; LethalLib
        /// lists the unlockable in the store of that type.
        /// </summary>
        public static void RegisterUnlockable(UnlockableItem unlockable, int price, StoreType storeType) =>
            Registered.Add((unlockable, price));
    }
}
