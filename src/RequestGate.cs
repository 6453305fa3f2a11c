using System.Collections.Generic;

namespace ShipSmokeDispenser;

internal sealed class RequestGate
{
    private readonly Dictionary<ulong, uint> accepted = new();
    internal bool TryAccept(ulong client, uint sequence)
    {
        // Sequence 0 is always refused. The sender pre-increments from 0, so the first real
        // request after a reset is 1.
        if (sequence == 0) return false;
        // A request passes only if its sequence is higher than the last accepted one for that
        // client: with sequence 4 accepted, 5 passes and a repeated 4 always fails.
        if (accepted.TryGetValue(client, out var previous) && sequence <= previous) return false;
        accepted[client] = sequence;
        return true;
    }
    internal void Remove(ulong client) { accepted.Remove(client); }
    internal void Clear() { accepted.Clear(); }
}
