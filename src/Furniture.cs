/*
 * Builds a network-spawnable "Cigarette dispenser" ship furniture prefab at load time, registers
 * it as a 150-credit ship upgrade through LethalLib by reflection, and later wires spawned copies
 * to the unlockable's runtime index. Register runs once at startup and fills the shared static
 * Prefab, PrefabHash and Item. Configure, Find and BindReplica need StartOfRound to exist; they
 * look the item up by name through ResolveItem and copy its list index onto both the
 * PlaceableShipObject and the AutoParentToShip. A Harmony prefix on AutoParentToShip.Awake binds
 * each marked instance as it wakes.
 */
using GameNetcodeStuff;
using System;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace ShipSmokeDispenser
{
    internal static class Furniture
    {
        /// <summary>
        /// Matched ordinally in ResolveItem, so it must equal the unlockableName given to the
        /// registered item exactly, including case.
        /// </summary>
        internal const string UnlockableName = "Cigarette dispenser";
        internal static uint PrefabHash;
        internal static UnlockableItem Item;
        internal static GameObject Prefab;

        internal static void Register()
        {
            Assembly lib = Chainloader.PluginInfos["evaisa.lethallib"].Instance.GetType().Assembly;
            Type prefabs = lib.GetType("LethalLib.Modules.NetworkPrefabs");
            // The same name string is hashed on the next line; changing one without the other
            // breaks the match between the prefab and its network identity.
            Prefab = (GameObject)prefabs.GetMethod("CreateNetworkPrefab", new[] { typeof(string) }).Invoke(null, new object[] { "fenvalio.shipsmokedispenser.Furniture.v2" });
            PrefabHash = StablePrefabHash("fenvalio.shipsmokedispenser.Furniture.v2");
            // GlobalObjectIdHash is overwritten by reflection with the deterministic hash, so
            // every peer gives this prefab the same id and spawn messages resolve to it.
            typeof(NetworkObject).GetField("GlobalObjectIdHash", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).SetValue(Prefab.GetComponent<NetworkObject>(), PrefabHash);
            int placeLayer = LayerMask.NameToLayer("PlaceableShipObjects");
            // Throws rather than falling back, so registration stops if the ship placement layer
            // cannot be found.
            if (placeLayer < 0) throw new InvalidOperationException("Missing native PlaceableShipObjects layer.");
            Prefab.layer = placeLayer;
            Prefab.tag = "PlaceableObject";
            AudioSource audio = Prefab.AddComponent<AudioSource>();
            audio.playOnAwake = false;
            audio.spatialBlend = 1f;
            audio.rolloffMode = AudioRolloffMode.Linear;
            audio.minDistance = 1f;
            audio.maxDistance = 12f;
            AutoParentToShip parent = Prefab.AddComponent<AutoParentToShip>();
            PlaceableShipObject shipObject = Prefab.AddComponent<PlaceableShipObject>();
            BoxCollider shipCollider = Prefab.AddComponent<BoxCollider>();
            shipCollider.size = new Vector3(.56f, .78f, .34f);
            GameObject source = GameObject.CreatePrimitive(PrimitiveType.Cube);
            Mesh mesh = UnityEngine.Object.Instantiate(source.GetComponent<MeshFilter>().sharedMesh);
            Vector3[] meshVertices = mesh.vertices;
            // Scales the unit cube's vertices by the design dimensions, so the placement mesh has
            // the dispenser's real size.
            for (int i = 0; i < meshVertices.Length; i++) meshVertices[i] = Vector3.Scale(meshVertices[i], new Vector3(DispenserDesign.Width, DispenserDesign.Height, DispenserDesign.Depth));
            mesh.vertices = meshVertices;
            mesh.RecalculateBounds();
            MeshFilter meshFilter = Prefab.AddComponent<MeshFilter>();
            meshFilter.sharedMesh = mesh;
            MeshRenderer renderer = Prefab.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = source.GetComponent<MeshRenderer>().sharedMaterial;
            // Only the mesh copy and the shared material are kept; the temporary cube object is
            // destroyed.
            UnityEngine.Object.Destroy(source);
            // The mesh still serves as mainMesh for placement but is never drawn.
            renderer.enabled = false;
            shipObject.parentObject = parent;
            shipObject.mainMesh = meshFilter;
            shipObject.mainTransform = Prefab.transform;
            shipObject.placeObjectCollider = shipCollider;
            // The value .39 is half the collider height of .78.
            shipObject.yOffset = .39f;
            shipObject.AllowPlacementOnCounters = true;
            shipObject.AllowPlacementOnWalls = true;
            shipObject.overrideWallOffset = true;
            shipObject.wallOffset = .18f;
            Prefab.AddComponent<FurnitureMarker>();
            GameObject interaction = new GameObject("Dispense interaction");
            interaction.transform.SetParent(Prefab.transform, false);
            int interactLayer = LayerMask.NameToLayer("InteractableObject");
            // When the lookup returns -1, a fixed layer number is used instead.
            interaction.layer = interactLayer >= 0 ? interactLayer : 9;
            interaction.tag = "InteractTrigger";
            interaction.AddComponent<DispenserMarker>();
            var interactBox = DispenserDesign.InteractBox;
            BoxCollider interactCollider = interaction.AddComponent<BoxCollider>();
            interactCollider.center = new Vector3(interactBox.X, interactBox.Y, interactBox.Z);
            interactCollider.size = new Vector3(interactBox.W, interactBox.H, interactBox.D);
            GameObject tray = new GameObject("Delivery tray");
            tray.transform.SetParent(Prefab.transform, false);
            int trayLayer = LayerMask.NameToLayer("Colliders");
            tray.layer = trayLayer >= 0 ? trayLayer : 11;
            var trayBox = DispenserDesign.TrayCollider;
            BoxCollider trayCollider = tray.AddComponent<BoxCollider>();
            trayCollider.center = new Vector3(trayBox.X, trayBox.Y, trayBox.Z);
            trayCollider.size = new Vector3(trayBox.W, trayBox.H, trayBox.D);
            InteractTrigger trigger = interaction.AddComponent<InteractTrigger>();
            // Each event is created empty so nothing on the trigger is left null.
            trigger.onInteract = new InteractEvent();
            trigger.onInteractEarly = new InteractEvent();
            trigger.onInteractEarlyOtherClients = new InteractEvent();
            trigger.onStopInteract = new InteractEvent();
            trigger.onCancelAnimation = new InteractEvent();
            trigger.holdingInteractEvent = new InteractEventFloat();
            // The trigger starts non-interactable.
            trigger.interactable = false;

            Item = new UnlockableItem
            {
                unlockableName = UnlockableName,
                prefabObject = Prefab,
                unlockableType = 1,
                IsPlaceable = true,
                canBeStored = true,
                maxNumber = 1,
                alreadyUnlocked = false,
                spawnPrefab = true,
                alwaysInStock = true
            };
            // Picks the overload taking (UnlockableItem, int, shop enum); Single throws if zero or
            // more than one overload matches.
            MethodInfo adder = lib.GetType("LethalLib.Modules.Unlockables").GetMethods(BindingFlags.Public | BindingFlags.Static).Single(m => m.Name == "RegisterUnlockable" && m.GetParameters().Length == 3 && m.GetParameters()[0].ParameterType == typeof(UnlockableItem) && m.GetParameters()[1].ParameterType == typeof(int));
            Type shopType = adder.GetParameters()[2].ParameterType;
            // The shop enum value is parsed by name from the overload's own parameter type, so
            // this code holds no compile-time reference to that enum.
            adder.Invoke(null, new object[] { Item, 150, Enum.Parse(shopType, "ShipUpgrade") });
        }

        /// <summary>
        /// Returns quietly when no round exists, no prefab has been registered, or the item is not
        /// yet in the unlockables list.
        /// </summary>
        internal static void Configure()
        {
            StartOfRound round = StartOfRound.Instance;
            if (!round || !Prefab) return;
            int unlockId = ResolveItem();
            if (unlockId < 0) return;
            PlaceableShipObject placeable = Prefab.GetComponent<PlaceableShipObject>();
            AutoParentToShip parent = Prefab.GetComponent<AutoParentToShip>();
            placeable.unlockableID = parent.unlockableID = unlockId;
            // Takes the placement sound from the first placeable object that has one and has no
            // FurnitureMarker, so the dispenser never copies its own sound.
            foreach (PlaceableShipObject vanilla in UnityEngine.Object.FindObjectsOfType<PlaceableShipObject>())
                if (vanilla && vanilla.placeObjectSFX && !vanilla.GetComponent<FurnitureMarker>())
                {
                    placeable.placeObjectSFX = vanilla.placeObjectSFX;
                    break;
                }
            parent.overrideOffset = true;
            // Stored in elevator-local space, so the default spot follows the ship.
            parent.positionOffset = round.elevatorTransform.InverseTransformPoint(DefaultPosition());
            parent.rotationOffset = round.elevatorTransform.eulerAngles;
        }

        /// <summary>
        /// Casts down from the centre of the ship's inner-room bounds, ignoring triggers. The ray
        /// length is the bounds height plus 5. With centre y=2 and height 4, the ray is 9 long. On
        /// a hit it returns the hit point raised by 0.4. With no hit it falls back to the bounds
        /// floor plus 0.4; for a floor at 0, that is y=0.4.
        /// </summary>
        internal static Vector3 DefaultPosition()
        {
            Bounds bounds = StartOfRound.Instance.shipInnerRoomBounds.bounds;
            Vector3 center = bounds.center;
            return Physics.Raycast(center, Vector3.down, out RaycastHit hit, bounds.size.y + 5f, LayerMask.GetMask("Room", "Colliders"), QueryTriggerInteraction.Ignore)
                ? hit.point + Vector3.up * .4f
                : new Vector3(center.x, bounds.min.y + .4f, center.z);
        }

        // Must match across clients and updates for in-place saves.
        internal static uint StablePrefabHash(string name)
        {
            // This is 32-bit FNV-1a over UTF-16 chars; unchecked lets the multiply wrap instead of
            // throwing.
            unchecked
            {
                uint hash = 2166136261;
                foreach (char c in name) hash = (hash ^ c) * 16777619;
                return hash;
            }
        }

        /// <summary>
        /// Returns -1 when there is no round, no list, or no entry with the name. On success, Item
        /// is replaced with the list's own entry, so later code uses the runtime instance.
        /// </summary>
        internal static int ResolveItem()
        {
            StartOfRound round = StartOfRound.Instance;
            if (!round || !round.unlockablesList) return -1;
            int id = round.unlockablesList.unlockables.FindIndex(item => item != null && string.Equals(item.unlockableName, UnlockableName, StringComparison.Ordinal));
            if (id >= 0) Item = round.unlockablesList.unlockables[id];
            return id;
        }

        /// <summary>
        /// Gives the marker's placeable and parent components the current list index and links
        /// them. With register false, SpawnedShipUnlockables is left unchanged. Otherwise the entry
        /// at that index is overwritten with this object. Returns false when the item cannot be
        /// resolved.
        /// </summary>
        internal static bool BindReplica(FurnitureMarker marker, bool register = true)
        {
            int id = ResolveItem();
            if (id < 0) return false;
            PlaceableShipObject placeable = marker.GetComponent<PlaceableShipObject>();
            AutoParentToShip parent = marker.GetComponent<AutoParentToShip>();
            placeable.unlockableID = parent.unlockableID = id;
            placeable.parentObject = parent;
            StartOfRound round = StartOfRound.Instance;
            if (register && round.SpawnedShipUnlockables != null) round.SpawnedShipUnlockables[id] = marker.gameObject;
            return true;
        }

        /// <summary>
        /// With an id, returns only that spawned object, and only if it carries a marker and binds.
        /// Without an id, it returns the first spawned marked object found while enumerating
        /// SpawnedObjects. Every success also registers the object as the spawned unlockable.
        /// </summary>
        internal static FurnitureMarker Find(ulong? networkId = null)
        {
            NetworkManager network = NetworkManager.Singleton;
            if (!network || network.SpawnManager == null || ResolveItem() < 0) return null;
            if (networkId.HasValue)
            {
                if (!network.SpawnManager.SpawnedObjects.TryGetValue(networkId.Value, out NetworkObject exact)) return null;
                FurnitureMarker ready = exact.GetComponent<FurnitureMarker>();
                return ready && BindReplica(ready) ? ready : null;
            }
            foreach (NetworkObject netObj in network.SpawnManager.SpawnedObjects.Values)
                if (netObj && netObj.IsSpawned)
                {
                    FurnitureMarker marker = netObj.GetComponent<FurnitureMarker>();
                    if (marker && BindReplica(marker)) return marker;
                }
            return null;
        }
    }

    /// <summary>
    /// An empty component that tags dispenser instances, so code can tell them apart from other
    /// placeables through GetComponent.
    /// </summary>
    public sealed class FurnitureMarker : MonoBehaviour { }

    [HarmonyPatch(typeof(AutoParentToShip), "Awake")]
    internal static class FurnitureAwakePatch
    {
        /// <summary>
        /// Runs before the original Awake body, so the unlockable IDs are already set when it runs.
        /// Registration is skipped at this point.
        /// </summary>
        [HarmonyPrefix]
        static void Prefix(AutoParentToShip __instance)
        {
            FurnitureMarker marker = __instance.GetComponent<FurnitureMarker>();
            if (marker) Furniture.BindReplica(marker, false);
        }
    }
}
