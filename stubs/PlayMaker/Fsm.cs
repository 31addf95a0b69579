// Stand-in for the game's PlayMaker state-machine plug-in (HutongGames.PlayMaker): machines,
// states, transitions, events and variables. A machine starts at its start state; entering a
// state runs its actions in order, and when all of them have finished the FINISHED event is sent.
// Variables used by actions are linked by name to the machine's or the global ones at start.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace HutongGames.PlayMaker
{
    /// <summary>Events are shared by name; the same name always gives the same event.</summary>
    public class FsmEvent
    {
        static readonly Dictionary<string, FsmEvent> todos = new Dictionary<string, FsmEvent>();
        static readonly HashSet<string> doSistema = new HashSet<string> { "FINISHED", "START", "ENABLE", "DISABLE", "LEVEL LOADED" };

        public FsmEvent(string name) { Name = name; IsSystemEvent = doSistema.Contains(name); }
        public string Name { get; set; }
        public bool IsSystemEvent { get; set; }
        public bool IsGlobal { get; set; }
        public static FsmEvent Finished => GetFsmEvent("FINISHED");

        public static FsmEvent GetFsmEvent(string eventName)
        {
            if (eventName == null) return null;
            lock (todos)
            {
                if (!todos.TryGetValue(eventName, out var e)) todos[eventName] = e = new FsmEvent(eventName);
                return e;
            }
        }
        public override string ToString() => Name;
    }

    [Serializable]
    public class FsmTransition
    {
        public FsmEvent FsmEvent;
        public string ToState;
        public string EventName => FsmEvent?.Name;
    }

    [Serializable]
    public class FsmState
    {
        [NonSerialized] bool entrando;
        public FsmState(Fsm fsm) { Fsm = fsm; }
        public Fsm Fsm;
        public string Name;
        public Rect Position;
        public FsmTransition[] Transitions = new FsmTransition[0];
        public FsmStateAction[] Actions = new FsmStateAction[0];

        /// <summary>Stores the actions as the state's data; here they are kept as they are.</summary>
        public void SaveActions()
        {
            foreach (var a in Actions) if (a != null) { a.State = this; a.Fsm = Fsm; }
        }

        public void OnEnter()
        {
            entrando = true;
            try
            {
                foreach (var a in Actions)
                {
                    if (a == null) continue;
                    a.State = this; a.Fsm = Fsm; a.Finished = false; a.Active = true;
                }
                foreach (var a in Actions)
                {
                    if (a == null || !a.Enabled) continue;
                    a.OnEnter();
                    if (Fsm.ActiveState != this) return;
                }
            }
            finally { entrando = false; }
            VerificarFim();
        }

        public void OnExit()
        {
            foreach (var a in Actions) if (a != null && a.Active) { a.Active = false; a.OnExit(); }
        }

        internal void VerificarFim()
        {
            if (entrando || Fsm.ActiveState != this) return;
            if (Actions.All(a => a == null || !a.Enabled || a.Finished)) Fsm.Event(FsmEvent.Finished);
        }
    }

    [Serializable]
    public abstract class FsmStateAction
    {
        public bool Enabled = true;
        [NonSerialized] public bool Finished;
        [NonSerialized] public bool Active;
        public Fsm Fsm { get; set; }
        public FsmState State { get; set; }
        public GameObject Owner => Fsm?.GameObject;

        public virtual void Reset() { }
        public virtual void OnEnter() { }
        public virtual void OnExit() { }
        /// <summary>
        /// Nothing in this stub calls OnUpdate, so an action finishes only when it calls Finish
        /// itself; PlayMaker calls OnUpdate every frame on the active state's running actions.
        /// </summary>
        public virtual void OnUpdate() { }

        public void Finish()
        {
            Finished = true;
            Active = false;
            State?.VerificarFim();
        }
    }

    [Serializable]
    public class Fsm
    {
        public MonoBehaviour Owner;
        public string Name = "FSM";
        public string StartState;
        public FsmState[] States = new FsmState[0];
        public FsmEvent[] Events = new FsmEvent[0];
        public FsmTransition[] GlobalTransitions = new FsmTransition[0];
        public FsmVariables Variables = new FsmVariables();
        public int DataVersion = 2;
        bool preprocessed;
        [NonSerialized] FsmState ativo;
        [NonSerialized] bool parado;

        public GameObject GameObject => Owner != null ? Owner.gameObject : null;
        public FsmState ActiveState => ativo;
        public string ActiveStateName => ativo?.Name;
        public bool Finished => parado;
        public FsmState GetState(string name) => States.FirstOrDefault(s => s.Name == name);

        public void Preprocess()
        {
            foreach (var s in States) { s.Fsm = this; s.SaveActions(); }
            preprocessed = true;
        }

        /// <summary>Links the actions' variables by name and enters the start state.</summary>
        public void Start()
        {
            if (!preprocessed) Preprocess();
            foreach (var s in States) foreach (var a in s.Actions) if (a != null) Ligar(a, 0);
            parado = false;
            var inicio = GetState(StartState);
            if (inicio == null) return;
            ativo = inicio;
            inicio.OnEnter();
        }

        public void Stop()
        {
            ativo?.OnExit();
            ativo = null;
            parado = true;
        }

        public void Event(FsmEvent fsmEvent)
        {
            if (fsmEvent == null || parado) return;
            var t = GlobalTransitions.FirstOrDefault(g => g.FsmEvent?.Name == fsmEvent.Name)
                    ?? ativo?.Transitions.FirstOrDefault(g => g.FsmEvent?.Name == fsmEvent.Name);
            if (t == null) return;
            var destino = GetState(t.ToState);
            if (destino == null) return;
            ativo?.OnExit();
            ativo = destino;
            destino.OnEnter();
        }
        public void Event(string nome) => Event(FsmEvent.GetFsmEvent(nome));

        void Ligar(object o, int nivel)
        {
            if (o == null || nivel > 3) return;
            foreach (var f in o.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public))
            {
                var v = f.GetValue(o);
                if (v is NamedVariable nv) { var l = Achar(nv); if (l != null) f.SetValue(o, l); }
                else if (v is NamedVariable[] arr)
                    for (int i = 0; i < arr.Length; i++) { var l = Achar(arr[i]); if (l != null) arr[i] = l; }
                else if (v is Array itens) { foreach (var item in itens) if (item != null && item.GetType().IsSerializable && !(item is UnityEngine.Object)) Ligar(item, nivel + 1); }
                else if (v != null && !(v is string) && !(v is UnityEngine.Object) && v.GetType().IsClass && v.GetType().IsSerializable) Ligar(v, nivel + 1);
            }
        }

        NamedVariable Achar(NamedVariable v)
        {
            if (v == null || !v.UseVariable || string.IsNullOrEmpty(v.Name)) return null;
            var achada = Variables?.FindVariable(v.Name) ?? FsmVariables.GlobalVariables.FindVariable(v.Name);
            return achada != null && achada.GetType() == v.GetType() ? achada : null;
        }
    }

    public class FsmEventTarget
    {
        public enum EventTarget { Self, GameObject, GameObjectFSM, FSMComponent, BroadcastAll, HostFSM, SubFSMs }
        public EventTarget target;
        public FsmBool excludeSelf;
        public FsmBool sendToChildren;
    }
}
