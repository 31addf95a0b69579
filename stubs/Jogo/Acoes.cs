// Stand-in for the game itself: its PlayMaker actions. Message actions show their text on the
// game's message popup from OnEnter (BeginDisplayMessage, then PerformAction) and finish when the
// player answers; board actions do their plain work on the live adventure and finish.
using System;
using System.Linq;
using FFG.Common;
using HutongGames.PlayMaker;
using UnityEngine;

namespace FFG.Common.Actions
{
    [Serializable] public class FinishProcessingEvent : FsmStateAction { public override void OnEnter() => Finish(); }

    [Serializable]
    public class HideThisNode : FsmStateAction
    {
        public override void OnEnter() { Owner?.SetActive(false); Finish(); }
    }

    [Serializable]
    public class RevealNode : FsmStateAction
    {
        public FsmBool Highlight, Animate;
        public override void OnEnter() { Owner?.SetActive(true); Finish(); }
    }
}

namespace FFG.JIME.Actions
{
    [Serializable]
    public abstract class DisplayMessageBase : FsmStateAction
    {
        public IA_LocalizationPacket Message;
        [NonSerialized] protected MessagePopup _popup;

        public override void OnEnter()
        {
            BeginDisplayMessage(null);
            PerformAction();
            if (_popup != null && Active && !Finished) _popup.StartCoroutine(Retomar());
        }

        /// <summary>A message closed while its action still waits for an answer is shown again.</summary>
        System.Collections.IEnumerator Retomar()
        {
            var popup = _popup;
            while (Active && !Finished)
            {
                if (!popup.IsShowingMessage) PerformAction();
                yield return null;
            }
        }

        protected void BeginDisplayMessage(FsmGameObject source)
        {
            _popup = UI_Game.Instance?.MessageDialog;
            Message?.ResolveArguments();
        }

        PopupOptions GetPopupOptions() => new PopupOptions { Target = Owner };

        protected PopupOptions Opcoes() => GetPopupOptions();

        public abstract void PerformAction();
    }

    [Serializable]
    public class DisplayMessage : DisplayMessageBase
    {
        public FsmGameObject MessageSource;
        public override void OnEnter() { base.OnEnter(); }
        public override void PerformAction()
        {
            if (_popup == null) { Finish(); return; }
            _popup.ShowNormalMessage(Message, Opcoes(), Finish);
        }
    }

    [Serializable]
    public class DisplayMessageMultipleChoice : DisplayMessageBase
    {
        public MessageChoiceItem[] Choices;
        public MessageChoiceItem CancelChoice;
        public override void PerformAction()
        {
            if (_popup == null) { Finish(); return; }
            _popup.ShowMultipleChoiceMessage(Message, Opcoes(), Choices, CancelChoice, OnChoice, null);
        }
        void OnChoice(MessageChoiceItem item)
        {
            _popup.Close();
            if (item?.Event != null) Fsm.Event(item.Event);
            Finish();
        }
    }

    [Serializable]
    public class DisplayMessageCancelConfirm : DisplayMessageBase
    {
        public LocalizationPacket ConfirmLabel, CancelLabel;
        public override void PerformAction()
        {
            if (_popup == null) { Finish(); return; }
            _popup.ShowConfirmCancelMessage(Message, ConfirmLabel, CancelLabel, Opcoes(), OnDecision);
        }
        void OnDecision(bool confirmed)
        {
            _popup.Close();
            Fsm.Event(confirmed ? "CONFIRM" : "CANCEL");
            Finish();
        }
    }

    /// <summary>The player counts successes; the first result pair whose Sum reaches the count decides.</summary>
    [Serializable]
    public class DisplayMessageChallenge : DisplayMessageBase
    {
        [Serializable] public class ChallengeResultPairs { public FsmInt Sum; public FsmEvent Event; }
        public FsmInt Sum;
        public ChallengeResultPairs[] ResultPairs;
        public override void PerformAction()
        {
            if (_popup == null) { Finish(); return; }
            Sum.Value = 0;
            _popup.ShowChallengeMessage(Message, Opcoes(), true, OnResult, OnValueChanged);
        }
        void OnValueChanged(int delta) => Sum.Value = Math.Max(0, Sum.Value + delta);
        void OnResult(bool confirmed)
        {
            _popup.Close();
            var par = ResultPairs.FirstOrDefault(p => Sum.Value <= p.Sum.Value) ?? ResultPairs.LastOrDefault();
            if (par != null) Fsm.Event(par.Event);
            Finish();
        }
    }

