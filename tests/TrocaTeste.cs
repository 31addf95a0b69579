// The hero swap at camp (TrocaHeroi and TelaTroca) behind the licence check: the whole swap, then
// the window's paging and role rules and a swap that fails.
using System.IO;
using System.Linq;
using FFG.JIME;
using UnityEngine;
using Xunit;

namespace JiMEHistorias.Testes
{
    /// <summary>
    /// Tests the camp swap of a fallen hero from start to finish. Each test builds the scene with
    /// Preparar, opens the swap with TrocaHeroi.AbrirTeste, then drives the window either directly
    /// through TelaTroca.Acao or by simulated player clicks, and runs frames with Motor so the
    /// changes show up. State is shared across tests through static fields (TelaTroca.Pendente,
    /// SaveLoadUtility.Pasta) and GameData.Instance, so each test calls Restaurar in a finally
    /// block. That resets the pending slot and deletes the save folder.
    /// </summary>
    public class TrocaTeste
    {
        /// <summary>
        /// The plug-in past the check with TrocaHeroi, the content, the camp screen and a game loaded
        /// into save slot 0 of a new folder; Gandalf (Hunter, title 17, 9 EXP) after the others.
        /// </summary>
        static UIRestScene Preparar(out SerializedGame jogo, params int[] outros)
        {
            Ambiente.Iniciar().gameObject.AddComponent<TrocaHeroi>();
            Ambiente.AplicarPatches();
            Conteudo.Banco();
            var tela = Conteudo.Acampamento();
            // Each test gets its own save folder. The save written on confirm, read back through
            // GetFilePath(0, false), therefore stays apart from other tests, and Restaurar deletes
            // it.
            SaveLoadUtility.Pasta = Ambiente.PastaNova();
            // With outros = {1}, HeroInfo becomes [hero 1, hero 8], so Gandalf sits at index 1,
            // the slot these tests see as pending. With no outros, he sits at index 0.
            jogo = new SerializedGame
            {
                HeroInfo = outros.Select(id => new SerializedHero { Id = id, RoleId = 1 })
                    .Append(new SerializedHero { Id = 8, RoleId = 4, TitleId = 17, Experience = 9 }).ToArray(),
            };
            GameData.Instance.Initialize(jogo);
            GameData.Instance.CurrentSaveIndex = 0;
            return tela;
        }

        static void Restaurar()
        {
            // Pendente is static and would otherwise carry into the next test. -1 is the value a
            // finished swap leaves.
            TelaTroca.Pendente = -1;
            if (Directory.Exists(SaveLoadUtility.Pasta)) Directory.Delete(SaveLoadUtility.Pasta, true);
            SaveLoadUtility.Pasta = null;
        }

        /// <summary>A player's click: only a live object with an enabled collider gets it.</summary>
        static bool Clicar(Component c)
        {
            var col = c?.GetComponent<Collider>();
            // The false result is how the tests prove that something is blocked. A missing,
            // disabled or inactive target refuses the click, just as it would for a player.
            if (col == null || !col.enabled || !c.gameObject.activeInHierarchy) return false;
            // DontRequireReceiver keeps SendMessage from erroring when nothing handles OnClick.
            c.gameObject.SendMessage("OnClick", SendMessageOptions.DontRequireReceiver);
            return true;
        }

        static Transform Janela(UIRestScene tela) => tela.transform.Find("SdA_JanelaTroca");
        static string[] Cartas(UIRestScene tela)
            => Janela(tela).GetComponentsInChildren<Transform>(true).Select(t => t.name).Where(n => n.StartsWith("Card_")).ToArray();
        static string[] Rotulos(Transform t) => t.GetComponentsInChildren<UILabel>(true).Select(l => l.text).ToArray();
        /// <summary>
        /// Arrows are told apart only by their x position: ±420 pages the cards and ±140 steps the
        /// role.
        /// </summary>
        static UISprite Seta(UIRestScene tela, float x) => Janela(tela).GetComponentsInChildren<UISprite>(true)
            .First(s => s.spriteName == "Character Screen Arrow v2" && s.transform.localPosition.x == x);

