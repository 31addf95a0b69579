/*
 * Adds a narration row to the game's options page each time the page is shown. It clones the
 * page's own font-size row and rewires the copied popup so its choices go to Narracao instead of
 * the font setting. A Harmony postfix on Show calls Montar, which first has RolagemOpcoes measure
 * the window using only the game's rows. Montar then builds or refreshes the selector and, outside
 * the official edition, the Infernal rows, repositions the grid and finally lets RolagemOpcoes
 * wrap the grid in a scroll view. Built selectors are cached per grid, so later openings only
 * refresh the texts and the shown value.
 */
using System;
using System.Collections.Generic;
using FFG.Common;
using FFG.JIME;
using HarmonyLib;
using UnityEngine;

namespace JiMEHistorias
{
    /// <summary>
    /// Acrescenta "Narracao" na janela de Configuracoes. Cada linha nova e uma
    /// copia da propria linha da Configuracoes — achada pelo popup de fonte — e
    /// fica na grade da janela.
    /// </summary>
    public static class Opcoes
    {
        /// <summary>
        /// The postfix runs after the game has filled its page; any exception is logged as a
        /// warning, so a failure in the extra rows never stops the options page from opening.
        /// </summary>
        [HarmonyPatch(typeof(UIOptionsPage), "Show")]
        static class PatchOpcoes
        {
            static void Postfix(UIOptionsPage __instance)
            {
                try { Montar(__instance); }
                catch (Exception e) { Plugin.Log.LogWarning("[opcoes] linhas extras nas configuracoes: " + e); }
            }
        }

        /// <summary>
        /// Holds the controls found inside one cloned row, so later openings can relabel and update
        /// them without searching the hierarchy again.
        /// </summary>
        private class Seletor
        {
            public FFG_UIPopupList Popup;
            public UILabel Valor;
            public UILabel Titulo;
        }

        /// <summary>
        /// Keyed by grid, so a new page with a new grid gets its own row; an entry whose popup was
        /// destroyed fails Unity's null check and is rebuilt.
        /// </summary>
        private static readonly Dictionary<UIGrid, Seletor> seletores = new Dictionary<UIGrid, Seletor>();

        /// <summary>
        /// Valores and Chaves are parallel arrays: index 0 means narrate always and index 1 means
        /// narrate once, and the same indices choose the shown item from Narracao.UmaVez.
        /// </summary>
        private static readonly string[] Valores = { "sempre", "uma" };
        private static readonly string[] Chaves = { "UI_NARRAR_SEMPRE", "UI_NARRAR_UMA_VEZ" };
        /// <summary>
        /// The name starts with "Opcao", which is how RolagemOpcoes tells added rows from the
        /// game's own.
        /// </summary>
        private const string NomeLinha = "OpcaoNarracaoVezes";
        /// <summary>
        /// Set while the shown value is written by code, so the onChange handler ignores that
        /// change instead of storing it as a user choice.
        /// </summary>
        private static bool atualizando;

        private static void Montar(UIOptionsPage pagina)
        {
            // The grid comes from a non-public field read by reflection; if it is missing or
            // empty, nothing is added.
            UIGrid grade = Traverse.Create(pagina).Field("GridAllOptions").GetValue<UIGrid>();
            if (grade == null)
            {
                return;
            }

            // A medida da janela vem antes das linhas acrescentadas
            RolagemOpcoes.Medir(grade);

            // The result is ignored, so a selector that could not be built still lets the other
            // rows and the scrolling go ahead.
            SeletorNarracao(pagina, grade);
            if (!Plugin.Oficial)
            {
                Infernal.CriarLinhas(pagina, grade);
            }

            // Reposiciona todas as linhas, as do jogo inclusive
            grade.Reposition();

            // a rolagem fica por ultimo, com a grade ja recomposta
            try { RolagemOpcoes.Garantir(grade); }
            catch (Exception e) { Plugin.Log.LogWarning("[opcoes] rolagem: " + e); }
        }

