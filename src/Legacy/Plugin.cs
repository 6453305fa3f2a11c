/*
 * Adds a host-controlled, unlimited cigarette dispenser to the ship, built on LethalSmokes'
 * cigarette item and kept in sync with clients through three named Netcode messages. Update polls
 * the NetworkManager, registers the handlers once it is listening, and then does its work four
 * times a second: clients keep sending a hello, and the host answers each hello or new connection
 * with an encoded snapshot of its settings and furniture placement. Clients store that snapshot,
 * move their replica of the furniture to match, and every peer switches colliders and builds or
 * tears down the visible model to match. Interact sends a sequence-numbered request that only the
 * host turns into a spawned cigarette, after checking range, cooldown and state. Detach undoes the
 * registration and resets all session state whenever the manager changes or stops.
 */
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace ShipSmokeDispenser.Legacy;

/// <summary>
/// Both dependencies are hard, so BepInEx loads LethalSmokes first; this is what lets Awake index
/// Chainloader.PluginInfos by SmokesId.
/// </summary>
[BepInPlugin(Id, "Ship Smoke Dispenser", Version), BepInDependency(SmokesId, "1.0.0"), BepInDependency("evaisa.lethallib", "1.2.0")]
public sealed class Plugin : BaseUnityPlugin
{
    public const string Id="fenvalio.shipsmokedispenser", Version="0.2.8", SmokesId="com.roandegraaf.lethalsmokes";
    /// <summary>
    /// Host and clients must use the same three names, or their messages go to no handler.
    /// </summary>
    private const string Hello="fenvalio.shipsmokedispenser.hello.v3", Settings="fenvalio.shipsmokedispenser.settings.v3", Dispense="fenvalio.shipsmokedispenser.dispense.v1";
    internal static Plugin Instance;
    /// <summary>
    /// Gate that receives each sender, sequence, time and cooldown in ExecuteDispense; it is
    /// cleared per client on disconnect and in full on Detach.
    /// </summary>
    private readonly RequestGate requests=new();
    /// <summary>
    /// Only used so that each client's protocol acknowledgement is logged once.
    /// </summary>
    private readonly HashSet<ulong> handshakePeers=new();
    private string lastWaitReason="";
    private ConfigEntry<bool> enabledConfig; private ConfigEntry<float> cooldownConfig; private ConfigEntry<int> valueConfig;
    private NetworkManager network; private Terminal terminal; private DispenserModel model; private FurnitureMarker furniture, positionedFurniture; private Item cigarette; private PropertyInfo cigaretteProperty; private Harmony harmony;
    /// <summary>
    /// A null collidersEnabled forces the next Update to write the collider state again.
    /// </summary>
    private bool attached, haveSettings, activeEnabled; private float nextUpdate, nextHello; private bool? collidersEnabled;
    /// <summary>
    /// applyHostPlacement is set when a received snapshot changes placement and stays set until
    /// Update has moved the replica.
    /// </summary>
    private bool hostHasFurniture, applyHostPlacement; private ulong hostFurnitureId; private Vector3 hostPositionOffset, hostRotationOffset; private float nextDiagnostic;
    private uint localSequence; private bool missingItemLogged; private float nextModelAttempt;

    private void Awake()
    {
        Instance=this;
        enabledConfig=Config.Bind("Dispenser","Enabled",true,"Host: create the unlimited dispenser in the ship.");
        cooldownConfig=Config.Bind("Dispenser","SecondsBetweenUses",.35f,new ConfigDescription("Host: per-player debounce; supply is unlimited. Prevents duplicate clicks.",new AcceptableValueRange<float>(.1f,5f)));
        valueConfig=Config.Bind("Dispenser","DispensedScrapValue",0,new ConfigDescription("Host: resale value of dispenser cigarettes. Zero gives free cigarettes without generating credits. Does not change found cigarettes.",new AcceptableValueRange<int>(0,1000)));
        RemoveOldPlacementConfig();
        // The hard dependency means the SmokesId key is present here.
        Assembly smokes=Chainloader.PluginInfos[SmokesId].Instance.GetType().Assembly;
        // The property is looked up with any visibility; its value is read in Update, repeated
        // each tick until it yields an Item.
        cigaretteProperty=smokes.GetType("LethalSmokes.CigarettePrefab")?.GetProperty("Item",BindingFlags.Static|BindingFlags.Public|BindingFlags.NonPublic);
        // Throwing here stops Awake before the prefab is registered or any Harmony patch is
        // applied.
        if(cigaretteProperty is null) throw new InvalidOperationException("This LethalSmokes version does not expose CigarettePrefab.Item. Dispenser cannot load safely.");
        Furniture.Register(); Logger.LogInfo($"Registered dispenser network prefab hash={Furniture.PrefabHash}.");
        harmony=new Harmony(Id); harmony.PatchAll();
        Logger.LogInfo($"Ship Smoke Dispenser {Version} loaded. Install on host AND all clients, alongside LethalSmokes.");
    }