        [Fact]
        public void TrocaGandalfNoAcampamento()
        {
            var tela = Preparar(out var jogo, 1);
            try
            {
                // Counts Continue presses, to prove the button only fires once the swap is done.
                int cliques = 0;
                var continuar = tela.transform.Find("Panel_Main/Table_Buttons/Button_Continue");
                continuar.GetComponent<UIButton>().onClick.Add(new EventDelegate(() => cliques++));

                TrocaHeroi.AbrirTeste();
                tela.LoadHeroes();
                Motor.Quadro();
                var cartao = tela.HeroViews[1];
                // The fallen card shows the prompt, a grey texture and no XP widget, while
                // Continue and the other card refuse clicks under a veil.
                Assert.Equal("Caiu. Quem toma o lugar?", cartao.transform.Find("Label_Role").GetComponent<UILabel>().text);
                Assert.EndsWith("_cinza", cartao.GetComponent<UITexture>().mainTexture.name);
                Assert.False(cartao.transform.Find("Widget_XP").gameObject.activeSelf);
                var botao = cartao.transform.parent.Find("SdA_EscolherHeroi");
                Assert.True(botao.gameObject.activeSelf);
                Assert.False(Clicar(continuar));
                Assert.False(Clicar(tela.HeroViews[0]));
                Assert.NotNull(continuar.Find("SdA_Veu"));

                // Six candidates sorted by name fill one page. Aragorn (id 1, already in the
                // party) and Gandalf are left out.
                TelaTroca.Acao("escolher", -1);
                Assert.Equal(new[] { "Card_6_Beravor", "Card_9_Bifur", "Card_4_Bilbo", "Card_7_Elena", "Card_3_Gimli", "Card_2_Legolas" }, Cartas(tela));
                Assert.False(botao.gameObject.activeSelf);
                // Index 5 in that list is Legolas. The window shows Gandalf's role (Hunter), his
                // EXP and his title, all of which carry over.
                TelaTroca.Acao("heroi", 5);
                Assert.Contains("Hunter", Rotulos(Janela(tela)));
                Assert.Contains("EXP: 9   ·   Título: Friend of the Shire", Rotulos(Janela(tela)));
                TelaTroca.Acao("confirmar", -1);
                // Gives the confirmation a tenth of a second of frames to finish.
                Motor.Rodar(0.1f);

                var novo = jogo.HeroInfo[1];
                // Legolas (id 2) takes Gandalf's role 4, title 17 and 9 EXP, and the saved file in
                // slot 0 agrees.
                Assert.Equal((2, 4, 17, 9), (novo.Id, novo.RoleId, novo.TitleId, novo.Experience));
                Assert.Equal(2, IOUtility.ReadJsonFromFile<SerializedGame>(SaveLoadUtility.GetFilePath(0, false)).HeroInfo[1].Id);
                Assert.Null(Janela(tela));
                Assert.True(botao == null);
                // After the swap, the veil and the choose button are gone, Continue fires once,
                // and the card reads Hunter and Legolas with its localisation switched back on.
                Assert.Empty(tela.GetComponentsInChildren<Transform>(true).Where(t => t.name == "SdA_Veu"));
                Assert.True(Clicar(continuar));
                Assert.Equal(1, cliques);
                Assert.True(Clicar(tela.HeroViews[1]));
                Assert.Equal(new[] { "Hunter", "Legolas" }, new[] { "Label_Role", "Label_HeroName" }.Select(n => cartao.transform.Find(n).GetComponent<UILabel>().text));
                Assert.True(cartao.transform.Find("Label_Role").GetComponent<UILocalize>().enabled);
                Assert.Equal(-1, TelaTroca.Pendente);
            }
            finally { Restaurar(); }
        }

        [Fact]
        public void JanelaPaginaEAlternaPapeis()
        {
            // With no other heroes, Gandalf is index 0 and seven candidates remain: six on the
            // first page, Legolas alone on the second.
            var tela = Preparar(out _);
            try
            {
                TrocaHeroi.AbrirTeste();
                Assert.True(Clicar(tela.HeroViews[0].transform.parent.Find("SdA_EscolherHeroi")));
                Assert.Equal(6, Cartas(tela).Length);
                // The left arrow is dead on the first page and the right arrow is dead on the
                // last.
                Assert.False(Clicar(Seta(tela, -420f)));
                Assert.True(Clicar(Seta(tela, 420f)));
                Assert.Equal(new[] { "Card_2_Legolas" }, Cartas(tela));
                Assert.False(Clicar(Seta(tela, 420f)));
                Assert.True(Clicar(Seta(tela, -420f)));
                Assert.Equal("Card_1_Aragorn", Cartas(tela)[0]);

                // Gimli can't be a Hunter, Gandalf's role: the first role he may take is chosen.
                var gimli = Janela(tela).GetComponentsInChildren<Transform>(true).First(t => t.name == "Card_3_Gimli");
                Assert.True(Clicar(gimli.GetComponentInChildren<BoxCollider>()));
                string Papel() => Rotulos(Janela(tela)).Single(t => new[] { "Captain", "Burglar", "Guardian", "Hunter" }.Contains(t));
                Assert.Equal("Captain", Papel());
                // Gimli starts as Captain. One step left gives Guardian, two steps right from
                // there give Burglar, and Hunter is never offered.
                Clicar(Seta(tela, -140f));
                Assert.Equal("Guardian", Papel());
                Clicar(Seta(tela, 140f));
                Clicar(Seta(tela, 140f));
                Assert.Equal("Burglar", Papel());

                // Back closes the window; the golden button returns and the camp stays blocked.
                Assert.True(Clicar(Janela(tela).GetComponentsInChildren<UIButton>(true).First(b => Rotulos(b.transform).Contains("Voltar"))));
                // Closing removes the window object itself, not just hides it.
                Assert.Null(Janela(tela));
                Assert.True(tela.HeroViews[0].transform.parent.Find("SdA_EscolherHeroi").gameObject.activeSelf);
                Assert.False(Clicar(tela.HeroViews[0]));
            }
            finally { Restaurar(); }
        }

        [Fact]
        public void TrocaQueFalhaDeixaAJanelaEATrocaPendente()
        {
            var tela = Preparar(out var jogo, 1);
            try
            {
                TrocaHeroi.AbrirTeste();
                TelaTroca.Acao("escolher", -1);
                TelaTroca.Acao("heroi", 0);
                // Clearing the game data makes the confirm fail. The error is logged, the window
                // stays open, slot 1 stays pending and Gandalf (id 8) keeps his place.
                GameData.Instance.Initialize(null);
                TelaTroca.Acao("confirmar", -1);
                Motor.Rodar(0.1f);
                Assert.True(Ambiente.Log.Tem("[troca] erro na troca"));
                Assert.NotNull(Janela(tela));
                Assert.Equal(1, TelaTroca.Pendente);
                Assert.Equal(8, jogo.HeroInfo[1].Id);

                // With the game data restored, the same pending choice confirms. Index 0 in the
                // list was Beravor, so the slot now holds id 6.
                GameData.Instance.Initialize(jogo);
                TelaTroca.Acao("confirmar", -1);
                Motor.Rodar(0.1f);
                Assert.Equal(6, jogo.HeroInfo[1].Id);
                Assert.Null(Janela(tela));
            }
            finally { Restaurar(); }
        }
    }
}
