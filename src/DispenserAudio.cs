using System;
using System.IO;
using BepInEx.Logging;
using UnityEngine;

namespace ShipSmokeDispenser;

/// <summary>
/// Decoded knob and ready tones, loaded once. A missing resource is not an error: the machine
/// keeps working in silence.
/// </summary>
internal static class DispenserAudio
{
    internal static AudioClip Knob;
    internal static AudioClip Ding;

    /// <summary>How long a pull animation runs.</summary>
    internal static float KnobSeconds => Knob ? Knob.length : DispenseSound.FallbackKnobSeconds;

    internal static void Load(ManualLogSource log)
    {
        Knob = LoadClip("knob", log);
        Ding = LoadClip("ding2", log);
    }

    private static AudioClip LoadClip(string name, ManualLogSource log)
    {
        try
        {
            using Stream stream = typeof(Plugin).Assembly
                .GetManifestResourceStream("ShipSmokeDispenser." + name + ".pcm")
                ?? throw new InvalidOperationException("resource missing");
            // The resource is copied into memory so Decode receives the whole resource as one byte
            // array.
            using var copy = new MemoryStream();
            stream.CopyTo(copy);

            float[] samples = DispenseSound.Decode(copy.ToArray());
            // Mono at SampleRate, matching what Decode produces. With stream: false the samples
            // come from SetData below.
            var clip = AudioClip.Create(
                "Ship Smoke Dispenser " + name, samples.Length, 1,
                DispenseSound.SampleRate, stream: false);
            if (!clip.SetData(samples, 0))
            {
                throw new InvalidOperationException("SetData failed");
            }
            // Loaded once for the whole session.
            UnityEngine.Object.DontDestroyOnLoad(clip);
            return clip;
        }
        catch (Exception ex)
        {
            log.LogWarning(
                $"Could not load dispenser sound '{name}'; it will be silent: {ex.Message}");
            // A null clip is silent: Play skips it, and KnobSeconds falls back to 2 seconds.
            return null;
        }
    }
}
