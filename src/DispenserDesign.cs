using System.Collections.Generic;

namespace ShipSmokeDispenser;

/// <summary>
/// A retro cigarette dispenser, hand-made: every part is a primitive Unity shape.
/// No asset bundle, no mesh import.
/// </summary>
internal readonly struct PartSpec
{
    internal readonly string Name;
    internal readonly string Material;
    internal readonly PartShape Shape;
    internal readonly float X;
    internal readonly float Y;
    internal readonly float Z;
    internal readonly float W;
    internal readonly float H;
    internal readonly float D;
    internal readonly float RotX;

    /// <summary>
    /// W, H and D are full extents along local X, Y and Z. A CylinderZ uses W and H as its diameter
    /// and D as its length, and a Label ignores D. RotX is a tilt about X in degrees.
    /// </summary>
    internal PartSpec(string name, PartShape shape, string material,
        float x, float y, float z, float w, float h, float d, float rotX = 0f)
    {
        Name = name; Shape = shape; Material = material;
        X = x; Y = y; Z = z; W = w; H = h; D = d; RotX = rotX;
    }
}

/// <summary>A box, a cylinder laid along Z, or the flat printed label quad.</summary>
internal enum PartShape
{
    Box,
    CylinderZ,
    Label,
}

/// <summary>A surface look: colour, metallic and smoothness.</summary>
internal readonly struct MaterialSpec
{
    internal readonly float R;
    internal readonly float G;
    internal readonly float B;
    internal readonly float Metallic;
    internal readonly float Smoothness;

    internal MaterialSpec(float r, float g, float b, float metallic, float smoothness)
    {
        R = r; G = g; B = b; Metallic = metallic; Smoothness = smoothness;
    }
}

internal static class DispenserDesign
{
    internal const float Width = 0.55f;
    internal const float Height = 0.77f;
    internal const float Depth = 0.32f;
    /// <summary>
    /// Lamp names the one material SetLamp recolours. Label names a material that DispenserModel
    /// builds from a texture, so Materials has no entry for it.
    /// </summary>
    internal const string Lamp = "lamp";
    internal const string Label = "label";
    internal const float InteractBottom = -0.16f;
    internal const float LandingRayLift = 0.15f;

    /// <summary>
    /// This has the same Z as the tray, ahead of the front panel at -0.155, so a pack starts
    /// outside the cabinet. It is also 35 mm above the tray collider's centre.
    /// </summary>
    internal static readonly (float X, float Y, float Z) Outlet = (0f, -0.25f, -0.205f);

    // The landing tray's collider, in the machine's local space, just below the outlet flap.
    internal static readonly (float X, float Y, float Z, float W, float H, float D) TrayCollider =
        (0f, -0.285f, -0.205f, 0.38f, 0.018f, 0.08f);

    // The interactable field in the machine's local space.
    internal static readonly (float X, float Y, float Z, float W, float H, float D) InteractBox =
        (0f, 0.11f, 0f, 0.54f, 0.38f - InteractBottom, 0.3f);

    /// <summary>Closed UV rectangle of the printed label within its quad.</summary>
    internal static readonly (float U0, float V0, float U1, float V1) LabelUv =
        (0.024f, 0.325f, 0.976f, 0.704f);

    // Lamp colours for the ready and loading states.
    internal static readonly (float R, float G, float B) LampReady = (0.2f, 1f, 0.35f);
    /// <summary>
    /// The lamp material is created in this colour, so a new machine shows loading until SetState
    /// reports ready.
    /// </summary>
    internal static readonly (float R, float G, float B) LampLoading = (1f, 0.5f, 0.06f);

