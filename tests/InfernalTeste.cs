// The Infernal difficulty: its card on the difficulty screen (choice, golden Hard card, art and
// animation, export), and what it changes in a game saved on that difficulty.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using FFG.Common;
using FFG.JIME;
using FFG.JIME.Actions;
using HarmonyLib;
using HutongGames.PlayMaker;
using UnityEngine;
using Xunit;

namespace JiMEHistorias.Testes
{
    /// <summary>
    /// Both tests change global game state (PlayerPrefs, GameData, the static export flag), so each
    /// either clears that state before it starts or restores it in its finally block, to keep later
    /// tests from seeing these values.
    /// </summary>
    public class InfernalTeste
    {
        /// <summary>
        /// These are the two PlayerPrefs keys that the Infernal mode reads. The first test deletes
        /// both when it ends, and the second deletes both before it starts, so neither test depends
        /// on a value the other one left behind.
        /// </summary>
        const string PrefVida = "PREF_JIME_INFERNAL_OCULTAR_VIDA", PrefSucessos = "PREF_JIME_INFERNAL_OCULTAR_SUCESSOS";
        /// <summary>
        /// Every pixel of the card art is filled with this one colour. The animation checks compare
        /// pixels against it to tell art the light has changed from art that has been restored.
        /// </summary>
        static readonly Color32 Fundo = new Color32(40, 10, 10, 255);

        /// <summary>
        /// Writes a PNG of one flat colour into the given folder. Enumerable.Repeat fills all w*h
        /// pixels, so the 700 by 820 card becomes 574,000 identical pixels.
        /// </summary>
        static void Png(string pasta, string nome, int w, int h, Color32 cor)
        {
            var t = new Texture2D(w, h, TextureFormat.RGBA32, false);
            t.SetPixels32(Enumerable.Repeat(cor, w * h).ToArray());
            File.WriteAllBytes(Path.Combine(pasta, nome), t.EncodeToPNG());
        }

        /// <summary>
        /// Sends OnClick to the component's GameObject the way a UI click would. Every script on
        /// that object that has an OnClick method runs.
        /// </summary>
        static void Click(Component c) => c.gameObject.SendMessage("OnClick");

