// Stand-in for the Unity engine (UnityEngine): the frame loop, time, coroutines and application
// events. Motor is the host's side: the program that plays the game's part calls Quadro to run a
// frame, CarregarCena to raise a scene load and Sair to quit.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public static class Time
    {
        public static float time { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float realtimeSinceStartup { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; internal set; }
    }

    public class YieldInstruction { }
    public sealed class WaitForEndOfFrame : YieldInstruction { }
    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float segundos;
        public WaitForSeconds(float seconds) { segundos = seconds; }
    }
    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public virtual void Reset() { }
    }
    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        public float waitTime { get; set; }
        float fim = -1;
        public WaitForSecondsRealtime(float time) { waitTime = time; }
        public override bool keepWaiting
        {
            get
            {
                // Cada espera recomeça a contar ao ser usada de novo, como no Unity
                if (fim < 0) fim = Time.realtimeSinceStartup + waitTime;
                if (Time.realtimeSinceStartup < fim) return true;
                fim = -1;
                return false;
            }
        }
        public override void Reset() { fim = -1; }
    }
    public class AsyncOperation : YieldInstruction
    {
        public virtual bool isDone { get; internal set; }
        public float progress => isDone ? 1f : 0f;
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour dono;
        internal readonly IEnumerator raiz;
        readonly Stack<IEnumerator> pilha = new Stack<IEnumerator>();
        internal bool terminou;
        object espera;
        float ate;

        internal Coroutine(MonoBehaviour dono, IEnumerator rotina) { this.dono = dono; raiz = rotina; pilha.Push(rotina); }

        bool Esperando()
        {
            switch (espera)
            {
                case null: return false;
                case Coroutine c: return !c.terminou;
                case AsyncOperation a: return !a.isDone;
                case WaitForSeconds _: return Time.time < ate;
                case CustomYieldInstruction y: return y.keepWaiting;
                default: return false;
            }
        }

        /// <summary>Runs the routine up to its next yield whose wait is not over.</summary>
        internal void Passo()
        {
            if (terminou) return;
            if (Esperando()) return;
            espera = null;
            while (pilha.Count > 0)
            {
                var atual = pilha.Peek();
                bool seguiu;
                try { seguiu = atual.MoveNext(); }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    Terminar();
                    return;
                }
                if (!seguiu) { pilha.Pop(); continue; }
                object y = atual.Current;
                if (y is IEnumerator aninhada && !(y is CustomYieldInstruction)) { pilha.Push(aninhada); continue; }
                if (y is WaitForSeconds w) ate = Time.time + w.segundos;
                espera = y;
                if (y is CustomYieldInstruction c && !c.keepWaiting) { espera = null; }
                return;
            }
            Terminar();
        }

        void Terminar() { terminou = true; dono?.rotinas.Remove(this); }
    }

    public static class Application
    {
        static string temporario;
        public static string temporaryCachePath
        {
            get
            {
                if (temporario == null) temporario = Path.Combine(Path.GetTempPath(), "unity-cache-" + Environment.ProcessId);
                Directory.CreateDirectory(temporario);
                return temporario;
            }
        }
        public static string persistentDataPath => temporaryCachePath;
        public static string dataPath => AppContext.BaseDirectory;
        public static bool isPlaying => true;
        public static string version => "1.0";
        public static void Quit() => Motor.Sair();
        public static event Action quitting;
        internal static void AvisarSaida() => quitting?.Invoke();
    }

    /// <summary>
    /// The host's frame loop. Each Quadro advances the clock, runs Start and Update on active
    /// behaviours, steps their coroutines, then calls OnGUI.
    /// </summary>
    public static class Motor
    {
        /// <summary>Runs one frame of dt seconds.</summary>
        public static void Quadro(float dt = 1f / 60f)
        {
            Time.unscaledDeltaTime = dt;
            Time.deltaTime = dt * Time.timeScale;
            Time.realtimeSinceStartup += dt;
            Time.unscaledTime += dt;
            Time.time += Time.deltaTime;
            Time.frameCount++;
            var ativos = Ativos();
            foreach (var b in ativos)
                if (b && b.isActiveAndEnabled && !b.iniciado) { b.iniciado = true; Mensagens.Chamar(b, "Start"); }
            foreach (var b in ativos) if (b && b.isActiveAndEnabled) Mensagens.Chamar(b, "Update");
            foreach (var b in ativos)
                if (b && b is MonoBehaviour m)
                    foreach (var c in m.rotinas.ToList()) c.Passo();
            foreach (var b in ativos) if (b && b.isActiveAndEnabled) Mensagens.Chamar(b, "LateUpdate");
            foreach (var b in ativos) if (b && b.isActiveAndEnabled) Mensagens.Chamar(b, "OnGUI");
        }

        /// <summary>Runs frames of dt seconds until the given seconds of the loop's clock have passed.</summary>
        public static void Rodar(float segundos, float dt = 1f / 60f)
        {
            for (float t = 0; t < segundos; t += dt) Quadro(dt);
        }

        /// <summary>Runs frames until the condition holds or the seconds pass; true when it held.</summary>
        public static bool RodarAte(Func<bool> condicao, float segundos, float dt = 1f / 60f)
        {
            for (float t = 0; t < segundos; t += dt)
            {
                if (condicao()) return true;
                Quadro(dt);
            }
            return condicao();
        }

        /// <summary>Raises SceneManager.sceneLoaded for a scene of that name.</summary>
        public static void CarregarCena(string nome) => SceneManager.Carregou(new Scene(nome), LoadSceneMode.Single);

        /// <summary>What Application.Quit does: every behaviour gets OnApplicationQuit.</summary>
        public static void Sair()
        {
            Application.AvisarSaida();
            foreach (var b in Object.Todos<MonoBehaviour>().Where(b => !b.ehAssetInterno)) Mensagens.Chamar(b, "OnApplicationQuit");
        }

        static List<Behaviour> Ativos()
            => Object.Todos<Behaviour>().Where(b => !b.ehAssetInterno && b.gameObject != null && b.gameObject.activeInHierarchy).ToList();
    }
}
