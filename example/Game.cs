/*
 * Builds one peer's ship scene, links its NetworkManager to an in-memory wire, loads the plugins,
 * and then plays a player's actions as methods that each report through Say. The constructor's
 * order matters: scene objects and paths come first, then the Chainloader, one engine step and the
 * Terminal. Only on the host do StartHost and LoadShip follow. A client does nothing on the
 * network until Join, and frames from the other peer arrive only through Deliver. Buy, Spawn,
 * SaveShip and LoadShip share round.SpawnedShipUnlockables and the unlockables list under one
 * index, while the other actions find the dispenser and cigarettes in the scene.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using GameNetcodeStuff;
using ShipSmokeDispenser;
using Unity.Netcode;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Example;

/// <summary>
/// The game's part for one peer, inside that peer's own load context: the ship scene, the three
/// plugins loaded through the Chainloader, the store and save file, and what a player does.
/// </summary>
public sealed class Game
{
    private const string Dispenser = "Cigarette dispenser";
    private readonly string peer;
    private readonly NetworkManager network;
    private readonly StartOfRound round;
    private readonly Terminal terminal;
    private readonly PlayerControllerB player;

    public Game(string folder, string peer, TextWriter output, Action<ulong, byte[]> wire)
    {
        this.peer = peer;
        Debug.Output = line => output.WriteLine($"[{peer}] {line}");
        // Both paths must be set before Chainloader.Load, because each plugin's base constructor
        // opens its .cfg under Paths.ConfigPath; ES3 saves go under persistentDataPath, so each
        // peer keeps its own files.
        Paths.ConfigPath = Path.Combine(folder, "BepInEx", "config");
        Application.persistentDataPath = folder;

        network = new GameObject("NetworkManager").AddComponent<NetworkManager>();
        network.Transport = wire;
        // StartHost raises the connected event for id 0, which Seat ignores; on a client, the
        // host's Approved frame raises it with the client's own id, and Shutdown raises the
        // disconnect event.
        network.OnClientConnectedCallback += id => Seat(id, true);
        network.OnClientDisconnectCallback += id => Seat(id, false);
        var ship = new GameObject("HangarShip").transform;
        ship.position = new Vector3(10f, 0f, -5f);
        var room = new GameObject("ShipInnerRoomBounds").AddComponent<BoxCollider>();
        // With worldPositionStays false the room keeps its local centre, so the 8 by 3 by 4 box
        // sits around world (10, 1.5, -5) and spans x 6 to 14, y 0 to 3 and z -7 to -3.
        room.transform.SetParent(ship, false);
        room.center = new Vector3(0f, 1.5f, 0f);
        room.size = new Vector3(8f, 3f, 4f);
        var players = new PlayerControllerB[4];
        for (int i = 0; i < players.Length; i++)
        {
            var body = new GameObject($"Player {i}");
            body.transform.SetParent(ship, false);
            body.transform.localPosition = new Vector3(i - 1.5f, 0f, -1f);
            players[i] = body.AddComponent<PlayerControllerB>();
            players[i].playerClientId = (ulong)i;
            players[i].isInHangarShipRoom = true;
        }
        players[0].isPlayerControlled = true;
        // Only seat 0 starts controlled; a peer that is not the host plays seat 1, which Seat
        // marks controlled once its connection is seen.
        player = peer == "host" ? players[0] : players[1];
        round = new GameObject("StartOfRound").AddComponent<StartOfRound>();
        round.elevatorTransform = ship;
        round.shipInnerRoomBounds = room;
        round.allPlayerScripts = players;
        // These two entries take indexes 0 and 1, so unlockables appended later by
        // StartOfRound.Start follow from index 2.
        round.unlockablesList = new UnlockablesList();
        round.unlockablesList.unlockables.Add(new UnlockableItem { unlockableName = "Orange suit", alreadyUnlocked = true });
        round.unlockablesList.unlockables.Add(new UnlockableItem { unlockableName = "Teleporter", IsPlaceable = true });
        new GameObject("ShipBuildModeManager").AddComponent<ShipBuildModeManager>();
        new GameObject("GameNetworkManager").AddComponent<GameNetworkManager>().localPlayerController = player;
        new GameObject("RoundManager").AddComponent<RoundManager>();
        new GameObject("HUDManager").AddComponent<HUDManager>();

        Chainloader.Load(typeof(LethalSmokes.Plugin).Assembly, typeof(ShipSmokeDispenser.Plugin).Assembly);
        // One frame lets StartOfRound list LethalLib's unlockables before the terminal wakes.
        Engine.Step(0.02f);
        terminal = new GameObject("Terminal").AddComponent<Terminal>();
        terminal.groupCredits = 500;
        // Only the host starts listening and restores the ship. A client that joins later still
        // gets these objects, because the host replays every spawned object when the client's
        // Connect frame arrives.
        if (peer != "host") return;
        network.StartHost();
        LoadShip();
    }

    /// <summary>
    /// True as soon as StartClient runs, before the host's Approved frame arrives, and false again
    /// after Leave.
    /// </summary>
    public bool Joined => network.IsListening;
    /// <summary>
    /// Frames are only queued here; NetworkManager.Update handles them while the peer listens, so
    /// frames sent before Join wait in the queue.
    /// </summary>
    public void Deliver(ulong from, byte[] frame) => network.Deliver(from, frame);
    public void Step(float seconds) => Engine.Step(seconds);

    public void Join()
    {
        Say("joining the host");
        network.StartClient();
    }

    public void Leave()
    {
        Say("leaving the host");
        network.Shutdown();
    }

    /// <summary>A joining player takes the second of the ship's four places.</summary>
    private void Seat(ulong client, bool seated)
    {
        if (client == NetworkManager.ServerClientId) return;
        // Every client id goes into seat 1; on disconnect the id stays and only isPlayerControlled
        // turns false.
        var seat = round.allPlayerScripts[1];
        seat.actualClientId = seat.OwnerClientId = client;
        seat.isPlayerControlled = seated;
    }

    private int DispenserIndex => round.unlockablesList.unlockables.FindIndex(u => u.unlockableName == Dispenser);

    public void Buy()
    {
        int index = DispenserIndex;
        // If no registered entry has this name, FirstOrDefault gives the default tuple and the
        // price is 0.
        var price = LethalLib.Modules.Unlockables.Registered.FirstOrDefault(r => r.Item.unlockableName == Dispenser).Price;
        // Checks run in order: listed, not yet bought, affordable; for example, 500 credits and a
        // price of 120 leave 380.
        if (index < 0) Say($"the store has no {Dispenser}");
        else if (round.unlockablesList.unlockables[index].hasBeenUnlockedByPlayer) Say($"the {Dispenser} is already bought");
        else if (terminal.groupCredits < price) Say($"not enough credits: the {Dispenser} costs {price}, the team has {terminal.groupCredits}");
        else
        {
            terminal.groupCredits -= price;
            Spawn(index);
            Say($"bought the {Dispenser} for {price} credits; {terminal.groupCredits} left");
        }
    }

    /// <summary>The game spawns a bought furniture unlockable at its offsets in the ship.</summary>
    private void Spawn(int index, Vector3? position = null, Vector3? rotation = null)
    {
        var unlockable = round.unlockablesList.unlockables[index];
        unlockable.hasBeenUnlockedByPlayer = true;
        // The object starts at the ship's pose; MoveToOffset then sets the final pose from the
        // offsets, keeping the prefab's own offsets when Buy passes none.
        var spawned = Object.Instantiate(unlockable.prefabObject, round.elevatorTransform.position, round.elevatorTransform.rotation, null);
        var parent = spawned.GetComponent<AutoParentToShip>();
        parent.positionOffset = position ?? parent.positionOffset;
        parent.rotationOffset = rotation ?? parent.rotationOffset;
        parent.MoveToOffset();
        // Spawned after MoveToOffset, because clients receive the world pose the object has at the
        // moment it is spawned.
        spawned.GetComponent<NetworkObject>().Spawn();
        round.SpawnedShipUnlockables[index] = spawned;
    }

    /// <summary>The game saves the ship's furniture when the host quits.</summary>
    public void SaveShip()
    {
        string save = GameNetworkManager.Instance.currentSaveFileName;
        // Only spawned furniture is saved, five keys each, such as Ship.Cigarette
        // dispenser.Position; unlockables never spawned leave no keys, so LoadShip skips them.
        foreach (var (index, spawned) in round.SpawnedShipUnlockables)
        {
            var unlockable = round.unlockablesList.unlockables[index];
            var parent = spawned.GetComponent<AutoParentToShip>();
            string key = "Ship." + unlockable.unlockableName;
            ES3.Save(key + ".Bought", true, save);
            ES3.Save(key + ".Stored", unlockable.inStorage, save);
            ES3.Save(key + ".Moved", unlockable.hasBeenMoved, save);
            ES3.Save(key + ".Position", parent.positionOffset, save);
            ES3.Save(key + ".Rotation", parent.rotationOffset, save);
        }
    }

    private void LoadShip()
    {
        string save = GameNetworkManager.Instance.currentSaveFileName;
        var unlockables = round.unlockablesList.unlockables;
        for (int i = 0; i < unlockables.Count; i++)
        {
            string key = "Ship." + unlockables[i].unlockableName;
            // A missing Bought key reads as false; a missing Position or Rotation falls back to
            // Vector3.zero, which Spawn then uses instead of the prefab's offsets.
            if (!ES3.Load(key + ".Bought", save, false)) continue;
            unlockables[i].inStorage = ES3.Load(key + ".Stored", save, false);
            unlockables[i].hasBeenMoved = ES3.Load(key + ".Moved", save, false);
            Spawn(i, ES3.Load(key + ".Position", save, Vector3.zero), ES3.Load(key + ".Rotation", save, Vector3.zero));
        }
    }

    public void Credits(int credits)
    {
        terminal.groupCredits = credits;
        Say($"credits set to {credits}");
    }

    public void Store(bool stored)
    {
        int index = DispenserIndex;
        if (index < 0 || !round.unlockablesList.unlockables[index].hasBeenUnlockedByPlayer) { Say($"the {Dispenser} is not bought"); return; }
        round.unlockablesList.unlockables[index].inStorage = stored;
        Say(stored ? $"put the {Dispenser} into storage" : $"took the {Dispenser} out of storage");
    }

    public void Move(float x, float y, float z)
    {
        if (!round.SpawnedShipUnlockables.TryGetValue(DispenserIndex, out var spawned)) { Say($"the {Dispenser} is not bought"); return; }
        // Keeps the current rotation; PlaceShipObject turns the world point into an offset, so
        // with the ship unrotated at (10, 0, -5), Move(12, 0, -4) stores (2, 0, 1). It marks
        // unlockables[unlockableID] as moved, so the prefab's unlockableID must equal the
        // dispenser's index.
        ShipBuildModeManager.Instance.PlaceShipObject(new Vector3(x, y, z), spawned.transform.eulerAngles, spawned.GetComponent<PlaceableShipObject>());
        Say($"placed the {Dispenser} at {spawned.transform.position}");
    }

    /// <summary>The player looks at the dispenser's trigger and presses E.</summary>
    public void Press()
    {
        // The first trigger that has a DispenserMarker and an enabled collider is taken.
        var trigger = Object.FindObjectsOfType<InteractTrigger>()
            .FirstOrDefault(t => t.GetComponent<DispenserMarker>() && t.GetComponent<Collider>().enabled);
        if (!trigger) { Say("there is no dispenser to press"); return; }
        Say($"{player.name} presses E at: {(trigger.interactable ? trigger.hoverTip : trigger.disabledHoverTip)}");
        trigger.Interact(player.transform);
    }

    /// <summary>The player picks up a cigarette lying in the ship and uses it.</summary>
    public void Smoke()
    {
        var cigarette = Cigarettes().FirstOrDefault(c => !c.playerHeldBy);
        if (!cigarette) { Say("there is no cigarette to pick up"); return; }
        cigarette.playerHeldBy = player;
        cigarette.ItemActivate(true);
        Say($"{player.name} smokes a cigarette");
    }

    private GrabbableObject[] Cigarettes() => Object.FindObjectsOfType<GrabbableObject>()
        .Where(g => g.itemProperties == LethalSmokes.CigarettePrefab.Item).ToArray();

    /// <summary>What the player sees, and what was heard and shown since the last look.</summary>
    public void Look()
    {
        var model = Object.FindObjectsOfType<Transform>().FirstOrDefault(t => t.name == "ShipSmokeDispenser");
        if (!model) Say("dispenser: none shown");
        else
        {
            var parts = model.GetComponentsInChildren<MeshRenderer>();
            // First throws if no renderer is named Ready lamp. The lamp reads green when its green
            // channel exceeds red: (0.2, 0.9, 0.1) gives green and (1, 0.5, 0) gives orange.
            var lamp = parts.First(p => p.name == "Ready lamp").sharedMaterial.GetColor("_BaseColor");
            var trigger = model.transform.parent.GetComponentInChildren<InteractTrigger>();
            Say($"dispenser at {model.position}: {parts.Length} parts"
                + (parts.Any(p => p.name == "Printed label") ? ", printed label" : "")
                + $", lamp {(lamp.g > lamp.r ? "green" : "orange")}, tip \"{(trigger.interactable ? trigger.hoverTip : trigger.disabledHoverTip)}\"");
        }
        foreach (var cigarette in Cigarettes())
            Say($"cigarette at {cigarette.transform.position}, yaw {cigarette.transform.eulerAngles.y:0}, value {cigarette.scrapValue}"
                + (cigarette.playerHeldBy ? ", held" : ""));
        Say($"credits {terminal.groupCredits}, speed {player.movementSpeed:0.0}");
        Say("sounds: " + string.Join(", ", AudioSource.Played.Select(clip => clip.name)));
        Say("tips: " + string.Join(", ", HUDManager.Instance.Tips));
        // Clearing after the report means the next Look lists only sounds and tips that came after
        // this one.
        AudioSource.Played.Clear();
        HUDManager.Instance.Tips.Clear();
    }

    private void Say(string text) => Debug.Output(text);
}
