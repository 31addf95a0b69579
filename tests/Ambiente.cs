// Test helpers: a fresh title screen with the plug-in loaded through the loader stand-in, the
// loader's log captured, and the patch classes applied as Plugin applies them past the licence
// check (which the licence stand-in never passes).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace JiMEHistorias.Testes
{
    public sealed class Captura : ILogListener
    {
        public readonly List<string> Linhas = new List<string>();
        public void LogEvent(object sender, LogEventArgs e) { lock (Linhas) Linhas.Add(e.Level + " " + e.Data); }
        public bool Tem(string trecho) { lock (Linhas) return Linhas.Any(l => l.Contains(trecho)); }
        public void Dispose() { }
    }

    public static class Ambiente
    {
        public static readonly Captura Log = new Captura();
        static bool aplicados;

        public static string PastaNova()
        {
            string p = Path.Combine(Path.GetTempPath(), "jime-teste-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(p);
            return p;
        }

        /// <summary>The title screen anew and the plug-in loaded from the folder.</summary>
        public static Plugin Iniciar(string pasta = null)
        {
            if (!Logger.Listeners.Contains(Log)) Logger.Listeners.Add(Log);
            lock (Log.Linhas) Log.Linhas.Clear();
            // Um processo de jogo le o nuvem.txt uma vez; aqui cada teste tem a sua pasta
            Nuvem.Url = null;
            Nuvem.Chave = null;
            Conteudo.Limpar();
            Conteudo.Titulo();
            return Carregador.Carregar<Plugin>(pasta ?? PastaNova());
        }

        /// <summary>Every patch class, as Plugin applies them outside the official edition.</summary>
        public static void AplicarPatches()
        {
            if (aplicados) return;
            aplicados = true;
            var harmony = new Harmony("callalor.jime.historias");
            var falhas = new List<string>();
            foreach (Type t in typeof(Plugin).Assembly.GetTypes())
                if (t.GetCustomAttributes(typeof(HarmonyPatch), false).Length > 0)
                {
                    try { harmony.CreateClassProcessor(t).Patch(); }
                    catch (Exception e) { falhas.Add(t.FullName + ": " + e.GetBaseException().Message); }
                }
            if (falhas.Count > 0) throw new InvalidOperationException(string.Join("\n", falhas));
        }
    }
}

namespace JiMEHistorias.Testes
{
    public static class Esperar
    {
        /// <summary>Runs frames (with a little real time for background work) until the condition holds.</summary>
        public static bool Ate(Func<bool> condicao, double segundosReais = 10, float quadro = 1f / 60f)
        {
            for (var ate = DateTime.Now.AddSeconds(segundosReais); DateTime.Now < ate; System.Threading.Thread.Sleep(5))
            {
                if (condicao()) return true;
                UnityEngine.Motor.Quadro(quadro);
            }
            return condicao();
        }
    }
}
