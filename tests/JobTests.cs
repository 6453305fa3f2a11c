/*
 * Drives the example game through Session by feeding it typed command lines, then checks the
 * combined text it writes, so each test reads like a play-through of buying, pressing, storing,
 * moving and joining. Play owns one temporary folder and one StringWriter, and every Session it
 * creates shares both, so a restart sees the same config and saved state while the output keeps
 * growing. Do returns only the text written since it began, which lets a test check one step
 * without matching earlier output. A few tests skip Session and call the plugin loader, the speed
 * patch or the plugin's private fields directly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using System.Text.RegularExpressions;
using Example;
using Xunit;

namespace ShipSmokeDispenser.Tests;

/// <summary>The jobs of HOST.md, played through the example as a person would type them.</summary>
public class JobTests
{
    /// <summary>One game folder and its output; a restart keeps the folder.</summary>
    private sealed class Play
    {
        /// <summary>
        /// A fresh GUID per Play keeps config and saved state from leaking between tests.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "ship-smoke-" + Guid.NewGuid().ToString("N"));
        private readonly StringWriter output = new StringWriter();
        public Session Session { get; private set; }
        /// <summary>
        /// The constructor writes this file before the Session starts, so the plugin reads it on
        /// its first load.
        /// </summary>
        public string Cfg => Path.Combine(folder, "host", "BepInEx", "config", Plugin.Id + ".cfg");
        public string All => output.ToString();

        public Play(string cfg = null)
        {
            // With no cfg text, no file is written and the session starts from whatever the plugin
            // creates on its own.
            if (cfg != null)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Cfg));
                File.WriteAllText(Cfg, cfg);
            }
            Session = new Session(folder, output);
        }

        public string Do(params string[] lines)
        {
            // Slicing from the length recorded before running gives just the new text; if 120
            // characters were already written and the lines add 40, characters 120 to 159 come
            // back.
            int start = output.GetStringBuilder().Length;
            foreach (var line in lines) Session.Run(line);
            return All[start..];
        }

        public void Restart()
        {
            // The old session quits before a new one opens the same folder, so saved state is
            // written before it is read again; the output writer carries over, so All spans both
            // sessions.
            Session.Quit();
            Session = new Session(folder, output);
        }
    }

    [Fact]
    public void LoadKeepsCurrentSettingsDropsRetiredOnesAndOffersTheUpgrade()
    {
        // The config holds only retired keys, so the checks below show that loading adds the
        // current keys with their defaults and removes every retired one.
        var play = new Play("[Dispenser]\nDispensedScrapValue = 0\nSecondsBetweenUses = 0.35\n\n[Placement]\nTerminalLocalPosition = 1\nTerminalLocalYaw = 4\n");
        string cfg = File.ReadAllText(play.Cfg);
        Assert.Contains("Enabled = true", cfg);
        Assert.Contains("CigaretteCost = 0", cfg);
        foreach (var retired in new[] { "DispensedScrapValue", "SecondsBetweenUses", "TerminalLocalPosition", "TerminalLocalYaw" })
            Assert.DoesNotContain(retired, cfg);
        // The hash must equal StablePrefabHash of the fixed id, so host and clients compute the
        // same value independently.
        Assert.Contains($"Registered dispenser network prefab hash={Furniture.StablePrefabHash("fenvalio.shipsmokedispenser.Furniture.v2")}.", play.All);
        Assert.Contains("Patched LethalSmokes smoking", play.All);
        Assert.DoesNotContain("Could not load dispenser sound", play.All);
        // With 149 credits the purchase is refused, and the reply names the price of 150.
        Assert.Contains("the Cigarette dispenser costs 150", play.Do("credits 149", "buy"));
    }

    /// <summary>
    /// Declares a plugin under the smoking mod's GUID but with no CigarettePrefab member, so the
    /// dependency is found without the item the plugin needs.
    /// </summary>
    [BepInEx.BepInPlugin("com.roandegraaf.lethalsmokes", "LethalSmokes without CigarettePrefab", "1.0.0")]
    public sealed class SmokesWithoutItem : BepInEx.BaseUnityPlugin { }

    /// <summary>
    /// Registers a plugin under the library's GUID in the same test assembly that
    /// LoadIsRefusedWithoutCigarettePrefabItem passes to the loader.
    /// </summary>
    [BepInEx.BepInPlugin("evaisa.lethallib", "LethalLib", "1.2.0")]
    public sealed class Lib : BepInEx.BaseUnityPlugin { }

    [Fact]
    public void LoadIsRefusedWithoutCigarettePrefabItem()
    {
        var log = new StringWriter();
        // Debug.Output and Paths.ConfigPath are static, and the assembly-wide setting in
        // RulesTests that turns off parallel runs keeps other tests from changing them mid-test.
        UnityEngine.Debug.Output = log.WriteLine;
        BepInEx.Paths.ConfigPath = Path.Combine(Path.GetTempPath(), "ship-smoke-" + Guid.NewGuid().ToString("N"));
        BepInEx.Bootstrap.Chainloader.Load(typeof(SmokesWithoutItem).Assembly, typeof(Plugin).Assembly);
        Assert.Contains("does not expose CigarettePrefab.Item", log.ToString());
        // A refused load must leave the plugin out of PluginInfos entirely, not just log the
        // reason.
        Assert.False(BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey(Plugin.Id));
    }

    [Fact]
    public void BoughtDispenserIsBuiltCentredAndReady()
    {
        // The wait gives the bought dispenser time to be created before it is looked at.
        var seen = new Play().Do("buy", "wait 1", "look host");
        Assert.Contains("Created movable ship cigarette dispenser on host", seen);
        Assert.Contains("Placed cigarette dispenser in the centre of the ship", seen);
        // The part count comes from DispenserDesign.Parts, so this check follows any change to the
        // design.
        Assert.Contains($"dispenser at (10.00, 0.40, -5.00): {DispenserDesign.Parts.Count} parts, printed label, lamp green, tip \"Dispense cigarette : [E]\"", seen);
    }

    [Fact]
    public void PressDispensesAfterTheKnobAcrossTheTray()
    {
        var play = new Play();
        play.Do("buy", "wait 1");
        // Straight after the press the dispenser is busy: orange lamp, knob sound, and no
        // cigarette yet.
        var busy = play.Do("press host", "look host");
        Assert.Contains("lamp orange, tip \"Dispensing...\"", busy);
        Assert.Contains("sounds: Ship Smoke Dispenser knob\n", busy);
        Assert.DoesNotContain("cigarette at", busy);
        // Two seconds later the cigarette lies at the tray position below the dispenser, the lamp
        // is green again and ding2 has played.
        var done = play.Do("wait 2", "look host");
        Assert.Contains("Laid dispensed cigarette across the tray", done);
        Assert.Contains("cigarette at (10.00, 0.15, -5.21), yaw 0, value 0", done);
        Assert.Contains("lamp green", done);
        Assert.Contains("sounds: Ship Smoke Dispenser ding2\n", done);
    }

    [Fact]
    public void PressFromBeyondThreeMetresDispensesNothing()
    {
        // The move shifts the dispenser to x 14, out of the host's reach, so the press yields no
        // cigarette and no sound.
        var seen = new Play().Do("buy", "wait 1", "move 14 0.4 -5", "wait 1", "press host", "wait 2", "look host");
        Assert.DoesNotContain("cigarette at", seen);
        Assert.Contains("sounds: \n", seen);
    }

    [Fact]
    public void CostIsChargedDeniedWhenShortAndRefundedWhenNothingCameOut()
    {
        var play = new Play("[Dispenser]\nCigaretteCost = 3\n");
        play.Do("buy", "wait 1");
        // At 2 credits against a cost of 3 the press is denied and the balance stays 2.
        var denied = play.Do("credits 2", "press host", "wait 2", "look host");
        Assert.Contains("tips: Not enough credits", denied);
        Assert.Contains("credits 2,", denied);
        Assert.DoesNotContain("cigarette at", denied);
        // A paid dispense takes 3 from 10, leaving 7.
        var paid = play.Do("credits 10", "press host", "wait 2", "look host");
        Assert.Contains("credits 7,", paid);
        Assert.Contains("cigarette at", paid);
        // Storing the dispenser half a second into a dispense stops the cigarette from appearing,
        // and the 3 credits come back, so 4 returns to 7.
        var refunded = play.Do("press host", "wait 0.5", "store", "wait 1", "look host");
        Assert.Contains("Refunded 3 credits", refunded);
        Assert.Contains("credits 7,", refunded);
    }

    [Fact]
    public void StoredDispenserIsHiddenAndAMovedOneKeepsItsPlace()
    {
        var play = new Play();
        play.Do("buy", "wait 1");
        var stored = play.Do("store", "wait 1", "look host", "press host");
        Assert.Contains("dispenser: none shown", stored);
        Assert.Contains("there is no dispenser to press", stored);
        Assert.Contains("dispenser at", play.Do("restore", "wait 1", "look host"));
        // The move happens before the restart, so the new session must load x 11 instead of
        // centring the dispenser again.
        play.Do("move 11 0.4 -5");
        play.Restart();
        var later = play.Do("wait 1", "look host");
        Assert.DoesNotContain("centre", later);
        Assert.Contains("dispenser at (11.00, 0.40, -5.00)", later);
    }

    [Fact]
    public void DisabledDispenserIsShownToNobody()
    {
        // With Enabled false neither host nor client sees a dispenser, so each look reports none
        // shown, giving two matches.
        var seen = new Play("[Dispenser]\nEnabled = false\n").Do("buy", "join", "wait 3", "look host", "look client", "press host");
        Assert.Equal(2, Regex.Matches(seen, "dispenser: none shown").Count);
        Assert.Contains("there is no dispenser to press", seen);
        Assert.DoesNotContain("Created movable", seen);
    }

    [Fact]
    public void JoiningClientWaitsThenShowsTheHostsDispenserWhereTheHostPutsIt()
    {
        var play = new Play("[Dispenser]\nCigaretteCost = 2\n");
        // A client joining before anything is bought is warned that the host has no deployed
        // dispenser.
        Assert.Contains("[client] [Warning:Ship Smoke Dispenser] Dispenser client: host reports no deployed dispenser", play.Do("join", "wait 1"));
        var joined = play.Do("buy", "wait 3", "look client");
        Assert.Contains("[client] [Info   :Ship Smoke Dispenser] Received dispenser host handshake", play.All);
        Assert.Contains("[client] [Info   :Ship Smoke Dispenser] Created movable ship cigarette dispenser on client", joined);
        Assert.Contains("[client] dispenser at (10.00, 0.40, -5.00)", joined);
        // The client's tip shows the cost of 2 from the host's config, not a value of its own.
        Assert.Contains("tip \"Buy cigarette (2 credits) : [E]\"", joined);
        // A move made on the host reaches the client within three seconds.
        Assert.Contains("[client] dispenser at (11.00, 0.40, -5.00)", play.Do("move 11 0.4 -5", "wait 3", "look client"));
    }

    [Fact]
    public void HostWarnsOnceAboutAClientOnProtocolThree()
    {
        var play = new Play();
        play.Do("join", "wait 1");
        var hello = new MemoryStream();
        // The hello frame carries protocol 3 while the host expects 4, and it is delivered twice;
        // the host must warn only once per client.
        using (var w = new BinaryWriter(hello)) { w.Write((byte)2); w.Write("fenvalio.shipsmokedispenser.hello.v3"); w.Write(4); w.Write(3); }
        for (int i = 0; i < 2; i++) play.Session.Host.Deliver(play.Session.ClientId, hello.ToArray());
        Assert.Single(Regex.Matches(play.Do("wait 1"), "Client 1 uses dispenser protocol 3, not 4"));
    }

    [Fact]
    public void ClientPressIsDispensedByTheHostAndHeardOnTheClient()
    {
        var play = new Play();
        play.Do("buy", "join", "wait 3");
        // A client press shows the busy state and the knob sound on the client before the host has
        // finished.
        var busy = play.Do("press client", "wait 0.5", "look client");
        Assert.Contains("[client] dispenser at (10.00, 0.40, -5.00)", busy);
        Assert.Contains("lamp orange, tip \"Dispensing...\"", busy);
        Assert.Contains("[client] sounds: Ship Smoke Dispenser knob\n", busy);
        var done = play.Do("wait 2", "look client", "look host");
        // The host does the dispensing for client 1, and both sides then see the cigarette at the
        // same place.
        Assert.Contains("[host] [Info   :Ship Smoke Dispenser] Dispensed one cigarette for client 1.", done);
        Assert.Contains("[client] cigarette at (10.00, 0.15, -5.21)", done);
        Assert.Contains("[host] cigarette at (10.00, 0.15, -5.21)", done);
        Assert.Contains("[client] sounds: Ship Smoke Dispenser ding2\n", done);
    }

    [Fact]
    public void DeniedReachesTheRequesterAlone()
    {
        var play = new Play("[Dispenser]\nCigaretteCost = 3\n");
        play.Do("buy", "join", "wait 3", "credits 2");
        var denied = play.Do("press client", "wait 1", "look client", "look host");
        Assert.Contains("[client] tips: Not enough credits", denied);
        // The denial tip goes only to the client that pressed; the host's tips stay empty.
        Assert.Contains("[host] tips: \n", denied);
    }

    /// <summary>
    /// Reads the live set of peers that completed the handshake, so later changes in the plugin
    /// show through the returned object.
    /// </summary>
    private static HashSet<ulong> HandshakePeers(Session session)
    {
        // The plugin type is taken from the load context of the session's Host assembly, so it
        // reaches the plugin copy that this host runs, not the one the tests reference.
        var plugin = AssemblyLoadContext.GetLoadContext(((object)session.Host).GetType().Assembly).Assemblies
            .Single(a => a.GetName().Name == "ShipSmokeDispenser").GetType("ShipSmokeDispenser.Plugin");
        var instance = plugin.GetField("Instance", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
        return (HashSet<ulong>)plugin.GetField("handshakePeers", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(instance);
    }

    [Fact]
    public void LeavingClientIsDroppedAndCanJoinAfresh()
    {
        var play = new Play();
        play.Do("buy", "join", "wait 3");
        // Client 1 is in the set after joining; leaving must remove it, and a rejoin comes back as
        // client 2 and can dispense normally.
        var peers = HandshakePeers(play.Session);
        Assert.Contains(1UL, peers);
        play.Do("leave", "wait 1");
        Assert.DoesNotContain(1UL, peers);
        var rejoined = play.Do("join", "wait 3", "press client", "wait 2");
        Assert.Contains("[client] [Info   :Ship Smoke Dispenser] Received dispenser host handshake", rejoined);
        Assert.Contains("[client] [Info   :Ship Smoke Dispenser] Created movable ship cigarette dispenser on client", rejoined);
        Assert.Contains("Dispensed one cigarette for client 2.", rejoined);
    }

    [Fact]
    public void SmokingAgainDuringABoostAddsNoneUntilTheLastEnds()
    {
        var play = new Play();
        // Two presses lay out two cigarettes, one for each smoke below.
        play.Do("buy", "wait 1", "press host", "wait 2", "press host", "wait 2");
        // The second smoke, five seconds after the first, keeps speed at 6.6 instead of stacking;
        // it is still 6.6 at eleven seconds and back to 4.6 at sixteen, so the boost ends after
        // the later smoke's run.
        Assert.Contains("speed 6.6", play.Do("smoke host", "wait 5", "smoke host", "look host"));
        Assert.Contains("speed 6.6", play.Do("wait 6", "look host"));
        Assert.Contains("speed 4.6", play.Do("wait 5", "look host"));
    }

    [Fact]
    public void SpeedFixPatchesNothingWithoutTheSmokingCode()
    {
        var log = new StringWriter();
        UnityEngine.Debug.Output = log.WriteLine;
        // The test assembly contains none of the smoking code, so applying the fix finds nothing
        // to patch and says so in the log.
        SmokeSpeedFix.Apply(new HarmonyLib.Harmony("test"), typeof(JobTests).Assembly, BepInEx.Logging.Logger.CreateLogSource("test"));
        Assert.Contains("LethalSmokes smoking code not found", log.ToString());
    }

    [Fact]
    public void UnknownCommandsAndUnreadableNumbersGetOneLineAndChangeNothing()
    {
        var play = new Play();
        // An unknown word, a non-number, a fraction and a move with only two coordinates each get
        // one reply line, and the credits stay at their starting 500.
        var answers = play.Do("fly", "wait soon", "credits 2.5", "move 1 2", "look host");
        Assert.Equal(4, Regex.Matches(answers, "^(unknown command|not a number I can use)", RegexOptions.Multiline).Count);
        Assert.Contains("credits 500,", answers);
    }
}
