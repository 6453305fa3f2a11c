using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;

namespace Example;

/// <summary>
/// Plays the game's part: a host game instance, and a client one after `join`, each in its own
/// load context (its own statics, as on its own machine), linked in memory and stepped in
/// lockstep. Reads the typed commands of the README.
/// </summary>
public sealed class Session
{
    private const float Frame = 0.02f;
    private readonly string folder;
    private readonly TextWriter output;

    public dynamic Host { get; }
    public dynamic Client { get; private set; }
    /// <summary>The client's id for its current connection; each join gets a new one.</summary>
    public ulong ClientId { get; private set; }

    public Session(string folder, TextWriter output)
    {
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        this.folder = folder;
        this.output = output;
        Host = Start("host", (to, frame) => { if (Client != null && to == ClientId) Client.Deliver(0UL, frame); });
    }

    private dynamic Start(string peer, Action<ulong, byte[]> wire)
    {
        var game = new GameContext(peer).LoadFromAssemblyPath(typeof(Session).Assembly.Location).GetType("Example.Game");
        return Activator.CreateInstance(game, Path.Combine(folder, peer), peer, output, wire);
    }

    /// <summary>Runs one command line; false once it is `quit`.</summary>
    public bool Run(string line)
    {
        var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) return true;
        var numbers = words.Skip(1).Select(w => float.TryParse(w, NumberStyles.Float, CultureInfo.InvariantCulture, out var n) ? n : float.NaN).ToArray();
        switch (words[0])
        {
            case "quit": return false;
            case "buy": Host.Buy(); break;
            case "store": Host.Store(true); break;
            case "restore": Host.Store(false); break;
            case "press" or "look" or "smoke":
                dynamic game = words.Length < 2 ? null : words[1] == "host" ? Host : words[1] == "client" ? Client : null;
                if (game == null) output.WriteLine(words.Length > 1 && words[1] == "client" ? "no client has joined" : $"usage: {words[0]} host|client");
                else if (words[0] == "press") game.Press();
                else if (words[0] == "look") game.Look();
                else game.Smoke();
                break;
            case "wait" when numbers.Length == 1 && numbers[0] >= 0:
                for (int i = (int)Math.Round(numbers[0] / Frame); i > 0; i--) Step();
                break;
            case "credits" when numbers.Length == 1 && numbers[0] >= 0 && numbers[0] == Math.Floor(numbers[0]):
                Host.Credits((int)numbers[0]);
                break;
            case "move" when numbers.Length == 3 && numbers.All(float.IsFinite):
                Host.Move(numbers[0], numbers[1], numbers[2]);
                break;
            case "wait" or "credits" or "move":
                output.WriteLine($"not a number I can use: {line.Trim()}");
                break;
            case "join":
                if (Client != null && Client.Joined) { output.WriteLine("the client has already joined"); break; }
                ClientId++;
                Client ??= Start("client", (to, frame) => Host.Deliver(ClientId, frame));
                Client.Join();
                break;
            case "leave":
                if (Client == null || !Client.Joined) output.WriteLine("no client has joined");
                else Client.Leave();
                break;
            default:
                output.WriteLine($"unknown command: {words[0]}");
                break;
        }
        return true;
    }

    /// <summary>The host quits the game, which saves it.</summary>
    public void Quit() => Host.SaveShip();

    private void Step()
    {
        Host.Step(Frame);
        Client?.Step(Frame);
    }

    /// <summary>Loads the stand-ins, the plugin and the game's part afresh; the rest is shared.</summary>
    private sealed class GameContext : AssemblyLoadContext
    {
        private static readonly string[] Own = { "Stubs", "ShipSmokeDispenser", "Example" };

        public GameContext(string name) : base(name) { }

        protected override Assembly Load(AssemblyName name) => Own.Contains(name.Name)
            ? LoadFromAssemblyPath(Path.Combine(Path.GetDirectoryName(typeof(Session).Assembly.Location), name.Name + ".dll"))
            : null;
    }
}
