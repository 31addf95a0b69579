/*
 * Runs a debug channel driven by files in the plugin folder, active only while depuracao.txt
 * exists there. Every half second Update writes a heartbeat to estado.txt, takes the first line of
 * comando.txt as a space-separated command and dispatches it. Commands load a save, move between
 * menus, fill in name fields, click buttons or portraits by text or position, step the
 * scenario-setup menu, or dump the interface tree and sprite names to text files. Delayed menu
 * steps run as coroutines on Plugin.Instancia. Any exception during a poll is logged as a warning
 * and the next poll starts fresh.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;
using HarmonyLib;
using HutongGames.PlayMaker;
using HutongGames.PlayMaker.Actions;
using FFG.Common;
using FFG.JIME;

namespace JiMEHistorias
{
    public class Depuracao : MonoBehaviour
    {
        public static bool Ativa
        {
            // Checked on every poll, so creating or deleting the file switches the channel on or
            // off while the game runs.
            get => File.Exists(Path.Combine(Plugin.Pasta, "depuracao.txt"));
        }

        public static event Action<string, int> Acao;

        /// <summary>
        /// Accumulates unscaled seconds between polls.
        /// </summary>
        private float relogio;

        private void Update()
        {
            // Unscaled time keeps polling going even when the game's time scale is zero. At 60
            // frames per second about 30 frames pass between polls, and resetting to 0 discards
            // any overshoot.
            relogio += Time.unscaledDeltaTime;
            if (relogio < 0.5f) return;
            relogio = 0;

            if (!Ativa) return;
            try
            {
                // The heartbeat is written before the command file is read, so it updates even
                // when no command is queued.
                File.WriteAllText(Path.Combine(Plugin.Pasta, "estado.txt"),
                    LevelLoader.CurrentScene + " " + DateTime.Now.ToString("HH:mm:ss") + "\n");

                string arq = Path.Combine(Plugin.Pasta, "comando.txt");
                if (!File.Exists(arq)) return;
                string[] linhas = File.ReadAllLines(arq);
                // An empty command file is deleted so later polls skip it.
                if (linhas.Length == 0) { File.Delete(arq); return; }
                // Splitting on single spaces means doubled spaces produce empty tokens. A missing
                // argument such as cmd[1] throws, and the catch below logs it.
                string[] cmd = linhas[0].Trim().Split(' ');
                // “carregar” só na tela de título; outros comandos também valem em jogo
                if (cmd[0] == "carregar" && (LevelLoader.CurrentScene != Scene.TITLESCREEN ||
                    !UI_Game.IsInitialized || UI_Game.Instance.TitleScreenController == null ||
                    !UI_Game.Instance.TitleScreenController.ButtonsInteractable))
                    return;

                // Only the first line is consumed per poll and the rest is written back, so a
                // queue of commands runs one every half second. "carregar" returns before this
                // point while the title screen isn't ready, so it stays at the head of the queue
                // and is retried on each poll. Every other command is removed here, before it
                // runs, so a command that throws is lost rather than retried.
                string[] resto = new string[linhas.Length - 1];
                Array.Copy(linhas, 1, resto, 0, resto.Length);
                if (resto.Length == 0) File.Delete(arq); else File.WriteAllLines(arq, resto);
                Plugin.Log.LogInfo("[depuracao] comando: " + linhas[0]);

                switch (cmd[0])
                {
                    case "carregar": Carregar(int.Parse(cmd[1])); break;
                    case "troca": TrocaHeroi.AbrirTeste(); break;
                    case "acampamento": LevelLoader.Instance.MapSceneToRestScene(); break;
                    case "acao": TelaTroca.Acao(cmd[1], cmd.Length > 2 ? int.Parse(cmd[2]) : -1); break;
                    case "herois": AbrirHerois(int.Parse(cmd[1])); break;
                    case "nome":
                        // Writes the text into every active input field, not just the first, and
                        // submits each one.
                        foreach (UIInput nome in UnityEngine.Object.FindObjectsOfType<UIInput>())
                            if (nome.gameObject.activeInHierarchy)
                            {
                                nome.value = string.Join(" ", cmd, 1, cmd.Length - 1);
                                nome.Submit();
                            }
                        break;
                    // The tokens are joined back together so that labels containing spaces can be
                    // matched.
                    case "clicar": Clicar(string.Join(" ", cmd, 1, cmd.Length - 1)); break;
                    case "clicarparte": Clicar(string.Join(" ", cmd, 1, cmd.Length - 1), true); break;
                    case "retrato":
                        // Os retratos clicáveis da mensagem em tela — por posição, da esquerda para a direita
                        System.Collections.Generic.List<UITexture> retratos = UI_Game.Instance.MessageDialog.gameObject
                            .GetComponentsInChildren<UITexture>(false)
                            .Where(t => t.mainTexture != null && t.GetComponentInParent<Collider>() != null)
                            .OrderBy(t => t.transform.position.x).ToList();
                        // An index at or above the count only logs how many portraits exist.
                        if (int.Parse(cmd[1]) < retratos.Count)
                        {
                            GameObject alvo = retratos[int.Parse(cmd[1])].GetComponentInParent<Collider>().gameObject;
                            // DontRequireReceiver keeps SendMessage from raising an error when
                            // nothing on the object handles OnClick.
                            alvo.SendMessage("OnClick", SendMessageOptions.DontRequireReceiver);
                            Plugin.Log.LogInfo("[depuracao] retrato: " + alvo.name);
                        }
                        else Plugin.Log.LogInfo("[depuracao] só " + retratos.Count + " retratos");
                        break;
                    case "ficha":
                        // Manda o clique ao primeiro roteiro cujo objeto tem o nome dado
                        foreach (PlayMakerFSM roteiro in UnityEngine.Object.FindObjectsOfType<PlayMakerFSM>())
                            if (roteiro.gameObject.name.Contains(cmd[1]))
                            {
                                roteiro.SendEvent("NODE CLICKED");
                                Plugin.Log.LogInfo("[depuracao] ficha acionada: " + roteiro.gameObject.name);
                                break;
                            }
                        break;
                    case "setup": Setup(cmd[1], cmd.Length > 2 ? int.Parse(cmd[2]) : -1); break;
                    case "arvore": Arvore(cmd.Length > 1 ? cmd[1] : null); break;
                    case "sprites":
                        // Takes the atlas of the first sprite found under the UI, inactive ones
                        // included, and dumps that atlas's sprite names. If there is no sprite or
                        // atlas it writes "sem atlas".
                        UISprite alguma = UI_Game.Instance.GetComponentInChildren<UISprite>(true);
                        BetterList<string> nomes = alguma?.atlas?.GetListOfSprites();
                        File.WriteAllText(Path.Combine(Plugin.Pasta, "sprites.txt"),
                            nomes != null ? string.Join("\n", nomes.ToArray()) : "sem atlas");
                        break;
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("[depuracao] " + e.Message); }
        }

        // Despeja a árvore da interface (hierarquia, profundidades, posições e títulos)
        private static void Arvore(string raiz)
        {
            // Shared by the recursive local function, which appends one line per object in
            // depth-first, parent-before-children order.
            StringBuilder sb = new StringBuilder();
            void Visitar(Transform t, int nivel)
            {
                GameObject n = t.gameObject;
                // Indents two spaces per level. "(off)" reflects activeSelf, so children under an
                // inactive parent are not marked themselves.
                string rotulo = new string(' ', nivel * 2) + (n.activeSelf ? "" : "(off) ") + n.name;
                StringBuilder comp = new StringBuilder();
                foreach (Component c in n.GetComponents<Component>())
                {
                    if (c is Transform) continue;
                    string nome = c.GetType().Name;
                    if (c is UISprite s) nome += $"[{(s.atlas as UnityEngine.Object)?.name}/{s.spriteName} {s.width}x{s.height} d{s.depth} {s.type} c{ColorUtility.ToHtmlStringRGBA(s.color)}]";
                    else if (c is UILabel l) nome += $"[\"{(l.text ?? "").Replace("\n", " ")}\" fonte {(l.trueTypeFont != null ? l.trueTypeFont.name : (l.bitmapFont as UnityEngine.Object)?.name)} {l.fontSize}px {l.width}x{l.height} d{l.depth} c{ColorUtility.ToHtmlStringRGBA(l.color)}]";
                    else if (c is UITexture g) nome += $"[{g.mainTexture?.name} {g.width}x{g.height} d{g.depth}]";
                    else if (c is UIPanel p) nome += $"[d{p.depth} so{p.sortingOrder}]";
                    else if (c is UIButton b) nome += $"[enabled {b.isEnabled}]";
                    comp.Append(nome).Append(' ');
                }
                sb.Append(rotulo).Append($"  pos {t.localPosition.x:0},{t.localPosition.y:0} esc {t.localScale.x:0.##}  ")
                    .Append(comp).Append('\n');
                // Recursion depth follows the hierarchy depth.
                for (int i = 0; i < t.childCount; i++) Visitar(t.GetChild(i), nivel + 1);
            }
            Transform raizT;
            // "descanso" dumps the rest-scene panel, "janela" its child named SdA_JanelaTroca, and
            // any other value or null dumps the whole UI root. If Find returns null, Visitar
            // throws and Update's catch logs it.
            if (raiz == "descanso") raizT = UI_Game.Instance.PanelRestScene.transform;
            else if (raiz == "janela") raizT = UI_Game.Instance.PanelRestScene.transform.Find("SdA_JanelaTroca");
            else raizT = UI_Game.Instance.transform;
            Visitar(raizT, 0);
            // Overwrites the previous dump.
            File.WriteAllText(Path.Combine(Plugin.Pasta, "arvore.txt"), sb.ToString());
            Plugin.Log.LogInfo("[depuracao] arvore salva");
        }

        // Aciona o botão cujo rótulo é exatamente o texto (ou o contém, com parte), como se fosse clicado na tela
        private static void Clicar(string texto, bool parte = false)
        {
            foreach (UILabel rotulo in UnityEngine.Object.FindObjectsOfType<UILabel>())
            {
                // Skips labels that are inactive in the hierarchy or drawn at under half opacity,
                // so hidden or fading buttons are not clicked.
                if (!rotulo.gameObject.activeInHierarchy || rotulo.finalAlpha < 0.5f) continue;
                // StripSymbols removes markup from the label text, so coloured text still matches.
                // An exact match compares the trimmed text, while a partial match tests
                // containment against the untrimmed text.
                bool bate = parte ? NGUIText.StripSymbols(rotulo.text ?? "", true).Contains(texto)
                                  : NGUIText.StripSymbols(rotulo.text ?? "", true).Trim() == texto;
                if (!bate) continue;
                Collider caixa = rotulo.GetComponentInParent<Collider>();
                // A matching label with no enabled collider above it is skipped, and the search
                // continues with later labels.
                if (caixa == null || !caixa.enabled) continue;
                // Only the first clickable match receives the click.
                caixa.gameObject.SendMessage("OnClick", SendMessageOptions.DontRequireReceiver);
                Plugin.Log.LogInfo("[depuracao] clicou em '" + texto + "' (" + caixa.name + ")");
                return;
            }
            Plugin.Log.LogInfo("[depuracao] botão '" + texto + "' não encontrado");
        }

        // Abre o menu de cenário com a campanha e a dificuldade, mas fica nos heróis
        private static void AbrirHerois(int campanha)
        {
            MenuTransitioner mt = UnityEngine.Object.FindObjectOfType<MenuTransitioner>();
            GameSetupController setup = mt.GameSetup;
            // The two five-second real-time waits give each menu transition time to finish before
            // the next input is sent. The steps are nested, so difficulty is confirmed only after
            // the campaign step has run.
            mt.DisplaySetupMenu();
            Plugin.Instancia.StartCoroutine(Depois(5f, () =>
            {
                // Assumes the setup menu is already active under MenuTransitioner. If
                // FindObjectOfType finds none, mt is null and the call throws.
                setup.CampaignSelectController.SelectedCampaign = UserCollectionManager.GetCampaign(campanha, false);
                setup.CampaignMenuInput(true);           // campanha -> dificuldade
                Plugin.Instancia.StartCoroutine(Depois(5f, () =>
                {
                    setup.DifficultyInput(true);         // normal -> heróis
                }));
            }));
        }

        // Passos no menu de cenário: "heroi K" seleciona o herói K; "itens" avança;
        // "nome" avança dos itens; "comecar" dá o nome em código e tenta o início;
        // "clique K" clica o herói K.
        private static void Setup(string passo, int k)
        {
            // Every step works on the setup controller of the MenuTransitioner currently in the
            // scene. Steps are sent one command at a time, so the caller orders them as the menus
            // expect.
            GameSetupController s = UnityEngine.Object.FindObjectOfType<MenuTransitioner>().GameSetup;
            switch (passo)
            {
                case "heroi":
                    {
                        // HeroSelectionSlots is read by reflection through Traverse. When the
                        // index is missing, k is -1, and the list access throws into Update's
                        // catch.
                        var slots = Traverse.Create(s.HeroSelectController).Field("HeroSelectionSlots")
                            .GetValue<System.Collections.Generic.List<HeroSelectionSlot>>();
                        // Selects the slot through the controller's handler. "clique" instead
                        // calls the slot's own OnClicked, going through its click path.
                        s.HeroSelectController.OnSelectionSlotSelected(slots[k]);
                    }
                    break;
                case "itens": s.HeroMenuInput(true); break;
                case "nome": s.StartingItemInput(true); break;
                case "comecar":
                    // Writes the party name straight into the data model, bypassing the name
                    // input, before confirming.
                    s.DataModel.PartyName = "TESTE mapa";
                    s.PartyNameInput(true);                               // tenta o início
                    break;
                case "clique":
                    {
                        var slots = Traverse.Create(s.HeroSelectController).Field("HeroSelectionSlots")
                            .GetValue<System.Collections.Generic.List<HeroSelectionSlot>>();
                        slots[k].OnClicked();                    // o clique de verdade
                    }
                    break;
            }
        }

        private static System.Collections.IEnumerator Depois(float s, Action a)
        {
            // Real-time waiting keeps the delay from stalling if the time scale is zero.
            yield return new WaitForSecondsRealtime(s);
            a();
        }

        // Lê o salvamento indicado e o recoloca em jogo, na aventura ou no acampamento
        private static void Carregar(int indice)
        {
            // Reads the save slot's JSON and initializes GameData before any scene change, so the
            // loader starts from the loaded state.
            SerializedGame save = IOUtility.ReadJsonFromFile<SerializedGame>(SaveLoadUtility.GetFilePath(indice, false));
            GameData.Instance.Initialize(save);
            GameData.Instance.CurrentSaveIndex = indice;
            // Reopens the adventure only when the save was in one and has an adventure id other
            // than -1. Otherwise it goes to the rest scene.
            if (save.CurrentScene == Scene.ADVENTURE && save.CurrentAdventureId != -1)
                LevelLoader.Instance.TitlescreenToGame(save, UserCollectionManager.GetAdventure(save.CurrentAdventureId, false), false);
            else
                LevelLoader.Instance.TitlescreenToRestScene(save, false);    // estava no acampamento
        }
    }
}
