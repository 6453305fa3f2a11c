/*
 * Builds and owns the dispenser's visible model. The constructor parents a root to the furniture,
 * creates one material per DispenserDesign.Materials entry plus a textured label material, and
 * instantiates every PartSpec as a child of that root. It then takes over the furniture's
 * InteractTrigger and adds a positional AudioSource. SetState is the runtime entry that drives
 * interactability, hover tips and the lamp colour. Each material, mesh and texture created here is
 * tracked so Dispose can destroy it with the root, and the constructor calls Dispose itself if any
 * step throws.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;
using Object = UnityEngine.Object;

namespace ShipSmokeDispenser;

/// <summary>
/// The dispenser itself, built out of primitive Unity shapes under one root parented to the
/// spawned furniture. Positions are local to that root.
/// </summary>
internal sealed class DispenserModel : IDisposable
{
    internal readonly GameObject Root;

    /// <summary>
    /// Belongs to the furniture rather than to Root, so Dispose only disables it and never destroys
    /// it.
    /// </summary>
    private readonly InteractTrigger trigger;
    /// <summary>
    /// Every Material from Material(), and every Mesh from LabelMesh, is recorded in these lists.
    /// Destroying Root does not free them, so Dispose does it explicitly.
    /// </summary>
    private readonly List<Material> materials = new List<Material>();
    private readonly List<Mesh> meshes = new List<Mesh>();
    private Texture2D labelTexture;
    /// <summary>
    /// Shared by the "Ready lamp" part, so recolouring this one material recolours the lamp in
    /// place.
    /// </summary>
    private Material lampMaterial;
    /// <summary>
    /// Both start null, so the first SetState always writes the tip and the lamp. Later calls skip
    /// values that have not changed.
    /// </summary>
    private bool? lampReady;
    private int? shownCost;
    private AudioSource audio;

    internal DispenserModel(Terminal terminal, Transform furniture)
    {
        Root = new GameObject("ShipSmokeDispenser");
        // Root already exists here, so any failure below must go through the catch, which releases
        // whatever was built so far.
        try
        {
            Root.transform.SetParent(furniture, worldPositionStays: false);

            // Build materials once, then attach them to parts.
            var matObjects = new Dictionary<string, Material>();
            foreach (var kvp in DispenserDesign.Materials)
            {
                var spec = kvp.Value;
                matObjects[kvp.Key] = Material(new Color(spec.R, spec.G, spec.B),
                    spec.Metallic, spec.Smoothness, terminal);
            }
            lampMaterial = matObjects[DispenserDesign.Lamp];
            // Label has no entry in DispenserDesign.Materials. It is added here, before the parts
            // are built, because the printed label part looks it up by this name.
            matObjects[DispenserDesign.Label] = LabelMaterial(terminal);

            foreach (var part in DispenserDesign.Parts)
            {
                // A part whose Material name is not a key here throws KeyNotFoundException. The
                // catch then disposes the partly built machine.
                Part(part, matObjects[part.Material]);
            }

            // Take over the furniture's interaction trigger with fresh events.
            trigger = furniture.GetComponentInChildren<InteractTrigger>(includeInactive: true)
                ?? throw new InvalidOperationException(
                    "Dispenser furniture has no interaction trigger.");
            // Stays off until the SetState call at the end of the constructor decides the state.
            trigger.interactable = false;
            trigger.oneHandedItemAllowed = true;
            trigger.twoHandedItemAllowed = true;
            trigger.holdInteraction = false;
            trigger.interactCooldown = false;
            trigger.triggerOnce = false;
            // Fresh event objects drop any listeners the furniture's trigger carried, so only
            // handlers attached to these new events will run.
            trigger.onInteract = new InteractEvent();
            trigger.onInteractEarly = new InteractEvent();
            trigger.onInteractEarlyOtherClients = new InteractEvent();
            trigger.onStopInteract = new InteractEvent();
            trigger.onCancelAnimation = new InteractEvent();
            trigger.holdingInteractEvent = new InteractEventFloat();

            // Its hover icon is the console's own.
            foreach (var sample in terminal.GetComponentsInChildren<InteractTrigger>(true))
            {
                // Takes the first other trigger under the terminal that has an icon. If none has
                // one, both icons are left as they were.
                if (sample != trigger && sample.hoverIcon)
                {
                    trigger.hoverIcon = sample.hoverIcon;
                    trigger.disabledHoverIcon = sample.hoverIcon;
                    break;
                }
            }

            // Lives on Root, so it is destroyed along with the model.
            audio = Root.AddComponent<AudioSource>();
            audio.playOnAwake = false;
            audio.spatialBlend = 1f;   // Fully positional sound.
            audio.rolloffMode = AudioRolloffMode.Linear;
            audio.minDistance = 1f;
            // With linear rolloff, volume is full at 1 unit and falls to silence at 15.
            audio.maxDistance = 15f;
            audio.dopplerLevel = 0f;

            // Same mixer group as the console's audio.
            if (terminal.terminalAudio)
            {
                audio.outputAudioMixerGroup = terminal.terminalAudio.outputAudioMixerGroup;
            }

            // Example trace: with ready false, the trigger is disabled and shows "Cigarettes
            // loading...". shownCost goes from null to 0, which sets the free-dispense tip.
            // lampReady goes from null to false, which applies the loading colours.
            SetState(ready: false, busy: false, cost: 0);
        }
        catch
        {
            // Dispose checks each object before touching it, so it can release a half-built state.
            Dispose();
            throw;
        }
    }

    /// <summary>Where a dispensed pack starts its fall, this instant.</summary>
    internal Vector3 OutletPosition =>
        Root.transform.TransformPoint(new Vector3(
            DispenserDesign.Outlet.X, DispenserDesign.Outlet.Y, DispenserDesign.Outlet.Z));

    internal void PlayKnob() => Play(DispenserAudio.Knob);

    internal void PlayDing() => Play(DispenserAudio.Ding);

    /// <summary>
    /// Does nothing when the clip failed to load (null) or the source is gone. PlayOneShot lets a
    /// new clip overlap one that is still playing.
    /// </summary>
    private void Play(AudioClip clip)
    {
        if (audio && clip)
        {
            audio.PlayOneShot(clip);
        }
    }

    /// <summary>Interactable while ready and not busy; the hover tip shows the price.</summary>
    internal void SetState(bool ready, bool busy, int cost)
    {
        // disabledHoverTip only shows while the trigger is not interactable. When busy, it wins
        // over the loading text.
        trigger.interactable = ready && !busy;
        trigger.disabledHoverTip = busy ? "Dispensing..." : "Cigarettes loading...";

        // Write the hover tip only when the price changes.
        if (shownCost != cost)
        {
            shownCost = cost;
            trigger.hoverTip = DispensePricing.HoverTip(cost);
        }
        SetLamp(ready && !busy);
    }

    private void SetLamp(bool ready)
    {
        // Also returns once Dispose has cleared lampMaterial.
        if (lampReady == ready || !lampMaterial)
        {
            return;
        }
        lampReady = ready;

        var (r, g, b) = ready ? DispenserDesign.LampReady : DispenserDesign.LampLoading;
        var lit = new Color(r, g, b);
        if (lampMaterial.HasProperty("_BaseColor"))
        {
            lampMaterial.SetColor("_BaseColor", lit);
        }
        // The HDRP emission property takes an HDR colour: lift it past 1 so it reads as lit.
        if (lampMaterial.HasProperty("_EmissiveColor"))
        {
            lampMaterial.SetColor("_EmissiveColor", lit * 2f);
        }
    }

    /// <summary>
    /// Tries HDRP/Lit, then HDRP/Unlit, then a copy of the first MeshRenderer material found under
    /// the terminal, and throws if none exists. Because the chosen shader varies, each colour,
    /// metallic and smoothness property is set only when that shader has it.
    /// </summary>
    private Material Material(Color color, float metallic, float smoothness, Terminal terminal)
    {
        var shader = Shader.Find("HDRP/Lit");
        if (!shader)
        {
            shader = Shader.Find("HDRP/Unlit");
        }
        Material material;
        if (shader)
        {
            material = new Material(shader);
        }
        else
        {
            // Fall back to a copy of the console's own material.
            var sample = terminal.GetComponentInChildren<MeshRenderer>(true);
            if (!sample || !sample.sharedMaterial)
            {
                throw new InvalidOperationException("Cannot find a suitable machine shader.");
            }
            material = new Material(sample.sharedMaterial);
        }

        if (material.HasProperty("_BaseColor"))
        {
            material.SetColor("_BaseColor", color);
        }
        if (material.HasProperty("_Color"))
        {
            material.SetColor("_Color", color);
        }
        if (material.HasProperty("_UnlitColor"))
        {
            material.SetColor("_UnlitColor", color);
        }
        if (material.HasProperty("_Metallic"))
        {
            material.SetFloat("_Metallic", metallic);
        }
        if (material.HasProperty("_Smoothness"))
        {
            material.SetFloat("_Smoothness", smoothness);
        }
        materials.Add(material);
        return material;
    }

    private void Part(PartSpec spec, Material material)
    {
        GameObject go;
        // One label part gets one new mesh from LabelMesh.
        if (spec.Shape == PartShape.Label)
        {
            // The label is a plain quad without a collider.
            go = new GameObject();
            var filter = go.AddComponent<MeshFilter>();
            filter.sharedMesh = LabelMesh();
            go.AddComponent<MeshRenderer>();
        }
        else
        {
            // CreatePrimitive always adds a collider, which these cosmetic parts must not have.
            go = GameObject.CreatePrimitive(spec.Shape == PartShape.CylinderZ
                ? PrimitiveType.Cylinder : PrimitiveType.Cube);
            // Cosmetic detail: no collider.
            var collider = go.GetComponent<Collider>();
            // Destroy is deferred to the end of the frame, so the collider is disabled first to
            // stop it acting in the meantime.
            collider.enabled = false;
            UnityEngine.Object.Destroy(collider);
        }

        go.name = spec.Name;
        go.transform.SetParent(Root.transform, worldPositionStays: false);
        go.transform.localPosition = new Vector3(spec.X, spec.Y, spec.Z);
        if (spec.Shape == PartShape.CylinderZ)
        {
            // Unity cylinders stand along Y and are two units tall: lay them along Z and halve
            // the spec's length.
            go.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
            // Rotating 90 degrees about X turns the cylinder's Y axis into Z. For example, Knob
            // stem, with diameter 0.014 and length 0.022, gets scale (0.014, 0.011, 0.014). The
            // 2-unit height times 0.011 gives the spec's 0.022 length.
            go.transform.localScale = new Vector3(spec.W, spec.D * 0.5f, spec.H);
        }
        else
        {
            go.transform.localRotation = Quaternion.Euler(spec.RotX, 0f, 0f);
            // The label quad is flat, so its Z scale is left at 1, and W and H size its 1-by-1
            // mesh.
            go.transform.localScale = spec.Shape == PartShape.Label
                ? new Vector3(spec.W, spec.H, 1f)
                : new Vector3(spec.W, spec.H, spec.D);
        }

        var renderer = go.GetComponent<MeshRenderer>();
        renderer.sharedMaterial = material;
        // The label sits a few millimetres in front of the header panel and casts no shadow onto
        // it.
        renderer.shadowCastingMode = spec.Shape == PartShape.Label
            ? UnityEngine.Rendering.ShadowCastingMode.Off
            : UnityEngine.Rendering.ShadowCastingMode.On;
    }

    /// <summary>
    /// Builds a unit quad centred on the origin whose UVs cover only the LabelUv rectangle of the
    /// texture. The part's scale then stretches that rectangle to 0.43 by 0.105.
    /// </summary>
    private Mesh LabelMesh()
    {
        var uv = DispenserDesign.LabelUv;
        var mesh = new Mesh { name = "Dispenser label" };
        mesh.vertices = new[]
        {
            new Vector3(-0.5f, -0.5f, 0f), new Vector3(0.5f, -0.5f, 0f),
            new Vector3(-0.5f, 0.5f, 0f), new Vector3(0.5f, 0.5f, 0f),
        };
        mesh.uv = new[]
        {
            new Vector2(uv.U0, uv.V0), new Vector2(uv.U1, uv.V0),
            new Vector2(uv.U0, uv.V1), new Vector2(uv.U1, uv.V1),
        };
        // Wound so the face toward -Z renders.
        mesh.triangles = new[] { 0, 2, 1, 2, 3, 1 };
        // The normals face -Z, the machine's front, where the flap, knobs and tray sit. Tangents
        // are recalculated after the normals and UVs are set, because they are derived from both.
        mesh.normals = new[] { Vector3.back, Vector3.back, Vector3.back, Vector3.back };
        mesh.RecalculateTangents();
        mesh.RecalculateBounds();
        meshes.Add(mesh);
        return mesh;
    }

    /// <summary>
    /// Unlike the sounds, a missing or undecodable label image is fatal. The exception reaches the
    /// constructor's catch, which disposes the model.
    /// </summary>
    private Material LabelMaterial(Terminal terminal)
    {
        using (var raw = Assembly.GetExecutingAssembly()
            .GetManifestResourceStream("ShipSmokeDispenser.Label.png")
            ?? throw new InvalidOperationException("Missing dispenser label texture."))
        using (var copy = new MemoryStream())
        {
            raw.CopyTo(copy);
            labelTexture = new Texture2D(2, 2, TextureFormat.RGB24, mipChain: true);
            // LoadImage resizes the texture to the PNG's own dimensions. Passing true discards the
            // CPU-side copy after upload.
            if (!ImageConversion.LoadImage(labelTexture, copy.ToArray(), true))
            {
                throw new InvalidOperationException("Cannot load dispenser label texture.");
            }
            // Clamp keeps edge texels from wrapping when the UVs approach the crop boundary.
            labelTexture.wrapMode = TextureWrapMode.Clamp;
            labelTexture.anisoLevel = 4;
            // White leaves the texture's own colours untinted.
            var material = Material(Color.white, 0f, 0.6f, terminal);
            if (material.HasProperty("_BaseColorMap"))
            {
                material.SetTexture("_BaseColorMap", labelTexture);
            }
            else if (material.HasProperty("_UnlitColorMap"))
            {
                material.SetTexture("_UnlitColorMap", labelTexture);
            }
            else
            {
                throw new InvalidOperationException("Machine shader cannot display the printed label.");
            }

            // Forces the opaque queue, whichever shader or copied material was chosen.
            material.renderQueue = (int)UnityEngine.Rendering.RenderQueue.Geometry;
            return material;
        }
    }

    public void Dispose()
    {
        // Stop the interaction before the root goes away.
        if (trigger)
        {
            trigger.interactable = false;
        }
        if (Root)
        {
            // Destroying Root removes every part and the AudioSource. Materials, meshes and the
            // texture are separate assets, so they are destroyed below.
            UnityEngine.Object.Destroy(Root);
        }
        foreach (var material in materials)
        {
            if (material)
            {
                UnityEngine.Object.Destroy(material);
            }
        }
        materials.Clear();
        foreach (var mesh in meshes)
        {
            if (mesh)
            {
                UnityEngine.Object.Destroy(mesh);
            }
        }
        meshes.Clear();
        if (labelTexture)
        {
            UnityEngine.Object.Destroy(labelTexture);
        }
        lampMaterial = null;
    }
}
