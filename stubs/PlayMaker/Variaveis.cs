// Stand-in for the game's PlayMaker state-machine plug-in (HutongGames.PlayMaker): variables,
// a machine's variable set, the global variables and the PlayMakerFSM component.
using System;
using System.Linq;
using HutongGames.PlayMaker;
using UnityEngine;

namespace HutongGames.PlayMaker
{
    [Serializable]
    public abstract class NamedVariable
    {
        string nome = "";
        public string Name { get => nome; set => nome = value ?? ""; }
        public bool UseVariable { get; set; }
        public void SetName(string name) { Name = name; }
        public override string ToString() => Name;
    }

    [Serializable]
    public class FsmInt : NamedVariable
    {
        public FsmInt() { }
        public FsmInt(string name) { Name = name; }
        public int Value;
        public static implicit operator FsmInt(int v) => new FsmInt { Value = v };
    }

    [Serializable]
    public class FsmBool : NamedVariable
    {
        public FsmBool() { }
        public FsmBool(string name) { Name = name; }
        public bool Value;
        public static implicit operator FsmBool(bool v) => new FsmBool { Value = v };
    }

    [Serializable]
    public class FsmFloat : NamedVariable
    {
        public FsmFloat() { }
        public FsmFloat(string name) { Name = name; }
        public float Value;
    }

    [Serializable]
    public class FsmString : NamedVariable
    {
        public FsmString() { }
        public FsmString(string name) { Name = name; }
        public string Value = "";
    }

    [Serializable]
    public class FsmGameObject : NamedVariable
    {
        public FsmGameObject() { }
        public FsmGameObject(string name) { Name = name; }
        public GameObject Value;
    }

    [Serializable]
    public class FsmVariables
    {
        public FsmInt[] IntVariables = new FsmInt[0];
        public FsmBool[] BoolVariables = new FsmBool[0];

        public static FsmVariables GlobalVariables => PlayMakerGlobals.Instance.Variables;

        public FsmInt FindFsmInt(string name) => IntVariables?.FirstOrDefault(v => v != null && v.Name == name);
        public FsmBool FindFsmBool(string name) => BoolVariables?.FirstOrDefault(v => v != null && v.Name == name);
        /// <summary>The variable of that name, or a new one that belongs to no set.</summary>
        public FsmInt GetFsmInt(string name) => FindFsmInt(name) ?? new FsmInt(name);
        public FsmBool GetFsmBool(string name) => FindFsmBool(name) ?? new FsmBool(name);
        /// <summary>
        /// Looks only through the int and bool sets, ints first; PlayMaker's FsmVariables also
        /// holds floats, strings, game objects and more, and its FindVariable searches all of them.
        /// </summary>
        public NamedVariable FindVariable(string name) => (NamedVariable)FindFsmInt(name) ?? FindFsmBool(name);
        public void Init() { }
    }
}

public class PlayMakerGlobals : ScriptableObject
{
    static PlayMakerGlobals instancia;
    public static PlayMakerGlobals Instance => instancia ?? (instancia = CreateInstance<PlayMakerGlobals>());
    public FsmVariables Variables = new FsmVariables();
}

/// <summary>The component that runs one machine: it starts it on Start and takes events by name.</summary>
public class PlayMakerFSM : MonoBehaviour
{
    Fsm fsm = new Fsm();
    object fsmTemplate;

    public Fsm Fsm { get { if (fsm.Owner == null) fsm.Owner = this; return fsm; } }
    public string FsmName { get => Fsm.Name; set => Fsm.Name = value; }
    public string ActiveStateName => Fsm.ActiveStateName;

    void Start() => Fsm.Start();
    public void SendEvent(string eventName) => Fsm.Event(eventName);
}
