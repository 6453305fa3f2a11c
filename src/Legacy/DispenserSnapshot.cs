/*
 * Defines a fixed 38-byte binary record holding two flags, a network object id, and a position and
 * rotation. Encode and TryDecode use the same field order. TryDecode rejects data of the wrong
 * length or protocol, flag bytes other than 0 or 1, and NaN or infinite floats.
 */
using System.IO;

namespace ShipSmokeDispenser.Legacy;

internal sealed class DispenserSnapshot
{
    internal const int Protocol = 3;
    /// <summary>
    /// 4 + 1 + 1 + 8 + 6 × 4 = 38 bytes, exactly what Encode writes.
    /// </summary>
    internal const int Size = 38; // int protocol + 2 bools + ulong + 6 float components

    internal bool Enabled;
    internal bool Available;
    internal ulong NetworkId;
    internal float X, Y, Z, Pitch, Yaw, Roll;

    /// <summary>
    /// True only when exactly Size bytes remain after position; for example, a 50-byte buffer
    /// qualifies at position 12 but not at 10.
    /// </summary>
    internal static bool HasPayload(int bufferLength, int position) => position >= 0 && bufferLength >= position && bufferLength - position == Size;

    internal byte[] Encode()
    {
        using var ms = new MemoryStream(Size);
        using var bw = new BinaryWriter(ms);
        bw.Write(Protocol);
        bw.Write(Enabled);
        bw.Write(Available);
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
        // Bytes 4 and 5 are the two bools after the 4-byte protocol; ReadBoolean would accept any
        // nonzero byte, so other values are refused here.
        if (data == null || data.Length != Size || data[4] > 1 || data[5] > 1) return false;
        using var ms = new MemoryStream(data, false);
        using var br = new BinaryReader(ms);
        if (br.ReadInt32() != Protocol) return false;
        var value = new DispenserSnapshot
        {
            Enabled = br.ReadBoolean(),
            Available = br.ReadBoolean(),
            NetworkId = br.ReadUInt64(),
            X = br.ReadSingle(),
            Y = br.ReadSingle(),
            Z = br.ReadSingle(),
            Pitch = br.ReadSingle(),
            Yaw = br.ReadSingle(),
            Roll = br.ReadSingle()
        };
        foreach (var number in new[] { value.X, value.Y, value.Z, value.Pitch, value.Yaw, value.Roll })
            if (float.IsNaN(number) || float.IsInfinity(number)) return false;
        snapshot = value;
        return true;
    }
}