    private void Update()
    {
        NetworkManager m=NetworkManager.Singleton;
        // A replaced singleton, or one that stopped listening, is detached first, so handlers
        // never stay on an old manager.
        if(m!=network || (attached && (!m || !m.IsListening))) Detach();
        if(!m || !m.IsListening || m.CustomMessagingManager is null) return;
        if(!attached)
        {
            network=m;
            m.CustomMessagingManager.RegisterNamedMessageHandler(Hello,ReceiveHello);
            m.CustomMessagingManager.RegisterNamedMessageHandler(Settings,ReceiveSettings);
            m.CustomMessagingManager.RegisterNamedMessageHandler(Dispense,ReceiveDispense);
            m.OnClientDisconnectCallback+=Disconnected; m.OnClientConnectedCallback+=Connected;
            // Zeroing both timers makes the first throttled tick and the first hello run at once.
            attached=true; nextHello=nextUpdate=0;
        }
        if(Time.unscaledTime<nextUpdate) return;
        // Unscaled time keeps the 0.25 s throttle running when the time scale changes.
        nextUpdate=Time.unscaledTime+.25f;
        // The host reads its own config, so it never waits for a handshake.
        if(m.IsServer) { activeEnabled=enabledConfig.Value; haveSettings=true; }
        else if(m.IsConnectedClient && Time.unscaledTime>=nextHello)
        {
            // Hellos repeat every 2 s for as long as the client is connected, and each one makes
            // the host resend its snapshot, so later placement changes also reach clients.
            nextHello=Time.unscaledTime+2f;
            using(FastBufferWriter w=new(4,Allocator.Temp)){int p=3;w.WriteValueSafe(p);m.CustomMessagingManager.SendNamedMessage(Hello,0,w);}
        }
        if(!terminal) terminal=FindObjectOfType<Terminal>();
        // A client looks up only the object id the host reported; with no settings or no host
        // furniture the result is null.
        FurnitureMarker currentFurniture = m.IsServer ? Furniture.Find() : (haveSettings && hostHasFurniture ? Furniture.Find(hostFurnitureId) : null);
        // A different furniture object drops the old model and clears the collider cache so both
        // are rebuilt for the new one.
        if(currentFurniture!=furniture) { DestroyModel(); furniture=currentFurniture; collidersEnabled=null; }
        if(!cigarette) cigarette=cigaretteProperty?.GetValue(null) as Item;
        // Host placement is applied only after Furniture.BindReplica returns true for the replica.
        if(!m.IsServer && furniture && applyHostPlacement && Furniture.BindReplica(furniture,true))
        {
            PlaceableShipObject objectPlacement=furniture.GetComponent<PlaceableShipObject>();
            ShipBuildModeManager mode=ShipBuildModeManager.Instance;
            // placingObject is a private field, read by reflection to tell whether the local
            // player is moving this very object.
            bool movingThisObject=mode && mode.InBuildMode && AccessTools.Field(typeof(ShipBuildModeManager),"placingObject").GetValue(mode)==objectPlacement;
            // While this object is being moved, applyHostPlacement stays set, so the host offsets
            // are applied on a later tick.
            if(!movingThisObject)
            {
                AutoParentToShip ship=furniture.GetComponent<AutoParentToShip>();
                ship.overrideOffset=true; ship.disableObject=false;
                ship.positionOffset=hostPositionOffset; ship.rotationOffset=hostRotationOffset;
                ship.MoveToOffset();
                if(!furniture.gameObject.activeSelf) furniture.gameObject.SetActive(true);
                Furniture.Item.inStorage=false;
                applyHostPlacement=false;
            }
        }
        if(!m.IsServer)
        {
            if(!haveSettings || !hostHasFurniture || !furniture)
            {
                // The first unmet condition in order (handshake, host furniture, network object)
                // picks the message.
                string why=!haveSettings ? "waiting for host handshake (confirm every player uses 0.2.8)" : !hostHasFurniture ? "host reports no deployed dispenser" : $"waiting for network object {hostFurnitureId}; check matching mods/dependencies and prefab registration";
                // A warning is repeated at most every 20 s, but a new reason is logged at once.
                if(Time.unscaledTime>=nextDiagnostic || why!=lastWaitReason) { Logger.LogWarning($"Dispenser client: {why}"); nextDiagnostic=Time.unscaledTime+20f; lastWaitReason=why; }
            }
        }
        if(!m.IsServer && furniture && hostHasFurniture) Furniture.Item.inStorage=false;
        // The host goes by its own storage flag, while a client trusts the host's report of
        // deployed furniture.
        bool show = haveSettings && activeEnabled && (m.IsServer ? !Furniture.Item.inStorage : hostHasFurniture);
        if(furniture && collidersEnabled!=show)
        {
            // Passing true includes colliders on inactive children; they are only written when the
            // visibility changes.
            Collider[] colliders=furniture.GetComponentsInChildren<Collider>(true);
            for(int i=0;i<colliders.Length;i++) colliders[i].enabled=show;
            collidersEnabled=show;
        }
        if(!show || !terminal || !furniture) { DestroyModel(); return; }
        if(model is null || !model.Root)
        {
            // After a failed build, attempts wait 10 s instead of retrying on every tick.
            if(Time.unscaledTime<nextModelAttempt) return;
            try { model=new(terminal,furniture.transform); Logger.LogInfo($"Created movable ship cigarette dispenser on {(m.IsServer?"host":"client")}, object={furniture.GetComponent<NetworkObject>().NetworkObjectId}, unlockable={Furniture.ResolveItem()}."); }
            catch(Exception ex) { nextModelAttempt=Time.unscaledTime+10f; Logger.LogError("Could not build dispenser; will retry in 10 seconds: "+ex); return; }
        }
        // Runs once per furniture instance on the host, and only once build mode, the network
        // manager and the local player exist.
        if(m.IsServer && positionedFurniture!=furniture && ShipBuildModeManager.Instance && GameNetworkManager.Instance && GameNetworkManager.Instance.localPlayerController)
        {
            string save=GameNetworkManager.Instance.currentSaveFileName;
            // Placement is done when this save has no flag yet or the item reports it has not been
            // moved, so a moved dispenser in a flagged save keeps its position.
            if(!ES3.Load("ShipSmokeDispenser.CenteredPlacementV1",save,false) || !Furniture.Item.hasBeenMoved)
            {
                NetworkObject network=furniture.GetComponent<NetworkObject>();
                Vector3 pos=Furniture.DefaultPosition();
                Vector3 rot=StartOfRound.Instance.elevatorTransform.eulerAngles;
                PlaceableShipObject placement=furniture.GetComponent<PlaceableShipObject>();
                // The local placement is followed by the server RPC, which carries the host
                // player's client id.
                ShipBuildModeManager.Instance.PlaceShipObject(pos,rot,placement,false);
                ShipBuildModeManager.Instance.PlaceShipObjectServerRpc(pos,rot,new NetworkObjectReference(network),(int)GameNetworkManager.Instance.localPlayerController.playerClientId);
                ES3.Save("ShipSmokeDispenser.CenteredPlacementV1",true,save);
                Logger.LogInfo("Placed cigarette dispenser in the centre of the ship; subsequent furniture moves are preserved.");
            }
            positionedFurniture=furniture;
        }
        // The model is marked ready only while the cigarette item and its spawn prefab exist.
        model.SetReady(cigarette && cigarette.spawnPrefab);
    }

