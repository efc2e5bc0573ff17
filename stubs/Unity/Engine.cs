// Stand-in for the game: Unity's time, randomness, log, JSON, meshes, renderers, textures and
// cameras, as plainly as the plug-in uses them; nothing is drawn.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

namespace UnityEngine
{
    public static class Time
    {
        public static float fixedTime, time;
        public static float fixedDeltaTime = 0.02f;
        /// <summary>
        /// Always the fixed step here, unlike Unity, where deltaTime is the measured length of the
        /// last frame.
        /// </summary>
        public static float deltaTime => fixedDeltaTime;
    }

    public static class Random
    {
        static System.Random random = new(1);
        public static void InitState(int seed) => random = new System.Random(seed);
        /// <summary>
        /// Ranges from 0 up to but not including 1 here, whereas Unity's Random.value can also
        /// return 1.
        /// </summary>
        public static float value => (float)random.NextDouble();
        public static float Range(float min, float max) => min + (max - min) * value;
        public static int Range(int min, int max) => max <= min ? min : random.Next(min, max);
    }

    public static class Debug
    {
        /// <summary>Every line the game would write to its log; the stand-in also prints it.</summary>
        public static readonly List<string> Lines = new();
        public static void Write(string line) { Lines.Add(line); Console.WriteLine(line); }
        public static void Log(object message) => Write(message?.ToString());
        public static void LogWarning(object message) => Write(message?.ToString());
        public static void LogError(object message) => Write(message?.ToString());
        public static void LogException(Exception e) => Write(e.ToString());
    }

    public static class JsonUtility
    {
        public static T FromJson<T>(string json) => JsonConvert.DeserializeObject<T>(json)
            ?? throw new ArgumentException("JSON parse error: empty document");
    }

    public struct BoneWeight
    {
        public int boneIndex0, boneIndex1, boneIndex2, boneIndex3;
        public float weight0, weight1, weight2, weight3;
    }

    public sealed class Mesh : Object
    {
        /// <summary>
        /// These are plain shared arrays here; Unity's mesh properties hand back copies, so editing
        /// one of these arrays in place changes the mesh only in this stub.
        /// </summary>
        public Vector3[] vertices = Array.Empty<Vector3>(), normals = Array.Empty<Vector3>();
        public Vector2[] uv = Array.Empty<Vector2>();
        public BoneWeight[] boneWeights = Array.Empty<BoneWeight>();
        public int[] triangles = Array.Empty<int>();
        public Matrix4x4[] bindposes = Array.Empty<Matrix4x4>();
        public Bounds bounds;
        public int vertexCount => vertices.Length;
        public void RecalculateBounds()
        {
            if (vertices.Length == 0) { bounds = default; return; }
            var min = new Vector3(vertices.Min(v => v.x), vertices.Min(v => v.y), vertices.Min(v => v.z));
            var max = new Vector3(vertices.Max(v => v.x), vertices.Max(v => v.y), vertices.Max(v => v.z));
            bounds = new Bounds((min + max) / 2, max - min);
        }
    }

    public class Shader : Object { }

    public class Material : Object
    {
        readonly Dictionary<string, object> properties = new();
        public Shader shader;
        public Material(Shader shader) { this.shader = shader; }
        public Material(Material source) : this(source.shader) { name = source.name; foreach (var p in source.properties) properties[p.Key] = p.Value; }
        public void SetTexture(string property, Texture value) => properties[property] = value;
        public void SetColor(string property, Color value) => properties[property] = value;
        public void SetFloat(string property, float value) => properties[property] = value;
        internal override UnityEngine.Object CloneObject(Dictionary<UnityEngine.Object, UnityEngine.Object> map) => new Material(this);
    }

    public class Texture : Object
    {
        public virtual int width { get; protected set; }
        public virtual int height { get; protected set; }
    }

    public enum TextureFormat { RGBA32 = 4 }

    public sealed class Texture2D : Texture
    {
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) { this.width = width; this.height = height; }

