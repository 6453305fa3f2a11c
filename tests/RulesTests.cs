/*
 * Checks the plain rule types apart from the game: snapshot encoding and its refusals, pricing and
 * hover tips, the dispense lock, the per-client request gate, tray angle maths, sound decoding and
 * the part design. The assembly attribute turns off parallel runs for the whole test assembly,
 * which keeps the static logger and config path set in JobTests from being changed by another test
 * mid-run.
 */
using System;
using System.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ShipSmokeDispenser.Tests;

public class RulesTests
{
    /// <summary>
    /// Every field gets a distinct value, and NetworkId has eight different bytes, so a swapped or
    /// truncated field would show up in the round trip.
    /// </summary>
    private static DispenserSnapshot Sample() => new DispenserSnapshot
    {
        Enabled = true, Available = true, Busy = false, Cost = 3, NetworkId = 0x0102030405060708,
        X = 1.5f, Y = -2f, Z = 3.25f, Pitch = 0f, Yaw = 270f, Roll = 10f,
    };

    [Fact]
    public void SnapshotRoundTripsEveryField()
    {
        byte[] bytes = Sample().Encode();
        // The encoding must fill exactly Size bytes, no more and no fewer.
        Assert.Equal(DispenserSnapshot.Size, bytes.Length);
        Assert.True(DispenserSnapshot.TryDecode(bytes, out var decoded));
        Assert.Equal((true, true, false, (byte)3, 0x0102030405060708UL), (decoded.Enabled, decoded.Available, decoded.Busy, decoded.Cost, decoded.NetworkId));
        Assert.Equal((1.5f, -2f, 3.25f, 0f, 270f, 10f), (decoded.X, decoded.Y, decoded.Z, decoded.Pitch, decoded.Yaw, decoded.Roll));
    }

    [Theory]
    [InlineData("short")]
    [InlineData("protocol")]
    [InlineData("bool4")]
    [InlineData("bool5")]
    [InlineData("bool6")]
    [InlineData("cost")]
    [InlineData("nanPosition")]
    [InlineData("infiniteAngle")]
    public void SnapshotRefusesMalformedData(string fault)
    {
        var snapshot = Sample();
        // NaN and infinity are set before encoding, so Encode writes them itself; the other faults
        // corrupt the encoded bytes afterwards.
        if (fault == "nanPosition") snapshot.Y = float.NaN;
        if (fault == "infiniteAngle") snapshot.Roll = float.PositiveInfinity;
        byte[] bytes = snapshot.Encode();
        switch (fault)
        {
            case "short": bytes = bytes.Take(bytes.Length - 1).ToArray(); break;
            case "protocol": bytes[0] = 3; break;
            // Bytes 4 to 6 hold flags, and a value of 2 is neither false nor true, so it must be
            // refused.
            case "bool4": bytes[4] = 2; break;
            case "bool5": bytes[5] = 2; break;
            case "bool6": bytes[6] = 2; break;
            // One above MaxCost is the smallest cost that must be refused.
            case "cost": bytes[7] = DispensePricing.MaxCost + 1; break;
        }
        Assert.False(DispenserSnapshot.TryDecode(bytes, out var decoded));
        // A refused decode also leaves the output null instead of partly filled.
        Assert.Null(decoded);
    }

    [Fact]
    public void SnapshotPayloadMustBeExactlyTheRestOfTheFrame()
    {
        // The payload counts only when the frame length minus the start offset is exactly Size:
        // Size+4 from offset 4 passes, while one byte too many, one too few, a negative offset or
        // an offset past the end all fail.
        Assert.True(DispenserSnapshot.HasPayload(DispenserSnapshot.Size + 4, 4));
        Assert.False(DispenserSnapshot.HasPayload(DispenserSnapshot.Size + 1, 0));
        Assert.False(DispenserSnapshot.HasPayload(DispenserSnapshot.Size - 1, 0));
        Assert.False(DispenserSnapshot.HasPayload(DispenserSnapshot.Size, -1));
        Assert.False(DispenserSnapshot.HasPayload(0, DispenserSnapshot.Size));
    }