    internal void ConfigureFurniture()
    {
        Furniture.Configure();
    }

    private void RemoveOldPlacementConfig()
    {
        // OrphanedEntries is read by reflection; if the property cannot be found, nothing is
        // removed and the config is still saved.
        IDictionary<ConfigDefinition,string> orphans=AccessTools.Property(typeof(ConfigFile),"OrphanedEntries")?.GetValue(Config) as IDictionary<ConfigDefinition,string>;
        // Drops two Placement keys this plugin no longer binds, so Save writes the file without
        // them.
        orphans?.Remove(new ConfigDefinition("Placement","TerminalLocalPosition"));
        orphans?.Remove(new ConfigDefinition("Placement","TerminalLocalYaw"));
        Config.Save();
    }

    /// <summary>
    /// The host's own client id is skipped, because the host needs no snapshot.
    /// </summary>
    private void Connected(ulong client) { if(network && network.IsServer && client!=network.LocalClientId) SendState(client); }
    private void SendState(ulong client)
    {
        if(!network || !network.IsServer || !network.ConnectedClients.ContainsKey(client)) return;
        FurnitureMarker currentFurniture=Furniture.Find();
        // Stored or absent furniture is sent as unavailable, with id 0 and zero offsets.
        bool available=currentFurniture && !Furniture.Item.inStorage;
        AutoParentToShip ship=available ? currentFurniture.GetComponent<AutoParentToShip>() : null;
        Vector3 position=ship ? ship.positionOffset : Vector3.zero;
        Vector3 rotation=ship ? ship.rotationOffset : Vector3.zero;
        byte[] payload=new DispenserSnapshot{Enabled=enabledConfig.Value,Available=available,NetworkId=available?currentFurniture.GetComponent<NetworkObject>().NetworkObjectId:0,X=position.x,Y=position.y,Z=position.z,Pitch=rotation.x,Yaw=rotation.y,Roll=rotation.z}.Encode();
        using FastBufferWriter w=new(38,Allocator.Temp);
        w.WriteBytesSafe(payload,payload.Length);
        network.CustomMessagingManager.SendNamedMessage(Settings,client,w);
    }
    private void ReceiveHello(ulong sender,FastBufferReader r)
    {
        // Messages from unknown senders or with fewer than 4 bytes are dropped.
        if(!network || !network.IsServer || !network.ConnectedClients.ContainsKey(sender) || !r.TryBeginRead(4)) return;
        r.ReadValueSafe(out int fragment);
        // Only protocol value 3 gets a reply; HashSet.Add returns false for a known peer, so
        // repeat hellos get a snapshot without another log line.
        if(fragment==3) { if(handshakePeers.Add(sender)) Logger.LogInfo($"Client {sender} acknowledged dispenser protocol {fragment}."); SendState(sender); }
    }
    private void ReceiveSettings(ulong sender,FastBufferReader r)
    {
        // Clients accept snapshots only from sender 0, the server, and only when a full 38-byte
        // payload is readable.
        if(!network || network.IsServer || sender!=0 || !DispenserSnapshot.HasPayload(r.Length,r.Position) || !r.TryBeginRead(38)) return;
        int frame=r.Length; int offset=r.Position;
        byte[] payload=new byte[38];
        r.ReadBytesSafe(ref payload,payload.Length);
        // A payload that fails to decode leaves all stored settings unchanged.
        if(!DispenserSnapshot.TryDecode(payload,out DispenserSnapshot snapshot)) return;
        bool enabled=snapshot.Enabled,available=snapshot.Available;
        ulong networkId=snapshot.NetworkId;
        Vector3 position=new(snapshot.X,snapshot.Y,snapshot.Z),rotation=new(snapshot.Pitch,snapshot.Yaw,snapshot.Roll);
        if(!haveSettings) Logger.LogInfo($"Received dispenser host handshake: available={available}, object={networkId}, frame={frame}, payloadOffset={offset}.");
        // On the first snapshot placement always counts as changed; after that, any field that
        // differs from the stored value does.
        bool placementChanged=!haveSettings || available!=hostHasFurniture || networkId!=hostFurnitureId || position!=hostPositionOffset || rotation!=hostRotationOffset;
        activeEnabled=enabled; hostHasFurniture=available; hostFurnitureId=networkId; hostPositionOffset=position; hostRotationOffset=rotation;
        // OR-ing keeps a placement that is still pending; for example, an identical snapshot
        // received while the player is moving the object does not cancel it.
        applyHostPlacement |= placementChanged;
        haveSettings=true;
    }
    internal void Interact(GameNetcodeStuff.PlayerControllerB player)
    {
        // Only the owning player's own interaction sends a request, and only once settings have
        // arrived and the dispenser is enabled.
        if(!network || !attached || !haveSettings || !activeEnabled || !player || !player.IsOwner) return;
        // Each request carries a new local sequence number, which restarts at 1 after Detach.
        uint sequence=++localSequence;
        if(network.IsServer) { ExecuteDispense(network.LocalClientId,sequence); return; }
        if(network.IsConnectedClient)
        {
            using FastBufferWriter w=new(4,Allocator.Temp);
            w.WriteValueSafe(sequence);
            // The request goes to client id 0, the server, as a 4-byte unsigned sequence number.
            network.CustomMessagingManager.SendNamedMessage(Dispense,0,w);
        }
    }
    private void ReceiveDispense(ulong sender,FastBufferReader r)
    {
        if(!network || !network.IsServer || !r.TryBeginRead(4)) return;
        r.ReadValueSafe(out uint sequence);
        ExecuteDispense(sender,sequence);
    }
    private void ExecuteDispense(ulong sender,uint sequence)
    {
        // The host checks its live config value rather than activeEnabled, and refuses while the
        // furniture is stored or in use.
        if(!network || !network.IsServer || !enabledConfig.Value || !network.ConnectedClients.ContainsKey(sender) || !StartOfRound.Instance || model is null || !model.Root || !furniture || Furniture.Item.inStorage || furniture.GetComponent<PlaceableShipObject>().inUse) return;
        GameNetcodeStuff.PlayerControllerB player=null;
        foreach(GameNetcodeStuff.PlayerControllerB candidate in StartOfRound.Instance.allPlayerScripts)
            if(candidate && candidate.actualClientId==sender && candidate.isPlayerControlled) { player=candidate; break; }
        // A squared distance of 9 means the player must stand within 3 units of the model root.
        if(!player || player.isPlayerDead || !player.isInHangarShipRoom || (player.transform.position-model.Root.transform.position).sqrMagnitude>9) return;
        // The missing-prefab warning is logged only once per plugin instance.
        if(!cigarette || !cigarette.spawnPrefab) { if(!missingItemLogged) { missingItemLogged=true; Logger.LogWarning("LethalSmokes cigarette prefab is not ready; dispensing skipped."); } return; }
        // Requests the gate rejects, such as repeats inside the cooldown, are dropped without a
        // log line.
        if(!requests.TryAccept(sender,sequence,Time.unscaledTime,cooldownConfig.Value)) return;
        GameObject spawned=null;
        try
        {
            StartOfRound ship=StartOfRound.Instance;
            // The cigarette is parented to the ship's elevator transform and placed at the model's
            // outlet.
            spawned=UnityEngine.Object.Instantiate(cigarette.spawnPrefab,model.OutletPosition,Quaternion.Euler(cigarette.restingRotation),ship.elevatorTransform);
            GrabbableObject grab=spawned.GetComponent<GrabbableObject>(); NetworkObject net=spawned.GetComponent<NetworkObject>();
            if(!grab || !net) throw new InvalidOperationException("LethalSmokes cigarette prefab lacks required components.");
            // The scrap value is set before Spawn, and SyncValue sends it again once the object
            // exists on the network.
            grab.fallTime=0f; grab.isInElevator=true; grab.isInShipRoom=true; grab.SetScrapValue(valueConfig.Value);
            net.Spawn(false); StartCoroutine(SyncValue(new NetworkObjectReference(net),valueConfig.Value));
            Logger.LogInfo($"Dispensed one cigarette for client {sender}.");
        }
        catch(Exception ex) { if(spawned) { NetworkObject net=spawned.GetComponent<NetworkObject>(); if(net && net.IsSpawned) net.Despawn(); else UnityEngine.Object.Destroy(spawned); } Logger.LogError("Could not dispense cigarette: "+ex); }
    }
    private System.Collections.IEnumerator SyncValue(NetworkObjectReference reference,int value)
    { yield return new WaitForSeconds(1f); if(network && network.IsServer && RoundManager.Instance && reference.TryGet(out NetworkObject n) && n.IsSpawned) RoundManager.Instance.SyncScrapValuesClientRpc(new[]{reference},new[]{value}); }
    /// <summary>
    /// Losing the local client's own connection ends the session, so everything is detached.
    /// </summary>
    private void Disconnected(ulong client) { requests.Remove(client); handshakePeers.Remove(client); if(network && client==network.LocalClientId) Detach(); }
    private void DestroyModel() { model?.Dispose(); model=null; }
    /// <summary>
    /// Resets every session field, including the handshake, host placement, diagnostics and
    /// sequence counter, and stops pending SyncValue coroutines.
    /// </summary>
    private void Detach(){ if(network){network.OnClientDisconnectCallback-=Disconnected;network.OnClientConnectedCallback-=Connected;if(network.CustomMessagingManager is not null){network.CustomMessagingManager.UnregisterNamedMessageHandler(Hello);network.CustomMessagingManager.UnregisterNamedMessageHandler(Settings);network.CustomMessagingManager.UnregisterNamedMessageHandler(Dispense);}}DestroyModel();furniture=positionedFurniture=null;collidersEnabled=null;network=null;terminal=null;attached=haveSettings=activeEnabled=false;requests.Clear();handshakePeers.Clear();localSequence=0;StopAllCoroutines();hostHasFurniture=applyHostPlacement=false;hostFurnitureId=0;hostPositionOffset=hostRotationOffset=Vector3.zero;nextDiagnostic=0;lastWaitReason="";}
}

public sealed class DispenserMarker : MonoBehaviour {}