        /// <summary>Reads a PNG: the signature and the IHDR chunk give the size. False when the data is no PNG.</summary>
        public bool LoadImage(byte[] data, bool markNonReadable)
        {
            // Only the PNG size is read and no pixels are decoded; Unity's LoadImage also accepts
            // JPG data, which gives false here.
            var signature = new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 };
            if (data == null || data.Length < 33 || !data.Take(8).SequenceEqual(signature) || System.Text.Encoding.ASCII.GetString(data, 12, 4) != "IHDR") return false;
            int Int(int at) => data[at] << 24 | data[at + 1] << 16 | data[at + 2] << 8 | data[at + 3];
            if (Int(16) <= 0 || Int(20) <= 0) return false;
            width = Int(16); height = Int(20);
            return true;
        }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new() { texture = texture, rect = rect, pivot = pivot, name = texture.name };
    }

    public class Renderer : Component
    {
        public bool enabled = true, forceRenderingOff;
        public Material sharedMaterial;
        public Rendering.ShadowCastingMode shadowCastingMode = Rendering.ShadowCastingMode.On;
        /// <summary>Whether a camera would draw it now.</summary>
        public bool isVisible => enabled && !forceRenderingOff && gameObject.activeInHierarchy;
    }

    public sealed class MeshRenderer : Renderer { }
    public sealed class MeshFilter : Component { public Mesh sharedMesh; }

    public sealed class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh;
        public Transform[] bones = Array.Empty<Transform>();
        public Transform rootBone;
        public bool updateWhenOffscreen;
        public Bounds localBounds;
    }

    public enum AnimatorCullingMode { AlwaysAnimate, CullUpdateTransforms, CullCompletely }
    public sealed class Animator : Behaviour { public AnimatorCullingMode cullingMode = AnimatorCullingMode.CullUpdateTransforms; }

    public sealed class Rigidbody : Component { public Vector3 velocity, angularVelocity; }

    public sealed class Camera : Behaviour
    {
        public delegate void CameraCallback(Camera cam);
        public static CameraCallback onPreCull;
        /// <summary>
        /// The first enabled camera on an active object, whereas Unity picks the camera by the
        /// MainCamera tag.
        /// </summary>
        public static Camera main => Loop.objects.Where(o => o && o.activeInHierarchy).Select(o => o.GetComponent<Camera>()).FirstOrDefault(c => c && c.enabled);

        /// <summary>Each live camera is about to draw: the pre-cull callbacks, then the camera's own passes.</summary>
        internal static void Render()
        {
            foreach (var camera in Loop.objects.Where(o => o && o.activeInHierarchy).Select(o => o.GetComponent<Camera>()).Where(c => c && c.enabled).ToArray())
            {
                onPreCull?.Invoke(camera);
                foreach (var pass in camera.GetComponents<Behaviour>().Where(b => b.enabled)) Loop.Call(pass, "OnPreRender");
            }
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
}

namespace UnityEngine.Networking
{
    public static class NetworkServer
    {
        public static bool active;
        /// <summary>
        /// Only destroys the local object, whereas the networking server would also remove it on
        /// the clients.
        /// </summary>
        public static void Destroy(GameObject obj) => UnityEngine.Object.Destroy(obj);
    }

    public sealed class NetworkWriter
    {
        internal readonly MemoryStream stream = new();
        readonly BinaryWriter writer;
        public NetworkWriter() { writer = new BinaryWriter(stream); }
        public void Write(int value) => writer.Write(value);
        public void Write(Vector3 value) { writer.Write(value.x); writer.Write(value.y); writer.Write(value.z); }
        public byte[] ToArray() { writer.Flush(); return stream.ToArray(); }
    }

    public sealed class NetworkReader
    {
        readonly BinaryReader reader;
        public NetworkReader(byte[] data) { reader = new BinaryReader(new MemoryStream(data)); }
        public int ReadInt32() => reader.ReadInt32();
        public Vector3 ReadVector3() => new(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
    }
}

namespace UnityEngine.AddressableAssets
{
    public struct AsyncOperationHandle<T>
    {
        readonly T result;
        internal AsyncOperationHandle(T result) { this.result = result; }
        public T WaitForCompletion() => result;
    }

    public class AssetReferenceT<T> where T : UnityEngine.Object
    {
        public string AssetGUID { get; }
        public AssetReferenceT(string guid) { AssetGUID = guid; }
    }

    /// <summary>Serves the game's assets by address; RoR2.GameAssets holds them.</summary>
    public static class Addressables
    {
        /// <summary>
        /// Resolves at once and throws on an unknown key; Addressables would instead return a
        /// failed handle.
        /// </summary>
        public static AsyncOperationHandle<T> LoadAssetAsync<T>(object key) where T : UnityEngine.Object
        {
            var asset = RoR2.GameAssets.Find(key as string) as T;
            if (asset == null) throw new KeyNotFoundException("No asset of type " + typeof(T).Name + " at " + key);
            return new AsyncOperationHandle<T>(asset);
        }
    }
}