    [Fact]
    public void PricingChargesOnlyWhatTheBalanceCovers()
    {
        // TryCharge gives the remaining balance: 5 at cost 0 leaves 5, 3 at cost 3 leaves 0, and 2
        // at cost 3 fails with the balance left at 2.
        Assert.True(DispensePricing.TryCharge(5, 0, out int free));
        Assert.Equal(5, free);
        Assert.False(DispensePricing.TryCharge(2, 3, out int shortOf));
        Assert.Equal(2, shortOf);
        Assert.True(DispensePricing.TryCharge(3, 3, out int exact));
        Assert.Equal(0, exact);
        // A cost of 0 drops the price from the tip, and a cost of 1 uses the singular credit.
        Assert.Equal("Dispense cigarette : [E]", DispensePricing.HoverTip(0));
        Assert.Equal("Buy cigarette (1 credit) : [E]", DispensePricing.HoverTip(1));
        Assert.Equal("Buy cigarette (3 credits) : [E]", DispensePricing.HoverTip(3));
    }

    [Fact]
    public void LockHoldsOneCustomerUntilFinishOrTimeout()
    {
        var gate = new DispenseLock();
        // A NaN start time is refused. Started at 100, the lock stays busy until just before 100
        // plus Timeout and refuses a second start at 105, then lets go at the timeout, and Finish
        // releases it at once.
        Assert.False(gate.TryStart(double.NaN));
        Assert.True(gate.TryStart(100));
        Assert.True(gate.IsBusy(100 + DispenseLock.Timeout - 0.01));
        Assert.False(gate.TryStart(105));
        Assert.False(gate.IsBusy(100 + DispenseLock.Timeout));
        Assert.True(gate.TryStart(110));
        gate.Finish();
        Assert.False(gate.IsBusy(110));
    }

    [Fact]
    public void GateAcceptsOnlyRisingNonZeroSequencesPerClient()
    {
        var requests = new RequestGate();
        // Sequence 0 is never accepted; after 4, a repeat or a lower number is refused, each
        // client counts on its own, and Remove or Clear lets a client start again at 1.
        Assert.False(requests.TryAccept(1, 0));
        Assert.True(requests.TryAccept(1, 4));
        Assert.False(requests.TryAccept(1, 4));
        Assert.False(requests.TryAccept(1, 3));
        Assert.True(requests.TryAccept(2, 1));
        Assert.True(requests.TryAccept(1, 5));
        requests.Remove(1);
        Assert.True(requests.TryAccept(1, 1));
        requests.Clear();
        Assert.True(requests.TryAccept(2, 1));
    }

    [Fact]
    public void TrayAnglesWrapAndUndoTheFloorOffset()
    {
        // Wrap maps any angle into 0 up to 360, so -30 gives 330 and 720 gives 0. FloorYRot takes
        // away the given offset plus 90, so adding them back and wrapping returns the yaw asked
        // for, 45 here.
        Assert.Equal(330f, TrayPlacement.Wrap(-30f));
        Assert.Equal(0f, TrayPlacement.Wrap(720f));
        Assert.Equal(10f, TrayPlacement.LandingYaw(370f));
        Assert.Equal(0, TrayPlacement.FloorYRot(180f, 90));
        int floorYRot = TrayPlacement.FloorYRot(45f, 30);
        Assert.Equal(45f, TrayPlacement.Wrap(floorYRot + 30 + 90f));
    }

    [Fact]
    public void SoundDecodesSignedLittleEndianSamples()
    {
        // Each pair of bytes is a signed 16-bit little-endian sample divided by 32768, so 0x8000
        // gives -1 and 0x7FFF gives 32767/32768; an odd length or no bytes at all throws.
        Assert.Equal(new[] { 0f, -1f, 32767 / 32768f }, DispenseSound.Decode(new byte[] { 0, 0, 0x00, 0x80, 0xFF, 0x7F }));
        Assert.Throws<ArgumentException>(() => DispenseSound.Decode(new byte[] { 1, 2, 3 }));
        Assert.Throws<ArgumentException>(() => DispenseSound.Decode(Array.Empty<byte>()));
    }

    [Fact]
    public void DesignHasAMaterialForEveryPart()
    {
        // Every part uses either the label or a material found in Materials, and the design has
        // exactly one lamp part and one label-shaped part.
        foreach (var part in DispenserDesign.Parts)
            Assert.True(part.Material == DispenserDesign.Label || DispenserDesign.Materials.ContainsKey(part.Material), part.Name);
        Assert.Single(DispenserDesign.Parts, p => p.Material == DispenserDesign.Lamp);
        Assert.Single(DispenserDesign.Parts, p => p.Shape == PartShape.Label);
    }
}
