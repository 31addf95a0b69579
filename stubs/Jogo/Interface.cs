// Stand-in for the game itself: its screens. Each holds the children and fields the game reaches
// and does the plain thing its buttons do; the message popup keeps what it was shown with (text,
// labels, choices, callbacks) so the host can answer it as a player would.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HutongGames.PlayMaker;
using UnityEngine;

namespace FFG.JIME
{
    using FFG.Common;

    public struct PopupOptions
    {
        public enum PopupCenterOn { Screen, BattleToManager, Node, Tile }
        public PopupCenterOn CenterOn;
        public GameObject Target;
    }

    [Serializable]
    public class MessageChoiceItem
    {
        public LocalizationPacket Localization;
        public FsmEvent Event;
        public FsmBool Requirement;
    }

    public class MessagePopup : MonoBehaviour
    {
        public delegate void DecisionDelegate(bool decision);
        public delegate void ChoiceSelectedDelegate(MessageChoiceItem item);
        public delegate void ChallengeValueChangedDelegate(int delta);

        public bool IsShowingMessage { get; private set; }
        public LocalizationPacket Mensagem { get; private set; }
        public string Tipo { get; private set; }
        public List<LocalizationPacket> Rotulos { get; } = new List<LocalizationPacket>();
        public MessageChoiceItem[] Escolhas { get; private set; } = new MessageChoiceItem[0];
        public MessageChoiceItem Cancelar { get; private set; }
        DecisionDelegate decisao;
        ChoiceSelectedDelegate escolha;
        ChallengeValueChangedDelegate contador;
        Action fechou;

        void Mostrar(string tipo, LocalizationPacket texto)
        {
            Tipo = tipo; Mensagem = texto; IsShowingMessage = true;
            Rotulos.Clear(); Escolhas = new MessageChoiceItem[0]; Cancelar = null;
            decisao = null; escolha = null; contador = null; fechou = null;
            gameObject.SetActive(true);
        }

        public void ShowNormalMessage(LocalizationPacket messageText, PopupOptions options, Action onClose = null)
        { Mostrar("normal", messageText); fechou = onClose; }

        public void ShowAdditionalInformationMessage(LocalizationPacket messageText, PopupOptions options, Action onClose = null)
        { Mostrar("informacao", messageText); fechou = onClose; }

        public void ShowConfirmCancelMessage(LocalizationPacket messageText, LocalizationPacket confirmLabel,
            LocalizationPacket cancelLabel, PopupOptions options, DecisionDelegate callback)
        {
            Mostrar("confirmar", messageText);
            Rotulos.Add(confirmLabel); Rotulos.Add(cancelLabel);
            decisao = callback;
        }

        public void ShowMultipleChoiceMessage(LocalizationPacket messageText, PopupOptions options, MessageChoiceItem[] choices,
            MessageChoiceItem cancelChoice, ChoiceSelectedDelegate callback, Action onShown)
        {
            Mostrar("escolha", messageText);
            Escolhas = choices ?? new MessageChoiceItem[0]; Cancelar = cancelChoice;
            Rotulos.AddRange(Escolhas.Select(c => c?.Localization));
            escolha = callback;
            onShown?.Invoke();
        }

        public void ShowChallengeMessage(LocalizationPacket messageText, PopupOptions options, bool showSum,
            DecisionDelegate callback, ChallengeValueChangedDelegate valueChanged)
        {
            Mostrar("desafio", messageText);
            decisao = callback; contador = valueChanged;
        }

        public void Close(bool animate = true, Action onClosed = null)
        {
            IsShowingMessage = false;
            var f = fechou; fechou = null;
            f?.Invoke();
            onClosed?.Invoke();
        }

        // O lado do jogador: os botões do popup
        public void Decidir(bool sim) { var d = decisao; d?.Invoke(sim); }
        public void Escolher(int indice) { var e = escolha; e?.Invoke(indice < 0 ? Cancelar : Escolhas[indice]); }
        public void Contar(int delta) => contador?.Invoke(delta);
        public void Ok() => Close();
    }

    public class TitleScreenController : MonoBehaviour
    {
        public bool ButtonsInteractable { get; set; } = true;
    }

    [Serializable] public class GameSetupDataModel { public int CampaignId = -1; public string PartyName; public int Difficulty; }

    public class CampaignSelectController : MonoBehaviour { public CampaignModel SelectedCampaign; }

    public class GameSetupController : MonoBehaviour
    {
        public GameSetupDataModel DataModel = new GameSetupDataModel();
        public CampaignSelectController CampaignSelectController;
        public HeroSelectController HeroSelectController;
        public string Etapa = "campanha";

