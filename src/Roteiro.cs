/*
 * Replaces the whole graph of a PlayMaker FSM from a declaration. Callers add states with E, chain
 * their exits with Vai or Depois, add global transitions and int or bool variables, and then call
 * Aplicar once with the name of the start state. Aplicar writes everything onto the wrapped
 * component's Fsm and declares every event name used by exits, globals or actions. It then logs
 * any start state or transition target that was never declared. States keep their declaration
 * order, which also sets their positions in the editor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using HutongGames.PlayMaker;
using BepInEx.Logging;
using FFG.JIME;
using UnityEngine;

namespace JiMEHistorias
{
    /// <summary>
    /// Monta uma maquina de estados PlayMaker a partir de estados declarados e a
    /// aplica sobre uma FSM existente.
    /// </summary>
    public class Roteiro
    {
        /// <summary>
        /// A declared state holds its name, its actions and its ordered (event, target) exits; the
        /// chaining methods return the same state so that exits can be added in one expression.
        /// </summary>
        public class Estado
        {
            public string Nome;
            public FsmStateAction[] Acoes;
            public readonly List<(string, string)> Saidas = new List<(string, string)>();
            public Estado Vai(string ev, string destino) { Saidas.Add((ev, destino)); return this; }
            /// <summary>
            /// FINISHED is the event PlayMaker sends when a state's actions are done.
            /// </summary>
            public Estado Depois(string destino) => Vai("FINISHED", destino);
        }

        readonly PlayMakerFSM pm;
        readonly List<Estado> estados = new List<Estado>();
        readonly List<(string, string)> globais = new List<(string, string)>();
        readonly List<FsmInt> ints = new List<FsmInt>();
        readonly List<FsmBool> bools = new List<FsmBool>();

        public Roteiro(PlayMakerFSM pm) { this.pm = pm; }
        /// <summary>
        /// Throws when no state has been declared yet.
        /// </summary>
        public Estado Ultimo => estados[estados.Count - 1];

        /// <summary>
        /// Retargets every exit of the named state that uses the event; First throws when no state
        /// has that name, and an event with no matching exit changes nothing.
        /// </summary>
        public void RedirecionarSaida(string estado, string ev, string novoDestino)
        {
            var e = estados.First(x => x.Nome == estado);
            for (int i = 0; i < e.Saidas.Count; i++)
                if (e.Saidas[i].Item1 == ev) e.Saidas[i] = (ev, novoDestino);
        }

        public Estado E(string nome, params FsmStateAction[] acoes)
        { var e = new Estado { Nome = nome, Acoes = acoes }; estados.Add(e); return e; }
        public Roteiro Global(string ev, string destino)
        { globais.Add((ev, destino)); return this; }
        /// <summary>
        /// The int and bool variables collected here become the FSM's only variables when Aplicar
        /// replaces its variable set.
        /// </summary>
        public Roteiro Int(string nome, int valor = 0) { ints.Add(new FsmInt(nome) { Value = valor }); return this; }
        public Roteiro Bool(string nome, bool valor = false) { bools.Add(new FsmBool(nome) { Value = valor }); return this; }

        // Substitui estados, eventos, transicoes e variaveis da FSM, com todos os eventos
        // usados marcados como globais, e salva as acoes de cada estado.
        public void Aplicar(string inicio)
        {
            Traverse.Create(pm).Field("fsmTemplate").SetValue(null);
            var fsm = pm.Fsm;
            // FINISHED is always declared, even if no exit uses it.
            var nomes = new HashSet<string> { "FINISHED" };
            foreach (var (ev, _) in globais) nomes.Add(ev);
            foreach (var e in estados) foreach (var (ev, _) in e.Saidas) nomes.Add(ev);
            // Events that actions send are found by walking their fields, so they are declared and
            // handled like the others.
            foreach (var e in estados) foreach (var a in e.Acoes) ColetarEventos(a, nomes, 0);
            // System events keep their status, and every other event is marked global.
            var eventos = nomes.Select(n => { var ev = FsmEvent.GetFsmEvent(n); if (!ev.IsSystemEvent) ev.IsGlobal = true; return ev; }).ToArray();
            var states = new List<FsmState>();
            int k = 0;
            foreach (var e in estados)
            {
                // States are stacked 60 units apart in declaration order, so the third state sits
                // at y = 220.
                var st = new FsmState(fsm) { Name = e.Nome, Position = new Rect(200, 100 + 60 * k++, 160, 16) };
                // Targets are stored as names only; their existence is checked afterwards by
                // ValidarDestinos.
                st.Transitions = e.Saidas.Select(s => new FsmTransition { FsmEvent = FsmEvent.GetFsmEvent(s.Item1), ToState = s.Item2 }).ToArray();
                states.Add(st);
            }
            fsm.States = states.ToArray();
            fsm.Events = eventos;
            fsm.GlobalTransitions = globais.Select(g => new FsmTransition { FsmEvent = FsmEvent.GetFsmEvent(g.Item1), ToState = g.Item2 }).ToArray();
            fsm.Variables = new FsmVariables { IntVariables = ints.ToArray(), BoolVariables = bools.ToArray() };
            fsm.StartState = inicio;
            Traverse.Create(fsm).Field("preprocessed").SetValue(false);   // garante o Preprocess quando o OnEnable rodar
            // Actions are attached after states, events and variables are in place, and
            // SaveActions then stores them on each state.
            for (int i = 0; i < estados.Count; i++)
            {
                states[i].Actions = estados[i].Acoes;
                states[i].SaveActions();
            }
            ValidarDestinos(inicio);
        }

        // Registra no log o estado inicial e os destinos de transicao que nao existem.
        void ValidarDestinos(string inicio)
        {
            // This only logs, because the FSM has already been replaced by the time any error is
            // reported.
            var nomes = new HashSet<string>(estados.Select(e => e.Nome));
            if (!nomes.Contains(inicio))
                Plugin.Log.LogError($"[{pm.name}] estado inicial inexistente: {inicio}");
            foreach (var g in globais)
                if (!nomes.Contains(g.Item2))
                    Plugin.Log.LogError($"[{pm.name}] global {g.Item1} -> estado inexistente {g.Item2}");
            foreach (var e in estados)
                foreach (var s in e.Saidas)
                    if (!nomes.Contains(s.Item2))
                        Plugin.Log.LogError($"[{pm.name}] {e.Nome} --{s.Item1}--> estado inexistente {s.Item2}");
        }

        /// <summary>
        /// Searches for FsmEvent values down to depth 4: arrays are walked item by item, and
        /// primitives, strings, Unity objects and FSM variables are skipped. Other objects are
        /// walked through their public instance fields, so an event in a struct held in an array
        /// field of an action is found at depth 3.
        /// </summary>
        static void ColetarEventos(object o, HashSet<string> nomes, int nivel)
        {
            if (o == null || nivel > 4) return;
            if (o is FsmEvent ev)
            {
                if (!string.IsNullOrEmpty(ev.Name)) nomes.Add(ev.Name);
                return;
            }
            if (o is Array arr)
            {
                foreach (var item in arr) ColetarEventos(item, nomes, nivel + 1);
                return;
            }
            Type tipo = o.GetType();
            if (tipo.IsPrimitive || o is string || o is UnityEngine.Object || o is NamedVariable) return;
            foreach (var campo in tipo.GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public))
                ColetarEventos(campo.GetValue(o), nomes, nivel + 1);
        }
    }
}
