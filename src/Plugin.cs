/*
 * Runs a cigarette dispenser that is placed as ship furniture, with the host deciding every
 * dispense. A hidden runner object calls Tick every frame. Tick attaches named-message handlers to
 * the active NetworkManager, keeps settings in sync, builds or tears down the dispenser model, and
 * keeps colliders matching availability. A player's use runs on the host directly, or arrives
 * there as a numbered request from a client. The host checks the request, charges credits and
 * takes a lock, then spawns the cigarette after the knob delay. It refunds on failure and
 * broadcasts events that drive sounds and busy state on peers. Detach resets all per-session state
 * whenever the manager changes or stops listening.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace ShipSmokeDispenser
{
    /// <summary>
    /// The dependency attributes make BepInEx load LethalSmokes and LethalLib before this plugin,
    /// so Awake can index Chainloader.PluginInfos by SmokesId.
    /// </summary>
    [BepInPlugin(Id, "Ship Smoke Dispenser", Version)]
    [BepInDependency(SmokesId, "1.0.0")]
    [BepInDependency("evaisa.lethallib", "1.2.0")]
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string Id = "fenvalio.shipsmokedispenser";
        public const string Version = "0.3.4";
        public const string SmokesId = "com.roandegraaf.lethalsmokes";

        /// <summary>
        /// These are the names of the four named-message channels. Host and clients must use
        /// identical strings, so changing one stops builds that differ from talking to each other.
        /// </summary>
        private const string Hello = "fenvalio.shipsmokedispenser.hello.v3";
        private const string Settings = "fenvalio.shipsmokedispenser.settings.v3";
        private const string Dispense = "fenvalio.shipsmokedispenser.dispense.v1";
        private const string Event = "fenvalio.shipsmokedispenser.event.v1";

        /// <summary>
        /// Set in Awake. Runner.Update dereferences it every frame.
        /// </summary>
        internal static Plugin Instance;
        private ConfigEntry<bool> enabledConfig;
        private ConfigEntry<int> costConfig;
        /// <summary>
        /// On the host this is copied from config on each tick; on a client it comes from the host
        /// snapshot. It feeds the model display and the "not enough credits" tip.
        /// </summary>
        private int activeCost;
        /// <summary>
        /// This is the client-side busy flag. It only counts while unscaledTime is below
        /// localBusyUntil, so busy clears after 10 seconds even if no ending event arrives.
        /// </summary>
        private bool localBusy;
        private float localBusyUntil;
        private readonly RequestGate requests = new RequestGate();
        private readonly DispenseLock dispenseLock = new DispenseLock();
        /// <summary>
        /// Only peers whose hello carried the matching protocol receive broadcast events.
        /// oldProtocolPeers exists only so the mismatch warning is logged once per client.
        /// </summary>
        private readonly HashSet<ulong> handshakePeers = new HashSet<ulong>();
        private readonly HashSet<ulong> oldProtocolPeers = new HashSet<ulong>();
        private NetworkManager network;
        private Terminal terminal;
        private DispenserModel model;
        private FurnitureMarker furniture;
        /// <summary>
        /// This is the furniture instance the host has already checked for centre placement, so
        /// that check runs once per instance.
        /// </summary>
        private FurnitureMarker positionedFurniture;
        private string lastWaitReason = "";
        private Item cigarette;
        private PropertyInfo cigaretteProperty;
        private Harmony harmony;
        private bool attached;
        private bool haveSettings;
        private bool activeEnabled;
        private float nextUpdate;
        private float nextHello;
        /// <summary>
        /// Nullable on purpose: null forces the next tick to write the collider state, whatever it
        /// is.
        /// </summary>
        private bool? collidersEnabled;
        private bool hostHasFurniture;
        /// <summary>
        /// These hold the host's last reported furniture id and AutoParentToShip offsets.
        /// applyHostPlacement stays set until Tick manages to apply them.
        /// </summary>
        private ulong hostFurnitureId;
        private Vector3 hostPositionOffset;
        private Vector3 hostRotationOffset;
        private bool applyHostPlacement;
        private float nextDiagnostic;
        /// <summary>
        /// Incremented on each local use and sent with the request. Detach resets it to zero.
        /// </summary>
        private uint localSequence;
        private bool missingItemLogged;
        /// <summary>
        /// After a failed model build, rebuilds are held off until this time.
        /// </summary>
        private float nextModelAttempt;
        private Runner runner;

        private void Awake()
        {
            Instance = this;
            enabledConfig = Config.Bind("Dispenser", "Enabled", true,
                "Host: create the unlimited dispenser in the ship.");
            costConfig = Config.Bind("Dispenser", "CigaretteCost", 0,
                new ConfigDescription("Host: credits taken from the team for each cigarette. 0 makes cigarettes free.",
                    new AcceptableValueRange<int>(0, DispensePricing.MaxCost)));
            // Old keys are dropped before anything else writes the config file.
            RemoveRetiredConfig();
            DispenserAudio.Load(Logger);
            // Finds the LethalSmokes assembly through its loaded plugin instance, which the hard
            // dependency guarantees exists.
            var assembly = Chainloader.PluginInfos[SmokesId].Instance.GetType().Assembly;
            cigaretteProperty = assembly.GetType("LethalSmokes.CigarettePrefab")
                ?.GetProperty("Item", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static);
            // Throwing here aborts Awake, so without this property no Harmony patches, runner or
            // furniture handling are set up.
            if (cigaretteProperty == null)
                throw new InvalidOperationException("This LethalSmokes version does not expose CigarettePrefab.Item. Dispenser cannot load safely.");
            Furniture.Register();
            Logger.LogInfo($"Registered dispenser network prefab hash={Furniture.PrefabHash}.");
            harmony = new Harmony(Id);
            harmony.PatchAll();
            // The runner lives on a hidden object kept across scene loads, so Tick and the
            // dispense coroutines keep running between levels.
            var runnerObject = new GameObject("ShipSmokeDispenser.Runner");
            runnerObject.hideFlags = HideFlags.HideAndDontSave;
            DontDestroyOnLoad(runnerObject);
            runner = runnerObject.AddComponent<Runner>();
            // Applied after PatchAll and sharing the same Harmony instance and LethalSmokes
            // assembly.
            SmokeSpeedFix.Apply(harmony, assembly, Logger);
            Logger.LogInfo($"Ship Smoke Dispenser {Version} loaded. "
                + "Install on host AND all clients, alongside LethalSmokes.");
        }

        internal void Tick()
        {
            var manager = NetworkManager.Singleton;
            // Detaches when the singleton was replaced, destroyed or stopped listening. Testing
            // attached or network also cleans up a session whose manager reference is still set.
            if ((attached || network) && (manager != network || !manager || !manager.IsListening))
                Detach();
            // Nothing below runs until a listening manager with a messaging manager exists.
            if (!manager || !manager.IsListening || manager.CustomMessagingManager == null)
                return;

            // Handlers are registered once per manager. Zeroing both timers makes the first tick
            // after attaching update and send a hello at once.
            if (!attached)
            {
                network = manager;
                manager.CustomMessagingManager.RegisterNamedMessageHandler(Hello, ReceiveHello);
                manager.CustomMessagingManager.RegisterNamedMessageHandler(Settings, ReceiveSettings);
                manager.CustomMessagingManager.RegisterNamedMessageHandler(Dispense, ReceiveDispense);
                manager.CustomMessagingManager.RegisterNamedMessageHandler(Event, ReceiveEvent);
                manager.OnClientDisconnectCallback += Disconnected;
                manager.OnClientConnectedCallback += Connected;
                attached = true;
                nextHello = nextUpdate = 0f;
            }
            // Throttles the rest to four runs per second of unscaled time, so a zero timescale
            // does not stall it.
            if (Time.unscaledTime < nextUpdate)
                return;
            nextUpdate = Time.unscaledTime + 0.25f;

            // The host takes settings straight from its own config and counts as having settings
            // immediately.
            if (manager.IsServer)
            {
                activeEnabled = enabledConfig.Value;
                activeCost = costConfig.Value;
                haveSettings = true;
            }
            else if (manager.IsConnectedClient && Time.unscaledTime >= nextHello)
            {
                // A connected client resends the hello every 2 seconds. The host answers each
                // matching hello with a fresh snapshot, so these also act as periodic state polls.
                nextHello = Time.unscaledTime + 2f;
                using var request = new FastBufferWriter(sizeof(int), Allocator.Temp);
                request.WriteValueSafe(DispenserSnapshot.Protocol);
                manager.CustomMessagingManager.SendNamedMessage(Hello,
                    NetworkManager.ServerClientId, request);
            }

            if (!terminal)
                terminal = FindObjectOfType<Terminal>();
            // The host accepts any dispenser furniture. A client looks up only the object id the
            // host reported, and finds nothing until the handshake says furniture exists.
            FurnitureMarker found = manager.IsServer
                ? Furniture.Find()
                : haveSettings && hostHasFurniture ? Furniture.Find(hostFurnitureId) : null;
            // A different furniture instance (or none) drops the old model and forces colliders to
            // be rewritten.
            if (found != furniture)
            {
                DestroyModel();
                furniture = found;
                collidersEnabled = null;
            }
            // Read again on every tick while still null, until LethalSmokes returns an Item.
            if (!cigarette) cigarette = cigaretteProperty?.GetValue(null) as Item;
            // A client applies the host placement only when it is flagged and BindReplica
            // succeeds.
            if (!manager.IsServer && furniture && applyHostPlacement
                && Furniture.BindReplica(furniture))
            {
                var placeable = furniture.GetComponent<PlaceableShipObject>();
                var building = ShipBuildModeManager.Instance;
                // Skipped while the local player is placing this very object in build mode.
                // placingObject is a non-public field read by reflection; the flag stays set, so
                // the placement applies once placing ends.
                if (!building || !building.InBuildMode
                    || AccessTools.Field(typeof(ShipBuildModeManager), "placingObject").GetValue(building)
                        != placeable)
                {
                    var parent = furniture.GetComponent<AutoParentToShip>();
                    // Forces the replica to the host's exact offsets and makes sure it is active
                    // and not marked as stored.
                    parent.overrideOffset = true;
                    parent.disableObject = false;
                    parent.positionOffset = hostPositionOffset;
                    parent.rotationOffset = hostRotationOffset;
                    parent.MoveToOffset();
                    if (!furniture.gameObject.activeSelf) furniture.gameObject.SetActive(true);
                    Furniture.Item.inStorage = false;
                    applyHostPlacement = false;
                }
            }
            // Client diagnostics: a warning is logged when the reason changes, or otherwise at
            // most every 20 seconds.
            if (!manager.IsServer && (!haveSettings || !hostHasFurniture || !furniture))
            {
                string reason = !haveSettings
                    ? "waiting for host handshake (confirm every player uses 0.3.2 or later)"
                    : !hostHasFurniture ? "host reports no deployed dispenser"
                    : $"waiting for network object {hostFurnitureId}; check matching mods/dependencies and prefab registration";
                if (Time.unscaledTime >= nextDiagnostic || reason != lastWaitReason)
                {
                    Logger.LogWarning($"Dispenser client: {reason}");
                    nextDiagnostic = Time.unscaledTime + 20f;
                    lastWaitReason = reason;
                }
            }
            // A client trusts the host's Available flag over its own storage state for this item.
            if (!manager.IsServer && furniture && hostHasFurniture)
                Furniture.Item.inStorage = false;
            // The host decides visibility from its own storage flag, while clients use what the
            // host reported. Both also need settings and the enabled flag.
            bool visible = haveSettings && activeEnabled
                && (manager.IsServer ? !Furniture.Item.inStorage : hostHasFurniture);
            // Colliders, including those on inactive children, are only rewritten when visibility
            // flips.
            if (furniture && collidersEnabled != visible)
            {
                var colliders = furniture.GetComponentsInChildren<Collider>(true);
                for (int i = 0; i < colliders.Length; i++) colliders[i].enabled = visible;
                collidersEnabled = visible;
            }
            // With no terminal, no furniture or not visible, the model is removed. DispenserModel
            // needs the terminal to be built.
            if (!visible || !terminal || !furniture)
            {
                DestroyModel();
                return;
            }
            if (model == null || !model.Root)
            {
                // A failed build waits 10 seconds before the next try, so an exception is not
                // logged four times a second.
                if (Time.unscaledTime < nextModelAttempt) return;
                try
                {
                    model = new DispenserModel(terminal, furniture.transform);
                    Logger.LogInfo($"Created movable ship cigarette dispenser on {(manager.IsServer ? "host" : "client")}, object={furniture.GetComponent<NetworkObject>().NetworkObjectId}, unlockable={Furniture.ResolveItem()}.");
                }
                catch (Exception ex)
                {
                    nextModelAttempt = Time.unscaledTime + 10f;
                    Logger.LogError($"Could not build dispenser; will retry in 10 seconds: {ex}");
                    return;
                }
            }
            // Host-only centre placement, done once per furniture instance. It needs the local
            // player controller because the RPC takes its playerClientId.
            if (manager.IsServer && positionedFurniture != furniture && ShipBuildModeManager.Instance
                && GameNetworkManager.Instance && GameNetworkManager.Instance.localPlayerController)
            {
                string save = GameNetworkManager.Instance.currentSaveFileName;
                // The save-file flag records that centring happened. Example: on a fresh save the
                // flag is false, so the object is centred and true is saved. In a later session
                // with hasBeenMoved true it is skipped. If the item was never moved it is centred
                // again.
                bool alreadyCentered = ES3.Load(
                    "ShipSmokeDispenser.CenteredPlacementV1", save, false);
                if (!alreadyCentered || !Furniture.Item.hasBeenMoved)
                {
                    var networkObject = furniture.GetComponent<NetworkObject>();
                    var position = Furniture.DefaultPosition();
                    var rotation = StartOfRound.Instance.elevatorTransform.eulerAngles;
                    var placeable = furniture.GetComponent<PlaceableShipObject>();
                    // Placed locally first, then sent through the server RPC so every client sees
                    // the new position.
                    ShipBuildModeManager.Instance.PlaceShipObject(position, rotation, placeable, false);
                    ShipBuildModeManager.Instance.PlaceShipObjectServerRpc(position, rotation, networkObject,
                        (int)GameNetworkManager.Instance.localPlayerController.playerClientId);
                    ES3.Save("ShipSmokeDispenser.CenteredPlacementV1", true, save);
                    Logger.LogInfo("Placed cigarette dispenser in the centre of the ship; subsequent furniture moves are preserved.");
                }
                positionedFurniture = furniture;
            }
            // The model is refreshed on every throttled tick with prefab readiness, busy state and
            // cost.
            model.SetState(cigarette && cigarette.spawnPrefab, MachineBusy, activeCost);
        }

        /// <summary>
        /// The host reads its authoritative lock. Clients read the event-driven flag, which expires
        /// on its own.
        /// </summary>
        private bool MachineBusy => network && network.IsServer
            ? dispenseLock.IsBusy(Time.unscaledTime)
            : localBusy && Time.unscaledTime < localBusyUntil;

        internal void ConfigureFurniture() => Furniture.Configure();

        /// <summary>
        /// Removes retired keys from the orphaned entries, reached by reflection, so the save below
        /// drops them from the file. If the property is absent the file is still saved.
        /// </summary>
        private void RemoveRetiredConfig()
        {
            var orphans = AccessTools.Property(typeof(ConfigFile), "OrphanedEntries")
                ?.GetValue(Config) as IDictionary<ConfigDefinition, string>;
            if (orphans != null)
            {
                orphans.Remove(new ConfigDefinition("Dispenser", "DispensedScrapValue"));
                orphans.Remove(new ConfigDefinition("Dispenser", "SecondsBetweenUses"));
                orphans.Remove(new ConfigDefinition("Placement", "TerminalLocalPosition"));
                orphans.Remove(new ConfigDefinition("Placement", "TerminalLocalYaw"));
            }
            Config.Save();
        }

        /// <summary>
        /// The host pushes state to each newly connected client right away, skipping itself.
        /// </summary>
        private void Connected(ulong client)
        {
            if (network && network.IsServer && client != network.LocalClientId)
                SendState(client);
        }

        private void SendState(ulong client)
        {
            // Sends only to clients still in ConnectedClients.
            if (!network || !network.IsServer || !network.ConnectedClients.ContainsKey(client)) return;
            var found = Furniture.Find();
            // Stored or missing furniture is reported as unavailable, with network id 0 and zero
            // offsets.
            bool available = found && !Furniture.Item.inStorage;
            var parent = available ? found.GetComponent<AutoParentToShip>() : null;
            var position = parent ? parent.positionOffset : Vector3.zero;
            var rotation = parent ? parent.rotationOffset : Vector3.zero;
            // Cost is clamped to 0..MaxCost before the byte cast, matching the clamp used when
            // charging.
            var packet = new DispenserSnapshot
            {
                Enabled = enabledConfig.Value,
                Available = available,
                Busy = dispenseLock.IsBusy(Time.unscaledTime),
                Cost = (byte)Mathf.Clamp(costConfig.Value, 0, DispensePricing.MaxCost),
                NetworkId = available ? found.GetComponent<NetworkObject>().NetworkObjectId : 0,
                X = position.x, Y = position.y, Z = position.z,
                Pitch = rotation.x, Yaw = rotation.y, Roll = rotation.z,
            }.Encode();
            using var writer = new FastBufferWriter(DispenserSnapshot.Size, Allocator.Temp);
            writer.WriteBytesSafe(packet, packet.Length);
            network.CustomMessagingManager.SendNamedMessage(Settings, client, writer);
        }

        /// <summary>
        /// Host only. The sender must be connected and the message must hold at least one int.
        /// </summary>
        private void ReceiveHello(ulong sender, FastBufferReader reader)
        {
            if (!network || !network.IsServer || !network.ConnectedClients.ContainsKey(sender)
                || !reader.TryBeginRead(sizeof(int))) return;
            reader.ReadValueSafe(out int protocol);
            // A matching protocol registers the peer for events (logged once) and gets a snapshot
            // on every hello.
            if (protocol == DispenserSnapshot.Protocol)
            {
                if (handshakePeers.Add(sender))
                    Logger.LogInfo($"Client {sender} acknowledged dispenser protocol {protocol}.");
                SendState(sender);
            }
            else if (oldProtocolPeers.Add(sender))
                Logger.LogWarning($"Client {sender} uses dispenser protocol {protocol}, not {DispenserSnapshot.Protocol}; they need Ship Smoke Dispenser 0.3.2 or later.");
        }

        /// <summary>
        /// Client only, and accepted only from the server id. Frames that are too short or fail
        /// TryDecode are ignored without changing state.
        /// </summary>
        private void ReceiveSettings(ulong sender, FastBufferReader reader)
        {
            if (!network || network.IsServer || sender != NetworkManager.ServerClientId
                || !DispenserSnapshot.HasPayload(reader.Length, reader.Position)
                || !reader.TryBeginRead(DispenserSnapshot.Size)) return;
            int received = reader.Length, offset = reader.Position;
            var bytes = new byte[DispenserSnapshot.Size];
            reader.ReadBytesSafe(ref bytes, bytes.Length);
            if (!DispenserSnapshot.TryDecode(bytes, out var state)) return;
            bool available = state.Available;
            ulong networkId = state.NetworkId;
            var position = new Vector3(state.X, state.Y, state.Z);
            var rotation = new Vector3(state.Pitch, state.Yaw, state.Roll);
            if (!haveSettings)
                Logger.LogInfo($"Received dispenser host handshake: available={available}, object={networkId}, frame={received}, payloadOffset={offset}.");
            // Any change of availability, id or offsets re-arms placement. Example: the host
            // rotates the dispenser, so the yaw differs and applyHostPlacement becomes true.
            bool placementChanged = !haveSettings
                || available != hostHasFurniture || networkId != hostFurnitureId
                || position != hostPositionOffset || rotation != hostRotationOffset;
            activeEnabled = state.Enabled;
            activeCost = state.Cost;
            localBusy = state.Busy;
            // A reported busy state is given the same 10-second expiry as a Started event.
            if (state.Busy) localBusyUntil = Time.unscaledTime + 10f;
            hostHasFurniture = available;
            hostFurnitureId = networkId;
            hostPositionOffset = position;
            hostRotationOffset = rotation;
            // OR-assignment keeps a pending placement that has not been applied yet, for example
            // one held back during build mode.
            applyHostPlacement |= placementChanged;
            haveSettings = true;
        }

        /// <summary>
        /// Only the owning player may use it, and only while settings are known, the machine is
        /// enabled and it is not busy.
        /// </summary>
        internal void Interact(PlayerControllerB player)
        {
            if (!network || !attached || !haveSettings || !activeEnabled
                || !player || !player.IsOwner || MachineBusy) return;
            uint sequence = ++localSequence;
            // The host skips messaging and dispenses for its own client id.
            if (network.IsServer) { ExecuteDispense(network.LocalClientId, sequence); return; }
            if (!network.IsConnectedClient) return;
            using var writer = new FastBufferWriter(sizeof(uint), Allocator.Temp);
            writer.WriteValueSafe(sequence);
            network.CustomMessagingManager.SendNamedMessage(Dispense,
                NetworkManager.ServerClientId, writer);
        }

        private void ReceiveDispense(ulong sender, FastBufferReader reader)
        {
            // Host only. The sequence is the whole payload, and the sender id comes from the
            // transport.
            if (!network || !network.IsServer || !reader.TryBeginRead(sizeof(uint))) return;
            reader.ReadValueSafe(out uint sequence);
            ExecuteDispense(sender, sequence);
        }

        private void ExecuteDispense(ulong sender, uint sequence)
        {
            // The cheap checks come first: the machine is usable, the sender is connected and no
            // dispense is running.
            if (!MachineUsable() || !network.ConnectedClients.ContainsKey(sender)
                || dispenseLock.IsBusy(Time.unscaledTime)) return;
            PlayerControllerB player = null;
            foreach (var candidate in StartOfRound.Instance.allPlayerScripts)
                if (candidate && candidate.actualClientId == sender && candidate.isPlayerControlled)
                { player = candidate; break; }
            // The requesting player must be alive, inside the ship room and within 3 units of the
            // model root (9 is 3 squared).
            if (!player || player.isPlayerDead || !player.isInHangarShipRoom
                || (player.transform.position - model.Root.transform.position).sqrMagnitude > 9f) return;
            if (!cigarette || !cigarette.spawnPrefab)
            {
                // The missing-prefab warning is logged once for the plugin's lifetime and is not
                // reset by Detach.
                if (!missingItemLogged)
                {
                    missingItemLogged = true;
                    Logger.LogWarning("LethalSmokes cigarette prefab is not ready; dispensing skipped.");
                }
                return;
            }
            // The request gate is consulted before any credits are touched, so a rejected sequence
            // costs nothing.
            if (!requests.TryAccept(sender, sequence)) return;
            int cost = Mathf.Clamp(costConfig.Value, 0, DispensePricing.MaxCost);
            if (cost > 0)
            {
                if (!terminal) { Logger.LogWarning("No terminal found; cannot charge for a cigarette."); return; }
                // When credits are short, only the requester receives Denied; nothing is
                // broadcast.
                if (!DispensePricing.TryCharge(terminal.groupCredits, cost, out int remaining))
                { SendEvent(sender, DispenseEvent.Denied); return; }
                SetCredits(remaining);
            }
            // Credits are taken before the lock. If the lock cannot be started, the charged amount
            // is added back and nothing is broadcast.
            if (!dispenseLock.TryStart(Time.unscaledTime))
            { if (cost > 0) SetCredits(terminal.groupCredits + cost); return; }
            BroadcastEvent(DispenseEvent.Started);
            runner.StartCoroutine(RunDispense(sender, cost));
        }

        /// <summary>
        /// Also checked again after the knob delay, so storing the furniture, moving it (inUse) or
        /// disabling the machine in the meantime cancels the spawn.
        /// </summary>
        private bool MachineUsable() => network && network.IsServer && enabledConfig.Value
            && StartOfRound.Instance && model != null && model.Root && furniture
            && !Furniture.Item.inStorage
            && !furniture.GetComponent<PlaceableShipObject>().inUse;

        /// <summary>
        /// Sets the host value and pushes it to clients, resending the current dropship item count
        /// unchanged.
        /// </summary>
        private void SetCredits(int credits)
        {
            terminal.groupCredits = credits;
            terminal.SyncGroupCreditsClientRpc(credits, terminal.numberOfItemsInDropship);
        }

        /// <summary>
        /// Waits for the knob sound, refunds the charge if spawning fails, and then always releases
        /// the lock and broadcasts Dispensed or Ended.
        /// </summary>
        private IEnumerator RunDispense(ulong sender, int cost)
        {
            yield return new WaitForSeconds(DispenserAudio.KnobSeconds);
            bool dispensed = MachineUsable() && SpawnCigarette(sender);
            if (!dispensed && cost > 0 && terminal)
            {
                SetCredits(terminal.groupCredits + cost);
                Logger.LogInfo($"Refunded {cost} credits; the cigarette could not be dispensed.");
            }
            dispenseLock.Finish();
            BroadcastEvent(dispensed ? DispenseEvent.Dispensed : DispenseEvent.Ended);
        }

        private bool SpawnCigarette(ulong sender)
        {
            if (!cigarette || !cigarette.spawnPrefab) return false;
            GameObject spawned = null;
            try
            {
                var round = StartOfRound.Instance;
                // The resting rotation supplies pitch and roll, and the yaw is turned to lie
                // across the tray for the machine's current heading.
                var landing = cigarette.restingRotation;
                var rotation = Quaternion.Euler(
                    landing.x,
                    TrayPlacement.LandingYaw(furniture.transform.eulerAngles.y),
                    landing.z);
                // Spawned at the model outlet and parented to the elevator transform, so it moves
                // with the ship.
                spawned = Instantiate(cigarette.spawnPrefab,
                    model.OutletPosition, rotation, round.elevatorTransform);
                var grab = spawned.GetComponent<GrabbableObject>();
                var net = spawned.GetComponent<NetworkObject>();
                if (!grab || !net) throw new InvalidOperationException("LethalSmokes cigarette prefab lacks required components.");
                // Zero fall time, ship-room flags and zero scrap value are set before Spawn, so
                // they hold when the object first appears on the network.
                grab.fallTime = 0f;
                grab.isInElevator = true;
                grab.isInShipRoom = true;
                grab.SetScrapValue(0);
                net.Spawn();
                runner.StartCoroutine(SyncValue(new NetworkObjectReference(net)));
                Logger.LogInfo($"Dispensed one cigarette for client {sender}.");
                return true;
            }
            catch (Exception ex)
            {
                // On failure a partly created object is despawned if it reached the network, and
                // destroyed otherwise.
                if (spawned)
                {
                    var net = spawned.GetComponent<NetworkObject>();
                    if (net && net.IsSpawned) net.Despawn();
                    else Destroy(spawned);
                }
                Logger.LogError($"Could not dispense cigarette: {ex}");
                return false;
            }
        }

        internal void AlignDispensedCigarette(GrabbableObject item)
        {
            // Acts only on a cigarette item of this plugin's type, while furniture and the round
            // exist.
            if (!item || !cigarette || item.itemProperties != cigarette
                || !furniture || !StartOfRound.Instance) return;
            var (outletX, outletY, outletZ) = DispenserDesign.Outlet;
            // The outlet point is taken from DispenserDesign in furniture-local space. The item
            // must lie within OutletMatchDistance of it, compared as squared distances.
            var outlet = furniture.transform.TransformPoint(
                new Vector3(outletX, outletY, outletZ));
            if ((item.transform.position - outlet).sqrMagnitude
                > TrayPlacement.OutletMatchDistance * TrayPlacement.OutletMatchDistance) return;
            float machine = furniture.transform.eulerAngles.y;
            float landing = TrayPlacement.LandingYaw(machine);
            // floorYRot is set from the landing yaw and the item's floorYOffset, so it lands
            // across the tray.
            item.floorYRot = TrayPlacement.FloorYRot(landing, item.itemProperties.floorYOffset);
            Logger.LogInfo($"Laid dispensed cigarette across the tray: machine yaw {machine:0}, spawn yaw {item.transform.eulerAngles.y:0}, landing yaw {landing:0}, floorYRot {item.floorYRot}.");
        }

        /// <summary>
        /// Sends the event to every handshaked remote client, then applies it locally on the host.
        /// </summary>
        private void BroadcastEvent(DispenseEvent kind)
        {
            if (!network || !network.IsServer) return;
            foreach (var client in network.ConnectedClientsIds)
                if (client != network.LocalClientId && handshakePeers.Contains(client))
                    SendEvent(client, kind);
            HandleEvent(kind);
        }

        private void SendEvent(ulong client, DispenseEvent kind)
        {
            // The requester can be the host player; then the event is handled locally with no
            // message.
            if (client == network.LocalClientId) { HandleEvent(kind); return; }
            using var writer = new FastBufferWriter(sizeof(byte), Allocator.Temp);
            writer.WriteValueSafe((byte)kind);
            network.CustomMessagingManager.SendNamedMessage(Event, client, writer);
        }

        private void ReceiveEvent(ulong sender, FastBufferReader reader)
        {
            // Client only and from the server id only. Byte values outside DispenseEvent are
            // dropped.
            if (!network || network.IsServer || sender != NetworkManager.ServerClientId
                || !reader.TryBeginRead(sizeof(byte))) return;
            reader.ReadValueSafe(out byte value);
            if (Enum.IsDefined(typeof(DispenseEvent), value)) HandleEvent((DispenseEvent)value);
        }

        private void HandleEvent(DispenseEvent kind)
        {
            switch (kind)
            {
                // Started marks busy for up to 10 seconds and plays the knob sound. Dispensed and
                // Ended clear busy, and only Dispensed plays the ding.
                case DispenseEvent.Started:
                    localBusy = true;
                    localBusyUntil = Time.unscaledTime + 10f;
                    model?.PlayKnob();
                    break;
                case DispenseEvent.Dispensed: localBusy = false; model?.PlayDing(); break;
                case DispenseEvent.Ended: localBusy = false; break;
                case DispenseEvent.Denied:
                    if (HUDManager.Instance)
                        HUDManager.Instance.DisplayTip("Not enough credits",
                            $"A cigarette costs {activeCost} credit{(activeCost == 1 ? "" : "s")}.", true, false, "LC_Tip1");
                    break;
            }
            // Refreshes the model at once instead of waiting for the next throttled tick.
            model?.SetState(cigarette && cigarette.spawnPrefab, MachineBusy, activeCost);
        }

        private IEnumerator SyncValue(NetworkObjectReference reference)
        {
            // After one second, if the object is still spawned, the host resends its zero scrap
            // value to clients.
            yield return new WaitForSeconds(1f);
            if (network && network.IsServer && RoundManager.Instance
                && reference.TryGet(out var item) && item.IsSpawned)
                RoundManager.Instance.SyncScrapValuesClientRpc(new[] { reference }, new[] { 0 });
        }

        private void Disconnected(ulong client)
        {
            // Per-client cleanup. When the disconnecting id is the local client, the whole session
            // is detached.
            requests.Remove(client);
            handshakePeers.Remove(client);
            oldProtocolPeers.Remove(client);
            if (network && client == network.LocalClientId) Detach();
        }

        private void DestroyModel() { model?.Dispose(); model = null; }

        /// <summary>
        /// Undoes the registrations and resets per-session state. The cigarette item, Harmony, the
        /// runner and the config stay, and the hello timer is zeroed again on the next attach.
        /// </summary>
        private void Detach()
        {
            if (network)
            {
                network.OnClientDisconnectCallback -= Disconnected;
                network.OnClientConnectedCallback -= Connected;
                if (network.CustomMessagingManager != null)
                {
                    network.CustomMessagingManager.UnregisterNamedMessageHandler(Hello);
                    network.CustomMessagingManager.UnregisterNamedMessageHandler(Settings);
                    network.CustomMessagingManager.UnregisterNamedMessageHandler(Dispense);
                    network.CustomMessagingManager.UnregisterNamedMessageHandler(Event);
                }
            }
            dispenseLock.Finish();
            oldProtocolPeers.Clear();
            localBusy = false;
            activeCost = 0;
            DestroyModel();
            furniture = positionedFurniture = null;
            collidersEnabled = null;
            network = null;
            terminal = null;
            attached = haveSettings = activeEnabled = false;
            requests.Clear();
            handshakePeers.Clear();
            localSequence = 0;
            // Stops pending RunDispense and SyncValue coroutines. The dispense lock was already
            // released above.
            runner.StopAllCoroutines();
            hostHasFurniture = applyHostPlacement = false;
            hostFurnitureId = 0;
            hostPositionOffset = hostRotationOffset = Vector3.zero;
            nextDiagnostic = 0f;
            lastWaitReason = "";
        }
    }

    public sealed class DispenserMarker : MonoBehaviour { }

    /// <summary>
    /// Lives on the kept runner object: runs the plugin's coroutines and calls Tick every frame.
    /// </summary>
    internal sealed class Runner : MonoBehaviour
    {
        /// <summary>
        /// Relies on Plugin.Instance, which Awake sets before it creates this runner.
        /// </summary>
        private void Update() => Plugin.Instance.Tick();
    }
}
