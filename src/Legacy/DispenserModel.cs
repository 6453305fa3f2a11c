/*
 * Builds the visible dispenser from coloured cube primitives and a textured quad under a furniture
 * object, and sets up that furniture's existing InteractTrigger. The constructor makes materials
 * with Material, places each cube with Part, and then adds the printed label. It records every
 * material and the label texture so Dispose can destroy them, because Unity does not free
 * materials or textures created in code when their GameObjects are destroyed. An exception during
 * construction runs Dispose before it is rethrown, so a half-built model removes what it made. The
 * trigger stays non-interactable until SetReady(true).
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace ShipSmokeDispenser.Legacy;

internal sealed class DispenserModel : IDisposable
{
    /// <summary>
    /// Every generated cube and the label quad hang under Root, so destroying Root in Dispose
    /// removes the whole visible model.
    /// </summary>
    internal readonly GameObject Root;
    /// <summary>
    /// Found on the furniture rather than created here, so Dispose only disables it and never
    /// destroys it.
    /// </summary>
    private readonly InteractTrigger trigger;
    /// <summary>
    /// Holds every material Material creates, the label's included; they are shared through
    /// sharedMaterial, so no renderer owns them and Dispose must destroy them.
    /// </summary>
    private readonly List<Material> materials = new();
    private Texture2D labelTexture;
    /// <summary>
    /// The local point (0, -0.28, -0.39) lies below the outlet slot (centre y -0.23) and in front
    /// of the collection lip, whose front face is at -0.23 - 0.17/2 = -0.315; TransformPoint turns
    /// it into world space using Root's current position, rotation and scale.
    /// </summary>
    internal Vector3 OutletPosition => Root.transform.TransformPoint(new(0f, -0.28f, -0.39f));

    internal DispenserModel(Terminal terminal, Transform furniture)
    {
        // Root is created before the try, so Dispose can still destroy it if a later step throws.
        Root = new GameObject("ShipSmokeDispenser");
        try
        {
            // With worldPositionStays false, Root keeps an identity local transform, so the part
            // coordinates below are measured from the furniture's own origin and axes.
            Root.transform.SetParent(furniture, false);
            var steel = Material(new Color(0.075f, 0.11f, 0.13f), terminal);
            var panel = Material(new Color(0.72f, 0.73f, 0.65f), terminal);
            var black = Material(new Color(0.015f, 0.025f, 0.025f), terminal);
            var green = Material(new Color(0.1f, 0.65f, 0.28f), terminal);
            var white = Material(new Color(0.92f, 0.91f, 0.84f), terminal);
            var orange = Material(new Color(0.7f, 0.36f, 0.12f), terminal);

            // The casing is 0.32 deep, so its front face is at z -0.16; each front piece sits a
            // little further out (-0.171, -0.19, -0.205), so no two visible faces share a plane.
            Part("Steel casing", new(0f, 0f, 0f), new(0.55f, 0.77f, 0.32f), steel);
            Part("Front panel", new(0f, 0f, -0.171f), new(0.50f, 0.71f, 0.025f), panel);
            Part("Label panel", new(0f, 0.20f, -0.19f), new(0.44f, 0.27f, 0.018f), black);
            Part("Dispense button", new(0.17f, -0.085f, -0.205f), new(0.08f, 0.08f, 0.04f), green);
            Part("Cigarette icon", new(-0.055f, -0.075f, -0.193f), new(0.18f, 0.025f, 0.018f), white);
            Part("Filter icon", new(0.055f, -0.075f, -0.194f), new(0.05f, 0.025f, 0.018f), orange);
            Part("Outlet slot", new(0f, -0.23f, -0.193f), new(0.39f, 0.10f, 0.02f), black);
            Part("Collection lip", new(0f, -0.30f, -0.23f), new(0.44f, 0.025f, 0.17f), steel);
            PrintedLabel(terminal);

            // Searches inactive children too; if the furniture has no InteractTrigger, the next
            // line throws and the catch disposes the model.
            trigger = furniture.GetComponentInChildren<InteractTrigger>(true);
            // Stays off until the owner calls SetReady(true).
            trigger.interactable = false;
            trigger.hoverTip = "Dispense cigarette : [E]";
            trigger.disabledHoverTip = "Cigarettes loading...";
            trigger.oneHandedItemAllowed = true;
            trigger.twoHandedItemAllowed = true;
            trigger.holdInteraction = false;
            trigger.interactCooldown = true;
            trigger.cooldownTime = 0.35f;
            trigger.triggerOnce = false;
            // Replacing each event with a fresh one drops any listeners the trigger already had,
            // so only listeners added after construction fire.
            trigger.onInteract = new();
            trigger.onInteractEarly = new();
            trigger.onInteractEarlyOtherClients = new();
            trigger.onStopInteract = new();
            trigger.onCancelAnimation = new();
            trigger.holdingInteractEvent = new();
            // Copies the hover icon from the first other trigger under the terminal that has one;
            // if none has one, the icons are left unchanged.
            foreach (var template in terminal.GetComponentsInChildren<InteractTrigger>(true))
                if (template != trigger && template.hoverIcon)
                {
                    trigger.hoverIcon = template.hoverIcon;
                    trigger.disabledHoverIcon = template.hoverIcon;
                    break;
                }
        }
        catch
        {
            // Dispose copes with a partial build: trigger may still be null, and materials holds
            // only what was created so far.
            Dispose();
            throw;
        }
    }

    internal void SetReady(bool ready) => trigger.interactable = ready;

    /// <summary>
    /// Returns a new material tinted with the given colour, sets a light metallic value, and
    /// registers it for disposal.
    /// </summary>
    private Material Material(Color color, Terminal terminal)
    {
        // Tries HDRP Lit first and then HDRP Unlit; only when neither shader is found does it
        // clone the material of the first MeshRenderer under the terminal.
        var shader = Shader.Find("HDRP/Lit") ?? Shader.Find("HDRP/Unlit");
        Material material;
        if (shader) material = new(shader);
        else
        {
            var renderer = terminal.GetComponentInChildren<MeshRenderer>(true);
            if (!renderer || !renderer.sharedMaterial) throw new InvalidOperationException("Cannot find a suitable machine shader.");
            material = new Material(renderer.sharedMaterial);
        }
        // Sets whichever colour property the shader exposes, so the same call works for a found
        // shader and for a cloned material.
        if (material.HasProperty("_BaseColor")) material.SetColor("_BaseColor", color);
        if (material.HasProperty("_Color")) material.SetColor("_Color", color);
        if (material.HasProperty("_Metallic")) material.SetFloat("_Metallic", 0.25f);
        materials.Add(material);
        return material;
    }

    private void Part(string name, Vector3 position, Vector3 scale, Material material)
    {
        var part = GameObject.CreatePrimitive(PrimitiveType.Cube);
        part.name = name;
        part.transform.SetParent(Root.transform, false);
        part.transform.localPosition = position;
        part.transform.localScale = scale;
        var primitiveCollider = part.GetComponent<Collider>();
        // Object.Destroy takes effect only at the end of the frame, so the collider is disabled
        // first to keep it out of physics and raycasts until then.
        primitiveCollider.enabled = false;
        UnityEngine.Object.Destroy(primitiveCollider);
        // Parts of the same colour share one material; for example, steel is used by both the
        // casing and the lip.
        part.GetComponent<MeshRenderer>().sharedMaterial = material;
    }

    private void PrintedLabel(Terminal terminal)
    {
        // A missing embedded resource throws here, and the constructor's catch cleans up.
        using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("ShipSmokeDispenser.Label.png")
            ?? throw new InvalidOperationException("Missing dispenser label texture.");
        using var copy = new MemoryStream();
        stream.CopyTo(copy);
        // The 2x2 size is only a placeholder, since LoadImage resizes the texture to the image;
        // mipmaps are requested, and the final true makes the pixel data non-readable after
        // upload.
        labelTexture = new(2, 2, TextureFormat.RGBA32, true);
        if (!ImageConversion.LoadImage(labelTexture, copy.ToArray(), true))
            throw new InvalidOperationException("Cannot load dispenser label texture.");
        labelTexture.wrapMode = TextureWrapMode.Clamp;
        labelTexture.anisoLevel = 4;
        // The label gets its own white material so the texture shows untinted; Material also adds
        // it to materials for disposal.
        var material = Material(Color.white, terminal);
        // Lit shaders take the texture in _BaseColorMap and Unlit ones in _UnlitColorMap; a shader
        // with neither cannot show the label, so construction fails.
        if (material.HasProperty("_BaseColorMap")) material.SetTexture("_BaseColorMap", labelTexture);
        else if (material.HasProperty("_UnlitColorMap")) material.SetTexture("_UnlitColorMap", labelTexture);
        else throw new InvalidOperationException("Machine shader cannot display the printed label.");
        if (material.HasProperty("_UnlitColor")) material.SetColor("_UnlitColor", Color.white);
        if (material.HasProperty("_Metallic")) material.SetFloat("_Metallic", 0f);
        // 2000 is Unity's Geometry queue, so the label is drawn with the opaque parts.
        material.renderQueue = 2000;

        var face = GameObject.CreatePrimitive(PrimitiveType.Quad);
        face.name = "Printed front panel";
        face.transform.SetParent(Root.transform, false);
        // z -0.1992 puts the quad 0.0002 in front of the label panel's face at -0.19 - 0.018/2 =
        // -0.199, and its 0.44 x 0.27 scale matches that panel.
        face.transform.localPosition = new(0f, 0.20f, -0.1992f);
        face.transform.localScale = new(0.44f, 0.27f, 1f);
        var quadCollider = face.GetComponent<Collider>();
        quadCollider.enabled = false;
        UnityEngine.Object.Destroy(quadCollider);
        face.GetComponent<MeshRenderer>().sharedMaterial = material;
    }

    /// <summary>
    /// Each step checks its object first, so this also works from the constructor's catch; Destroy
    /// is deferred, so the objects stay until the end of the frame.
    /// </summary>
    public void Dispose()
    {
        if (trigger) trigger.interactable = false;
        if (Root) UnityEngine.Object.Destroy(Root);
        foreach (var material in materials)
            if (material) UnityEngine.Object.Destroy(material);
        // Clearing the list means a later Dispose does not revisit these materials.
        materials.Clear();
        if (labelTexture) UnityEngine.Object.Destroy(labelTexture);
    }
}