        /// <summary>
        /// Cria, uma vez por grade, a linha que escolhe se a narracao toca sempre
        /// ou uma vez so, copiando a linha do tamanho de fonte; a cada abertura
        /// atualiza os textos e o valor mostrado.
        /// </summary>
        private static bool SeletorNarracao(UIOptionsPage pagina, UIGrid grade)
        {
            // Both the font popup and its value label are required, because the clone's controls
            // are located by their paths relative to the font row.
            FFG_UIPopupList fonte = Traverse.Create(pagina).Field("PopupFontSize").GetValue<FFG_UIPopupList>();
            UILabel rotuloFonte = Traverse.Create(pagina).Field("LabelSelectedFontSize").GetValue<UILabel>();
            if (fonte == null || rotuloFonte == null)
            {
                return false;
            }

            // LinhaDe climbs to the grid's direct child, which is the whole font row that gets
            // copied.
            Transform linhaFonte = LinhaDe(fonte.transform, grade);
            if (linhaFonte == null)
            {
                return false;
            }

            // The row is reused only when the named child exists and a cached selector with a live
            // popup exists; if either is missing, the row is rebuilt.
            Transform linha = grade.transform.Find(NomeLinha);
            Seletor seletor;
            seletores.TryGetValue(grade, out seletor);
            if (linha == null || seletor == null || seletor.Popup == null)
            {
                // Uma linha que sobrou sem seletor e refeita: os controles sao
                // achados pelos caminhos relativos aos da linha de fonte
                if (linha != null)
                {
                    UnityEngine.Object.Destroy(linha.gameObject);
                }

                // If the popup sits at Controle/Popup under the font row, Caminho returns
                // "Controle/Popup", and Achar finds the same path inside the clone.
                string caminhoPopup = Caminho(linhaFonte, fonte.transform);
                string caminhoValor = Caminho(linhaFonte, rotuloFonte.transform);
                if (caminhoPopup == null || caminhoValor == null)
                {
                    return false;
                }

                linha = UnityEngine.Object.Instantiate(linhaFonte.gameObject, grade.transform).transform;
                linha.name = NomeLinha;
                // Removing UILocalize stops the copied labels from being reset to the font
                // option's localized texts; the title and value are set by hand below.
                foreach (UILocalize texto in linha.GetComponentsInChildren<UILocalize>(true))
                {
                    UnityEngine.Object.Destroy(texto);
                }

                FFG_UIPopupList popupNovo = Achar(linha, caminhoPopup)?.GetComponent<FFG_UIPopupList>();
                UILabel rotuloValor = Achar(linha, caminhoValor)?.GetComponent<UILabel>();
                // A copy that lacks either control is destroyed, so no unusable half-built row
                // stays in the grid.
                if (popupNovo == null || rotuloValor == null)
                {
                    UnityEngine.Object.Destroy(linha.gameObject);
                    return false;
                }

                // O titulo da opcao e o rotulo mais a esquerda, fora o do valor
                UILabel titulo = null;
                // The title is the label with the smallest world x among all labels except the
                // value label; it stays null if there is none.
                foreach (UILabel rotulo in linha.GetComponentsInChildren<UILabel>(true))
                {
                    if (rotulo == rotuloValor)
                    {
                        continue;
                    }
                    if (titulo == null || rotulo.transform.position.x < titulo.transform.position.x)
                    {
                        titulo = rotulo;
                    }
                }
                if (titulo != null)
                {
                    // ShrinkContent scales text down to fit the copied widths instead of
                    // overflowing them.
                    titulo.overflowMethod = UILabel.Overflow.ShrinkContent;
                }
                rotuloValor.overflowMethod = UILabel.Overflow.ShrinkContent;

                // isLocalized is false because the items are already translated through Textos
                // when they are assigned.
                popupNovo.isLocalized = false;
                popupNovo.onChange.Clear();
                // eventReceiver aponta para a fonte: sem limpar, as duas listas
                // passam a enviar escolhas uma para a outra
                Traverse.Create(popupNovo).Field("eventReceiver").SetValue(null);
                // The handler reads the chosen data value ("sempre" or "uma"), stores it through
                // Narracao.DefinirVezes and copies the display text into the value label.
                popupNovo.onChange.Add(new EventDelegate(() =>
                {
                    if (!atualizando && popupNovo.data is string escolha)
                    {
                        Narracao.DefinirVezes(escolha);
                        rotuloValor.text = popupNovo.value;
                        Plugin.Log.LogInfo("[opcoes] narracao: " + escolha);
                    }
                }));

                // Abrir a lista: o clique no botao do seletor do proprio jogo
                foreach (UIButton botao in linha.GetComponentsInChildren<UIButton>(true))
                {
                    // Only click lists that still target something outside the clone, meaning the
                    // original font row, are replaced with a toggle of this popup; delegates aimed
                    // inside the clone are left alone.
                    if (botao.onClick.Exists(d => d.target != null
                        && !d.target.transform.IsChildOf(linha)))
                    {
                        botao.onClick.Clear();
                        botao.onClick.Add(new EventDelegate(() => Alternar(popupNovo)));
                    }
                }

                // As areas de clique da linha tambem alternam
                foreach (UIEventTrigger area in linha.GetComponentsInChildren<UIEventTrigger>(true))
                {
                    // Event triggers get the same check, so clicking anywhere the font row reacted
                    // to also toggles this row.
                    if (area.onClick.Exists(d => d.target != null
                        && !d.target.transform.IsChildOf(linha)))
                    {
                        area.onClick.Clear();
                        area.onClick.Add(new EventDelegate(() => Alternar(popupNovo)));
                    }
                }

                // A linha fica logo abaixo da opcao de voz
                UIToggle voz = Traverse.Create(pagina).Field("ToggleVoiceover").GetValue<UIToggle>();
                // Without the voiceover toggle or its row, the clone keeps the place Instantiate
                // gave it, as the grid's last child.
                Transform linhaVoz = voz != null ? LinhaDe(voz.transform, grade) : null;
                if (linhaVoz != null)
                {
                    // This places the row directly after the voiceover row among the grid's
                    // children; the grid's sorting mode, logged below, decides whether Reposition
                    // follows that order.
                    linha.SetSiblingIndex(linhaVoz.GetSiblingIndex() + 1);
                }
                Plugin.Log.LogInfo(string.Format(
                    "[opcoes] seletor de narracao criado (grade ordena por {0})", grade.sorting));

                seletores[grade] = seletor = new Seletor { Popup = popupNovo, Valor = rotuloValor, Titulo = titulo };
            }

            // Items and data are reassigned on every opening so a changed language shows up, and
            // item i always stays paired with Valores[i].
            seletor.Popup.items = new List<string> { Textos.Texto(Chaves[0]), Textos.Texto(Chaves[1]) };
            seletor.Popup.itemData = new List<object>(Valores);
            if (seletor.Titulo != null)
            {
                seletor.Titulo.text = Textos.Texto("UI_NARRACAO_VEZES");
            }

            // With Narracao.UmaVez true, index 1 is used, so the popup and the label show the
            // narrate-once text.
            string textoAtual = seletor.Popup.items[Narracao.UmaVez ? 1 : 0];
            atualizando = true;
            // The finally block clears the flag even if setting the value throws, so later user
            // choices are not ignored.
            try { seletor.Popup.value = textoAtual; }
            finally { atualizando = false; }
            seletor.Valor.text = textoAtual;

            // The row is activated on every opening, so it shows even when it was copied from an
            // inactive font row.
            linha.gameObject.SetActive(true);
            return true;
        }

