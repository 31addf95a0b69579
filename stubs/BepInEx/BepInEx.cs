// Stand-in for the BepInEx mod loader: plug-in metadata, the plug-in base class, log sources and
// listeners, and Carregador, the loader's side that creates a plug-in the way the chainloader
// does and prints its log to the console.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID; this.Name = Name; this.Version = new Version(Version);
        }
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public string Location { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            Info = Carregador.pendente ?? Carregador.Info(GetType(), Path.GetDirectoryName(GetType().Assembly.Location));
            Info.Instance = this;
            Logger = BepInEx.Logging.Logger.CreateLogSource(Info.Metadata.Name);
        }
        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
    }

    /// <summary>The loader's side: what the chainloader does for each plug-in it finds.</summary>
    public static class Carregador
    {
        internal static PluginInfo pendente;
        static bool console;

        internal static PluginInfo Info(Type tipo, string pasta) => new PluginInfo
        {
            Metadata = tipo.GetCustomAttribute<BepInPlugin>(),
            Location = Path.Combine(pasta, Path.GetFileName(tipo.Assembly.Location)),
        };

        /// <summary>
        /// Creates the plug-in on a new GameObject, its Info.Location inside the plug-in folder,
        /// so that its Awake runs; the loader's console log is switched on first.
        /// </summary>
        public static T Carregar<T>(string pastaPlugin) where T : BaseUnityPlugin
        {
            if (!console) { console = true; BepInEx.Logging.Logger.Listeners.Add(new ConsoleLogListener()); }
            pendente = Info(typeof(T), Path.GetFullPath(pastaPlugin));
            try
            {
                var go = new GameObject("BepInEx_Manager");
                UnityEngine.Object.DontDestroyOnLoad(go);
                return go.AddComponent<T>();
            }
            finally { pendente = null; }
        }
    }
}

namespace BepInEx.Logging
{
    [Flags]
    public enum LogLevel { None = 0, Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32, All = 63 }

    public class LogEventArgs : EventArgs
    {
        public LogEventArgs(object data, LogLevel level, ILogSource source) { Data = data; Level = level; Source = source; }
        public object Data { get; }
        public LogLevel Level { get; }
        public ILogSource Source { get; }
        public override string ToString() => $"[{Level,-7}:{Source.SourceName,10}] {Data}";
    }

    public interface ILogSource { string SourceName { get; } }
    public interface ILogListener : IDisposable { void LogEvent(object sender, LogEventArgs eventArgs); }

    public static class Logger
    {
        public static ICollection<ILogListener> Listeners { get; } = new List<ILogListener>();
        public static ManualLogSource CreateLogSource(string sourceName) => new ManualLogSource(sourceName);
        internal static void Enviar(object remetente, LogEventArgs e)
        {
            ILogListener[] ouvintes;
            lock (Listeners) ouvintes = Listeners.ToArray();
            foreach (var o in ouvintes) o.LogEvent(remetente, e);
        }
    }

    public class ManualLogSource : ILogSource
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public string SourceName { get; }
        /// <summary>The loader's listeners, which every log source writes to.</summary>
        public ICollection<ILogListener> Listeners => Logger.Listeners;
        public void Log(LogLevel level, object data) => Logger.Enviar(this, new LogEventArgs(data, level, this));
        public void LogFatal(object data) => Log(LogLevel.Fatal, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogMessage(object data) => Log(LogLevel.Message, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
    }

    /// <summary>Prints each log line to the console as the loader does: level, source, message.</summary>
    public class ConsoleLogListener : ILogListener
    {
        public void LogEvent(object sender, LogEventArgs eventArgs)
        {
            lock (typeof(ConsoleLogListener)) Console.WriteLine(eventArgs.ToString());
        }
        public void Dispose() { }
    }
}