    [Serializable]
    public class DisplayMessagePlayerChoice : DisplayMessageBase
    {
        public FsmInt PlayerIndex;
        public FsmBool CanSkip;
        public override void PerformAction()
        {
            if (_popup == null) { Finish(); return; }
            var herois = GameData.Instance?.Players ?? new System.Collections.Generic.List<Hero>();
            var escolhas = herois.Select(h => new MessageChoiceItem { Localization = new LocalizationPacket(h.Model?.NameKey) }).ToArray();
            _popup.ShowMultipleChoiceMessage(Message, Opcoes(), escolhas, null, item =>
            {
                _popup.Close();
                PlayerIndex.Value = Array.IndexOf(escolhas, item);
                Finish();
            }, null);
        }
    }

    [Serializable]
    public class SetObjective : FsmStateAction
    {
        public IA_LocalizationPacket Message;
        public static string Atual;
        public override void OnEnter() { Atual = Message?.Key; Finish(); }
    }

    internal static class Tabuleiro
    {
        internal static Tile Peca(int hash) => GameController.Instance?.GameMap?.Sections
            .SelectMany(s => s.Tiles).FirstOrDefault(t => t != null && t.Model != null && t.Model.HashId == hash);
    }

    [Serializable]
    public class GetStartTileId : FsmStateAction
    {
        public FsmInt storeValue;
        public override void OnEnter()
        {
            var t = GameController.Instance?.GameMap?.GetSection(0)?.Tiles.FirstOrDefault();
            storeValue.Value = t?.Model?.HashId ?? -1;
            Finish();
        }
    }

    [Serializable]
    public class GetTileId : FsmStateAction
    {
        public FsmBool Self;
        public FsmInt storeValue;
        public override void OnEnter()
        {
            var t = Owner?.GetComponentInParent<Tile>();
            storeValue.Value = t?.Model?.HashId ?? -1;
            Finish();
        }
    }

    [Serializable]
    public class RevealTile : FsmStateAction
    {
        public FsmInt TileId;
        public FsmBool FocusCamera, SpecifyGameObject;
        public override void OnEnter() { var t = Tabuleiro.Peca(TileId.Value); if (t != null) t.IsVisible = true; Finish(); }
    }

    [Serializable]
    public class HighlightTileSpace : FsmStateAction
    {
        public FsmInt TileId, IndexSpace;
        public FsmBool FocusCamera, SpecifyIndex, SpecifyGameObject;
        public override void OnEnter() => Finish();
    }

    [Serializable]
    public class ExploreTile : FsmStateAction
    {
        public FsmInt TileId;
        public FsmBool SkipAdjacentSectionEvent, OverrideDefaultIntro, SkipIntro, NoInspiration, SkipOutro;
        public IA_LocalizationPacket MessageOverride;
        public static int Inspiracoes;

        public override void OnEnter()
        {
            var sabor = GetFlavorMessage();
            if (NoInspiration == null || !NoInspiration.Value) Inspiracoes++;
            var popup = UI_Game.Instance?.MessageDialog;
            if (popup != null && sabor != null) popup.ShowNormalMessage(sabor, default(PopupOptions), Finish);
            else Finish();
        }

        LocalizationPacket GetFlavorMessage()
        {
            if (MessageOverride != null && !string.IsNullOrEmpty(MessageOverride.Key)) return MessageOverride;
            var t = Tabuleiro.Peca(TileId?.Value ?? -1);
            var chaves = t == null ? null : t.OverrideDefaultExploreKeys ? t.ExploreKeyOverrides : t.Model?.DefaultExploreKeys;
            return chaves != null && chaves.Length > 0 ? new LocalizationPacket(chaves[0]) : null;
        }
    }

    [Serializable]
    public class IsTileExplored : FsmStateAction
    {
        public FsmInt TileId;
        public FsmBool SpecifyGameObject;
        public FsmEvent TrueEvent, FalseEvent;
        public override void OnEnter() { Fsm.Event(Tabuleiro.Peca(TileId.Value)?.IsVisible == true ? TrueEvent : FalseEvent); Finish(); }
    }

    [Serializable]
    public class SetSectionVisibility : FsmStateAction
    {
        public FsmInt SectionId;
        public FsmBool IsVisible;
        public FsmInt[] TileIdsToIgnore;
        public override void OnEnter()
        {
            var s = GameController.Instance?.GameMap?.GetSection(SectionId.Value);
            var adv = GameController.Instance?.CurrentAdventure;
            if (s != null && adv != null && IsVisible.Value)
                adv.StartCoroutine(adv.CoroutineRevealSection(s, (TileIdsToIgnore ?? new FsmInt[0]).Select(v => v.Value).ToList()));
            Finish();
        }
    }