        /// <summary>Troca a narracao como a linha do jogo: pelo proprio controle, com o som de caixa de selecao.</summary>
        private static void Alternar(FFG_UIPopupList popup)
        {
            if (popup == null)
            {
                return;
            }

            // Picks the item opposite the current setting; with UmaVez false it sets item 1, and
            // the change reaches Narracao through the onChange handler installed in
            // SeletorNarracao.
            string outro = popup.items[Narracao.UmaVez ? 0 : 1];
            popup.value = outro;
            // The toggle has already happened here, so a missing audio controller only costs the
            // sound.
            try { JIME_AudioExtension.PlayCheckBoxSound(AudioController.Instance); }
            catch { /* sem som: a troca acontece do mesmo jeito */ }
        }

        /// <summary>
        /// Walks up until the parent is the grid, and returns null when t is not under the grid at
        /// all.
        /// </summary>
        private static Transform LinhaDe(Transform t, UIGrid grade)
        {
            while (t != null && t.parent != grade.transform)
            {
                t = t.parent;
            }
            return t;
        }

        /// <summary>
        /// Builds the slash-separated name path from raiz down to alvo. It returns null if alvo is
        /// not below raiz, and an empty string if both are the same transform.
        /// </summary>
        private static string Caminho(Transform raiz, Transform alvo)
        {
            List<string> partes = new List<string>();
            for (Transform t = alvo; t != raiz; t = t.parent)
            {
                if (t == null)
                {
                    return null;
                }
                partes.Insert(0, t.name);
            }
            return string.Join("/", partes.ToArray());
        }

        /// <summary>
        /// An empty path, meaning the control was the row itself, maps back to the row.
        /// </summary>
        private static Transform Achar(Transform raiz, string caminho)
            => caminho.Length == 0 ? raiz : raiz.Find(caminho);
    }
}
