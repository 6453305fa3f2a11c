using System.IO;

namespace ShipSmokeDispenser;

/// <summary>
/// One point-in-time view of the dispenser, sent to joining clients so a machine that already
/// exists renders for them too, together with its world pose.
/// </summary>
internal sealed class DispenserSnapshot
{
    /// <summary>
    /// Any other value is rejected by TryDecode. It must change whenever the byte layout does.
    /// </summary>
    internal const int Protocol = 4;
    /// <summary>
    /// 40 bytes: a 4-byte protocol, three bools and the cost byte, an 8-byte id, then six 4-byte
    /// floats.
    /// </summary>
    internal const int Size = 4 + 1 + 1 + 1 + 1 + 8 + 6 * 4;

    internal bool Enabled;
    internal bool Available;
    internal bool Busy;
    internal byte Cost;
    internal ulong NetworkId;
    // World position and Euler rotation, in that order.
    internal float X, Y, Z;
    internal float Pitch, Yaw, Roll;

    /// <summary>
    /// True only when exactly Size bytes remain after position. The bufferLength &gt;= position
    /// check keeps the subtraction from going negative.
    /// </summary>
    internal static bool HasPayload(int bufferLength, int position) =>
        position >= 0 && bufferLength >= position && bufferLength - position == Size;

    internal byte[] Encode()
    {
        // The write order here must match the read order in TryDecode.
        using var ms = new MemoryStream(Size);
        using var bw = new BinaryWriter(ms);
        bw.Write(Protocol);
        bw.Write(Enabled);
        bw.Write(Available);
        bw.Write(Busy);
        bw.Write(Cost);
        bw.Write(NetworkId);
        bw.Write(X);
        bw.Write(Y);
        bw.Write(Z);
        bw.Write(Pitch);
        bw.Write(Yaw);
        bw.Write(Roll);
        return ms.ToArray();
    }

    internal static bool TryDecode(byte[] data, out DispenserSnapshot snapshot)
    {
        snapshot = null;
        // These are raw checks before reading. Bytes 4 to 6 are the bools and must be 0 or 1, and
        // byte 7 is the cost, from 0 to MaxCost.
        if (data == null || data.Length != Size || data[4] > 1 || data[5] > 1 || data[6] > 1
            || data[7] > DispensePricing.MaxCost)
        {
            return false;
        }

        using var ms = new MemoryStream(data, writable: false);
        using var br = new BinaryReader(ms);
        if (br.ReadInt32() != Protocol)
        {
            return false;
        }

        var decoded = new DispenserSnapshot
        {
            Enabled = br.ReadBoolean(),
            Available = br.ReadBoolean(),
            Busy = br.ReadBoolean(),
            Cost = br.ReadByte(),
            NetworkId = br.ReadUInt64(),
            X = br.ReadSingle(),
            Y = br.ReadSingle(),
            Z = br.ReadSingle(),
            Pitch = br.ReadSingle(),
            Yaw = br.ReadSingle(),
            Roll = br.ReadSingle(),
        };

        // A corrupt pose must not be non-finite.
        float[] angles = { decoded.Pitch, decoded.Yaw, decoded.Roll };
        foreach (float v in angles)
        {
            if (float.IsNaN(v) || float.IsInfinity(v))
            {
                return false;
            }
        }
        float[] position = { decoded.X, decoded.Y, decoded.Z };
        foreach (float v in position)
        {
            if (float.IsNaN(v) || float.IsInfinity(v))
            {
                return false;
            }
        }
        snapshot = decoded;
        return true;
    }
}

/// <summary>
/// What the host tells clients about a dispense, sent as one byte.
/// </summary>
internal enum DispenseEvent : byte
{
    Started,
    Dispensed,
    Ended,
    Denied,
}

/// <summary>
/// One customer at a time, timed out so a lost pack can never wedge the machine.
/// </summary>
internal sealed class DispenseLock
{
    internal const double Timeout = 10d;

    private bool busy;
    private double until;

    /// <summary>
    /// The lock expires by itself: once now reaches until, busy is ignored even without Finish.
    /// </summary>
    internal bool IsBusy(double now) => busy && now < until;

    internal bool TryStart(double now)
    {
        // A NaN or infinite now would give an until that compares false, so the lock would never
        // be busy.
        if (double.IsNaN(now) || double.IsInfinity(now) || IsBusy(now))
        {
            return false;
        }
        busy = true;
        until = now + Timeout;
        return true;
    }

    internal void Finish() => busy = false;
}

/// <summary>
/// Credit accounting for a paid dispense, kept apart from the Unity objects.
/// </summary>
internal static class DispensePricing
{
    /// <summary>Highest credit cost one dispense may charge. Anything above it is corrupt.</summary>
    internal const int MaxCost = 10;

    /// <summary>Takes the cost from the balance: false, and the balance untouched, if short.</summary>
    internal static bool TryCharge(int credits, int cost, out int remaining)
    {
        // A cost of zero or less always succeeds and leaves the balance unchanged.
        remaining = credits;
        if (cost <= 0)
        {
            return true;
        }
        if (credits < cost)
        {
            return false;
        }
        // For example, 7 credits at a cost of 3 leaves 4.
        remaining = credits - cost;
        return true;
    }

    /// <summary>
    /// For example, 1 gives "(1 credit)" and 3 gives "(3 credits)".
    /// </summary>
    internal static string HoverTip(int cost) => cost <= 0
        ? "Dispense cigarette : [E]"
        : $"Buy cigarette ({cost} credit{(cost == 1 ? "" : "s")}) : [E]";
}

/// <summary>
/// Angle arithmetic for where a dispensed pack is placed, kept out of the Unity classes.
/// </summary>
internal static class TrayPlacement
{
    /// <summary>Yaw offset of a landed pack relative to the machine.</summary>
    internal const float TurnFromMachine = 0f;

    /// <summary>How near a pack has to be to the outlet to count as still coming out of it.</summary>
    internal const float OutletMatchDistance = 0.1f;

    internal static float LandingYaw(float machineYaw) => Wrap(machineYaw + TurnFromMachine);

    /// <summary>Whole-degree floor rotation for a landing yaw and a floor offset.</summary>
    internal static int FloorYRot(float landingYaw, int floorYOffset) =>
        (int)System.Math.Round(Wrap(landingYaw - floorYOffset - 90f)) % 360;

    internal static float Wrap(float degrees)
    {
        float r = degrees % 360f;
        // For example, -30 becomes 330 and 720 becomes 0.
        return r < 0f ? r + 360f : r;
    }
}
