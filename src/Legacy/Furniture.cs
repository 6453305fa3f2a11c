/*
 * Creates and registers the placeable ship furniture that hosts the dispenser, and later ties
 * spawned copies of it to the game's unlockable list. Register runs first: through reflection on
 * LethalLib it builds a network prefab with a name-derived hash, an invisible placement mesh,
 * colliders, audio, ship-parenting and placement components, and an interaction trigger, then
 * lists the prefab in the store. Configure, BindReplica and Find all depend on ResolveItem, which
 * finds the entry by name in StartOfRound's unlockable list and returns -1 while it is absent. The
 * Awake prefix binds each marked instance without writing SpawnedShipUnlockables.
 */
using System;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace ShipSmokeDispenser.Legacy;

/// <summary>
/// An empty component that tags the dispenser's furniture, so searches and patches can tell it
/// apart from native placeable objects.
/// </summary>
public sealed class FurnitureMarker : MonoBehaviour { }

/// <summary>
/// Binds the dispenser furniture to its shared unlockable entry before the native Awake runs.
/// </summary>
[HarmonyPatch(typeof(AutoParentToShip), "Awake")]
internal static class FurnitureAwakePatch
{
    /// <summary>
    /// Passing register false leaves SpawnedShipUnlockables untouched at Awake; Find later binds
    /// with register true.
    /// </summary>
    [HarmonyPrefix]
    private static void Prefix(AutoParentToShip __instance)
    {
        var marker = __instance.GetComponent<FurnitureMarker>();
        if (marker)
            Furniture.BindReplica(marker, register: false);
    }
}

internal static class Furniture
{
    internal const string UnlockableName = "Cigarette dispenser";
    internal static uint PrefabHash;
    /// <summary>
    /// Set by Register, then replaced by ResolveItem with the instance actually stored in the
    /// round's unlockable list.
    /// </summary>
    internal static UnlockableItem Item;
    internal static GameObject Prefab;

