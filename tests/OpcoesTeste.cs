// The options page: the narration rows the mod adds, and the scrolling that wraps them.
using System.Linq;
using FFG.Common;
using FFG.JIME;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace JiMEHistorias.Testes
{
    /// <summary>
    /// Checks that the added option rows appear exactly once across reopenings and that the page
    /// gets a clipped, scrolling area.
    /// </summary>
    public class OpcoesTeste
    {
        [Fact]
        public void PaginaGanhaLinhasUmaVezERola()
        {
            Ambiente.Iniciar();
            Ambiente.AplicarPatches();
            var pagina = Conteudo.Opcoes();
            var grade = pagina.GetComponentInChildren<UIGrid>(true);
            var janela = grade.transform.parent;
            // Plugin's private static oficial field is saved, set to false for the test and
            // restored in finally.
            var edicao = Traverse.Create(typeof(Plugin)).Field("oficial");
            object oficial = edicao.GetValue();
            edicao.SetValue(false);
            try
            {
                pagina.Show();
                Motor.Rodar(0.1f);
                var linhas = grade.transform.Cast<Transform>().Select(t => t.name).ToList();
                // The narration-times row is inserted directly after Row_Voiceover.
                Assert.Equal("OpcaoNarracaoVezes", linhas[linhas.IndexOf("Row_Voiceover") + 1]);
                Assert.True(grade.transform.Find("OpcaoNarracao").gameObject.activeSelf);
                // The Infernal row stays hidden when no Infernal game is loaded.
                Assert.False(grade.transform.Find("OpcaoInfernal").gameObject.activeSelf);

                // O botao da copia alterna a narracao, sem abrir a lista de fonte
                grade.transform.Find("OpcaoNarracaoVezes/Popup_FontSize").gameObject.SendMessage("OnClick");
                // One click on the copied popup turns the setting into "uma".
                Assert.Equal("uma", PlayerPrefs.GetString("PREF_JIME_NARRAR_VEZES"));
                // The original font-size popup does not open, so the copy's click does not reach
                // it.
                Assert.False(grade.transform.Find("Row_FontSize/Popup_FontSize").GetComponent<FFG_UIPopupList>().Aberta);
                grade.transform.Find("OpcaoNarracao/OpcaoNarracao_1").gameObject.SendMessage("OnClick");
                // The second button of the narration row turns PREF_JIME_NARRAR_JOGO off.
                Assert.False(FFGPlayerPrefs.GetBool("PREF_JIME_NARRAR_JOGO", true));

                // O recorte mede so as tres linhas do jogo: do topo do popup (22) ao pe da
                // ultima linha (2 celulas de 60 e mais 20), mais 6
                Assert.Equal("RolagemOpcoes", grade.transform.parent.name);
                var recorte = grade.transform.parent.GetComponent<UIPanel>();
                Assert.Equal(UIDrawCall.Clipping.SoftClip, recorte.clipping);
                Assert.Equal(168f, recorte.baseClipRegion.w);

                // Reaberta numa campanha Infernal: as mesmas linhas, a do Infernal visivel
                pagina.Hide();
                // An Infernal game in the adventure scene is the case where the Infernal row is
                // shown.
                GameData.Instance.Initialize(new SerializedGame { CampaignDifficulty = 3 });
                LevelLoader.CurrentScene = Scene.ADVENTURE;
                pagina.Show();
                Motor.Rodar(0.1f);
                // Reopening adds no rows: the grid still holds three Opcao rows.
                Assert.Equal(3, grade.transform.Cast<Transform>().Count(t => t.name.StartsWith("Opcao")));
                Assert.True(grade.transform.Find("OpcaoInfernal").gameObject.activeSelf);
                // The scroll area and its bar are each created only once.
                Assert.Single(janela.Cast<Transform>(), t => t.name == "RolagemOpcoes");
                Assert.Single(janela.Cast<Transform>(), t => t.name == "BarraRolagem");
                // The times row shows the "once" text, matching the value set by the earlier
                // click.
                Assert.Equal(Textos.Texto("UI_NARRAR_UMA_VEZ"),
                    grade.transform.Find("OpcaoNarracaoVezes/Popup_FontSize/Label_Value").GetComponent<UILabel>().text);
            }
            finally
            {
                // Clears both preferences and resets the game, the scene and the oficial flag for
                // the tests that follow.
                PlayerPrefs.DeleteKey("PREF_JIME_NARRAR_VEZES");
                PlayerPrefs.DeleteKey("PREF_JIME_NARRAR_JOGO");
                GameData.Instance.Initialize(null);
                LevelLoader.CurrentScene = Scene.TITLE_SCREEN;
                edicao.SetValue(oficial);
            }
        }
    }
}