        [Fact]
        public void TelaDeDificuldadeGanhaOCardInfernal()
        {
            // The three images are written before Ambiente.Iniciar(pasta), so they already exist
            // in the folder the plug-in starts on.
            string pasta = Ambiente.PastaNova();
            Png(pasta, "card_infernal.png", 700, 820, Fundo);
            Png(pasta, "infernal_brilho.png", 8, 8, new Color32(255, 120, 40, 200));
            Png(pasta, "olho_infernal.png", 24, 24, new Color32(255, 220, 0, 255));
            Ambiente.Iniciar(pasta);
            Ambiente.AplicarPatches();
            // Resets Infernal's private static exportado flag. The export then runs again in this
            // test even if an earlier test in the same run already did it, and the final assertion
            // waits for that export.
            Traverse.Create(typeof(Infernal)).Field("exportado").SetValue(false);
            var tela = Conteudo.Dificuldade();
            // Shows the screen the way the game does. The added card is then waited for for up to
            // 2 seconds of frames.
            tela.StartCoroutine(tela.CoroutineShow());
            var card = tela.HardDiff.transform.parent.Find("InfernalDiff").GetComponent<DifficultyToggle>();
            Assert.True(Motor.RodarAte(() => card.gameObject.activeSelf, 2f));
            Motor.Rodar(1f);
            // The three cards sit 400 units apart: Normal at -400, Hard at 0 and Infernal at 400.
            Assert.Equal(new[] { -400f, 0f, 400f }, new[] { tela.NormalDiff, tela.HardDiff, card }.Select(c => c.transform.localPosition.x));
            Assert.EndsWith("_dourado", tela.HardDiff.transform.Find("BG").GetComponent<Renderer>().sharedMaterial.mainTexture.name);
            // The card's FlameSword effect is still off at this point, before the card is chosen.
            Assert.False(card.transform.Find("Effects/FlameSword").gameObject.activeSelf);
            try
            {
                // Setting the key to 0 first means the assertion two lines down shows that
                // choosing the card is what turns it on.
                PlayerPrefs.SetInt(PrefVida, 0);
                Click(card);
                // The Infernal choice is the difficulty value 3, the same number the second test
                // stores in CampaignDifficulty.
                Assert.Equal((GameDifficulty)3, tela.SelectedDifficulty);
                Assert.True(tela.ButtonContinue.GetComponent<UIButton>().isEnabled);
                Assert.True(FFGPlayerPrefs.GetBool(PrefVida, false));
                // The three cards act as one group: choosing any card turns the others off, in
                // either direction.
                Click(tela.NormalDiff);
                Assert.False(card.Value);
                Click(card);
                Assert.True(card.Value);
                Assert.False(tela.NormalDiff.Value);
                Click(tela.HardDiff);
                Assert.False(card.Value);
                Assert.Equal(GameDifficulty.Hard, tela.SelectedDifficulty);

                // A animacao: com a luz longe do olho, o olho pulsa e a arte volta onde a luz passou
                var anim = card.GetComponent<AnimacaoInfernal>();
                // Arte is the texture the animation draws into, and it is read back frame by frame
                // below.
                var arte = anim.Arte;
                // GetPixel counts rows from the bottom, so a row y measured from the top is read
                // at h-1-y. xTorre is the column halfway between TorreX0 and TorreX1.
                int h = arte.height, xTorre = (anim.TorreX0 + anim.TorreX1) / 2;
                Color fundo = Fundo;
                int acesa = -1;
                // Scans rows 300 to 449 of that column, waiting up to 3 seconds for any of them to
                // differ from Fundo. acesa keeps the first lit row, and stays -1 while no row is
                // lit.
                Assert.True(Motor.RodarAte(() => (acesa = Enumerable.Range(300, 150)
                    .FirstOrDefault(y => arte.GetPixel(xTorre, h - 1 - y) != fundo, -1)) >= 0, 3f));
                var olho = new HashSet<Color>();
                // Samples the eye's centre pixel over 36 frames. More than one distinct colour
                // means the eye changed while the light was elsewhere.
                for (int i = 0; i < 36; i++) { olho.Add(arte.GetPixel(anim.OlhoCX, h - 1 - anim.OlhoCY)); Motor.Quadro(); }
                Assert.True(olho.Count > 1);
                // After those frames the row found lit is back to Fundo, and the corner pixel at
                // (5, 5) is unchanged.
                Assert.Equal(fundo, arte.GetPixel(xTorre, h - 1 - acesa));
                Assert.Equal(fundo, arte.GetPixel(5, 5));

                string exportado = Path.Combine(pasta, "exportado");
                // The export goes into the exportado subfolder, and the wait only ends once
                // exactly one file matching dificil_BG_*.png is there.
                Assert.True(Motor.RodarAte(() => Directory.Exists(exportado) && Directory.GetFiles(exportado, "dificil_BG_*.png").Length == 1, 3f));
            }
            finally { PlayerPrefs.DeleteKey(PrefVida); PlayerPrefs.DeleteKey(PrefSucessos); }
        }

        /// <summary>
        /// Builds a machine whose state Inicio holds the action. Each name in saidas becomes both
        /// an event and a state of that name, and Inicio has a transition to each one. Start enters
        /// Inicio and runs the action, so ActiveStateName shows which event, if any, the action
        /// fired. With no saidas, Inicio has no transitions.
        /// </summary>
        static Fsm Maquina(FsmStateAction acao, params string[] saidas)
        {
            var fsm = new Fsm { StartState = "Inicio" };
            var inicio = new FsmState(fsm) { Name = "Inicio", Actions = new[] { acao } };
            inicio.Transitions = saidas.Select(n => new FsmTransition { FsmEvent = FsmEvent.GetFsmEvent(n), ToState = n }).ToArray();
            fsm.States = new[] { inicio }.Concat(saidas.Select(n => new FsmState(fsm) { Name = n })).ToArray();
            fsm.Start();
            return fsm;
        }