    internal static void Register()
    {
        // Throws if the LethalLib plugin entry is missing; its types are reached only through
        // reflection on its assembly.
        var lethalLib = Chainloader.PluginInfos["evaisa.lethallib"].Instance.GetType().Assembly;
        var prefabs = lethalLib.GetType("LethalLib.Modules.NetworkPrefabs");
        Prefab = (GameObject)prefabs.GetMethod("CreateNetworkPrefab", new[] { typeof(string) })
            .Invoke(null, new object[] { "fenvalio.shipsmokedispenser.Furniture.v2" });
        // Give the furniture a stable network ID derived from its prefab name.
        PrefabHash = StablePrefabHash("fenvalio.shipsmokedispenser.Furniture.v2");
        // Every client hashes the same name, so all of them set the same GlobalObjectIdHash, which
        // Netcode uses to match spawned objects to this prefab.
        typeof(NetworkObject).GetField("GlobalObjectIdHash", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
            .SetValue(Prefab.GetComponent<NetworkObject>(), PrefabHash);

        var layer = LayerMask.NameToLayer("PlaceableShipObjects");
        if (layer < 0) throw new InvalidOperationException("Missing native PlaceableShipObjects layer.");
        Prefab.layer = layer;
        Prefab.tag = "PlaceableObject";

        var dropSfx = Prefab.AddComponent<AudioSource>();
        dropSfx.playOnAwake = false;
        dropSfx.spatialBlend = 1f;
        dropSfx.rolloffMode = AudioRolloffMode.Linear;
        dropSfx.minDistance = 1f;
        dropSfx.maxDistance = 12f;

        var parent = Prefab.AddComponent<AutoParentToShip>();
        var furniture = Prefab.AddComponent<PlaceableShipObject>();
        var collider = Prefab.AddComponent<BoxCollider>();
        // The placement collider is 0.01 larger on each axis than the 0.55 x 0.77 x 0.32 casing,
        // so it encloses the visible model.
        collider.size = new(0.56f, 0.78f, 0.34f);

        var primitive = GameObject.CreatePrimitive(PrimitiveType.Cube);
        // Instantiate copies the built-in cube mesh, so scaling its vertices leaves the shared
        // primitive unchanged.
        var mesh = UnityEngine.Object.Instantiate(primitive.GetComponent<MeshFilter>().sharedMesh);
        var vertices = mesh.vertices;
        // Scaling the vertices instead of the transform keeps the prefab at unit scale; a corner
        // at (0.5, 0.5, 0.5) becomes (0.275, 0.385, 0.16), matching the casing in DispenserModel.
        for (var i = 0; i < vertices.Length; i++) vertices[i] = Vector3.Scale(vertices[i], new(0.55f, 0.77f, 0.32f));
        mesh.vertices = vertices;
        mesh.RecalculateBounds();

        var filter = Prefab.AddComponent<MeshFilter>();
        filter.sharedMesh = mesh; // transfer ownership of the local copy
        var renderer = Prefab.AddComponent<MeshRenderer>();
        renderer.sharedMaterial = primitive.GetComponent<MeshRenderer>().sharedMaterial;
        // Only the temporary cube goes; the copied mesh and the borrowed default material stay in
        // use.
        UnityEngine.Object.Destroy(primitive);
        renderer.enabled = false; // See DispenserModel for the visible replica.

        furniture.parentObject = parent;
        // The hidden mesh still serves as the placement mesh, even though its renderer is
        // disabled.
        furniture.mainMesh = filter;
        furniture.mainTransform = Prefab.transform;
        furniture.placeObjectCollider = collider;
        // 0.39 is half of the collider's 0.78 height.
        furniture.yOffset = 0.39f;
        furniture.AllowPlacementOnCounters = true;
        furniture.AllowPlacementOnWalls = true;
        furniture.overrideWallOffset = true;
        // 0.18 is just over half of the 0.34 collider depth (0.17).
        furniture.wallOffset = 0.18f;
        Prefab.AddComponent<FurnitureMarker>();

        var triggerObject = new GameObject("Dispense interaction");
        triggerObject.transform.SetParent(Prefab.transform, false);
        var triggerLayer = LayerMask.NameToLayer("InteractableObject");
        // Falls back to layer 9 when the named layer is not defined.
        triggerObject.layer = triggerLayer >= 0 ? triggerLayer : 9;
        triggerObject.tag = "InteractTrigger";
        triggerObject.AddComponent<DispenserMarker>();
        triggerObject.AddComponent<BoxCollider>().size = new(0.54f, 0.76f, 0.30f);
        var trigger = triggerObject.AddComponent<InteractTrigger>();
        trigger.onInteract = new(); trigger.onInteractEarly = new(); trigger.onInteractEarlyOtherClients = new();
        trigger.onStopInteract = new(); trigger.onCancelAnimation = new(); trigger.holdingInteractEvent = new();
        // Kept off here; DispenserModel takes this trigger and enables it through SetReady.
        trigger.interactable = false;

        Item = new()
        {
            unlockableName = UnlockableName,
            prefabObject = Prefab,
            unlockableType = 1, // furniture
            IsPlaceable = true,
            canBeStored = true,
            maxNumber = 1,
            alreadyUnlocked = false,
            spawnPrefab = true,
            alwaysInStock = true
        };
        var unlockables = lethalLib.GetType("LethalLib.Modules.Unlockables");
        // Single throws unless exactly one public static RegisterUnlockable overload takes
        // (UnlockableItem, int, third type); that third type is read back so the store enum can be
        // parsed by name.
        var register = unlockables.GetMethods(BindingFlags.Public | BindingFlags.Static).Single(m =>
            m.Name == "RegisterUnlockable" && m.GetParameters().Length == 3 &&
            m.GetParameters()[0].ParameterType == typeof(UnlockableItem) &&
            m.GetParameters()[1].ParameterType == typeof(int));
        var shopType = register.GetParameters()[2].ParameterType;
        // Registers the item at a price of 150 in the ShipUpgrade store category.
        register.Invoke(null, new object[] { Item, 150, Enum.Parse(shopType, "ShipUpgrade") });
    }

    internal static void Configure()
    {
        var round = StartOfRound.Instance;
        // Does nothing until both the round and the prefab exist and the entry resolves.
        if (!round || !Prefab) return;
        var unlockableID = ResolveItem();
        if (unlockableID < 0) return;

        var furniture = Prefab.GetComponent<PlaceableShipObject>();
        var parent = Prefab.GetComponent<AutoParentToShip>();
        parent.unlockableID = furniture.unlockableID = unlockableID;
        // Borrow the placement sound of a native ship object.
        foreach (var native in UnityEngine.Object.FindObjectsOfType<PlaceableShipObject>())
            if (native && native.placeObjectSFX && !native.GetComponent<FurnitureMarker>()) { furniture.placeObjectSFX = native.placeObjectSFX; break; }
        parent.overrideOffset = true;
        // Offsets are relative to elevatorTransform: the default deck point is converted into its
        // local space, and the rotation offset copies the elevator's current world rotation.
        parent.positionOffset = round.elevatorTransform.InverseTransformPoint(DefaultPosition());
        parent.rotationOffset = round.elevatorTransform.eulerAngles;
    }

    // Rest the dispenser on the deck below the centre of the ship room.
    internal static Vector3 DefaultPosition()
    {
        // Casts down from the room's centre for size.y + 5; for example, a room 4 high gives a ray
        // 9 long, which ignores trigger colliders, and if nothing is hit the point is 0.4 above
        // the bounds floor.
        var bounds = StartOfRound.Instance.shipInnerRoomBounds.bounds;
        var center = bounds.center;
        if (Physics.Raycast(center, Vector3.down, out var ground, bounds.size.y + 5f,
            LayerMask.GetMask("Room", "Colliders"), QueryTriggerInteraction.Ignore))
            return ground.point + Vector3.up * 0.4f;
        return new(center.x, bounds.min.y + 0.4f, center.z);
    }

    /// <summary>
    /// 32-bit FNV-1a: the same name always gives the same hash on every machine.
    /// </summary>
    internal static uint StablePrefabHash(string name)
    {
        unchecked
        {
            var hash = 2166136261u;
            // Each UTF-16 character is XORed in and the result multiplied; unchecked lets the
            // product wrap modulo 2^32.
            foreach (var c in name) hash = (hash ^ c) * 16777619u;
            return hash;
        }
    }

    internal static int ResolveItem()
    {
        var round = StartOfRound.Instance;
        if (!round || !round.unlockablesList) return -1;
        // Ordinal comparison, so the name must match exactly, case included.
        var id = round.unlockablesList.unlockables.FindIndex(item =>
            item != null && string.Equals(item.unlockableName, UnlockableName, StringComparison.Ordinal));
        // Points Item at the list's own object, which can differ from the one built in Register.
        if (id >= 0) Item = round.unlockablesList.unlockables[id];
        return id;
    }

    internal static bool BindReplica(FurnitureMarker marker, bool register = true)
    {
        var unlockableID = ResolveItem();
        if (unlockableID < 0) return false;
        var furniture = marker.GetComponent<PlaceableShipObject>();
        var parent = marker.GetComponent<AutoParentToShip>();
        furniture.unlockableID = parent.unlockableID = unlockableID;
        furniture.parentObject = parent;
        var round = StartOfRound.Instance;
        // With register true, the marker's object overwrites the entry for this ID; the step is
        // skipped when the collection is null.
        if (register && round.SpawnedShipUnlockables != null)
            round.SpawnedShipUnlockables[unlockableID] = marker.gameObject;
        return true;
    }

    /// <summary>
    /// With an id, binds only that spawned object; without one, returns the first spawned, bound
    /// marker, or null.
    /// </summary>
    internal static FurnitureMarker Find(ulong? networkId = null)
    {
        var network = NetworkManager.Singleton;
        if (!network || network.SpawnManager == null || ResolveItem() < 0) return null;
        if (networkId.HasValue)
        {
            // An id that is not currently spawned yields null rather than falling back to a
            // search.
            if (!network.SpawnManager.SpawnedObjects.TryGetValue(networkId.Value, out var spawned)) return null;
            var marker = spawned.GetComponent<FurnitureMarker>();
            return marker && BindReplica(marker) ? marker : null;
        }
        foreach (var spawned in network.SpawnManager.SpawnedObjects.Values)
        {
            if (!spawned || !spawned.IsSpawned) continue;
            var marker = spawned.GetComponent<FurnitureMarker>();
            if (marker && BindReplica(marker)) return marker;
        }
        return null;
    }
}