        public void CampaignMenuInput(bool forward)
        {
            if (forward && CampaignSelectController?.SelectedCampaign != null) DataModel.CampaignId = CampaignSelectController.SelectedCampaign.Id;
            Etapa = forward ? "dificuldade" : "titulo";
        }
        public void DifficultyInput(bool forward) { Etapa = forward ? "herois" : "campanha"; if (forward) HeroSelectController?.Mostrar(); }
        public void HeroMenuInput(bool forward) => Etapa = forward ? "itens" : "dificuldade";
        public void StartingItemInput(bool forward) => Etapa = forward ? "nome" : "herois";
        public void PartyNameInput(bool forward) => Etapa = forward && !string.IsNullOrEmpty(DataModel.PartyName) ? "comecar" : "nome";
    }

    public class MenuTransitioner : MonoBehaviour
    {
        public GameSetupController GameSetup;
        public void DisplaySetupMenu() { GameSetup.gameObject.SetActive(true); GameSetup.Etapa = "campanha"; }
    }

    public class HeroSelectionSlot : MonoBehaviour
    {
        public HeroModel Model;
        public UITexture HeroPortrait;
        public UILabel LabelName;
        public HeroSelectController Controller;
        public bool Selected;

        public void Show()
        {
            if (Model == null) return;
            HeroPortrait.mainTexture = Model.Portrait?.Asset;
            LabelName.text = Localization.Get(Model.NameKey);
            gameObject.SetActive(true);
        }
        public void OnClicked() => Controller?.OnSelectionSlotSelected(this);
        void OnClick() => OnClicked();
    }

    public class HeroSelectController : MonoBehaviour
    {
        [SerializeField] List<HeroSelectionSlot> HeroSelectionSlots = new List<HeroSelectionSlot>();
        public List<HeroModel> Selecionados { get; } = new List<HeroModel>();

        /// <summary>Fills one slot per hero of the collection and shows it.</summary>
        public void Mostrar()
        {
            var herois = UserCollectionManager.GetHeroes(true);
            for (int i = 0; i < HeroSelectionSlots.Count; i++)
            {
                HeroSelectionSlots[i].Model = i < herois.Count ? herois[i] : null;
                HeroSelectionSlots[i].Controller = this;
                HeroSelectionSlots[i].Show();
            }
        }

        public void OnSelectionSlotSelected(HeroSelectionSlot newHero)
        {
            if (newHero?.Model == null) return;
            newHero.Selected = !newHero.Selected;
            if (newHero.Selected) Selecionados.Add(newHero.Model); else Selecionados.Remove(newHero.Model);
        }
    }

    public class FFG_UIPopupList : UIPopupList { }

    public class UIOptionsPage : MonoBehaviour
    {
        [SerializeField] UIGrid GridAllOptions;
        [SerializeField] FFG_UIPopupList PopupFontSize;
        [SerializeField] UILabel LabelSelectedFontSize;
        [SerializeField] UIToggle ToggleVoiceover;
        [SerializeField] UIToggle ToggleClassicBattleboard;

        public void Show()
        {
            gameObject.SetActive(true);
            if (ToggleVoiceover != null) ToggleVoiceover.Set(AudioController.Instance?.IsVoiceoverON ?? true, false);
            GridAllOptions?.Reposition();
        }
        public void Hide() => gameObject.SetActive(false);
    }

    public class SlidingElement : MonoBehaviour
    {
        public IEnumerator CoroutineKnockingAnimation(bool instant)
        {
            gameObject.SetActive(true);
            var tw = GetComponent<TweenPosition>();
            if (tw != null) transform.localPosition = tw.from;
            yield return SlideElement(tw != null ? tw.to - tw.from : Vector3.zero, 0.3f, instant, false);
        }
        public IEnumerator CoroutineSlideOut(bool instant, bool deactivate)
            => SlideElement(new Vector3(0f, -400f, 0f), 0.4f, instant, deactivate);

        IEnumerator SlideElement(Vector3 offset, float duration, bool instant, bool deactivate)
        {
            Vector3 inicio = transform.localPosition, fim = inicio + offset;
            for (float t = 0; !instant && t < duration; t += Time.unscaledDeltaTime)
            {
                transform.localPosition = Vector3.Lerp(inicio, fim, t / duration);
                yield return null;
            }
            transform.localPosition = fim;
            if (deactivate) gameObject.SetActive(false);
        }
    }

