// Stand-in for the game's PlayMaker state-machine plug-in (HutongGames.PlayMaker.Actions): the
// stock actions the mod's scripts use, each doing its plain work and finishing.
using System;
using System.Linq;
using UnityEngine;

namespace HutongGames.PlayMaker.Actions
{
    [Serializable]
    public class SetIntValue : FsmStateAction
    {
        public FsmInt intVariable, intValue;
        public bool everyFrame;
        /// <summary>
        /// everyFrame is ignored by every action here: each runs once on entering and finishes,
        /// where PlayMaker repeats everyFrame actions each frame without finishing.
        /// </summary>
        public override void OnEnter() { intVariable.Value = intValue.Value; Finish(); }
    }

    [Serializable]
    public class IntAdd : FsmStateAction
    {
        public FsmInt intVariable, add;
        public bool everyFrame;
        public override void OnEnter() { intVariable.Value += add.Value; Finish(); }
    }

    [Serializable]
    public class IntOperator : FsmStateAction
    {
        public enum Operation { Add, Subtract, Multiply, Divide, Min, Max }
        public FsmInt integer1, integer2, storeResult;
        public Operation operation;
        public bool everyFrame;
        public override void OnEnter()
        {
            int a = integer1.Value, b = integer2.Value;
            switch (operation)
            {
                case Operation.Add: storeResult.Value = a + b; break;
                case Operation.Subtract: storeResult.Value = a - b; break;
                case Operation.Multiply: storeResult.Value = a * b; break;
                case Operation.Divide: storeResult.Value = b == 0 ? 0 : a / b; break;
                case Operation.Min: storeResult.Value = Math.Min(a, b); break;
                case Operation.Max: storeResult.Value = Math.Max(a, b); break;
            }
            Finish();
        }
    }

    [Serializable]
    public class IntSwitch : FsmStateAction
    {
        public FsmInt intVariable;
        public FsmInt[] compareTo;
        public FsmEvent[] sendEvent;
        public bool everyFrame;
        public override void OnEnter()
        {
            for (int i = 0; i < compareTo.Length; i++)
                if (compareTo[i].Value == intVariable.Value) { Fsm.Event(sendEvent[i]); break; }
            Finish();
        }
    }

    [Serializable]
    public class IntCompare : FsmStateAction
    {
        public FsmInt integer1, integer2;
        public FsmEvent equal, lessThan, greaterThan;
        public bool everyFrame;
        public override void OnEnter()
        {
            int a = integer1.Value, b = integer2.Value;
            Fsm.Event(a == b ? equal : a < b ? lessThan : greaterThan);
            Finish();
        }
    }

    [Serializable]
    public class SetBoolValue : FsmStateAction
    {
        public FsmBool boolVariable, boolValue;
        public bool everyFrame;
        public override void OnEnter() { boolVariable.Value = boolValue.Value; Finish(); }
    }

    [Serializable]
    public class BoolTest : FsmStateAction
    {
        public FsmBool boolVariable;
        public FsmEvent isTrue, isFalse;
        public bool everyFrame;
        public override void OnEnter() { Fsm.Event(boolVariable.Value ? isTrue : isFalse); Finish(); }
    }

    [Serializable]
    public class RandomInt : FsmStateAction
    {
        static readonly System.Random sorteio = new System.Random();
        public FsmInt min, max, storeResult;
        public bool inclusiveMax;
        public FsmBool noRepeat;
        public override void OnEnter()
        {
            // noRepeat is ignored, so the same value can come twice in a row; PlayMaker's
            // RandomInt avoids giving the last value again.
            storeResult.Value = sorteio.Next(min.Value, inclusiveMax ? max.Value + 1 : max.Value);
            Finish();
        }
    }

    /// <summary>Sends the event by name to the machines of its target (all of them when broadcasting).</summary>
    [Serializable]
    public class SendEventByName : FsmStateAction
    {
        public FsmEventTarget eventTarget;
        public FsmString sendEvent;
        public FsmFloat delay;
        public bool everyFrame;
        public override void OnEnter()
        {
            var ev = FsmEvent.GetFsmEvent(sendEvent.Value);
            // delay is ignored, and only the Self and BroadcastAll targets send anything;
            // PlayMaker can delay the event and can also send it to a chosen object or machine.
            if (eventTarget == null || eventTarget.target == FsmEventTarget.EventTarget.Self) Fsm.Event(ev);
            else if (eventTarget.target == FsmEventTarget.EventTarget.BroadcastAll)
                foreach (var m in UnityEngine.Object.FindObjectsOfType<PlayMakerFSM>().ToList())
                    if (!(eventTarget.excludeSelf?.Value == true && m.Fsm == Fsm)) m.Fsm.Event(ev);
            Finish();
        }
    }

    [Serializable]
    public class FinishFSM : FsmStateAction
    {
        public override void OnEnter() { Finish(); Fsm.Stop(); }
    }
}
