// Stand-in for UnityEngine's rendering, audio and physics, with no renderer, mixer or physics
// engine: materials, meshes and textures keep what they are given, AudioSource records what it
// played, and raycasts hit nothing.
using System;
using System.Collections.Generic;
using UnityEngine.Audio;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum PrimitiveType { Cylinder = 2, Cube = 3 }
    public enum TextureFormat { RGB24 = 3 }
    public enum TextureWrapMode { Clamp = 1 }
    public enum AudioRolloffMode { Linear = 1 }
    public enum QueryTriggerInteraction { Ignore = 1 }

    public sealed class Shader : Object
    {
        internal readonly string[] properties;
        private Shader(string name, params string[] properties) { this.name = name; this.properties = properties; }

        /// <summary>Only HDRP's Lit shader exists here, with the properties the dispenser sets.</summary>
        public static Shader Find(string name) => name == "HDRP/Lit"
            ? new Shader(name, "_BaseColor", "_BaseColorMap", "_Metallic", "_Smoothness", "_EmissiveColor")
            : null;
    }

    public sealed class Material : Object
    {
        private readonly Shader shader;
        private readonly Dictionary<string, object> values = new Dictionary<string, object>();
        public int renderQueue;

        public Material(Shader shader) => this.shader = shader;
        public Material(Material source) : this(source.shader) { foreach (var pair in source.values) values[pair.Key] = pair.Value; }

        public bool HasProperty(string property) => Array.IndexOf(shader.properties, property) >= 0;
        public void SetColor(string property, Color value) => values[property] = value;
        public Color GetColor(string property) => values.TryGetValue(property, out var value) ? (Color)value : default;
        public void SetFloat(string property, float value) => values[property] = value;
        public void SetTexture(string property, Texture2D value) => values[property] = value;
    }

    public sealed class Mesh : Object
    {
        public Vector3[] vertices;
        public Vector2[] uv;
        public int[] triangles;
        public Vector3[] normals;
        /// <summary>
        /// Empty in this stub, so bounds never follow the vertices, unlike Unity.
        /// </summary>
        public void RecalculateBounds() { }
        public void RecalculateTangents() { }
    }

    public sealed class Texture2D : Object
    {
        public int width, height, anisoLevel;
        public TextureWrapMode wrapMode;
        /// <summary>
        /// The format and mipChain arguments are ignored.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) { this.width = width; this.height = height; }
    }

    public sealed class Sprite : Object { }

    public static class ImageConversion
    {
        private static readonly byte[] Signature = { 137, 80, 78, 71, 13, 10, 26, 10 };

        /// <summary>Takes PNG bytes only, and sizes the texture from their header.</summary>
        public static bool LoadImage(Texture2D tex, byte[] data, bool markNonReadable)
        {
            if (data == null || data.Length < 24 || !data.AsSpan(0, 8).SequenceEqual(Signature)) return false;
            tex.width = (data[16] << 24) | (data[17] << 16) | (data[18] << 8) | data[19];
            tex.height = (data[20] << 24) | (data[21] << 16) | (data[22] << 8) | data[23];
            return true;
        }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }

    public class Renderer : Component
    {
        public bool enabled = true;
        public Material sharedMaterial;
        public ShadowCastingMode shadowCastingMode = ShadowCastingMode.On;
    }

    public sealed class MeshRenderer : Renderer { }

    public class Collider : Component
    {
        public bool enabled = true;
        public virtual Bounds bounds => default;
    }

    public sealed class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = Vector3.one;
        /// <summary>
        /// The size is used as given, without the transform's scale or rotation, which Unity's
        /// world-space bounds include.
        /// </summary>
        public override Bounds bounds => new Bounds { center = transform.TransformPoint(center), size = size };
    }

    public sealed class AudioClip : Object
    {
        private float[] samples;
        private int frequency;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, samples = new float[lengthSamples * channels], frequency = frequency };

        /// <summary>
        /// The sample buffer holds every channel, so a two-channel clip reports twice its length in
        /// seconds; Unity counts samples per channel.
        /// </summary>
        public float length => (float)samples.Length / frequency;

        public bool SetData(float[] data, int offsetSamples)
        {
            if (offsetSamples + data.Length > samples.Length) return false;
            data.CopyTo(samples, offsetSamples);
            return true;
        }
    }

    public sealed class AudioSource : Component
    {
        /// <summary>Every clip played in this game instance, oldest first.</summary>
        public static readonly List<AudioClip> Played = new List<AudioClip>();
        public bool playOnAwake = true;
        public float spatialBlend, minDistance = 1f, maxDistance = 500f, dopplerLevel = 1f;
        public AudioRolloffMode rolloffMode;
        public AudioMixerGroup outputAudioMixerGroup;
        public void PlayOneShot(AudioClip clip) => Played.Add(clip);
    }

    public struct RaycastHit
    {
        public Vector3 point;
    }

    public static class Physics
    {
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance,
            int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            hitInfo = default;
            return false;
        }
    }

    public static class LayerMask
    {
        private static readonly string[] Layers =
            { "Default", "", "", "", "", "", "", "", "Room", "InteractableObject", "", "Colliders", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "PlaceableShipObjects" };

        public static int NameToLayer(string layerName) => string.IsNullOrEmpty(layerName) ? -1 : Array.IndexOf(Layers, layerName);

        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (var layer in layerNames)
                if (NameToLayer(layer) >= 0) mask |= 1 << NameToLayer(layer);
            return mask;
        }
    }
}

namespace UnityEngine.Audio
{
    public sealed class AudioMixerGroup : Object { }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off = 0, On = 1 }
    public enum RenderQueue { Geometry = 2000 }
}