    public class DifficultyToggle : MonoBehaviour
    {
        public bool Value;
        public bool IsAnimating;
        public SlidingElement Slider;
        public GameObject EffectsParent;
        public GameDifficulty Difficulty;
    }

    public class CampaignDifficultySelection : MonoBehaviour
    {
        public DifficultyToggle NormalDiff, HardDiff, AdventureDiff;
        public UILabel LabelDifficulty, LabelDescription;
        public GameObject ButtonContinue;
        public GameDifficulty SelectedDifficulty;

        public void SelectNormal() => Selecionar(NormalDiff, GameDifficulty.Normal);
        public void SelectHard() => Selecionar(HardDiff, GameDifficulty.Hard);
        public void SelectAdventure() => Selecionar(AdventureDiff, GameDifficulty.Adventure);

        void Selecionar(DifficultyToggle t, GameDifficulty d)
        {
            foreach (var o in new[] { NormalDiff, HardDiff, AdventureDiff }) if (o != t && o.Value) UnselectDifficulty(o, false);
            t.Value = true;
            SelectedDifficulty = d;
            LabelDifficulty.text = Localization.Get("UI_DIFFICULTY_" + d.ToString().ToUpperInvariant());
            UpdateToggle(t);
            UpdateContinueButtonState();
        }

        public void UnselectDifficulty(DifficultyToggle toggle, bool updateButton)
        {
            toggle.Value = false;
            UpdateToggle(toggle);
            if (updateButton) UpdateContinueButtonState();
        }

        void UpdateToggle(DifficultyToggle toggle)
        {
            if (toggle.EffectsParent != null) toggle.EffectsParent.SetActive(toggle.Value);
        }

        void UpdateContinueButtonState()
        {
            var b = ButtonContinue.GetComponent<UIButton>();
            if (b != null) b.isEnabled = NormalDiff.Value || HardDiff.Value || AdventureDiff.Value;
        }

        public IEnumerator CoroutineShow()
        {
            gameObject.SetActive(true);
            foreach (var t in new[] { NormalDiff, HardDiff, AdventureDiff })
                yield return t.Slider.CoroutineKnockingAnimation(false);
            UpdateContinueButtonState();
        }

        public IEnumerator CoroutineHide()
        {
            foreach (var t in new[] { NormalDiff, HardDiff, AdventureDiff })
                yield return t.Slider.CoroutineSlideOut(false, true);
            gameObject.SetActive(false);
        }
    }

    public class SaveSlot : MonoBehaviour
    {
        public int SlotIndex;
        public UILocalize LabelDifficulty;

        public void LoadModel(SerializedGame model)
        {
            if (model == null || LabelDifficulty == null) return;
            LabelDifficulty.UpdateLocalization("UI_DIFFICULTY_" + ((GameDifficulty)model.CampaignDifficulty).ToString().ToUpperInvariant());
        }
    }

    public static class UILocalizeExtension
    {
        public static void UpdateLocalization(this UILocalize l, string key) { l.key = key; l.value = Localization.Get(key); }
    }

    public class SavedGameController : MonoBehaviour
    {
        public List<SaveSlot> Slots = new List<SaveSlot>();
        [SerializeField] SaveSlot _slotToDelete;

        /// <summary>Shows one slot per numbered save folder.</summary>
        public void LoadPage()
        {
            var dir = SaveLoadUtility.GetSaveGamesDir();
            foreach (var s in Slots) if (s != null) Destroy(s.gameObject);
            Slots.Clear();
            if (!System.IO.Directory.Exists(dir)) return;
            foreach (var d in System.IO.Directory.GetDirectories(dir).OrderBy(x => x))
                if (int.TryParse(System.IO.Path.GetFileName(d), out int i) && System.IO.File.Exists(SaveLoadUtility.GetFilePath(i, false)))
                {
                    var s = NGUITools.AddChild(gameObject).AddComponent<SaveSlot>();
                    s.SlotIndex = i;
                    s.LabelDifficulty = NGUITools.AddChild(s.gameObject).AddComponent<UILabel>().gameObject.AddComponent<UILocalize>();
                    s.LoadModel(IOUtility.ReadJsonFromFile<SerializedGame>(SaveLoadUtility.GetFilePath(i, false)));
                    Slots.Add(s);
                }
        }

        public void DeleteSlot(SaveSlot slot) => _slotToDelete = slot;