        [Fact]
        public void PartidaInfernalEscondeNumerosEVida()
        {
            Ambiente.Iniciar();
            Ambiente.AplicarPatches();
            PlayerPrefs.DeleteKey(PrefVida);
            PlayerPrefs.DeleteKey(PrefSucessos);
            // The saved game uses difficulty 3, the Infernal value, so the patched code treats
            // this game as Infernal.
            GameData.Instance.Initialize(new SerializedGame { CampaignDifficulty = 3, HeroInfo = new[] { new SerializedHero { Id = 1 }, new SerializedHero { Id = 8 } } });
            // Each string has a title, then "; ", then the number of successes needed.
            Localization.Carregar(new Dictionary<string, string> { ["INF_TESTE_SABEDORIA"] = "Teste de Sabedoria; 3", ["INF_TESTE_AGILIDADE"] = "Teste de Agilidade; 2" });
            try
            {
                // O contador de sucessos: a soma decide entre Passar e Falhar
                var popup = UI_Game.Instance.MessageDialog;
                // With 3 needed, counting 3 successes must end in PASSOU and counting 2 must end
                // in FALHOU, so the sum alone picks the event.
                foreach (var (soma, fim) in new[] { (3, "PASSOU"), (2, "FALHOU") })
                {
                    var fsm = Maquina(new DisplayMessageMultipleChoice
                    {
                        Message = new IA_LocalizationPacket("INF_TESTE_SABEDORIA"),
                        Choices = new[] { ("UI_PASS", "PASSOU"), ("UI_FAIL", "FALHOU") }.Select(c => new MessageChoiceItem
                        { Localization = new LocalizationPacket(c.Item1), Event = FsmEvent.GetFsmEvent(c.Item2) }).ToArray(),
                    }, "PASSOU", "FALHOU");
                    Assert.Equal("desafio", popup.Tipo);
                    string texto = Localization.Get(popup.Mensagem.Key);
                    Assert.StartsWith("Teste de Sabedoria\n", texto);
                    // The shown text keeps the title, and a newline takes the place of "; 3", so
                    // the digit never appears.
                    Assert.DoesNotContain("3", texto);
                    // Each Contar(1) adds one success. Decidir(true) then confirms, and the count
                    // compared with 3 fires the event.
                    for (int i = 0; i < soma; i++) popup.Contar(1);
                    popup.Decidir(true);
                    Assert.Equal(fim, fsm.ActiveStateName);
                }

                // Revelar: o texto sai sem o numero; revelado, a acao mostra o original
                Maquina(new DisplayMessage { Message = new IA_LocalizationPacket("INF_TESTE_AGILIDADE") });
                // "Teste de Agilidade" is 18 characters, so the first 19 characters of the text
                // are the title plus its newline.
                Assert.Equal("Teste de Agilidade\n", Localization.Get(popup.Mensagem.Key).Substring(0, 19));
                popup.Escolher(0);
                // One frame lets the popup switch to the original key after choice 0.
                Motor.Quadro();
                Assert.Equal("INF_TESTE_AGILIDADE", popup.Mensagem.Key);

                // A vida dos inimigos some; a unidade derrotada fica marcada
                var dialogo = Conteudo.DialogoInimigo(2);
                var grupo = new GameObject("Grupo").AddComponent<EnemyGroup>();
                grupo.UnitStartCount = 2;
                // The first unit has 3 health and the second has 0, so only the second counts as
                // defeated.
                grupo.Vida = new[] { 3, 0 };
                dialogo.Load(grupo);
                var barras = dialogo.GetComponentsInChildren<EnemyHealthBar>(true);
                Assert.False(barras[0].LabelHealth.gameObject.activeSelf);
                Assert.True(barras[1].SpriteSkullIcon.gameObject.activeSelf);
                // The defeated unit keeps its label, showing the Infernal defeated text next to
                // the skull.
                Assert.Contains(Textos.Texto("UI_INFERNAL_DERROTADO"), barras[1].LabelHealth.text);

                // Rodada, exploracao, escolha por dificuldade e o nome no save
                int pontos = GameData.GlobalVariables.EnemyPoints, inspiracoes = ExploreTile.Inspiracoes;
                GameController.Instance.EndRound();
                // On this difficulty, ending a round adds 2 to the enemy points.
                Assert.Equal(pontos + 2, GameData.GlobalVariables.EnemyPoints);
                Maquina(new ExploreTile { TileId = new FsmInt { Value = -1 } });
                // Exploring with tile id -1 leaves the inspiration count unchanged.
                Assert.Equal(inspiracoes, ExploreTile.Inspiracoes);
                var ev = new[] { "NORMAL", "HARD", "ADVENTURE" }.Select(FsmEvent.GetFsmEvent).ToArray();
                // For an Infernal game, DifficultySwitch fires its Hard event, so the machine ends
                // in HARD.
                Assert.Equal("HARD", Maquina(new DifficultySwitch { Normal = ev[0], Hard = ev[1], Adventure = ev[2] }, "NORMAL", "HARD", "ADVENTURE").ActiveStateName);
                SaveLoadUtility.Pasta = Ambiente.PastaNova();
                // The game is written to slot 0 of a new save folder, and the saved-games page
                // then reads it back.
                IOUtility.WriteJsonToFile(SaveLoadUtility.GetFilePath(0, false), GameData.Instance.SerializedGame);
                var pagina = new GameObject("SavedGames").AddComponent<SavedGameController>();
                pagina.LoadPage();
                // The slot's difficulty label reads as Infernal rather than as one of the game's
                // own difficulties.
                Assert.Equal(Textos.Texto("UI_DIFFICULTY_INFERNAL"), pagina.Slots[0].LabelDifficulty.GetComponent<UILabel>().text);
            }
            finally { GameData.Instance.Initialize(null); SaveLoadUtility.Pasta = null; }
        }
    }
}