    /// <summary>
    /// Every part's material except "label" must be a key here. Otherwise DispenserModel throws
    /// KeyNotFoundException while building.
    /// </summary>
    internal static readonly Dictionary<string, MaterialSpec> Materials =
        new Dictionary<string, MaterialSpec>
        {
            ["body"] = new MaterialSpec(0.075f, 0.11f, 0.13f, 0.5f, 0.45f),
            ["cream"] = new MaterialSpec(0.72f, 0.73f, 0.65f, 0f, 0.55f),
            ["chrome"] = new MaterialSpec(0.78f, 0.79f, 0.8f, 0.9f, 0.75f),
            ["black"] = new MaterialSpec(0.015f, 0.02f, 0.02f, 0.1f, 0.35f),
            ["rubber"] = new MaterialSpec(0.03f, 0.03f, 0.03f, 0f, 0.15f),
            ["backing"] = new MaterialSpec(0.02f, 0.04f, 0.05f, 0.2f, 0.85f),
            ["smoked"] = new MaterialSpec(0.07f, 0.08f, 0.09f, 0.3f, 0.6f),
            ["paper"] = new MaterialSpec(0.92f, 0.91f, 0.84f, 0f, 0.3f),
            ["packRed"] = new MaterialSpec(0.62f, 0.08f, 0.06f, 0f, 0.4f),
            ["packGold"] = new MaterialSpec(0.78f, 0.6f, 0.18f, 0.2f, 0.45f),
            ["packBlue"] = new MaterialSpec(0.1f, 0.22f, 0.55f, 0f, 0.4f),
            ["packGreen"] = new MaterialSpec(0.12f, 0.42f, 0.22f, 0f, 0.4f),
            [Lamp] = new MaterialSpec(LampLoading.R, LampLoading.G, LampLoading.B, 0f, 0.8f),
        };

    /// <summary>
    /// This is built once, when the class is first used. Parts are created under the root in this
    /// order.
    /// </summary>
    internal static readonly IReadOnlyList<PartSpec> Parts = Build();

