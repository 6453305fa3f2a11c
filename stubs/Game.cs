// Stand-in for the game's own classes (Lethal Company): only the fields and methods that the
// plugin and the example use. The RPC methods act on the peer that calls them.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Events;

namespace GameNetcodeStuff
{
    public class PlayerControllerB : NetworkBehaviour
    {
        public ulong actualClientId, playerClientId;
        public bool isPlayerControlled, isPlayerDead, isInHangarShipRoom;
        public float movementSpeed = 4.6f;
    }
}

public class Item : ScriptableObject
{
    public GameObject spawnPrefab;
    public Vector3 restingRotation;
    public int floorYOffset;
}

public class UnlockableItem
{
    public string unlockableName;
    public GameObject prefabObject;
    public int unlockableType, maxNumber;
    public bool IsPlaceable, canBeStored, alreadyUnlocked, spawnPrefab, alwaysInStock;
    public bool hasBeenUnlockedByPlayer, inStorage, hasBeenMoved;
}

public class UnlockablesList : ScriptableObject
{
    public List<UnlockableItem> unlockables = new List<UnlockableItem>();
}

public class StartOfRound : NetworkBehaviour
{
    public static StartOfRound Instance;
    public Transform elevatorTransform;
    public Collider shipInnerRoomBounds;
    public PlayerControllerB[] allPlayerScripts;
    public UnlockablesList unlockablesList;
    public Dictionary<int, GameObject> SpawnedShipUnlockables = new Dictionary<int, GameObject>();

    private void Awake() => Instance = this;

    /// <summary>Lists the unlockables registered through LethalLib after the vanilla ones.</summary>
    private void Start()
    {
        foreach (var (item, _) in LethalLib.Modules.Unlockables.Registered) unlockablesList.unlockables.Add(item);
    }
}

public class Terminal : NetworkBehaviour
{
    public int groupCredits, numberOfItemsInDropship;
    public AudioSource terminalAudio;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() { }

    public void SyncGroupCreditsClientRpc(int newGroupCredits, int numItemsInShip)
    {
        groupCredits = newGroupCredits;
        numberOfItemsInDropship = numItemsInShip;
    }
}

public class InteractEvent : UnityEvent<PlayerControllerB> { }

public class InteractEventFloat : UnityEvent<float> { }

public class InteractTrigger : MonoBehaviour
{
    public bool interactable = true, oneHandedItemAllowed = true, twoHandedItemAllowed, holdInteraction, interactCooldown = true, triggerOnce;
    public string hoverTip = "Use : [E]", disabledHoverTip = "";
    public Sprite hoverIcon, disabledHoverIcon;
    public InteractEvent onInteract, onInteractEarly, onInteractEarlyOtherClients, onStopInteract, onCancelAnimation;
    public InteractEventFloat holdingInteractEvent;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Interact(Transform playerTransform) => onInteract?.Invoke(playerTransform.GetComponent<PlayerControllerB>());
}

public class AutoParentToShip : MonoBehaviour
{
    public bool overrideOffset, disableObject;
    public Vector3 positionOffset, rotationOffset;
    public int unlockableID;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() { }

    /// <summary>Puts the object at its offsets in elevator space.</summary>
    public void MoveToOffset()
    {
        var elevator = StartOfRound.Instance.elevatorTransform;
        transform.rotation = elevator.rotation * Quaternion.Euler(rotationOffset);
        transform.position = elevator.TransformPoint(positionOffset);
    }
}

public class PlaceableShipObject : MonoBehaviour
{
    public AutoParentToShip parentObject;
    public MeshFilter mainMesh;
    public Transform mainTransform;
    public Collider placeObjectCollider;
    public AudioClip placeObjectSFX;
    public float yOffset, wallOffset;
    public bool AllowPlacementOnCounters, AllowPlacementOnWalls, overrideWallOffset, inUse;
    public int unlockableID;
}

public class ShipBuildModeManager : NetworkBehaviour
{
    public static ShipBuildModeManager Instance;
    public bool InBuildMode;
    private PlaceableShipObject placingObject;

    private void Awake() => Instance = this;

    /// <summary>Sets the object's offsets from a world pose and marks its unlockable moved.</summary>
    public void PlaceShipObject(Vector3 placementPosition, Vector3 placementRotation, PlaceableShipObject placeableObject, bool placementSFX = true)
    {
        var parent = placeableObject.parentObject;
        parent.positionOffset = StartOfRound.Instance.elevatorTransform.InverseTransformPoint(placementPosition);
        parent.rotationOffset = placementRotation;
        parent.MoveToOffset();
        StartOfRound.Instance.unlockablesList.unlockables[placeableObject.unlockableID].hasBeenMoved = true;
    }

    public void PlaceShipObjectServerRpc(Vector3 newPosition, Vector3 newRotation, NetworkObjectReference objectRef, int playerWhoMoved)
    {
        if (objectRef.TryGet(out var placed)) PlaceShipObject(newPosition, newRotation, placed.GetComponent<PlaceableShipObject>(), false);
    }
}

public class GrabbableObject : NetworkBehaviour
{
    public Item itemProperties;
    public PlayerControllerB playerHeldBy;
    public float fallTime;
    public bool isInElevator, isInShipRoom;
    public int scrapValue, floorYRot = -1;

    /// <summary>Lays the item at its resting tilt; with floorYRot set, at yaw floorYRot + floorYOffset + 90.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void Start()
    {
        float yaw = floorYRot == -1 ? transform.eulerAngles.y : floorYRot + itemProperties.floorYOffset + 90f;
        transform.rotation = Quaternion.Euler(itemProperties.restingRotation.x, yaw, itemProperties.restingRotation.z);
    }

    public void SetScrapValue(int setValueTo) => scrapValue = setValueTo;

    public virtual void ItemActivate(bool used, bool buttonDown = true) { }
}

public class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance;
    public PlayerControllerB localPlayerController;
    public string currentSaveFileName = "LCSaveFile1";

    private void Awake() => Instance = this;
}

public class RoundManager : NetworkBehaviour
{
    public static RoundManager Instance;

    private void Awake() => Instance = this;

    public void SyncScrapValuesClientRpc(NetworkObjectReference[] spawnedScrap, int[] allScrapValue)
    {
        for (int i = 0; i < spawnedScrap.Length; i++)
            if (spawnedScrap[i].TryGet(out var scrap)) scrap.GetComponent<GrabbableObject>().SetScrapValue(allScrapValue[i]);
    }
}

public class HUDManager : NetworkBehaviour
{
    public static HUDManager Instance;
    /// <summary>Tips shown since the example last looked.</summary>
    public readonly List<string> Tips = new List<string>();

    private void Awake() => Instance = this;

    public void DisplayTip(string headerText, string bodyText, bool isWarning = false, bool useSave = false, string prefsKey = "LC_Tip1")
    {
        // isWarning, useSave and prefsKey are ignored in this stub, which records and logs every
        // tip; the game shows the tip on the HUD instead.
        Tips.Add(headerText);
        Debug.Log($"Tip: {headerText}: {bodyText}");
    }
}
