// The debug channel: commands read from comando.txt in the plug-in folder, one every half second,
// while depuracao.txt is there.
using System.Collections.Generic;
using System.IO;
using FFG.Common;
using FFG.JIME;
using UnityEngine;
using Xunit;

namespace JiMEHistorias.Testes
{
    public class DepuracaoTeste
    {
        // The plug-in behind the licence, its patches applied and the channel added as Plugin adds it
        static string Ligar(bool ativa = true)
        {
            string pasta = Ambiente.PastaNova();
            Plugin plugin = Ambiente.Iniciar(pasta);
            Ambiente.AplicarPatches();
            if (ativa) File.WriteAllText(Path.Combine(pasta, "depuracao.txt"), "");
            plugin.gameObject.AddComponent<Depuracao>();
            return pasta;
        }

        static void Comandos(string pasta, string texto) => File.WriteAllText(Path.Combine(pasta, "comando.txt"), texto);

        static string Fila(string pasta)
        {
            string arq = Path.Combine(pasta, "comando.txt");
            return File.Exists(arq) ? File.ReadAllText(arq).Trim() : null;
        }

        [Fact]
        public void TresComandosRodamUmPorMeioSegundo()
        {
            string pasta = Ligar();
            UIInput campo = Conteudo.Campo(Conteudo.Interface.gameObject, "Input_Nome");
            string enviado = null;
            campo.onSubmit.Add(new EventDelegate(() => enviado = campo.value));
            var novo = Conteudo.Interface.PanelTitlescreen.transform.Find("Button_UI_NEW_GAME").GetComponent<UIButton>();
            int cliques = 0;
            novo.onClick.Add(new EventDelegate(() => cliques++));
            Conteudo.AtlasPrincipal();
            Comandos(pasta, "nome Grupo do Teste\nclicar New Game\nsprites\n");

            Motor.Rodar(0.55f);
            Assert.Equal("Grupo do Teste", enviado);
            Assert.Equal(0, cliques);
            Assert.Equal("clicar New Game\nsprites", Fila(pasta));
            Assert.StartsWith("TITLE_SCREEN ", File.ReadAllText(Path.Combine(pasta, "estado.txt")));
            Motor.Rodar(0.55f);
            Assert.Equal(1, cliques);
            Assert.Equal("sprites", Fila(pasta));
            Motor.Rodar(0.55f);
            INGUIAtlas atlas = Conteudo.Interface.GetComponentInChildren<UISprite>(true).atlas;
            Assert.Equal(atlas.GetListOfSprites().ToArray(), File.ReadAllLines(Path.Combine(pasta, "sprites.txt")));
            Assert.Null(Fila(pasta));

            // O menu de cenario vai da campanha 1 aos herois
            Conteudo.Banco();
            GameSetupController setup = Conteudo.SelecaoHerois();
            Comandos(pasta, "herois 1\n");
            Motor.Rodar(10.6f);
            Assert.Equal(1, setup.DataModel.CampaignId);
            Assert.Equal("herois", setup.Etapa);
        }

        [Fact]
        public void ClicarSoNoRotuloVisivel()
        {
            string pasta = Ligar();
            GameObject ui = Conteudo.Interface.gameObject;
            var cliques = new List<string>();
            UIPanel painel = NGUITools.AddChild(ui).AddComponent<UIPanel>();
            painel.alpha = 0.3f;
            UIButton esmaecido = Conteudo.Botao(painel.gameObject, "Esmaecido", "Sair");
            UIButton oculto = Conteudo.Botao(ui, "Oculto", "Sair");
            oculto.gameObject.SetActive(false);
            UIButton visivel = Conteudo.Botao(ui, "Visivel", " [ffcc00]Sair[-] ");
            foreach (UIButton b in new[] { esmaecido, oculto, visivel })
                UIEventListener.Get(b.gameObject).onClick = go => cliques.Add(go.name);
            Comandos(pasta, "clicar Sair\nclicarparte ai\nclicar ai\n");

            Motor.Rodar(1.65f);
            Assert.Equal(new[] { "Visivel", "Visivel" }, cliques);
            Assert.True(Ambiente.Log.Tem("[depuracao] botão 'ai' não encontrado"));
        }

        [Fact]
        public void ArvoreGravaAInterface()
        {
            string pasta = Ligar();
            Conteudo.AtlasPrincipal();
            Conteudo.Interface.PanelTitlescreen.SetActive(false);
            Comandos(pasta, "arvore");

            Motor.Rodar(0.55f);
            string[] arvore = File.ReadAllLines(Path.Combine(pasta, "arvore.txt"));
            Assert.StartsWith("UI_Game ", arvore[0]);
            Assert.Contains(arvore, l => l.StartsWith("  (off) Panel_Titlescreen "));
            Assert.Contains(arvore, l => l.StartsWith("    Button_UI_NEW_GAME ") && l.Contains("UIButton[enabled True]"));
            Assert.Contains(arvore, l => l.StartsWith("      Label ") && l.Contains("UILabel[\"New Game\""));
            Assert.Contains(arvore, l => l.StartsWith("  Sprite_Fundo ") && l.Contains("UISprite[Atlas_Main/Generic_Color"));
        }

        [Fact]
        public void CarregarEsperaATelaDeTitulo()
        {
            string pasta = Ligar();
            string saves = SaveLoadUtility.Pasta;
            try
            {
                SaveLoadUtility.Pasta = Path.Combine(pasta, "saves");
                IOUtility.WriteJsonToFile(SaveLoadUtility.GetFilePath(2, false),
                    new SerializedGame { PartyName = "Grupo salvo", CurrentScene = Scene.REST_SCENE });
                Conteudo.Interface.TitleScreenController.ButtonsInteractable = false;
                Comandos(pasta, "carregar 2\n");

                Motor.Rodar(1.1f);
                Assert.Equal("carregar 2", Fila(pasta));
                Assert.Equal(Scene.TITLE_SCREEN, LevelLoader.CurrentScene);
                Conteudo.Interface.TitleScreenController.ButtonsInteractable = true;
                Motor.Rodar(0.55f);
                Assert.Null(Fila(pasta));
                Assert.Equal(Scene.REST_SCENE, LevelLoader.CurrentScene);
                Assert.Equal(2, GameData.Instance.CurrentSaveIndex);
                Assert.Equal("Grupo salvo", GameData.Instance.SerializedGame.PartyName);
            }
            finally
            {
                SaveLoadUtility.Pasta = saves;
                LevelLoader.CurrentScene = Scene.TITLE_SCREEN;
            }
        }

        [Fact]
        public void SoComOArquivoVazioSomeEUmErroNaoParaAFila()
        {
            string pasta = Ligar(false);
            Comandos(pasta, "");
            Motor.Rodar(0.55f);
            Assert.Equal("", Fila(pasta));
            Assert.False(File.Exists(Path.Combine(pasta, "estado.txt")));
            File.WriteAllText(Path.Combine(pasta, "depuracao.txt"), "");
            Motor.Rodar(0.55f);
            Assert.Null(Fila(pasta));

            UIInput campo = Conteudo.Campo(Conteudo.Interface.gameObject, "Input_Nome");
            Comandos(pasta, "herois dois\nnome Depois do erro\n");
            Motor.Rodar(0.55f);
            Assert.True(Ambiente.Log.Tem("Warning [depuracao] "));
            Assert.Equal("nome Depois do erro", Fila(pasta));
            Motor.Rodar(0.55f);
            Assert.Equal("Depois do erro", campo.value);
        }
    }
}
