// Stand-in for the Unity engine (UnityEngine): Resources, with a registry of the assets the game
// ships that the host fills through Resources.Registrar, plus Debug, PlayerPrefs and AudioClip.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class ResourcesAPI
    {
        static ResourcesAPI ativo = new ResourcesAPI();
        public static ResourcesAPI ActiveAPI => ativo;
        internal static readonly Dictionary<string, Object> registro = new Dictionary<string, Object>(StringComparer.OrdinalIgnoreCase);

        protected internal virtual Object Load(string path, Type systemTypeInstance)
        {
            if (path == null || !registro.TryGetValue(path, out var o) || o == null) return null;
            if (systemTypeInstance == null || systemTypeInstance.IsInstanceOfType(o)) return o;
            return o is GameObject go && typeof(Component).IsAssignableFrom(systemTypeInstance) ? go.GetComponent(systemTypeInstance) : null;
        }
    }

    public static class Resources
    {
        /// <summary>Host side: the game ships this asset under the path (no extension).</summary>
        public static void Registrar(string caminho, Object asset)
        {
            if (asset is GameObject go) go.MarcarAsset(true);
            ResourcesAPI.registro[caminho] = asset;
        }

        public static Object Load(string path) => Load(path, typeof(Object));
        public static Object Load(string path, Type systemTypeInstance) => ResourcesAPI.ActiveAPI.Load(path, systemTypeInstance);
        public static T Load<T>(string path) where T : Object => Load(path, typeof(T)) as T;
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Todos<T>().ToArray();
        /// <summary>
        /// Returns an operation that is already done and frees nothing, whereas Unity unloads
        /// unreferenced assets over later frames.
        /// </summary>
        public static AsyncOperation UnloadUnusedAssets() => new AsyncOperation { isDone = true };
        /// <summary>Frees the asset: one the game ships is read again when next loaded, any other is gone.</summary>
        public static void UnloadAsset(Object assetToUnload)
        {
            if (assetToUnload != null && !ResourcesAPI.registro.ContainsValue(assetToUnload)) Object.DestroyImmediate(assetToUnload);
        }
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine("[Unity] " + message);
        public static void LogWarning(object message) => Console.WriteLine("[Unity] warning: " + message);
        public static void LogError(object message) => Console.WriteLine("[Unity] error: " + message);
        public static void LogException(Exception exception) => Console.WriteLine("[Unity] exception: " + exception);
    }

    public static class PlayerPrefs
    {
        static readonly Dictionary<string, object> valores = new Dictionary<string, object>();
        /// <summary>
        /// Values live only in memory for this process and Save writes nothing, whereas Unity
        /// stores them on disk across runs.
        /// </summary>
        public static void Save() { }
        public static bool HasKey(string key) => valores.ContainsKey(key);
        public static void DeleteKey(string key) => valores.Remove(key);
        public static int GetInt(string key, int defaultValue = 0) => valores.TryGetValue(key, out var v) && v is int i ? i : defaultValue;
        public static void SetInt(string key, int value) => valores[key] = value;
        public static float GetFloat(string key, float defaultValue = 0) => valores.TryGetValue(key, out var v) && v is float f ? f : defaultValue;
        public static void SetFloat(string key, float value) => valores[key] = value;
        public static string GetString(string key, string defaultValue = "") => valores.TryGetValue(key, out var v) && v is string s ? s : defaultValue;
        public static void SetString(string key, string value) => valores[key] = value;
    }

    public enum AudioType { UNKNOWN = 0, ACC = 1, AIFF = 2, MOD = 12, MPEG = 13, OGGVORBIS = 14, S3M = 17, WAV = 20, XM = 21 }

    /// <summary>A clip holds the bytes it was read from; nothing is decoded or played.</summary>
    public sealed class AudioClip : Object
    {
        internal byte[] dados;
        public byte[] Dados => dados;
        public float length { get; internal set; }
        internal static AudioClip Criar(string nome, byte[] dados) => new AudioClip { name = nome, dados = dados };
    }

    public class AudioSource : Behaviour
    {
        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public bool isPlaying { get; set; }
        public void Play() => isPlaying = clip != null;
        public void Stop() => isPlaying = false;
    }
}