        public void OnDeleteConfirmed()
        {
            if (_slotToDelete == null) return;
            var dir = System.IO.Path.Combine(SaveLoadUtility.GetSaveGamesDir(), _slotToDelete.SlotIndex.ToString());
            if (System.IO.Directory.Exists(dir)) System.IO.Directory.Delete(dir, true);
            _slotToDelete = null;
        }
    }

    public class RestHeroView : MonoBehaviour { public Hero Hero; }

    public class UIRestScene : MonoBehaviour
    {
        public RestHeroView[] HeroViews = new RestHeroView[0];
        public int Recargas { get; private set; }

        /// <summary>Shows each hero of the party on its card: portrait, name and role.</summary>
        public void LoadHeroes()
        {
            var jogo = GameData.Instance;
            for (int i = 0; i < HeroViews.Length; i++)
            {
                var v = HeroViews[i];
                var h = jogo != null && i < jogo.Players.Count ? jogo.Players[i] : null;
                v.Hero = h;
                v.gameObject.SetActive(h != null);
                if (h == null) continue;
                var tx = v.GetComponent<UITexture>();
                if (tx != null) tx.mainTexture = h.Model?.Icon?.Asset;
                var nome = v.transform.Find("Label_HeroName")?.GetComponent<UILabel>();
                if (nome != null) nome.text = Localization.Get(h.Model?.NameKey);
                var papel = v.transform.Find("Label_Role")?.GetComponent<UILabel>();
                if (papel != null) papel.text = Localization.Get(h.Role?.NameKey);
                v.transform.Find("Widget_XP")?.gameObject.SetActive(true);
            }
        }

        public void ResetScene()
        {
            Recargas++;
            GameData.Instance?.Initialize(GameData.Instance.SerializedGame);
            LoadHeroes();
        }
    }

    public class UIMapScene : MonoBehaviour
    {
        [SerializeField] AdventureModel[] _adventures = new AdventureModel[0];
        [SerializeField] int _selectedIndex;
        [SerializeField] bool isEpilogueVisible;
        public void OnContinueButtonClicked() { }
        public void Unload() { gameObject.SetActive(false); }
    }

    public class UIThreatMeter : MonoBehaviour
    {
        public int InfoAberta = -1;
        public void LoadThreatEventInfo(int index) { InfoAberta = index; }
        public void OnThreatInfoCloseButtonClicked() { InfoAberta = -1; }
    }

    public class UIHeroMenuDialog : MonoBehaviour
    {
        [SerializeField] LocalizationPacket _messageLastStand;
        public void PerformLastStand()
        {
            var popup = UI_Game.Instance?.MessageDialog;
            if (popup != null && _messageLastStand != null) popup.ShowNormalMessage(_messageLastStand, default(PopupOptions));
        }
    }

    public class EnemyHealthBar : MonoBehaviour
    {
        public UILabel LabelHealth, LabelArmor, LabelSorcery;
        public UISprite SpriteHealthValue, SpriteArmorValue, SpriteSorceryValue, SpriteLethalValue, SpriteSkullIcon;
        public UIGrid GridTicks;
    }

    public class EnemyInfoDialog : MonoBehaviour
    {
        [SerializeField] EnemyHealthBar[] _healthBars = new EnemyHealthBar[0];
        [SerializeField] EnemyGroup _enemyGroup;

        public void Load(EnemyGroup group)
        {
            _enemyGroup = group;
            for (int i = 0; i < _healthBars.Length; i++) UpdateHealthBar(i);
        }

        public void UpdateHealthBar(int unitIndex)
        {
            var b = _healthBars[unitIndex];
            bool tem = _enemyGroup != null && unitIndex < _enemyGroup.UnitStartCount;
            b.gameObject.SetActive(tem);
            if (!tem) return;
            b.LabelHealth.gameObject.SetActive(true);
            b.LabelHealth.text = _enemyGroup.GetUnitHealth(unitIndex).ToString();
            b.SpriteSkullIcon.gameObject.SetActive(_enemyGroup.GetUnitHealth(unitIndex) <= 0);
        }
    }

    public class UI_Game : SingletonBehaviour<UI_Game>
    {
        public MessagePopup MessageDialog, MessageDialogInterrupt, MessageDialogTutorialTitlesceen, MessageDialogEnemyActivation;
        public TitleScreenController TitleScreenController;
        public GameObject PanelTitlescreen;
        public UIRestScene PanelRestScene;
        public UITexture TextureLoadingScreen;

        public void SetLoadingScreenTexture(Sprite sprite)
        {
            if (TextureLoadingScreen != null) TextureLoadingScreen.mainTexture = sprite != null ? sprite.texture : null;
        }
    }
}
