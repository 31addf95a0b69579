/*
 * Runs a hero-replacement flow on the camp screen, driven by static state. Pendente holds the
 * party position of the fallen hero. While it is non-negative, a Harmony postfix on
 * UIRestScene.LoadHeroes waits one frame, then greys that hero's card, puts a prompt where the
 * role was, adds a pulsing button and disables the rest of the screen. The button builds a window
 * from copies of the game's own labels, buttons and atlas sprites: candidate heroes six per page
 * and, once one is picked, the allowed roles. Confirming calls TrocaHeroi.Trocar, starts a save,
 * removes everything added, restores what was disabled and calls ResetScene; the trocando flag
 * locks all handlers meanwhile.
 */
using BepInEx.Logging;
using FFG.Common;
using FFG.JIME;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace JiMEHistorias
{
    /// <summary>
    /// Troca de herói: uma janela própria, construída com o mesmo acabamento dos
    /// demais menus do jogo, substitui a tela de seleção de papel.
    ///
    /// O acampamento deixa o herói caído 🪖 em cinza e escreve a pergunta no espaço do papel;
    /// um grande botão DOURADO abre a janela. Nela, todos os heróis em CARTAS clicáveis (o
    /// selecionado fica com borda dourada), e os papéis possíveis se alternam com setas.
    /// Ao confirmar, troca a ficha, salva e faz ResetScene —
    /// reconstruindo o acampamento com o herói substituído.
    /// </summary>
    public static class TelaTroca
    {
        /// <summary>Posição do herói caído no grupo que o jogo serializa; -1 = troca desligada.</summary>
        public static int Pendente = -1;

        /// <summary>
        /// Created once and reused across every LoadHeroes rebuild; it is destroyed only when a
        /// swap is confirmed.
        /// </summary>
        private static GameObject botaoEscolher;
        /// <summary>
        /// Non-null exactly while the window is open: AbrirJanela refuses to open a second one, and
        /// AplicarAcampamento hides the golden button while this is set.
        /// </summary>
        private static GameObject janela;
        /// <summary>
        /// Cached grey portrait, reused while its name equals the source texture's name plus
        /// "_cinza", the name Cinza gives it.
        /// </summary>
        private static Texture cinzaDoHeroi;
        /// <summary>
        /// The card label whose colour was faded, kept so ConfirmarAos can put corNome back on it.
        /// </summary>
        private static UILabel nomeCaido;
        /// <summary>Botões desligados, para serem religados depois.</summary>
        private static readonly List<Behaviour> bloqueados = new List<Behaviour>();
        /// <summary>Coliders dos botões e dos cartões desligados durante a escolha.</summary>
        private static readonly List<Collider> colisoresDesligados = new List<Collider>();
        /// <summary>
        /// Veil sprites created by Bloquear; Desbloquear destroys them and empties the list.
        /// </summary>
        private static readonly List<UIWidget> escurecidos = new List<UIWidget>();
        /// <summary>
        /// Localization components disabled on the fallen card's role label; only ConfirmarAos
        /// re-enables them.
        /// </summary>
        private static readonly List<Behaviour> traducoesDesligadas = new List<Behaviour>();
        /// <summary>
        /// Captured only when nomeCaido changes, so repeated AplicarAcampamento calls never record
        /// the already faded colour as the original.
        /// </summary>
        private static Color corNome = Color.white;

        /// <summary>Início do teste: herói Gandalf caído, troca disponível.</summary>
        public static void IniciarTeste()
        {
            // Without a loaded serialized game the test does nothing.
            var sg = GameData.Game?.SerializedGame;
            if (sg == null) return;
            // A hero that can't be looked up maps to an empty name, so it never matches; FindIndex
            // then gives -1.
            int i = System.Array.FindIndex(sg.HeroInfo, h =>
                (UserCollectionManager.GetHero(h.Id, false)?.name ?? "").Contains("Gandalf"));
            // With no matching hero, position 0 is used.
            Pendente = i >= 0 ? i : 0;
            Plugin.Log.LogInfo($"[troca] tela: herói caído na posição {Pendente}");
            // AplicarAcampamento checks the camp screen exists and that the position fits
            // HeroViews, so calling it early is harmless.
            AplicarAcampamento();
        }

        /// <summary>
        /// Null when there is no UI_Game instance; AplicarAcampamento and AbrirJanela return early
        /// in that case.
        /// </summary>
        private static UIRestScene Tela => SingletonBehaviour<UI_Game>.Instance?.PanelRestScene;

        /// <summary>Depois que o jogo termina de montar os cartões, o caído é escurecido.</summary>
        [HarmonyPatch(typeof(UIRestScene), "LoadHeroes")]
        private static class PatchCards
        {
            /// <summary>
            /// Runs after the game fills the hero cards; skipped when no swap is pending or while a
            /// confirmation is running.
            /// </summary>
            static void Postfix()
            {
                if (Pendente >= 0 && !trocando)
                    Plugin.Instancia.StartCoroutine(AplicarDepois());
            }
        }

        private static IEnumerator AplicarDepois()
        {
            // Yielding null defers the work by one frame, so the changes land after the rest of
            // that frame's updates to the cards.
            yield return null;
            AplicarAcampamento();
        }

        /// <summary>
        /// Deixa o herói caído claramente “fora”: retrato cinza, papel substituído
        /// pela pergunta, e um botão DOURADO que abre a janela.
        /// </summary>
        private static void AplicarAcampamento()
        {
            UIRestScene tela = Tela;
            // Pendente must index HeroViews; any other value leaves the screen untouched.
            if (tela == null || Pendente < 0 || Pendente >= tela.HeroViews.Length) return;

            RestHeroView cartao = tela.HeroViews[Pendente];
            // Players is read with the same position as HeroViews and the serialized HeroInfo.
            Hero heroiCaido = SingletonBehaviour<GameData>.Instance.Players[Pendente];

            UITexture retrato = cartao.GetComponent<UITexture>();
            if (retrato != null && heroiCaido?.Model?.Icon?.Asset != null)
            {
                // The grey copy is rebuilt only when missing or made from another texture. For
                // example, an icon named X yields "X_cinza", which matches on later calls and
                // skips the GPU copy.
                if (cinzaDoHeroi == null || cinzaDoHeroi.name != heroiCaido.Model.Icon.Asset.name + "_cinza")
                {
                    if (cinzaDoHeroi != null) Object.Destroy(cinzaDoHeroi);
                    cinzaDoHeroi = Cinza(heroiCaido.Model.Icon.Asset);
                }
                retrato.mainTexture = cinzaDoHeroi;
            }

            // The XP widget is hidden on the fallen card.
            Transform xp = cartao.transform.Find("Widget_XP");
            if (xp != null) xp.gameObject.SetActive(false);

            // A tradução automática do papel é desligada para que a pergunta fique no lugar dele.
            UILabel role = cartao.transform.Find("Label_Role")?.GetComponent<UILabel>();
            if (role != null)
            {
                // Components whose type name contains "Locali" are disabled, not destroyed,
                // because this label belongs to the game's card and must translate again after the
                // swap. Only enabled ones are recorded, so re-enabling never switches on one that
                // was off.
                foreach (var c in role.GetComponents<MonoBehaviour>())
                    if (c.GetType().Name.Contains("Locali") && c.enabled)
                    {
                        c.enabled = false;
                        traducoesDesligadas.Add(c);
                    }
                // The role label may be inactive, so it is switched on to show the prompt.
                role.gameObject.SetActive(true);
                role.text = Textos.Texto("SDA_TROCA_CAIU");
                // ShrinkContent scales the text down to fit the label's existing bounds.
                role.overflowMethod = UILabel.Overflow.ShrinkContent;
                role.color = new Color(0.23f, 0.2f, 0.16f);
            }

            // Nome esmaecido durante a escolha; a cor original é guardada para depois.
            UILabel nome = cartao.transform.Find("Label_HeroName")?.GetComponent<UILabel>();
            if (nome != null)
            {
                // The original colour is stored only the first time this label is seen.
                if (nomeCaido != nome)
                {
                    nomeCaido = nome;
                    corNome = nome.color;
                }
                nome.color = new Color(0.72f, 0.69f, 0.64f);
            }

            // Botão copiado do de salvar e sair, com brilho dourado pulsando em volta,
            // posto abaixo do cartão do caído.
            if (botaoEscolher == null)
            {
                // The save-and-quit button is the template; if it isn't found no golden button
                // exists, but Bloquear still runs.
                Transform modelo = tela.transform.Find("Panel_Main/Table_Buttons/Button_SaveQuit");
                if (modelo != null)
                {
                    // Parented to the card's parent, so the card's localPosition plus an offset is
                    // in the same space.
                    botaoEscolher = Object.Instantiate(modelo.gameObject, cartao.transform.parent);
                    botaoEscolher.name = "SdA_EscolherHeroi";
                    botaoEscolher.transform.localScale = Vector3.one;
                    UIButton btn = botaoEscolher.GetComponent<UIButton>();
                    if (btn != null)
                    {
                        // The copied onClick delegates are cleared so the template's save-and-quit
                        // action never fires; the click is handled through UIEventListener below.
                        btn.onClick.Clear();
                        btn.isEnabled = true;
                    }
                    UILabel rotuloBtn = botaoEscolher.GetComponentInChildren<UILabel>(true);
                    if (rotuloBtn != null)
                    {
                        // Translation components on the label are removed so they can't overwrite
                        // the new text.
                        SemTraducao(rotuloBtn.gameObject);
                        rotuloBtn.text = Textos.Texto("SDA_TROCA_ESCOLHER_HEROI");
                        rotuloBtn.overflowMethod = UILabel.Overflow.ShrinkContent;
                    }
                    UIEventListener.Get(botaoEscolher).onClick = go => AbrirJanela();

                    // Depth -1 keeps the glow behind the button's own widgets; it is a child of
                    // the button and is destroyed with it.
                    UISprite brilho = Sprite(botaoEscolher, "Generic_Border_Glow", 205, 82, -1,
                        new Color(1f, 0.75f, 0.23f, 0.8f));
                    brilho.name = "SdA_Brilho";
                    // Pulsar stops by itself once the glow sprite is destroyed.
                    Plugin.Instancia.StartCoroutine(Pulsar(brilho));
                }
            }
            if (botaoEscolher != null)
            {
                // Repositioned on every call, 128 units below the fallen card.
                botaoEscolher.transform.localPosition =
                    cartao.transform.localPosition + new Vector3(0f, -128f, 0f);
                // Shown only while the window is closed.
                botaoEscolher.SetActive(janela == null);
            }

            // Bloquear starts by undoing any earlier blocking, so repeated LoadHeroes rebuilds
            // don't stack veils.
            Bloquear(tela, cartao);
        }

        private static IEnumerator Pulsar(UISprite s)
        {
            while (s != null)
            {
                // 0.5 + 0.5·sin stays in [0, 1], so alpha swings between 0.35 and 0.90; at 3.4
                // rad/s one cycle takes about 1.85 s. Unscaled time keeps it pulsing even with the
                // time scale at zero.
                s.alpha = 0.35f + 0.55f * (0.5f + 0.5f * Mathf.Sin(Time.unscaledTime * 3.4f));
                yield return null;
            }
        }

        /// <summary>
        /// Fora de alcance: os botões da tela de acampamento (inventário, avançar, salvar,
        /// epílogo, opções) são desligados e cobertos por um véu escuro TRANSLÚCIDO, e os
        /// coliders dos cartões são desligados.
        /// </summary>
        private static void Bloquear(UIRestScene tela, RestHeroView caido)
        {
            // Restores and clears the previous round first; without this each call would add
            // another veil and record already disabled items again.
            Desbloquear();
            foreach (string caminho in new[]
                     {
                         "Panel_Main/Grid_Equipment/Button_Inventory",
                         "Panel_Main/Table_Buttons/Button_Continue",
                         "Panel_Main/Table_Buttons/Button_SaveQuit",
                         "Panel_Main/Button_Epilogue",
                         "Sprite_Options"
                     })
            {
                Transform t = tela.transform.Find(caminho);
                if (t == null) continue;
                UIButton btn = t.GetComponent<UIButton>();
                // Only buttons that were enabled are recorded, so Desbloquear leaves initially
                // disabled ones disabled.
                if (btn != null && btn.isEnabled)
                {
                    btn.isEnabled = false;
                    bloqueados.Add(btn);
                }
                UIWidget w = t.GetComponent<UIWidget>();
                if (w != null)
                {
                    // The veil is a child of the button, matches its size and pivot, and sits at
                    // depth 60 with alpha 0.6, so the button shows through darkened.
                    UISprite veu = Sprite(t.gameObject, "Generic_Color", w.width, w.height, 60,
                        new Color(0.03f, 0.02f, 0.01f, 0.6f));
                    veu.name = "SdA_Veu";
                    veu.pivot = w.pivot;
                    veu.transform.localPosition = Vector3.zero;
                    escurecidos.Add(veu);
                }
                // The collider is disabled too, so the covered button gets no clicks.
                Collider col = t.GetComponent<Collider>();
                if (col != null && col.enabled)
                {
                    col.enabled = false;
                    colisoresDesligados.Add(col);
                }
            }

            // Os cartões dos heróis deixam de responder a cliques.
            foreach (RestHeroView v in tela.HeroViews)
            {
                if (v == null) continue;
                Collider col = v.GetComponent<Collider>();
                if (col != null && col.enabled)
                {
                    col.enabled = false;
                    colisoresDesligados.Add(col);
                }
            }
        }

        private static void Desbloquear()
        {
            // The Unity null check skips buttons destroyed since they were recorded; only
            // isEnabled is restored.
            foreach (Behaviour b in bloqueados)
                if (b is UIButton btn && btn != null) btn.isEnabled = true;
            foreach (Collider col in colisoresDesligados)
                if (col != null) col.enabled = true;
            // Veils are destroyed and the lists emptied so the next Bloquear starts from nothing.
            foreach (UIWidget w in escurecidos)
                if (w != null) Object.Destroy(w.gameObject);
            bloqueados.Clear();
            colisoresDesligados.Clear();
            escurecidos.Clear();
        }

        private static void AbrirJanela()
        {
            UIRestScene tela = Tela;
            // Nothing happens without a camp screen, with the window already open, or with no swap
            // pending.
            if (tela == null || janela != null || Pendente < 0) return;

            SerializedGame save = GameData.Game.SerializedGame;
            // Ids of the heroes currently in the party, for fast exclusion below.
            var noGrupo = new HashSet<int>(save.HeroInfo.Select(h => h.Id));
            // Ficam de fora os heróis do grupo, Gandalf e Balin.
            candidatos = UserCollectionManager.GetHeroes(true)
                .Where(h => h != null && !noGrupo.Contains(h.Id)
                            && !h.name.Contains("Gandalf") && !h.name.Contains("Balin"))
                .OrderBy(h => Localization.Get(h.NameKey, false, 0)).ToList();
            // Each opening starts on the first page with no hero and no role chosen.
            pagina = 0;
            selecionado = -1;
            classe = -1;
            classes.Clear();
            if (botaoEscolher != null) botaoEscolher.SetActive(false);

            // The window takes the camp screen's layer, so the UI camera that draws the camp also
            // draws it and sends it clicks.
            janela = new GameObject("SdA_JanelaTroca") { layer = tela.gameObject.layer };
            janela.transform.SetParent(tela.transform, false);
            UIPanel painel = janela.AddComponent<UIPanel>();
            // Panel depth 100 draws the window above the camp's panels.
            painel.depth = 100;

            // Full-screen dim backdrop at depth 0.
            GameObject fundo = Sprite(janela, "Generic_Color", 1600, 1000, 0, new Color(0.02f, 0.015f, 0.01f, 0.74f)).gameObject;
            NGUITools.AddWidgetCollider(fundo);   // bloqueia cliques no que está por baixo
            // Quadro do diálogo, que também bloqueia cliques, com a faixa do título no alto.
            UISprite quadro = Sprite(janela, "Dialog_HeroMenu", 1010, 628, 1, Color.white);
            quadro.transform.localPosition = new Vector3(0f, -8f, 0f);
            // The frame gets its own collider, so clicks inside it don't pass through.
            NGUITools.AddWidgetCollider(quadro.gameObject);
            // Title strip and the thin separator line under it.
            Sprite(janela, "Generic_Color", 968, 52, 3, new Color(0.2f, 0.155f, 0.105f, 1f)).transform.localPosition =
                new Vector3(0f, 268f, 0f);
            Sprite(janela, "Generic_Color", 968, 2, 4, new Color(0.55f, 0.48f, 0.33f, 1f)).transform.localPosition =
                new Vector3(0f, 241f, 0f);

            // If the title template is missing, Rotulo returns null and the title isn't shown.
            UILabel tit = tela.transform.Find("Panel_Heroes/Panel_RoleSelection/Label_Title")?.GetComponent<UILabel>();
            Rotulo(janela, tit, Textos.Texto("SDA_TROCA_TITULO"), new Vector3(0f, 268f, 0f), 34, 900,
                new Color(1f, 0.89f, 0.66f), 6);
            // Para o texto corrido, um rótulo do jogo com fonte Garamond.
            UILabel fonte = tela.GetComponentsInChildren<UILabel>(true)
                .FirstOrDefault(l => (l.trueTypeFont != null && l.trueTypeFont.name.Contains("Garamond"))
                                     || (l.bitmapFont as Object)?.name.Contains("Garamond") == true);
            Rotulo(janela, fonte, Textos.Texto("SDA_TROCA_NARRACAO"), new Vector3(0f, 212f, 0f), 22, 940,
                new Color(0.94f, 0.88f, 0.76f), 6);
            Rotulo(janela, fonte, Textos.Texto("SDA_TROCA_INSTRUCAO"), new Vector3(0f, 176f, 0f), 18, 940,
                new Color(0.81f, 0.76f, 0.65f), 6);

            // Cards come before the footer; both read the selection state reset above.
            MontarCards();
            MontarRodape();
            Narracao.TocarAvulso("SdA_Msg_SDA_TROCA_NARRACAO");
            Plugin.Log.LogInfo($"[troca] janela aberta: {candidatos.Count} heróis disponíveis");
        }

        /// <summary>Seis cartões por página, com setas grandes nas laterais.</summary>
        private static void MontarCards()
        {
            // Cards are rebuilt from scratch on every page change or selection, by destroying the
            // previous container.
            if (areaCards != null) Object.Destroy(areaCards);
            areaCards = NGUITools.AddChild(janela);

            // The first card's name label is the template for the card names.
            UILabel nomeModelo = Tela.HeroViews[0].transform.Find("Label_HeroName")?.GetComponent<UILabel>();
            // Example: 14 candidates on page 2 gives inicio 12 and n = min(6, 2) = 2; origem =
            // -(1·122)/2 = -61, so the cards sit at -61 and +61, centred.
            int inicio = pagina * PorPagina;
            int n = Mathf.Min(PorPagina, candidatos.Count - inicio);
            float espaco = 122f;
            float origem = -(n - 1) * espaco / 2f;

            for (int k = 0; k < n; k++)
            {
                int indice = inicio + k;
                HeroModel h = candidatos[indice];
                GameObject card = NGUITools.AddChild(areaCards);
                card.name = "Card_" + h.name;
                card.transform.localPosition = new Vector3(origem + k * espaco, -6f, 0f);

                // Borda bem visível e um pouco mais alta: o selecionado sobressai.
                if (indice == selecionado)
                    Sprite(card, "Generic_Border_Glow", 130, 318, 8,
                        new Color(1f, 0.75f, 0.23f, 1f));
                // Fundo cinza do retrato.
                Sprite(card, "Generic_Color", 108, 296, 9, new Color(0.49f, 0.47f, 0.43f, 1f));
                GameObject retratoGo = NGUITools.AddChild(card);
                UITexture retrato = retratoGo.AddComponent<UITexture>();
                retrato.mainTexture = h.Portrait?.Asset;
                retrato.width = 104;
                retrato.height = 262;
                retrato.depth = 10;
                retratoGo.transform.localPosition = new Vector3(0f, -15f, 0f);

                // Nome em branco sobre uma faixa escura no alto do cartão.
                Sprite(card, "Generic_Color", 104, 28, 11, new Color(0.17f, 0.15f, 0.12f, 1f))
                    .transform.localPosition = new Vector3(0f, 132f, 0f);
                Rotulo(card, nomeModelo, Localization.Get(h.NameKey, false, 0), new Vector3(0f, 132f, 0f),
                    19, 100, Color.white, 12);

                // Área única de clique sobre o cartão inteiro (todas as filhas com depth abaixo).
                UISprite area = Sprite(card, "Generic_Color", 108, 296, 13, new Color(0, 0, 0, 0.01f));
                NGUITools.AddWidgetCollider(area.gameObject);
                // indice is declared inside the loop, so each card's closure keeps its own index.
                UIEventListener.Get(area.gameObject).onClick = go => EscolherHeroi(indice);
            }

            // Ceiling division: 14 candidates gives (14 + 5) / 6 = 3 pages.
            int paginas = (candidatos.Count + PorPagina - 1) / PorPagina;
            if (paginas > 1)
            {
                // Arrows appear only with more than one page and are inactive at either end.
                Seta(areaCards, -1, new Vector3(-420f, -6f, 0f), pagina > 0);
                Seta(areaCards, 1, new Vector3(420f, -6f, 0f), pagina < paginas - 1);
            }
        }

        /// <summary>Seta grande de troca de página; apagada e sem clique quando inativa.</summary>
        private static void Seta(GameObject pai, int direcao, Vector3 pos, bool ativa)
        {
            UISprite s = Sprite(pai, "Character Screen Arrow v2", 46, 80, 10,
                ativa ? Color.white : new Color(1, 1, 1, 0.25f));
            s.transform.localPosition = pos;
            // A negative x scale mirrors the sprite to point left.
            if (direcao < 0) s.transform.localScale = new Vector3(-1f, 1f, 1f);
            if (!ativa) return;
            NGUITools.AddWidgetCollider(s.gameObject);
            // The arrows live inside areaCards, so MontarCards destroys and rebuilds them with the
            // new page.
            UIEventListener.Get(s.gameObject).onClick = go => { pagina += direcao; MontarCards(); };
        }

        /// <summary>
        /// Selecionar um herói já escolhe um papel: o do caído, se o herói puder tê-lo; senão o primeiro.
        /// </summary>
        private static void EscolherHeroi(int indice)
        {
            // Ignored while a confirmation is running.
            if (trocando) return;
            selecionado = indice;
            classe = -1;
            HeroModel h = candidatos[indice];
            // A role is allowed unless its RestrictedHeroes list exists and contains this hero.
            classes = UserCollectionManager.GetRoles(true)
                .Where(r => r != null && (r.RestrictedHeroes == null || !FFGTools.Contains(r.RestrictedHeroes, h))).ToList();
            // The fallen hero's role is preselected if the new hero may take it; otherwise the
            // first allowed role. With no roles classe stays -1 and CONFIRMAR is disabled.
            int antiga = GameData.Game.SerializedGame.HeroInfo[Pendente].RoleId;
            classe = classes.FindIndex(r => r.Id == antiga);
            if (classe < 0 && classes.Count > 0) classe = 0;
            // Both parts are rebuilt: the gold border moves and the footer shows the role.
            MontarCards();
            MontarRodape();
        }

        /// <summary>
        /// Rodapé da janela: com um herói selecionado, o papel com setas e o que ele herda do
        /// caído (EXP e título); sem seleção, o pedido de escolher. Embaixo, VOLTAR e CONFIRMAR.
        /// </summary>
        private static void MontarRodape()
        {
            // The footer is rebuilt whole on every change.
            if (areaRodape != null) Object.Destroy(areaRodape);
            areaRodape = NGUITools.AddChild(janela);
            UIRestScene tela = Tela;
            UILabel fonte = tela.GetComponentsInChildren<UILabel>(true)
                .FirstOrDefault(l => (l.trueTypeFont != null && l.trueTypeFont.name.Contains("Garamond"))
                                     || (l.bitmapFont as Object)?.name.Contains("Garamond") == true);
            // The role-selection title label is the template for the footer's headline labels.
            UILabel tituloModelo = tela.transform.Find("Panel_Heroes/Panel_RoleSelection/Label_Title")?.GetComponent<UILabel>();

            if (selecionado >= 0)
            {
                // O papel escolhido, com setas para alternar entre os possíveis.
                GameObject papel = NGUITools.AddChild(areaRodape);
                papel.transform.localPosition = new Vector3(0f, -184f, 0f);
                Rotulo(papel, tituloModelo, Textos.Texto("SDA_TROCA_CLASSE"), new Vector3(-215f, 0f, 0f), 22, 120,
                    new Color(0.91f, 0.85f, 0.66f), 10);
                Sprite(papel, "Button_MessageBox", 220, 44, 9, Color.white);
                Rotulo(papel, tituloModelo, classe >= 0 ? Localization.Get(classes[classe].NameKey, false, 0) : "—",
                    Vector3.zero, 22, 200, new Color(1f, 0.95f, 0.85f), 10);
                foreach (int dir in new[] { -1, 1 })
                {
                    // d copies the loop value for the click closure.
                    int d = dir;
                    UISprite seta = Sprite(papel, "Character Screen Arrow v2", 26, 44, 10, Color.white);
                    seta.transform.localPosition = new Vector3(d * 140f, 0f, 0f);
                    if (d < 0) seta.transform.localScale = new Vector3(-1f, 1f, 1f);
                    NGUITools.AddWidgetCollider(seta.gameObject);
                    UIEventListener.Get(seta.gameObject).onClick = go =>
                    {
                        if (trocando || classes.Count == 0) return;
                        // Cycles through the roles. Example with 4 roles: from 3 with +1, (4 + 4)
                        // % 4 = 0; from 0 with -1, (-1 + 4) % 4 = 3; from -1 either way lands on
                        // 0.
                        classe = ((classe < 0 ? 0 : classe + d) + classes.Count) % classes.Count;
                        MontarRodape();
                    };
                }

                // O que o caído transmite ao substituto: EXP e título herdado.
                HeroModel h = candidatos[selecionado];
                SerializedHero caido = GameData.Game.SerializedGame.HeroInfo[Pendente];
                string nomeNovo = Localization.Get(h.NameKey, false, 0);
                // The EXP line uses TrocaHeroi.ExperienciaTotal on the fallen hero's serialized
                // data.
                var heranca = new List<string> { string.Format(Textos.Texto("SDA_TROCA_EXP"), TrocaHeroi.ExperienciaTotal(caido)) };
                // A negative TitleId, or a title that can't be found, adds no title line.
                TitleModel titulo = caido.TitleId >= 0 ? UserCollectionManager.GetTitle(caido.TitleId, false) : null;
                if (titulo != null) heranca.Add(string.Format(Textos.Texto("SDA_TROCA_TITULO_HERDADO"), Localization.Get(titulo.NameKey, false, 0)));
                float yH = -226f;
                Rotulo(areaRodape, tituloModelo, string.Format(Textos.Texto("SDA_TROCA_HERDA"), nomeNovo),
                    new Vector3(0f, yH, 0f), 22, 700, new Color(0.91f, 0.85f, 0.66f), 10);
                // The inherited items share one line, joined by a dot separator.
                Rotulo(areaRodape, fonte, string.Join("   ·   ", heranca), new Vector3(0f, yH - 30f, 0f), 18, 560,
                    new Color(0.9f, 0.86f, 0.75f), 10);
            }
            else
            {
                Rotulo(areaRodape, fonte, Textos.Texto("SDA_TROCA_ESCOLHA_UM"), new Vector3(0f, -170f, 0f),
                    19, 860, new Color(0.81f, 0.76f, 0.65f), 10);
            }

            // Voltar à esquerda, confirmar à direita, copiados dos botões da seleção de papel.
            Botao(areaRodape, tela.transform.Find("Panel_Heroes/Panel_RoleSelection/Button_Back"),
                Textos.Texto("SDA_TROCA_VOLTAR"), new Vector3(-360f, -266f, 0f), true, FecharJanela);
            Botao(areaRodape, tela.transform.Find("Panel_Heroes/Panel_RoleSelection/Button_Embark"),
                Textos.Texto("SDA_TROCA_CONFIRMAR"), new Vector3(360f, -266f, 0f),
                selecionado >= 0 && classe >= 0, Confirmar);
        }

        /// <summary>Instancia um botão do menu do jogo, soltando as âncoras dele.</summary>
        private static void Botao(GameObject pai, Transform modelo, string texto, Vector3 pos, bool ativo,
            System.Action acao)
        {
            // Without a template no button is made.
            if (modelo == null) return;
            GameObject go = Object.Instantiate(modelo.gameObject, pai.transform);
            // Sem as âncoras, o botão fica na posição dada.
            foreach (UIRect r in go.GetComponentsInChildren<UIRect>(true)) r.SetAnchor((Transform)null);
            go.SetActive(true);
            go.transform.localPosition = pos;

            UIButton btn = go.GetComponent<UIButton>();
            if (btn != null)
            {
                // The template's onClick delegates are cleared; the action runs through
                // UIEventListener.
                btn.onClick.Clear();
                btn.isEnabled = ativo;
            }
            // Todos os widgets do botão sobem juntos acima do fundo da janela.
            foreach (UIWidget widget in go.GetComponentsInChildren<UIWidget>(true))
                widget.depth += 20;
            UILabel rotulo = go.GetComponentInChildren<UILabel>(true);
            if (rotulo != null)
            {
                SemTraducao(rotulo.gameObject);
                rotulo.text = texto;
            }
            // Both ativo and the lock are checked again at click time.
            UIEventListener.Get(go).onClick = g => { if (ativo && !trocando) acao(); };
        }

        private static void FecharJanela()
        {
            // Can't close during a confirmation.
            if (trocando) return;
            Narracao.PararTudo();
            // areaCards and areaRodape are children of the window, so they go with it and are only
            // cleared here.
            if (janela != null) Object.Destroy(janela);
            janela = null;
            areaCards = null;
            areaRodape = null;
            // Only the button returns; the camp stays blocked while a swap is pending.
            if (botaoEscolher != null) botaoEscolher.SetActive(true);
        }

        private static void Confirmar()
        {
            if (trocando || selecionado < 0 || classe < 0) return;
            // The lock is set before the coroutine starts, so every handler ignores input until it
            // finishes.
            trocando = true;
            Plugin.Instancia.StartCoroutine(ConfirmarAos());
        }

        /// <summary>Troca, salva e refaz o acampamento.</summary>
        private static IEnumerator ConfirmarAos()
        {
            UIRestScene tela = Tela;
            GameData jogo = SingletonBehaviour<GameData>.Instance;
            // The position is captured before Pendente is cleared.
            int posicao = Pendente;
            try
            {
                // On an exception the error is logged and the lock released, leaving the window
                // open and Pendente unchanged so the player can try again or go back.
                TrocaHeroi.Trocar(posicao, candidatos[selecionado], classes[classe]);
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogError("[troca] erro na troca: " + e);
                trocando = false;
                yield break;
            }
            // Cleared before ResetScene, so the LoadHeroes postfix doesn't grey the card again.
            Pendente = -1;
            Narracao.PararTudo();
            // The save runs as its own coroutine and isn't awaited; teardown continues one frame
            // later.
            Plugin.Instancia.StartCoroutine(jogo.CoroutineSave(true, false));
            yield return null;
            if (janela != null) Object.Destroy(janela);
            janela = null;
            areaCards = null;
            areaRodape = null;
            if (botaoEscolher != null) Object.Destroy(botaoEscolher);
            botaoEscolher = null;
            // Re-enables buttons and colliders and destroys the veils.
            Desbloquear();
            // Localization on the fallen card's role label is switched back on.
            foreach (Behaviour b in traducoesDesligadas)
                if (b != null) b.enabled = true;
            traducoesDesligadas.Clear();
            if (nomeCaido != null) nomeCaido.color = corNome;
            nomeCaido = null;
            // The grey portrait cache is destroyed and dropped, so the next swap makes a new one.
            if (cinzaDoHeroi != null) Object.Destroy(cinzaDoHeroi);
            cinzaDoHeroi = null;
            // The lock is released before ResetScene, and Pendente is already -1, so the rebuild
            // runs the postfix without reapplying anything.
            trocando = false;
            tela.ResetScene();
            Plugin.Log.LogInfo("[troca] concluída e salva; acampamento liberado");
        }

        /// <summary>
        /// Filled on first use from the first sprite on the camp screen that has an atlas, then
        /// kept for good.
        /// </summary>
        private static INGUIAtlas atlas;
        /// <summary>O atlas de interface do jogo, pego de qualquer componente da tela de acampamento.</summary>
        private static INGUIAtlas Atlas => atlas ?? (atlas =
            Tela.GetComponentsInChildren<UISprite>(true).Select(s => s.atlas).FirstOrDefault(a => a != null));

        private static UISprite Sprite(GameObject pai, string nome, int w, int h, int depth, Color cor)
        {
            var go = NGUITools.AddChild(pai);
            UISprite s = go.AddComponent<UISprite>();
            s.atlas = Atlas;
            s.spriteName = nome;
            // Generic_Color and the arrow sprites are drawn simple; all others are sliced, so
            // their borders keep their corners when resized.
            s.type = nome == "Generic_Color" || nome.StartsWith("Character") ? UIBasicSprite.Type.Simple : UIBasicSprite.Type.Sliced;
            s.width = w;
            s.height = h;
            s.depth = depth;
            s.color = cor;
            return s;
        }

        /// <summary>Cópia de um rótulo do jogo, sem filhos e sem tradução automática.</summary>
        private static UILabel Rotulo(GameObject pai, UILabel modelo, string texto, Vector3 pos, int tamanho, int largura, Color cor, int depth)
        {
            // Without a template nothing is created; callers ignore the null.
            if (modelo == null) return null;
            GameObject go = Object.Instantiate(modelo.gameObject, pai.transform);
            // Children of the copy are destroyed so only the label itself remains.
            foreach (Transform t in go.transform) Object.Destroy(t.gameObject);
            SemTraducao(go);
            go.SetActive(true);
            UILabel r = go.GetComponent<UILabel>();
            r.transform.localPosition = pos;
            r.transform.localScale = Vector3.one;
            // ResizeHeight keeps the given width and lets the height grow as the text wraps.
            r.overflowMethod = UILabel.Overflow.ResizeHeight;
            r.width = largura;
            r.fontSize = tamanho;
            r.alignment = NGUIText.Alignment.Center;
            r.color = cor;
            // Alpha is reset to 1 in case the template was faded.
            r.alpha = 1f;
            r.depth = depth;
            r.text = texto;
            return r;
        }

        private static void SemTraducao(GameObject go)
        {
            // Types whose names contain "Locali" or start with "LabelC" are destroyed, so nothing
            // rewrites the text set afterwards.
            foreach (var c in go.GetComponents<MonoBehaviour>())
                if (c != null && (c.GetType().Name.Contains("Locali") || c.GetType().Name.StartsWith("LabelC")))
                    Object.Destroy(c);
        }

        /// <summary>Cópia escurecida em tons de cinza do retrato, lida por uma RenderTexture.</summary>
        internal static Texture Cinza(Texture origem)
        {
            // The texture is copied through a temporary render texture and read back, because
            // ReadPixels can only read from the active render target.
            RenderTexture rt = RenderTexture.GetTemporary(origem.width, origem.height, 0, RenderTextureFormat.ARGB32);
            Graphics.Blit(origem, rt);
            // The previously active target is saved and restored around the read.
            RenderTexture anterior = RenderTexture.active;
            RenderTexture.active = rt;
            var cinza = new Texture2D(origem.width, origem.height, TextureFormat.RGBA32, false)
            { name = origem.name + "_cinza" };
            cinza.ReadPixels(new Rect(0, 0, origem.width, origem.height), 0, 0);
            RenderTexture.active = anterior;
            RenderTexture.ReleaseTemporary(rt);
            Color32[] px = cinza.GetPixels32();
            for (int i = 0; i < px.Length; i++)
            {
                // Luminance weights 0.30/0.59/0.11, then ×0.78 to darken. White 255 gives 198;
                // pure red 255 gives 76.5·0.78 ≈ 59. Alpha is kept.
                byte l = (byte)Mathf.Clamp((px[i].r * 0.30f + px[i].g * 0.59f + px[i].b * 0.11f) * 0.78f, 0f, 255f);
                px[i] = new Color32(l, l, l, px[i].a);
            }
            cinza.SetPixels32(px);
            // Apply uploads the pixels to the GPU, without mipmaps.
            cinza.Apply(false);
            return cinza;
        }

        /// <summary>
        /// True from Confirmar until ConfirmarAos ends or fails; every handler checks it.
        /// </summary>
        private static bool trocando;
        private const int PorPagina = 6;
        private static int pagina;
        /// <summary>
        /// Filled by AbrirJanela; card indices and Acao's k index into it.
        /// </summary>
        private static List<HeroModel> candidatos = new List<HeroModel>();
        /// <summary>
        /// selecionado indexes candidatos and classe indexes classes; -1 means nothing chosen.
        /// </summary>
        private static int selecionado = -1;
        private static int classe = -1;
        private static List<RoleModel> classes = new List<RoleModel>();

        /// <summary>
        /// Child containers of the window, destroyed and recreated by MontarCards and MontarRodape.
        /// </summary>
        private static GameObject areaCards;
        private static GameObject areaRodape;

        /// <summary>Ações da troca, pelo nome e por um número.</summary>
        public static void Acao(string nome, int k)
        {
            // Dispatches the window's actions by name, so they can be driven without clicks.
            switch (nome)
            {
                case "escolher": AbrirJanela(); break;
                case "heroi":
                    // The page is moved to the one showing the hero: k = 13 gives page 13 / 6 = 2.
                    if (k >= 0 && k < candidatos.Count) { pagina = k / PorPagina; EscolherHeroi(k); }
                    break;
                case "classe":
                    if (k >= 0 && k < classes.Count) { classe = k; MontarRodape(); }
                    break;
                // Moves the page by k and won't go below 0.
                case "pagina": pagina = Mathf.Max(0, pagina + k); MontarCards(); break;
                case "confirmar": Confirmar(); break;
                case "voltar": FecharJanela(); break;
            }
        }
    }
}