    [Serializable]
    public class FocusCameraOnObjects : FsmStateAction
    {
        public FsmGameObject[] GameObjects;
        public FsmBool OverrideDefaults;
        public override void OnEnter() => Finish();
    }

    [Serializable]
    public class DifficultySwitch : FsmStateAction
    {
        public FsmEvent Normal, Hard, Adventure;
        public override void OnEnter()
        {
            var d = (GameDifficulty)(GameData.Game?.SerializedGame.CampaignDifficulty ?? 0);
            Fsm.Event(d == GameDifficulty.Hard ? Hard : d == GameDifficulty.Adventure ? Adventure : Normal);
            Finish();
        }
    }

    [Serializable]
    public class CheckHero : FsmStateAction
    {
        public HeroModel hero;
        public FsmEvent HeroInPlayEvent, HeroNotInPlayEvent;
        public FsmInt ResultIndex;
        public override void OnEnter()
        {
            int i = GameData.Instance?.Players.FindIndex(h => h.Model == hero) ?? -1;
            if (ResultIndex != null) ResultIndex.Value = i;
            Fsm.Event(i >= 0 ? HeroInPlayEvent : HeroNotInPlayEvent);
            Finish();
        }
    }

    [Serializable]
    public class AddThreatEvent : FsmStateAction
    {
        public FsmGameObject ThreatEvent;
        public override void OnEnter()
        {
            var ev = ThreatEvent?.Value?.GetComponent<FFG.JIME.ThreatEvent>();
            var adv = GameController.Instance?.CurrentAdventure;
            if (ev != null && adv != null && !adv.ActiveThreatEvents.Contains(ev)) adv.ActiveThreatEvents.Add(ev);
            Finish();
        }
    }

    [Serializable]
    public class SpawnRandomEnemyGroups : FsmStateAction
    {
        public IA_LocalizationPacket Message;
        public FsmInt Points;
        public PopupOptions.PopupCenterOn MessageLocation;
        public override void OnEnter() => Finish();
    }

    [Serializable]
    public class SpawnEnemyGroup : FsmStateAction
    {
        public IA_LocalizationPacket Message;
        public EnemyModel GroupToSpawn;
        public FsmBool SpecifySize, IgnoreCost, RandomBonuses;
        public FsmInt GroupSize, AdditionalPoints;
        public bool FocusCamera;
        public FsmGameObject Logic;

        public override void OnEnter()
        {
            var adv = GameController.Instance?.CurrentAdventure;
            if (adv != null && GroupToSpawn != null)
            {
                var g = new GameObject("Enemy_" + GroupToSpawn.name).AddComponent<EnemyGroup>();
                g.Model = GroupToSpawn;
                g.UnitStartCount = SpecifySize?.Value == true ? Math.Max(1, GroupSize?.Value ?? 1) : 1;
                g.Vida = Enumerable.Repeat(3, g.UnitStartCount).ToArray();
                adv.EnemiesInPlay.Add(g);
            }
            Finish();
        }
    }

    [Serializable]
    public class EnemyGroupRemoveAll : FsmStateAction
    {
        public override void OnEnter()
        {
            var adv = GameController.Instance?.CurrentAdventure;
            if (adv != null) { foreach (var g in adv.EnemiesInPlay) if (g != null) UnityEngine.Object.Destroy(g.gameObject); adv.EnemiesInPlay.Clear(); }
            Finish();
        }
    }

    [Serializable] public class AwardTitle : FsmStateAction { public TitleModel Title; public FsmInt PlayerIndex; public override void OnEnter() => Finish(); }

    [Serializable]
    public class AddItemToInventory : FsmStateAction
    {
        public ItemModel Item;
        public static readonly System.Collections.Generic.List<ItemModel> Inventario = new System.Collections.Generic.List<ItemModel>();
        public override void OnEnter() { if (Item != null) Inventario.Add(Item); Finish(); }
    }

    [Serializable] public class AwardXP : FsmStateAction { public FsmInt XP; public override void OnEnter() => Finish(); }
    [Serializable] public class AddLore : FsmStateAction { public FsmInt Lore; public override void OnEnter() => Finish(); }
    [Serializable] public class EndGame : FsmStateAction { public FsmBool Success; public override void OnEnter() => Finish(); }
    [Serializable] public class SetNextAdventure : FsmStateAction { public AdventureModel Adventure; public override void OnEnter() => Finish(); }
    [Serializable] public class ProceedToNextGame : FsmStateAction { public override void OnEnter() => Finish(); }
    [Serializable] public class EndCampaign : FsmStateAction { public FsmBool Victory; public override void OnEnter() => Finish(); }
}