    private static List<PartSpec> Build()
    {
        var parts = new List<PartSpec>();
        // A box is centred on (x, y, z) with full extents w, h and d.
        void box(string name, string material, float x, float y, float z,
            float w, float h, float d, float rot = 0f)
        {
            parts.Add(new PartSpec(name, PartShape.Box, material, x, y, z, w, h, d, rot));
        }
        void tube(string name, string material, float x, float y, float z, float dia, float len)
        {
            // The diameter fills both W and H, and len becomes D, the extent along Z.
            parts.Add(new PartSpec(name, PartShape.CylinderZ, material, x, y, z, dia, dia, len));
        }

        // --- Body.
        box("Base plinth", "rubber", 0f, -0.355f, 0.005f, 0.53f, 0.06f, 0.3f);
        // Depth 0.31 centred at 0.005 puts the front at -0.15 and the back at 0.16, flush with the
        // back of the cap.
        box("Cabinet", "body", 0f, 0.015f, 0.005f, Width, 0.68f, Depth - 0.01f);
        box("Top cap", "body", 0f, 0.37f, 0f, Width, 0.03f, Depth);
        box("Top cap trim", "chrome", 0f, 0.352f, -0.155f - 0.002f, Width, 0.006f, 0.014f);

        // --- Retro enamel front panel and vent slats.
        box("Front enamel panel", "cream", 0f, 0.01f, -0.155f, 0.50f, 0.66f, 0.012f);
        box("Corner trim left", "chrome", -0.262f, 0.015f, -0.155f, 0.022f, 0.68f, 0.016f);
        box("Corner trim right", "chrome", 0.262f, 0.015f, -0.155f, 0.022f, 0.68f, 0.016f);

        const int Slats = 5;
        for (int i = 0; i < Slats; i++)
        {
            // The five slats are 25 mm apart: y = 0.16, 0.185, 0.21, 0.235 and 0.26.
            float sy = 0.16f + i * 0.025f;
            // x = ±0.2765 with width 0.003 spans 0.275 to 0.278, just outside the cabinet's side
            // faces at ±0.275.
            box($"Vent slat left {i}", "black", -0.2765f, sy, 0f, 0.003f, 0.008f, 0.18f);
            box($"Vent slat right {i}", "black", 0.2765f, sy, 0f, 0.003f, 0.008f, 0.18f);
        }

        // --- Framed header with printed label: frame, dark backing, graphic.
        box("Header frame", "chrome", 0f, 0.275f, -0.165f, 0.46f, 0.13f, 0.008f);
        box("Header panel", "black", 0f, 0.275f, -0.170f, 0.44f, 0.11f, 0.006f);
        // A depth of 0 is used because the label is a flat quad. z = -0.1745 puts it 1.5 mm ahead
        // of the header panel's front face at -0.173.
        parts.Add(new PartSpec("Printed label", PartShape.Label, Label,
            0f, 0.275f, -0.1745f, 0.43f, 0.105f, 0f));

        // --- Display window.
        box("Display frame", "chrome", 0f, 0.085f, -0.165f, 0.46f, 0.21f, 0.008f);
        box("Display backing", "backing", 0f, 0.085f, -0.170f, 0.44f, 0.19f, 0.006f);

        // --- Brand packs in the display, with a price tag and a knob below each.
        var packMats = new[] { "packRed", "packGold", "packBlue", "packGreen" };
        // The four slots are 0.11 apart and symmetric about the centre. packMats and slotX must
        // each hold the 4 entries the loop reads.
        var slotX = new[] { -0.165f, -0.055f, 0.055f, 0.165f };
        for (int i = 0; i < 4; i++)
        {
            float sx = slotX[i];
            box($"Pack {i}", packMats[i], sx, 0.10f, -0.1855f, 0.072f, 0.105f, 0.024f);
            box($"Pack band {i}", "paper", sx, 0.125f, -0.1985f, 0.073f, 0.022f, 0.003f);
            box($"Price tag {i}", "paper", sx, 0.020f, -0.1745f, 0.060f, 0.018f, 0.003f);

            // One knob per slot: a plate, a stem and a head.
            box($"Knob plate {i}", "black", sx, -0.070f, -0.165f, 0.050f, 0.040f, 0.006f);
            // The stem spans z -0.166 to -0.188 and the head spans -0.187 to -0.199, so plate,
            // stem and head overlap without gaps.
            tube($"Knob stem {i}", "chrome", sx, -0.070f, -0.177f, 0.014f, 0.022f);
            tube($"Knob head {i}", "chrome", sx, -0.070f, -0.193f, 0.030f, 0.012f);
        }
        box("Pack shelf", "chrome", 0f, 0.042f, -0.186f, 0.44f, 0.010f, 0.026f);

        // --- Display top bar with three narrow vertical glazing bars.
        box("Display top bar", "chrome", 0f, 0.185f, -0.190f, 0.44f, 0.010f, 0.035f);
        // The bars sit at the midpoints between neighbouring pack slots.
        foreach (float gx in new[] { -0.110f, 0f, 0.110f })
        {
            box($"Glazing bar {gx:0.00}", "chrome", gx, 0.110f, -0.190f, 0.008f, 0.140f, 0.035f);
        }

        // --- Coin module at the left of the lower band.
        box("Coin plate", "chrome", -0.170f, -0.135f, -0.165f, 0.070f, 0.045f, 0.006f);
        box("Coin slot", "black", -0.170f, -0.135f, -0.1685f, 0.006f, 0.026f, 0.002f);
        tube("Coin return", "chrome", -0.115f, -0.135f, -0.166f, 0.018f, 0.010f);

        // --- Ready indicator on the lower band.
        tube("Lamp bezel", "chrome", 0.170f, -0.135f, -0.166f, 0.040f, 0.010f);
        tube("Ready lamp", Lamp, 0.170f, -0.135f, -0.172f, 0.028f, 0.006f);

        // --- Outlet: chrome surround, dark opening, tilted flap ahead of it.
        box("Outlet surround", "chrome", 0f, -0.235f, -0.165f, 0.40f, 0.10f, 0.008f);
        box("Outlet opening", "black", 0f, -0.235f, -0.170f, 0.38f, 0.080f, 0.006f);
        box("Outlet flap", "smoked", 0f, -0.218f, -0.181f, 0.36f, 0.045f, 0.004f, rot: 25f);

        // --- Tray below the flap: floor, front lip and sides.
        box("Tray floor", "chrome", 0f, -0.282f, -0.205f, 0.38f, 0.012f, 0.08f);
        box("Tray lip", "chrome", 0f, -0.268f, -0.243f, 0.38f, 0.04f, 0.01f);
        box("Tray side left", "chrome", -0.188f, -0.268f, -0.205f, 0.012f, 0.04f, 0.08f);
        box("Tray side right", "chrome", 0.188f, -0.268f, -0.205f, 0.012f, 0.04f, 0.08f);

        return parts;
    }
}
