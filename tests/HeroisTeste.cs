// The extra heroes, the mod's images (cut, shared download, preload, unload, loading screen) and
// the heroes a campaign leaves unavailable.
using System;
using System.IO;
using System.Linq;
using FFG.JIME;
using JiMEHistorias;
using UnityEngine;
using Xunit;

namespace JiMEHistorias.Testes
{
    public class HeroisTeste
    {
        static string pasta;

        static Plugin Preparar()
        {
            var plugin = Ambiente.Iniciar(pasta = Ambiente.PastaNova());
            Ambiente.AplicarPatches();
            Conteudo.Banco();
            return plugin;
        }

        /// <summary>A placeholder image of that size in the plug-in folder; pixel x of row 0 holds alpha x % 256.</summary>
        static string Imagem(int w, int h)
        {
            var t = Conteudo.Textura("img", w, h);
            for (int x = 0; x < w; x++) t.SetPixel(x, 0, new Color32(0, 0, 0, (byte)x));
            string nome = Guid.NewGuid().ToString("N") + ".png";
            File.WriteAllBytes(Path.Combine(pasta, nome), t.EncodeToPNG());
            return nome;
        }

        static T Carregar<T>(string arquivo, float proporcao) where T : UnityEngine.Object
            => Resources.Load<T>(new RuntimeTexture { Path = Imagens.Registrar(Guid.NewGuid().ToString("N"), arquivo, proporcao) }.ResourcePath);

        [Fact]
        public void HeroisDoModEntramNaCaixaBasica()
        {
            Preparar();
            var novos = Conteudo.Basica.Heroes.Where(h => h.Id == Herois.IdGaladriel || h.Id == Herois.IdFingolfin).ToList();
            Assert.Equal(new[] { "900_Galadriel", "901_Fingolfin" }, novos.Select(h => h.name));
            var cartas = Conteudo.Basica.Skills.Select(q => q.Skill.Id).ToList();
            Assert.All(novos, h => Assert.Equal(5, h.StartingSkills.Sum(q => q.Quantity)));
            Assert.All(novos.SelectMany(h => h.StartingSkills), q => Assert.Contains(q.Skill.Id, cartas));
            Assert.DoesNotContain(UserCollectionManager.GetHeroes(true), h => novos.Contains(h));
            File.WriteAllText(Path.Combine(pasta, "herois_novos.txt"), "");
            Assert.Equal(2, UserCollectionManager.GetHeroes(true).Count(h => novos.Contains(h)));
        }

        [Fact]
        public void ImagemRecortadaNoCentroDaProporcao()
        {
            Preparar();
            string arquivo = Imagem(1000, 800);
            var tex = Carregar<Texture>(arquivo, 0.5f) as Texture2D;
            Assert.Equal((400, 800), (tex.width, tex.height));
            Assert.Equal(300 % 256, ((Color32)tex.GetPixel(0, 0)).a);
            Assert.Equal(699 % 256, ((Color32)tex.GetPixel(399, 0)).a);
            var sprite = Carregar<Sprite>(arquivo, 0.5f);
            Assert.Equal(new Rect(300, 0, 400, 800), sprite.rect);
        }

        [Fact]
        public void RegrasDasImagens()
        {
            var plugin = Preparar();
            // mais alta que a proporção: largura inteira, corte no meio da altura
            Assert.Equal(new Rect(0, 20, 60, 120), Carregar<Sprite>(Imagem(60, 160), 0.5f).rect);

            // retrato e ícone do mesmo arquivo: um só carregamento serve aos dois
            string comum = Imagem(30, 60);
            Assert.Equal(30, Carregar<Texture>(comum, 0.5f).width);
            File.Delete(Path.Combine(pasta, comum));
            var icone = Carregar<Texture>(comum, 1f);
            Assert.Equal((30, 30), (icone.width, icone.height));

            // Preparar lê de antemão o que foi registrado
            string antes = Imagem(20, 10);
            var cena = new RuntimeTexture { Path = Imagens.Registrar("Teste" + antes, antes, 1f) };
            plugin.StartCoroutine(Imagens.Preparar());
            Motor.Rodar(0.2f);
            File.Delete(Path.Combine(pasta, antes));
            Assert.Equal(10, cena.Asset.width);

            // o Unload do jogo não descarta a textura do mod, só a referência
            var textura = cena.Asset;
            cena.Unload();
            Assert.True(textura != null);
            Assert.Same(textura, cena.Asset);
        }

