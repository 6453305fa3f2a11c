using System;

namespace ShipSmokeDispenser;

/// <summary>
/// Converts the embedded raw PCM sound resources into clip samples. Decoding is done by hand
/// rather than through Unity's audio codec module.
/// </summary>
internal static class DispenseSound
{
    internal const int SampleRate = 24000;

    /// <summary>Length to reserve for a pull animation whose resource is missing.</summary>
    internal const float FallbackKnobSeconds = 2f;

    /// <summary>Decodes raw 16-bit little-endian mono PCM into signed clip samples.</summary>
    internal static float[] Decode(byte[] pcm)
    {
        // An odd length would leave half a sample.
        if (pcm == null || pcm.Length == 0 || pcm.Length % 2 != 0)
        {
            throw new ArgumentException("Expected nonempty 16-bit PCM audio.");
        }
        var samples = new float[pcm.Length / 2];
        for (int i = 0; i < samples.Length; i++)
        {
            // Little-endian: the low byte comes first. The cast to short restores the sign.
            short value = (short)(pcm[i * 2] | (pcm[i * 2 + 1] << 8));
            // Dividing by 32768 maps -32768..32767 to -1 up to just under 1.
            samples[i] = value / 32768f;
        }
        return samples;
    }
}
