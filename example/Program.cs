using System;

namespace Example;

/// <summary>
/// The start: `dotnet run --project example [folder]` plays the game's part and reads commands,
/// one a line, until `quit` or the end of input. Each peer keeps its files under the folder.
/// </summary>
public static class Program
{
    public static void Main(string[] args)
    {
        var session = new Session(args.Length > 0 ? args[0] : "game", Console.Out);
        for (string line; (line = Console.ReadLine()) != null && session.Run(line);) { }
        session.Quit();
    }
}