        [Fact]
        public void TelaDeCarregamentoMantemAProporcao()
        {
            Preparar();
            var ui = Conteudo.Interface;
            Conteudo.SelecaoHerois();
            var tela = ui.TextureLoadingScreen;
            tela.width = 1920; tela.height = 1080;
            ui.SetLoadingScreenTexture(Carregar<Sprite>(Imagem(100, 100), 1.8f));
            Assert.Equal(new Rect(0, 0.21875f, 1, 0.5625f), tela.uvRect);
            ui.SetLoadingScreenTexture(Carregar<Sprite>(Imagem(400, 100), 1.8f));
            float u = 1920f / 1080 / 4;
            Assert.Equal(new Rect((1 - u) / 2, 0, u, 1), tela.uvRect);
            ui.SetLoadingScreenTexture(Sprite.Create(Conteudo.Textura("jogo", 100, 100), new Rect(0, 0, 100, 100), Vector2.zero));
            Assert.Equal(new Rect(0, 0, 1, 1), tela.uvRect);
        }

        /// <summary>The player picks the campaign and a difficulty, and the hero selection shows.</summary>
        static void Escolher(GameSetupController setup, CampaignModel campanha)
        {
            setup.CampaignSelectController.SelectedCampaign = campanha;
            setup.CampaignMenuInput(true);
            setup.DifficultyInput(true);
        }

        [Fact]
        public void BalinIndisponivelNaCampanhaDoMod()
        {
            Preparar();
            var setup = Conteudo.SelecaoHerois();
            var balin = Conteudo.Basica.Heroes.First(h => h.name.Contains("Balin"));
            var arte = (Texture2D)balin.Portrait.Asset;
            var px = arte.GetPixels32();
            for (int i = 0; i < px.Length; i++) px[i] = i < px.Length / 2 ? new Color32(255, 255, 255, 255) : new Color32(255, 0, 0, 90);
            arte.SetPixels32(px);

            Escolher(setup, UserCollectionManager.GetCampaign(Herois.IdGaladriel, true));
            var slot = setup.GetComponentsInChildren<HeroSelectionSlot>(true).First(s => s.Model == balin);
            var cinza = ((Texture2D)slot.HeroPortrait.mainTexture).GetPixels32();
            Assert.Equal(new Color32(198, 198, 198, 255), cinza[0]);
            Assert.Equal(new Color32(59, 59, 59, 90), cinza[px.Length - 1]);
            Assert.Equal(new Color(0.72f, 0.69f, 0.64f), slot.LabelName.color);
            var faixa = slot.HeroPortrait.transform.Find("SdA_Indisponivel");
            Assert.Equal("Atlas_Main", (faixa.GetComponent<UISprite>().atlas as UnityEngine.Object).name);
            Assert.Equal(Textos.Texto("SDA_INDISPONIVEL"), faixa.GetComponentsInChildren<UILabel>().Single().text);

            slot.gameObject.SendMessage("OnClick");
            var popup = Conteudo.Interface.MessageDialog;
            Assert.True(popup.IsShowingMessage);
            Assert.Equal("SDA_INDISP_BALIN", popup.Mensagem.Key);
            Assert.Single(popup.Escolhas);
            Assert.False(slot.Selected);
            Assert.Empty(setup.HeroSelectController.Selecionados);
            popup.Escolher(0);
            Assert.False(popup.IsShowingMessage);

            Escolher(setup, Conteudo.Campanha1);
            Assert.Same(arte, slot.HeroPortrait.mainTexture);
            Assert.Equal(Color.white, slot.LabelName.color);
            Assert.Null(slot.HeroPortrait.transform.Find("SdA_Indisponivel"));
        }
    }
}
