/*
 * Adds a post-victory campaign difficulty, stored as an out-of-range GameDifficulty value, plus
 * Harmony patches that only change behaviour while the loaded save carries that value. On the
 * difficulty screen, a clone of the Hard card gets its own art and click handler, the three cards
 * are respaced, and the clone slides in and out alongside the others. During play, prefixes on the
 * message actions strip the required-success number from test texts. They then either show a
 * Reveal button or a success counter whose sum picks pass or fail. Other patches hide enemy
 * health, raise enemy points each round, block exploration inspiration and force Hard branches.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using HarmonyLib;
using UnityEngine;
using FFG.Common;
using FFG.JIME;
using FFG.JIME.Actions;
using HutongGames.PlayMaker;

namespace JiMEHistorias
{
    // Dificuldade pós-vitória Infernal: esconde a vida dos inimigos e o número de sucessos dos testes.
    public static class Infernal
    {
        /// <summary>
        /// Written into the selection screen by Clicou and compared against the save's integer
        /// CampaignDifficulty by Ativo and PatchSlot.
        /// </summary>
        public const GameDifficulty Valor = (GameDifficulty)3; // valor fora das dificuldades do jogo
        /// <summary>
        /// Both preferences default to true when read, and Clicou sets both back to true each time
        /// the card is chosen, so a new campaign starts with everything hidden until the player
        /// turns a switch off in the options.
        /// </summary>
        const string PrefOcultarVida = "PREF_JIME_INFERNAL_OCULTAR_VIDA";
        const string PrefOcultarSucessos = "PREF_JIME_INFERNAL_OCULTAR_SUCESSOS";

        /// <summary>
        /// The campaign check and the preference must both hold; with no game loaded Ativo is
        /// false, so the preference alone never hides anything.
        /// </summary>
        public static bool EscondeVida { get { return Ativo && FFGPlayerPrefs.GetBool(PrefOcultarVida, true); } }
        /// <summary>
        /// Every message patch passes through Aplica, which tests this property first, so switching
        /// it off restores all test texts with their numbers.
        /// </summary>
        public static bool EscondeSucessos { get { return Ativo && FFGPlayerPrefs.GetBool(PrefOcultarSucessos, true); } }

        // "Teste ...; N" e qualquer teste seguido de número no texto
        static readonly Regex TesteComNumero = new Regex(@"(Teste[^;\n]{0,40}?)[;.]\s*(\d+)");
        /// <summary>
        /// Group 1 keeps the test phrase plus up to 40 lazy characters, group 2 the digits after
        /// the first ';' or '.'; replacing with "$1" drops the separator and the number. Example:
        /// "Testem a força. 2 heróis" does not match (no \b after "teste"), while "Teste de
        /// Sabedoria; 3" becomes "Teste de Sabedoria" with 3 required. TesteComNumero above is
        /// case-sensitive and needs the capitalised word "Teste".
        /// </summary>
        static readonly Regex QualquerTeste = new Regex(@"(\btest(?:e|a|am|ar)\b[^;\n]{0,40}?)[;.]\s*(\d+)", RegexOptions.IgnoreCase);
        /// <summary>
        /// Texts that address several heroes at once are sent to the Reveal popup, because a single
        /// shared counter cannot stand for separate results.
        /// </summary>
        static readonly Regex VariosHerois = new Regex(@"\b(cada herói|heróis|todos passaram)\b", RegexOptions.IgnoreCase);

        /// <summary>
        /// Both rows are cloned from the classic battleboard row of the options page; the return
        /// value counts only rows that end up visible.
        /// </summary>
        internal static int CriarLinhas(UIOptionsPage pagina, UIGrid grade)
        {
            // The template is a private field read by reflection; without it no rows are built and
            // 0 is returned.
            var modelo = Traverse.Create(pagina).Field("ToggleClassicBattleboard").GetValue<UIToggle>();
            if (modelo == null) return 0;
            int criadas = 0;
            // The narration row is always shown, defaults both switches to on and notifies
            // Narracao.OpcaoMudou on every change.
            if (Linha(grade, modelo, "OpcaoNarracao",
                new[] { "UI_NARRAR_HISTORIA", "UI_NARRAR_JOGO" },
                new[] { "PREF_JIME_NARRAR_HISTORIA", "PREF_JIME_NARRAR_JOGO" },
                new[] { true, true }, true, Narracao.OpcaoMudou)) criadas++;
            // The hiding row only appears inside a campaign on this difficulty and when the
            // current scene index is not 0; otherwise it is built but left inactive.
            bool ativo = Ativo && LevelLoader.CurrentScene != 0;
            if (Linha(grade, modelo, "OpcaoInfernal",
                new[] { "UI_INFERNAL_OCULTAR_VIDA", "UI_INFERNAL_OCULTAR_SUCESSOS" },
                new[] { PrefOcultarVida, PrefOcultarSucessos },
                new[] { true, true }, ativo, null)) criadas++;
            return criadas;
        }

        // Cria uma linha de opções (cópia do "Placar clássico") na grade, com dois interruptores.
        static bool Linha(UIGrid grade, UIToggle modelo, string nome, string[] chaves, string[] prefs,
            bool[] padrao, bool mostrar, Action mudou)
        {
            // The copy is made only once per grid; later calls skip to the refresh below, so
            // reopening the options never duplicates a row.
            if (grade.transform.Find(nome) == null)
            {
                // Climbs from the template toggle to the ancestor that is a direct child of the
                // grid, which is the whole row to clone.
                Transform linha = modelo.transform;
                while (linha.parent != null && linha.parent != grade.transform) linha = linha.parent;
                if (linha.parent != grade.transform) return false; // o placar não é filho da grade
                var copia = UnityEngine.Object.Instantiate(linha.gameObject, grade.transform);
                copia.name = nome;
                // UILocalize components are removed so they cannot replace the texts written below
                // with the template's localised captions.
                foreach (var localiza in copia.GetComponentsInChildren<UILocalize>(true))
                    UnityEngine.Object.Destroy(localiza);
                var toggles = copia.GetComponentsInChildren<UIToggle>(true);
                var rotulos = copia.GetComponentsInChildren<UILabel>(true);
                // Sorting toggles and labels by world x makes index 0 the leftmost control, so key
                // 0 and preference 0 always go to the left switch; anything past the second is
                // hidden.
                Array.Sort(toggles, (x, y) => x.transform.position.x.CompareTo(y.transform.position.x));
                Array.Sort(rotulos, (x, y) => x.transform.position.x.CompareTo(y.transform.position.x));
                for (int i = 0; i < rotulos.Length; i++)
                {
                    if (i < 2) { rotulos[i].text = Textos.Texto(chaves[i]); rotulos[i].overflowMethod = UILabel.Overflow.ShrinkContent; } // cabem os dois idiomas
                    else rotulos[i].gameObject.SetActive(false);
                }
                for (int i = 0; i < toggles.Length; i++)
                {
                    if (i >= 2) { toggles[i].gameObject.SetActive(false); continue; }
                    var interruptor = toggles[i];
                    // The preference key is copied into a local so each closure keeps its own key;
                    // capturing the shared loop variable i would make both closures read the index
                    // after the loop ends.
                    string pref = prefs[i];
                    interruptor.name = nome + "_" + i;
                    // The template's original handler is cleared, otherwise clicking the copy
                    // would also change the classic battleboard setting.
                    interruptor.onChange.Clear();
                    interruptor.onChange.Add(new EventDelegate(() =>
                    {
                        FFGPlayerPrefs.SetBool(pref, interruptor.value);
                        // A failing click sound is swallowed so the preference is still saved and
                        // the callback still runs.
                        try { JIME_AudioExtension.PlayCheckBoxSound(SingletonBehaviour<AudioController>.Instance); } catch { }
                        mudou?.Invoke();
                    }));
                }
                Plugin.Log.LogInfo("[opcoes] linha " + nome + " criada nas configuracoes");
            }
            // Looked up again so a freshly built row and one from an earlier call go through the
            // same refresh.
            var linhaF = grade.transform.Find(nome);
            if (linhaF == null) return false;
            // Each switch is set from its saved preference, or from padrao when none is stored.
            // Set is called with notify false, so loading the values does not write them back or
            // call mudou.
            linhaF.gameObject.SetActive(mostrar);
            foreach (var t in linhaF.GetComponentsInChildren<UIToggle>(true))
                for (int i = 0; i < 2; i++)
                    if (t.name == nome + "_" + i)
                        t.Set(FFGPlayerPrefs.GetBool(prefs[i], padrao[i]), false);
            // A row that exists but is hidden counts as not created.
            return mostrar;
        }

        /// <summary>
        /// Holds the action instances whose Reveal button was pressed. Aplica skips them, so their
        /// next PerformAction shows the original text with the number. PatchEntrar removes an
        /// action on every OnEnter, so a later visit hides the number again.
        /// </summary>
        static readonly HashSet<object> revelados = new HashSet<object>(); // ações já com resultado revelado

        // ---------------------------------------------------------------- textos dos testes
        static bool EhPassar(string k) { return k == "UI_PASS" || k == "UI_SUCCESS"; }
        /// <summary>
        /// The pass and fail checks accept both caption keys the game uses for these choices; null
        /// keys match neither.
        /// </summary>
        static bool EhFalhar(string k) { return k == "UI_FAIL" || k == "UI_FAILURE"; }

        // o texto da mensagem, já com as variáveis resolvidas
        static string TextoResolvido(DisplayMessageBase a)
        {
            // Arguments are resolved first so the regexes see the final text with variables filled
            // in. If the localised value is still empty, the raw key is looked up in Localization
            // instead.
            if (a.Message == null) return null;
            a.Message.ResolveArguments();
            var valor = a.Message.LocalizedValue;
            if (string.IsNullOrEmpty(valor)) valor = Localization.Get(a.Message.Key);
            return valor;
        }

        // o texto sem o número do teste; devolve o número pedido
        static string SemNumero(string texto, Regex rx, out int exigido)
        {
            // With null text or no match, the result is null and -1 is required; every caller
            // treats null as "leave the message as the game shows it".
            exigido = -1;
            var m = texto == null ? null : rx.Match(texto);
            if (m == null || !m.Success) return null;
            // Only the first match supplies the required number, but Replace strips every match.
            // Example: "Teste de Agilidade; 4" yields 4 and returns "Teste de Agilidade".
            exigido = int.Parse(m.Groups[2].Value);
            return rx.Replace(texto, "$1");
        }

        // tira do texto a frase da exigência ("É preciso que {EXIGE} ...")
        public static string SemExigencia(string t)
        {
            // Removes the whole sentence from one of the three openings with the {EXIGE}
            // placeholder up to its period, plus the whitespace before it. Example: "Teste de
            // Força. É preciso que {EXIGE} sucessos." becomes "Teste de Força.".
            return Regex.Replace(t, @"\s*(É preciso que|É preciso|Vocês precisam de) \{EXIGE\}[^.]*\.", "");
        }

        // as mensagens dos terrenos e do mapa de viagem ficam como estão
        static bool Aplica(DisplayMessageBase a)
        {
            // A null message gives an empty key, which passes the prefix checks; the a.Message
            // check below then rejects it.
            string key = a.Message?.Key ?? "";
            return EscondeSucessos && a.Message != null
                && !key.StartsWith("TERRAIN_") && !key.StartsWith("TRAVEL_MAP_") && !revelados.Contains(a);
        }

        // popup do JiME preparado, igual o DisplayMessageBase.BeginDisplayMessage monta
        static MessagePopup Abrir(DisplayMessageBase a, out PopupOptions opcoes, out Traverse t)
        {
            // The action's own private popup is reused. A null popup makes every caller return
            // true so the game's original code runs.
            t = Traverse.Create(a);
            opcoes = default;
            var popup = t.Field("_popup").GetValue<MessagePopup>();
            if (popup == null) return null;
            var fonte = (a as DisplayMessage)?.MessageSource;
            // BeginDisplayMessage prepares the popup as the action would before showing it;
            // non-DisplayMessage actions pass a null source.
            t.Method("BeginDisplayMessage", new[] { typeof(FsmGameObject) }, new object[] { fonte }).GetValue();
            // Options are read after the preparation, from the action's private GetPopupOptions.
            opcoes = t.Method("GetPopupOptions").GetValue<PopupOptions>();
            return popup;
        }

        // converte um método privado da ação no delegate do popup
        static T Metodo<T>(object alvo, string nome) where T : Delegate
        {
            // Binds a private instance method to the popup's delegate type. A signature mismatch
            // makes CreateDelegate throw, and the patches' catch blocks then fall back to the
            // original action.
            return (T)Delegate.CreateDelegate(typeof(T), alvo, AccessTools.Method(alvo.GetType(), nome));
        }

        // mostra o texto sem o número, com um só botão Revelar; depois a ação roda normal
        static bool MostrarRevelar(DisplayMessageBase a, string semNumero)
        {
            PopupOptions opcoes; Traverse t;
            var popup = Abrir(a, out opcoes, out t);
            if (popup == null) return false;
            // The stripped text and the hint are registered under a runtime key, because the popup
            // takes a LocalizationPacket rather than a plain string.
            Textos.Definir("SDA_INF_REVELAR_MSG", semNumero + "\n\n" + Textos.Texto("SDA_INF_REVELAR_DICA"));
            var escolha = new MessageChoiceItem { Localization = new LocalizationPacket("SDA_INF_REVELAR") };
            popup.ShowMultipleChoiceMessage(new LocalizationPacket("SDA_INF_REVELAR_MSG"), opcoes,
                new[] { escolha }, null, item =>
                {
                    // Pressing Reveal marks the action, so Aplica lets it through unchanged on its
                    // next PerformAction, and then closes the popup.
                    revelados.Add(a);
                    popup.Close(true);
                }, null);
            Plugin.Log.LogInfo("[infernal] teste com Revelar: " + a.Message.Key);
            // True tells the calling prefix that the popup is up and the original PerformAction
            // must be skipped.
            return true;
        }

        // ---------------------------------------------------------------- o card do Infernal
        public static bool Ativo
        {
            get
            {
                // Reads the current game's serialized save; with no game or no save the difficulty
                // is off.
                var save = GameData.Game?.SerializedGame;
                return save != null && save.CampaignDifficulty == (int)Valor;
            }
        }

        /// <summary>
        /// The cloned card, built by Montar and shared by the click handler and every screen patch.
        /// </summary>
        static DifficultyToggle card;
        /// <summary>
        /// The last selection screen passed to Montar; Clicou and PatchSaidaDificil read it.
        /// </summary>
        static CampaignDifficultySelection tela;
        /// <summary>
        /// Recoloured copy of the Hard art, made once by FaixaDourada and reused on later screens.
        /// </summary>
        static Texture2D dificilDourado;
        /// <summary>
        /// Set before the first export starts, so Exportar runs at most once per session.
        /// </summary>
        static bool exportado;

        // uma vez por jogo: cópia do card do Difícil, com os três cards centralizados
        static void Montar(CampaignDifficultySelection t)
        {
            // Unity's null check also treats a destroyed clone as null, so a rebuilt screen gets a
            // new card while a live one is reused.
            if (card != null) return;
            tela = t;
            // The clone is parented next to the Hard card so it shares its layout and scale.
            var copia = UnityEngine.Object.Instantiate(t.HardDiff.gameObject, t.HardDiff.transform.parent);
            copia.name = "InfernalDiff";
            card = copia.GetComponent<DifficultyToggle>();
            // Listeners copied from the Hard card are cleared so clicking the clone never runs the
            // Hard selection; both buttons and event triggers are routed to Clicou.
            foreach (var botao in copia.GetComponentsInChildren<UIButton>(true))
            { botao.onClick.Clear(); botao.onClick.Add(new EventDelegate(Clicou)); }
            foreach (var area in copia.GetComponentsInChildren<UIEventTrigger>(true))
            { area.onClick.Clear(); area.onClick.Add(new EventDelegate(Clicou)); }
            var twNormal = t.NormalDiff.GetComponent<TweenPosition>();
            var twDificil = t.HardDiff.GetComponent<TweenPosition>();
            var twCard = copia.GetComponent<TweenPosition>();
            if (twNormal != null && twDificil != null && twCard != null)
            {
                // Normal à esquerda, Difícil no meio, Infernal à direita
                float passo = twDificil.to.x - twNormal.to.x;
                float meio = (twDificil.to.x + twNormal.to.x) / 2f;
                Mover(twNormal, meio - passo - twNormal.to.x);
                Mover(twDificil, meio - twDificil.to.x);
                Mover(twCard, meio + passo - twCard.to.x);
                twCard.from = new Vector3(twCard.from.x + passo, twCard.from.y, twCard.from.z);
            }
            // The clone starts unselected and inactive; Entrar activates it through its slide-in
            // animation.
            card.Value = false;
            copia.SetActive(false); // entra na subida (Entrar)
            TrocarArte(card, true);
            Plugin.Log.LogInfo("[infernal] card do Infernal criado");
        }

        static void Mover(TweenPosition tw, float dx)
        {
            // Both ends of the tween shift by the same amount, so the slide keeps its direction
            // and length.
            tw.from = new Vector3(tw.from.x + dx, tw.from.y, tw.from.z);
            tw.to = new Vector3(tw.to.x + dx, tw.to.y, tw.to.z);
        }

        // o card é outro botão: escolher ele desmarca os outros
        static void Clicou()
        {
            var t = tela;
            // Clicks are ignored before a screen exists or while the card is animating.
            if (t == null || card == null || card.IsAnimating) return;
            // Clicking the card while it is selected deselects it, just as the other cards toggle.
            if (card.Value)
            { t.UnselectDifficulty(card, true); }
            else
            {
                // The game keeps at most one of its three cards selected, so only the first
                // selected one found is cleared.
                if (t.NormalDiff.Value) t.UnselectDifficulty(t.NormalDiff, false);
                else if (t.HardDiff.Value) t.UnselectDifficulty(t.HardDiff, false);
                else if (t.AdventureDiff.Value) t.UnselectDifficulty(t.AdventureDiff, false);
                card.Value = true;
                // Selecting the card also resets both hiding options to on and shows this
                // difficulty's title and description.
                t.SelectedDifficulty = Valor;
                FFGPlayerPrefs.SetBool(PrefOcultarVida, true);
                FFGPlayerPrefs.SetBool(PrefOcultarSucessos, true);
                t.LabelDifficulty.text = Textos.Texto("UI_DIFFICULTY_INFERNAL");
                t.LabelDescription.text = Textos.Texto("UI_DIFFICULTY_INFERNAL_DESC");
                // UpdateToggle is private in the screen and is reached by reflection to refresh
                // the card's visual state.
                Traverse.Create(t).Method("UpdateToggle", new object[] { card }).GetValue();
                JIME_AudioExtension.PlayDifficultyHardSelect(SingletonBehaviour<AudioController>.Instance);
                JIME_AudioExtension.PlayFireLoop(SingletonBehaviour<AudioController>.Instance);
            }
            // Runs for both select and deselect; PatchContinuar then enables Continue when the
            // clone is the selected card.
            Traverse.Create(t).Method("UpdateContinueButtonState").GetValue();
        }

        static void Desmarcar(CampaignDifficultySelection t)
        {
            // Called from the prefixes of the game's three select methods, so choosing any of
            // their cards clears the clone first.
            if (card != null && card.Value) t.UnselectDifficulty(card, false);
        }

        static IEnumerator Entrar()
        {
            // Waits one frame and 0.15 s of real time, unaffected by time scale, before the
            // clone's entrance animation plays.
            yield return new WaitForEndOfFrame(); yield return new WaitForSecondsRealtime(0.15f);
            if (card != null) yield return card.Slider.CoroutineKnockingAnimation(false);
        }

        static IEnumerator Sair(CampaignDifficultySelection t)
        {
            // After the wait, the clone slides out and is deselected with its effects hidden. It
            // is then deactivated and placed at its tween target, so the next entrance starts from
            // its resting layout.
            yield return new WaitForSecondsRealtime(0.5f); // o do Difícil desaparece antes
            yield return card.Slider.CoroutineSlideOut(false, true);
            if (card.Value) { card.Value = false; card.EffectsParent.SetActive(false); }
            card.gameObject.SetActive(false);
            var tw = card.GetComponent<TweenPosition>();
            if (tw != null) card.transform.localPosition = tw.to;
        }

        // as texturas da arte ficam em cache
        static readonly Dictionary<string, Texture2D> texturas = new Dictionary<string, Texture2D>();

        /// <summary>
        /// Loads the three images into the cache ahead of time, so later Carregar calls return at
        /// once.
        /// </summary>
        public static void PreCarregar()
        {
            string[] todas = { "card_infernal.png", "infernal_brilho.png", "olho_infernal.png" };
            foreach (var a in todas) Carregar(a);
        }

        static Texture2D Carregar(string nome)
        {
            // Only a cached, live texture is returned; a destroyed one compares as null and is
            // loaded again.
            if (texturas.TryGetValue(nome, out Texture2D t) && t != null) return t;
            try
            {
                byte[] dados = Nuvem.Bytes(nome);
                // Missing bytes return null without caching, so the next call tries again.
                if (dados == null) return null;
                // The 2×2 size is a placeholder; LoadImage resizes the texture to the decoded
                // image.
                t = new Texture2D(2, 2, TextureFormat.RGBA32, false) { name = nome };
                // Bytes that do not decode are not cached either.
                if (!t.LoadImage(dados)) { UnityEngine.Object.Destroy(t); return null; }
                t.hideFlags = HideFlags.DontUnloadUnusedAsset; // não é descarregada com os assets sem uso
                texturas[nome] = t;
                return t;
            }
            catch { return null; }
        }

        // troca a malha do card por um retângulo que cobre a arte inteira, no mesmo plano da malha
        // original; extraEmCima estica o topo para a arte mais alta que larga
        static void QuadroInteiro(Renderer r, float extraEmCima)
        {
            // The original mesh is read but never changed: a new mesh is built and assigned to
            // this filter alone.
            MeshFilter mf = r.GetComponent<MeshFilter>();
            Mesh original = mf != null ? mf.sharedMesh : null;
            // Vertices can only be read from a readable mesh; otherwise the card keeps its
            // original mesh.
            if (original == null || !original.isReadable) { Plugin.Log.LogWarning("[infernal] malha do card nao legivel"); return; }
            Vector3[] v = original.vertices;
            Vector2[] uv = original.uv;
            // At least three vertices with one UV each are needed to define a plane.
            if (v.Length < 3 || uv.Length != v.Length) return;
            // dois vértices cujas UVs, com a do vértice a, não ficam numa reta
            int a = 0, d = -1, e = -1;
            // d is the first vertex whose UV lies more than 0.01 from vertex 0's UV (squared
            // distance 0.0001).
            for (int i = 1; i < v.Length && d < 0; i++) if ((uv[i] - uv[a]).sqrMagnitude > 0.0001f) d = i;
            for (int i = 1; i < v.Length && e < 0; i++)
                if (i != d) { Vector2 p1 = uv[d] - uv[a], p2 = uv[i] - uv[a]; if (Mathf.Abs(p1.x * p2.y - p1.y * p2.x) > 0.0001f) e = i; }
            if (d < 0 || e < 0) return;
            // plano afim uv→posição, passando pelo vértice a
            Vector2 c1 = uv[d] - uv[a], c2 = uv[e] - uv[a];
            // Cramer's rule solves the 2×2 map from UV offsets to position offsets: colU is the
            // position change per unit of u, colV per unit of v. Check: with UV offsets (1,0) and
            // (0,1), det is 1, colU is v[d]-v[a] and colV is v[e]-v[a].
            float det = c1.x * c2.y - c1.y * c2.x;
            Vector3 colU = ((v[d] - v[a]) * c2.y - (v[e] - v[a]) * c1.y) / det;
            Vector3 colV = ((v[e] - v[a]) * c1.x - (v[d] - v[a]) * c2.x) / det;
            // Maps any UV to the point of the original plane that would carry it, so the new
            // corners stay on the card's surface.
            Func<Vector2, Vector3> p = q => v[a] + colU * (q.x - uv[a].x) + colV * (q.y - uv[a].y);
            var mesh = new Mesh { name = "quadro_infernal" };
            float topo = 1f + extraEmCima;
            // The corners sit at u 0..1 and v 0..topo, while the UVs stay 0..1. Example: 0.25
            // extra makes the quad 25% taller than the region the original UVs covered, and the
            // whole image is stretched onto it.
            mesh.vertices = new[] { p(new Vector2(0, 0)), p(new Vector2(0, topo)), p(new Vector2(1, topo)), p(new Vector2(1, 0)) };
            mesh.uv = new[] { new Vector2(0, 0), new Vector2(0, 1), new Vector2(1, 1), new Vector2(1, 0) };
            var orig = original.triangles;
            // The normal of the first original triangle is compared with the new quad's normal; if
            // they point apart, the reversed winding is used so the quad faces the same side.
            Vector3 n0 = Vector3.Cross(v[orig[1]] - v[orig[0]], v[orig[2]] - v[orig[0]]); // a face fica voltada para o mesmo lado da original
            Vector3 n1 = Vector3.Cross(mesh.vertices[1] - mesh.vertices[0], mesh.vertices[2] - mesh.vertices[0]);
            mesh.triangles = Vector3.Dot(n0, n1) >= 0f ? new[] { 0, 1, 2, 0, 2, 3 } : new[] { 0, 2, 1, 0, 3, 2 };
            mesh.RecalculateBounds();
            mf.mesh = mesh;
            Plugin.Log.LogInfo($"[infernal] quadro: malha original com {v.Length} vertices trocada por um retangulo inteiro");
        }

        // aplica a arte do Infernal ao card: fundo, brilho, sem as chamas originais e com a animação
        static void TrocarArte(DifficultyToggle t, bool infernal)
        {
            // Only the Infernal call changes anything; without the main art the clone keeps the
            // Hard look.
            if (t == null || !infernal) return;
            var tex = Carregar("card_infernal.png"); if (tex == null) return;
            var brilho = Carregar("infernal_brilho.png");
            Renderer camada = null; // o brilho do card
            foreach (var r in t.GetComponentsInChildren<Renderer>(true))
            {
                // The extra top is (height - width) / width: a 1024×1280 image gives 0.25 and a
                // square image 0. Accessing material gives this renderer its own material copy, so
                // the Hard card's shared material is not touched.
                if (r.name == "BG") { r.material.mainTexture = tex; QuadroInteiro(r, (float)(tex.height - tex.width) / tex.width); } // quadro inteiro, sem corte
                else if (r.name == "Glow") { camada = r; if (brilho == null) r.enabled = false; } // sem a arte do brilho, o Glow fica desligado
                else if (r.name == "FlameSword" || r.name == "FlameWhip" || r.name == "FlamePath")
                    r.gameObject.SetActive(false); // a espada/chicote/trilha originais somem
            }
            // The animation component receives the art, the glow texture, the glow renderer and
            // the eye image, each of which may be null when loading failed.
            var anim = t.gameObject.AddComponent<AnimacaoInfernal>();
            anim.Arte = tex; anim.Brilho = brilho; anim.Camada = camada;
            anim.OlhoFonte = Carregar("olho_infernal.png");
            // na arte de 1280 px o olho e a torre ficam em outras coordenadas
            if (tex.height == 1280) { anim.OlhoCX = 750; anim.OlhoCY = 142; anim.TorreX0 = 655; anim.TorreX1 = 835; anim.TorreYFim = 1000; }
            Plugin.Log.LogInfo("[infernal] arte propria aplicada");
        }

        // o UITexture de maior área do card
        static UITexture MaiorTextura(DifficultyToggle t)
        {
            // Only textures that are set take part. The comparison is strict, so on equal width ×
            // height the first one found wins; with none the result is null.
            UITexture melhor = null;
            foreach (var u in t.GetComponentsInChildren<UITexture>(true))
                if (u.mainTexture != null && (melhor == null || u.width * u.height > melhor.width * melhor.height)) melhor = u;
            return melhor;
        }

        // Recolore de dourado uma faixa no topo da arte do card Difícil. A cópia fica em cache;
        // a textura original fica intacta.
        static void Dourar(DifficultyToggle t)
        {
            try
            {
            if (t == null) return;
            foreach (var r in t.GetComponentsInChildren<Renderer>(true))
            {
                // Reads the original texture through sharedMaterial but assigns through material,
                // so only this renderer's copy gets the golden art.
                if (r.name != "BG" || r.sharedMaterial == null || r.sharedMaterial.mainTexture == null) continue;
                // The recoloured copy is built once and reused by later calls, even on a new
                // screen.
                if (dificilDourado == null) dificilDourado = FaixaDourada(r.sharedMaterial.mainTexture);
                if (dificilDourado != null) r.material.mainTexture = dificilDourado;
            }
            }
            catch (Exception e) { Plugin.Log.LogWarning($"[infernal] faixa dourada do Dificil: {e.Message}"); }
        }

        static Texture2D FaixaDourada(Texture tex)
        {
            // Pixels are copied through a temporary RenderTexture because the source texture may
            // not be CPU-readable. The previous active target is restored and the temporary one
            // released.
            var rt = RenderTexture.GetTemporary(tex.width, tex.height, 0, RenderTextureFormat.ARGB32);
            Graphics.Blit(tex, rt);
            var previo = RenderTexture.active; RenderTexture.active = rt;
            var dourada = new Texture2D(tex.width, tex.height, TextureFormat.RGBA32, false) { name = tex.name + "_dourado" };
            dourada.wrapMode = TextureWrapMode.Clamp;
            dourada.ReadPixels(new Rect(0, 0, tex.width, tex.height), 0, 0); RenderTexture.active = previo; RenderTexture.ReleaseTemporary(rt);
            var pixels = dourada.GetPixels32();
            // The band runs from 10.8% to 13.6% of the height; for a 1000-pixel texture, rows 108
            // to 135.
            int w = tex.width, y0 = (int)(tex.height * 0.108f), y1 = (int)(tex.height * 0.136f);
            int tocados = 0;
            for (int y = y0; y < y1; y++)
                for (int x = 0; x < w; x++)
                {
                    int pos = y * w + x; var c = pixels[pos];
                    // Only strongly red pixels change: alpha at least 20, red at least 70 and at
                    // least 1.5× both green and blue. Example: (200,100,60) qualifies, but
                    // (200,140,60) does not.
                    if (c.a < 20 || c.r < 70 || c.r < c.g * 1.5f || c.r < c.b * 1.5f) continue; // alpha/neutro/escuro ficam intactos
                    float v = c.r / 255f;
                    // The colour is rebuilt from red alone as roughly r·1.05, r·0.8, r·0.3 with
                    // the alpha kept; (200,100,60) becomes (210,160,60).
                    pixels[pos] = new Color32((byte)Mathf.Min(255f, 255f * v * 1.05f), (byte)(255f * v * 0.8f), (byte)(255f * v * 0.3f), c.a);
                    tocados++;
                }
            // Apply uploads the edited pixels to the GPU; false skips mipmap generation.
            dourada.SetPixels32(pixels); dourada.Apply(false);
            Plugin.Log.LogInfo($"[infernal] faixa dourada do Dificil: {tocados} pixels recoloridos");
            return dourada;
        }

        static IEnumerator Exportar(CampaignDifficultySelection tela)
        {
            // Waits two real seconds so the screen's cards are built before they are walked.
            yield return new WaitForSecondsRealtime(2f); // espera a tela montar
            string pasta = System.IO.Path.Combine(Plugin.Pasta, "exportado");
            System.IO.Directory.CreateDirectory(pasta);
            int salvas = 0;
            // Walks every component of the three original cards, logging each non-Transform one
            // with its widget size, sprite name and texture.
            foreach (var (nome, card) in new[] { ("dificil", tela.HardDiff), ("normal", tela.NormalDiff), ("aventura", tela.AdventureDiff) })
            {
                if (card == null) continue;
                foreach (var comp in card.GetComponentsInChildren<Component>(true))
                {
                    Texture tex = null; string extra = ""; string tipo = comp.GetType().Name;
                    if (comp is UIWidget w)
                    {
                        tex = w.mainTexture;
                        extra = $" widget {w.width}x{w.height}" + (comp is UISprite s ? $" sprite '{s.spriteName}'" : "");
                    }
                    else if (comp is Renderer r && r.sharedMaterial != null) tex = r.sharedMaterial.mainTexture;
                    else if (comp is SpriteRenderer sr && sr.sprite != null) tex = sr.sprite.texture;
                    if (!(comp is Transform))
                        Plugin.Log.LogInfo($"[infernal] {nome}: {tipo} '{comp.name}'{extra}" +
                            (tex != null ? $" textura '{tex.name}' {tex.width}x{tex.height}" : ""));
                    // o atlas compartilhado não é exportado
                    if (tex == null || tex.name == "Atlas_Main") continue;
                    // Files are named card_object_texture_size.png with spaces turned into
                    // underscores; existing files are skipped, so only new textures are written.
                    string arq = System.IO.Path.Combine(pasta, $"{nome}_{comp.name}_{tex.name}_{tex.width}x{tex.height}.png".Replace(" ", "_"));
                    if (System.IO.File.Exists(arq)) continue; // não repete todo jogo
                    if (Salvar(tex, arq)) salvas++;
                }
            }
            Plugin.Log.LogInfo($"[infernal] {salvas} imagens exportadas em {pasta}");
        }

        static bool Salvar(Texture tex, string arq)
        {
            try
            {
                // Uses the same RenderTexture copy as FaixaDourada, then destroys the temporary
                // texture and writes the PNG; any failure is logged and counts as not saved.
                var rt = RenderTexture.GetTemporary(tex.width, tex.height, 0, RenderTextureFormat.ARGB32);
                Graphics.Blit(tex, rt);
                var previo = RenderTexture.active; RenderTexture.active = rt;
                var png = new Texture2D(tex.width, tex.height, TextureFormat.RGBA32, false);
                png.ReadPixels(new Rect(0, 0, tex.width, tex.height), 0, 0); png.Apply();
                RenderTexture.active = previo; RenderTexture.ReleaseTemporary(rt);
                byte[] dados = png.EncodeToPNG();
                UnityEngine.Object.Destroy(png);
                System.IO.File.WriteAllBytes(arq, dados);
                return true;
            }
            catch (Exception e) { Plugin.Log.LogWarning($"[infernal] nao exportou {arq}: {e.Message}"); return false; }
        }

        static void Esconder(EnemyInfoDialog d)
        {
            // Runs after the game's own bar updates; the bars and group are private fields read by
            // reflection.
            if (!EscondeVida) return;
            var barras = Traverse.Create(d).Field("_healthBars").GetValue<EnemyHealthBar[]>();
            var grupo = Traverse.Create(d).Field("_enemyGroup").GetValue<EnemyGroup>();
            if (barras == null) return;
            for (int i = 0; i < barras.Length; i++)
            {
                EnemyHealthBar b = barras[i];
                if (b == null) continue;
                // Every health, armour and sorcery value label and sprite, the lethal and skull
                // sprites and the tick grid are hidden on each bar.
                foreach (Component c in new Component[] { b.LabelHealth, b.LabelArmor, b.LabelSorcery, b.SpriteHealthValue, b.SpriteArmorValue, b.SpriteSorceryValue, b.SpriteLethalValue, b.SpriteSkullIcon, b.GridTicks })
                    if (c != null) c.gameObject.SetActive(false);
                // derrotado: mostro só a caveira e "Derrotado"
                if (grupo != null && i < grupo.UnitStartCount && grupo.GetUnitHealth(i) <= 0)
                {
                    if (b.SpriteSkullIcon != null) b.SpriteSkullIcon.gameObject.SetActive(true);
                    if (b.LabelHealth != null)
                    {
                        b.LabelHealth.gameObject.SetActive(true);
                        b.LabelHealth.text = "[C0392B]" + Textos.Texto("UI_INFERNAL_DERROTADO") + "[-]";
                    }
                }
            }
        }

        // cada nova entrada na ação volta a esconder o resultado
        [HarmonyPatch(typeof(DisplayMessageBase), "OnEnter")]
        static class PatchEntrar { static void Prefix(DisplayMessageBase __instance) { Infernal.revelados.Remove(__instance); } }

        // mensagem simples com teste e número: o número some e o popup oferece Revelar
        [HarmonyPatch(typeof(DisplayMessage), "PerformAction")]
        static class PatchMensagemTeste
        {
            /// <summary>
            /// Only exact DisplayMessage instances are handled; derived action types run unchanged.
            /// Returning true lets the original PerformAction run, false skips it.
            /// </summary>
            static bool Prefix(DisplayMessage __instance)
            {
                try
                {
                    if (__instance.GetType() != typeof(DisplayMessage) || !Infernal.Aplica(__instance)) return true;
                    string texto = Infernal.TextoResolvido(__instance);
                    int exigido;
                    string semNumero = Infernal.SemNumero(texto, Infernal.QualquerTeste, out exigido);
                    // Example: "Teste de Sabedoria; 3" shows "Teste de Sabedoria" with a Reveal
                    // button. If the popup cannot be opened, MostrarRevelar returns false and the
                    // original message runs.
                    return semNumero == null || !Infernal.MostrarRevelar(__instance, semNumero); // sem teste e número: deixa a mensagem normal
                }
                catch (Exception e) { Plugin.Log.LogWarning($"[infernal] mensagem com teste: {e.Message}"); return true; }
            }
        }

        // teste com as escolhas Passar/Falhar ("Teste de X; N"): o número some do texto e o jogador
        // conta os sucessos num contador; o resultado sai da soma
        [HarmonyPatch(typeof(DisplayMessageMultipleChoice), "PerformAction")]
        static class PatchTestePassarFalhar
        {
            static bool Prefix(DisplayMessageMultipleChoice __instance)
            {
                try
                {
                    // Choices must exist; a null list leaves the game's popup as it is.
                    if (!Infernal.Aplica(__instance) || __instance.Choices == null) return true;
                    string texto = Infernal.TextoResolvido(__instance);
                    MessageChoiceItem passar = null, falhar = null;
                    foreach (MessageChoiceItem c in __instance.Choices)
                    {
                        string rotulo = c?.Localization?.Key;
                        if (Infernal.EhPassar(rotulo)) passar = c; else if (Infernal.EhFalhar(rotulo)) falhar = c;
                    }
                    // The counter only replaces a pair made of exactly one pass and one fail
                    // choice.
                    if (passar != null && falhar != null && __instance.Choices.Length == 2) // só o par Passar/Falhar
                    {
                        int exigido;
                        string semNumero = Infernal.SemNumero(texto, Infernal.TesteComNumero, out exigido);
                        if (semNumero == null) return true; // sem "Teste ...; N": popup normal
                        PopupOptions opcoes; Traverse t;
                        MessagePopup popup = Infernal.Abrir(__instance, out opcoes, out t);
                        if (popup == null) return true;
                        Textos.Definir("SDA_INF_TESTE", semNumero + "\n\n" + Textos.Texto("SDA_INF_QUANTOS"));
                        // soma is captured by both callbacks: each counter change adds its delta,
                        // clamped to 0..99. Confirming passes the pass or fail choice to the
                        // action's private OnChoice. Example: 3 required, the player taps +1 four
                        // times and -1 once, so soma is 3 and the pass choice is sent; at 2 the
                        // fail choice is sent.
                        int soma = 0;
                        popup.ShowChallengeMessage(new LocalizationPacket("SDA_INF_TESTE"), opcoes, false,
                            // o jogador apertou o botão: a soma decide o resultado
                            ok => t.Method("OnChoice", new[] { typeof(MessageChoiceItem) }, new object[] { soma >= exigido ? passar : falhar }).GetValue(),
                            // cada ajuste no contador soma ou tira sucessos
                            delta => soma = Mathf.Clamp(soma + delta, 0, 99));
                        Plugin.Log.LogInfo($"[infernal] teste Passar/Falhar virou seletor (exige {exigido}): {__instance.Message.Key}");
                        return false;
                    }
                    {
                        // outra escolha com teste no texto: com Passar ou Falhar, vários heróis ou "Indique",
                        // oferece Revelar antes das opções; senão as opções aparecem sem o número
                        int unused;
                        // Any other choice list containing a test number takes this path; without
                        // one the game's popup runs.
                        string semNumero = Infernal.SemNumero(texto, Infernal.QualquerTeste, out unused);
                        if (semNumero == null) return true;
                        // If a pass or fail choice appears among other options, several heroes are
                        // addressed, or the text contains "Indique", the result is hidden behind
                        // Reveal first.
                        if (passar != null || falhar != null || Infernal.VariosHerois.IsMatch(texto) || texto.IndexOf("Indique", StringComparison.OrdinalIgnoreCase) >= 0)
                            return !Infernal.MostrarRevelar(__instance, semNumero);
                        PopupOptions opcoes; Traverse t;
                        MessagePopup popup = Infernal.Abrir(__instance, out opcoes, out t);
                        if (popup == null) return true;
                        Textos.Definir("SDA_INF_OFERTA", semNumero);
                        // Otherwise the game's own choices, cancel choice and private OnChoice are
                        // kept, and only the text loses its number.
                        popup.ShowMultipleChoiceMessage(new LocalizationPacket("SDA_INF_OFERTA"), opcoes,
                            __instance.Choices, __instance.CancelChoice,
                            Infernal.Metodo<MessagePopup.ChoiceSelectedDelegate>(__instance, "OnChoice"), null);
                        Plugin.Log.LogInfo($"[infernal] oferta de teste sem numero: {__instance.Message.Key}");
                        return false;
                    }
                }
                catch (Exception e) { Plugin.Log.LogWarning($"[infernal] escolha com teste: {e.Message}"); return true; }
            }
        }

        [HarmonyPatch(typeof(DisplayMessageCancelConfirm), "PerformAction")]
        static class PatchTesteConfirmar
        {
            static bool Prefix(DisplayMessageCancelConfirm __instance)
            {
                try
                {
                    if (!Infernal.Aplica(__instance)) return true;
                    string texto = Infernal.TextoResolvido(__instance);
                    string confirmar = __instance.ConfirmLabel?.Key, cancelar = __instance.CancelLabel?.Key;
                    // Mirrors the multiple-choice patch for a confirm/cancel pair where confirm
                    // means pass and cancel means fail.
                    if (Infernal.EhPassar(confirmar) && Infernal.EhFalhar(cancelar))
                    {
                        int exigido;
                        string semNumero = Infernal.SemNumero(texto, Infernal.TesteComNumero, out exigido);
                        if (semNumero == null) return true;
                        PopupOptions opcoes; Traverse t;
                        MessagePopup popup = Infernal.Abrir(__instance, out opcoes, out t);
                        if (popup == null) return true;
                        Textos.Definir("SDA_INF_TESTE", semNumero + "\n\n" + Textos.Texto("SDA_INF_QUANTOS"));
                        int soma = 0;
                        popup.ShowChallengeMessage(new LocalizationPacket("SDA_INF_TESTE"), opcoes, false,
                            // o jogador apertou o botão: a soma decide o resultado
                            ok => t.Method("OnDecision", new[] { typeof(bool) }, new object[] { soma >= exigido }).GetValue(),
                            // cada ajuste no contador soma ou tira sucessos
                            delta => soma = Mathf.Clamp(soma + delta, 0, 99));
                        Plugin.Log.LogInfo($"[infernal] teste Passar/Falhar (confirmar) virou seletor (exige {exigido}): {__instance.Message.Key}");
                        return false;
                    }
                    int unused;
                    string semNumeroC = Infernal.SemNumero(texto, Infernal.QualquerTeste, out unused);
                    if (semNumeroC == null) return true;
                    // Texts for several heroes get the Reveal popup; the rest keep their original
                    // labels and OnDecision, with only the number removed.
                    if (Infernal.VariosHerois.IsMatch(texto)) return !Infernal.MostrarRevelar(__instance, semNumeroC);
                    PopupOptions opcoesC; Traverse tC;
                    MessagePopup popupC = Infernal.Abrir(__instance, out opcoesC, out tC);
                    if (popupC == null) return true;
                    Textos.Definir("SDA_INF_OFERTA", semNumeroC);
                    popupC.ShowConfirmCancelMessage(new LocalizationPacket("SDA_INF_OFERTA"), __instance.ConfirmLabel, __instance.CancelLabel, opcoesC,
                        Infernal.Metodo<MessagePopup.DecisionDelegate>(__instance, "OnDecision"));
                    Plugin.Log.LogInfo($"[infernal] oferta de teste sem numero (confirmar): {__instance.Message.Key}");
                    return false;
                }
                catch (Exception e) { Plugin.Log.LogWarning($"[infernal] confirmar com teste: {e.Message}"); return true; }
            }
        }

        // teste acumulado: a mensagem sai sem o número, com o contador normal da ação
        [HarmonyPatch(typeof(DisplayMessageChallenge), "PerformAction")]
        static class PatchTesteAcumulado
        {
            static bool Prefix(DisplayMessageChallenge __instance)
            {
                try
                {
                    if (!Infernal.Aplica(__instance)) return true;
                    int unused;
                    // The required number is discarded: the action keeps its own counter and
                    // result handlers, and only its text loses the number.
                    string semNumero = Infernal.SemNumero(Infernal.TextoResolvido(__instance), Infernal.QualquerTeste, out unused);
                    if (semNumero == null) return true;
                    PopupOptions opcoes; Traverse t;
                    MessagePopup popup = Infernal.Abrir(__instance, out opcoes, out t);
                    if (popup == null) return true;
                    Textos.Definir("SDA_INF_ACUMULADO", semNumero);
                    popup.ShowChallengeMessage(new LocalizationPacket("SDA_INF_ACUMULADO"), opcoes, false,
                        Infernal.Metodo<MessagePopup.DecisionDelegate>(__instance, "OnResult"),
                        Infernal.Metodo<MessagePopup.ChallengeValueChangedDelegate>(__instance, "OnValueChanged"));
                    Plugin.Log.LogInfo($"[infernal] teste acumulado sem numero: {__instance.Message.Key}");
                    return false;
                }
                catch (Exception e) { Plugin.Log.LogWarning($"[infernal] teste acumulado: {e.Message}"); return true; }
            }
        }

        // Normal/Difícil/Aventura desmarcam o Infernal
        [HarmonyPatch(typeof(CampaignDifficultySelection), "SelectNormal")]
        static class PatchNormal { static void Prefix(CampaignDifficultySelection __instance) { Infernal.Desmarcar(__instance); } }

        /// <summary>
        /// Each of these prefixes runs before the game's own select method, so the clone is cleared
        /// first and the game then handles its own card.
        /// </summary>
        [HarmonyPatch(typeof(CampaignDifficultySelection), "SelectHard")]
        static class PatchDificil { static void Prefix(CampaignDifficultySelection __instance) { Infernal.Desmarcar(__instance); } }

        [HarmonyPatch(typeof(CampaignDifficultySelection), "SelectAdventure")]
        static class PatchAventura { static void Prefix(CampaignDifficultySelection __instance) { Infernal.Desmarcar(__instance); } }

        // Continuar habilita com o Infernal marcado (o card não é um toggle do grupo)
        [HarmonyPatch(typeof(CampaignDifficultySelection), "UpdateContinueButtonState")]
        static class PatchContinuar
        {
            static void Postfix(CampaignDifficultySelection __instance)
            {
                // The game's check only knows its own three cards; this postfix enables Continue
                // afterwards when the clone is the selected one.
                if (Infernal.card == null || !Infernal.card.Value) return;
                UIButton b = __instance.ButtonContinue.GetComponent<UIButton>();
                if (b != null) b.isEnabled = true;
            }
        }

        [HarmonyPatch(typeof(CampaignDifficultySelection), "CoroutineShow")]
        static class PatchMostrar
        {
            static void Prefix(CampaignDifficultySelection __instance)
            {
                // In demo mode the screen is left exactly as the game builds it.
                if (Sociedade.Demo) return;
                // Montar builds the clone only once. The Hard card is recoloured, and the clone is
                // hidden and then brought in by Entrar. The texture export starts on the first
                // show only.
                Infernal.Montar(__instance);
                Infernal.Dourar(__instance.HardDiff);
                Infernal.card.gameObject.SetActive(false); // entra pelo Entrar, não de uma vez
                Plugin.Instancia.StartCoroutine(Infernal.Entrar());
                if (!Infernal.exportado) { Infernal.exportado = true; Plugin.Instancia.StartCoroutine(Infernal.Exportar(__instance)); }
            }
        }

        // na saída da tela o Difícil desce 700 em 0,7 s
        [HarmonyPatch(typeof(SlidingElement), "CoroutineSlideOut")]
        static class PatchSaidaDificil
        {
            static bool Prefix(SlidingElement __instance, ref IEnumerator __result)
            {
                // Only the Hard card's slider is replaced, and only once the clone exists; every
                // other sliding element runs the original coroutine.
                if (Infernal.tela == null || Infernal.card == null || Infernal.tela.HardDiff == null
                    || __instance != Infernal.tela.HardDiff.Slider)
                    return true;
                // The private SlideElement is run with a 700-unit downward move over 0.7 s, and
                // its enumerator replaces the original result. Sair waits 0.5 s, so the Hard card
                // leaves before the clone.
                __result = Traverse.Create(__instance).Method("SlideElement", new[] { typeof(Vector3), typeof(float), typeof(bool), typeof(bool) })
                    .GetValue<IEnumerator>(new Vector3(0f, -700f, 0f), 0.7f, false, true);
                return false;
            }
        }

        // ao esconder a tela, o card do Infernal sai também
        [HarmonyPatch(typeof(CampaignDifficultySelection), "CoroutineHide")]
        static class PatchSair
        {
            static void Prefix(CampaignDifficultySelection __instance)
            {
                // Only an active clone gets an exit animation; one that never entered is left
                // alone.
                if (Infernal.card == null || !Infernal.card.gameObject.activeSelf) return;
                Plugin.Instancia.StartCoroutine(Infernal.Sair(__instance));
            }
        }

        // o save do Infernal mostra o nome da dificuldade
        [HarmonyPatch(typeof(SaveSlot), "LoadModel")]
        static class PatchSlot
        {
            static void Postfix(SaveSlot __instance, SerializedGame model)
            {
                // Only saves with this difficulty value are relabelled; other saves keep the
                // game's label.
                if (model == null || model.CampaignDifficulty != (int)Infernal.Valor) return;
                __instance.LabelDifficulty?.UpdateLocalization("UI_DIFFICULTY_INFERNAL");
            }
        }

        // no Infernal, cada fim de rodada soma o número de jogadores aos pontos dos inimigos
        [HarmonyPatch(typeof(GameController), "EndRound")]
        static class PatchRodada
        {
            /// <summary>
            /// Before each round ends, the player count is added to the enemy points; with 3
            /// players the total rises by 3 per round. Any error is swallowed so the round still
            /// ends.
            /// </summary>
            static void Prefix() { if (!Infernal.Ativo) return; try { GameData.GlobalVariables.EnemyPoints += SingletonBehaviour<GameData>.Instance.PlayerCount; } catch { } }
        }

        // Infernal: explorar não dá inspiração
        [HarmonyPatch(typeof(ExploreTile), "OnEnter")]
        static class PatchExplorar
        {
            static void Prefix(ExploreTile __instance)
            {
                // A new FsmBool set to true replaces the action's inspiration flag before the
                // original OnEnter runs.
                if (Infernal.Ativo) __instance.NoInspiration = new FsmBool { Value = true };
            }
        }

        // Infernal: a escolha por dificuldade segue sempre o caminho do Difícil
        [HarmonyPatch(typeof(DifficultySwitch), "OnEnter")]
        static class PatchSwitch
        {
            static bool Prefix(DifficultySwitch __instance)
            {
                // Without a Hard event the original switch runs; otherwise the Hard event is sent,
                // the action is finished and the original is skipped.
                if (!Infernal.Ativo || __instance.Hard == null) return true;
                __instance.Fsm.Event(__instance.Hard);
                __instance.Finish();
                return false;
            }
        }

        [HarmonyPatch(typeof(EnemyInfoDialog), "UpdateHealthBar")]
        static class PatchVidaOculta
        {
            /// <summary>
            /// Reapplied after every bar update, since the game redraws the bars there.
            /// </summary>
            static void Postfix(EnemyInfoDialog __instance, int unitIndex) { Infernal.Esconder(__instance); }
        }

        [HarmonyPatch(typeof(EnemyInfoDialog), "Load")]
        static class PatchVidaOcultaAbrir
        {
            /// <summary>
            /// Also applied when the dialog loads, so the values are hidden from the first frame it
            /// shows.
            /// </summary>
            static void Postfix(EnemyInfoDialog __instance) { Infernal.Esconder(__instance); }
        }
    }
}
