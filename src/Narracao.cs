/*
 * Plays voice narration for story messages, map cards, threat info, last stand and enemy
 * activation popups, using audio loaded through Nuvem and played on the game's Narration effects
 * channel. Harmony patches map a message key to an audio name with AudioDaMensagem, check the
 * player options and, in once-per-game mode, the list of names already narrated for the current
 * save, then load and play the clip in a coroutine. The shared fields tocandoMsg, tocandoDe and
 * inicioFala record the current speech, so later patches can stop it when its action finishes or
 * its box closes, and so a stale load is dropped. The same patches report tense dialogs opening
 * and closing to Musica, and chapter audio is preloaded when the saved chapter changes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx;
using FFG.Common;
using FFG.JIME;
using FFG.JIME.Actions;
using HarmonyLib;
using HutongGames.PlayMaker;
using UnityEngine;

namespace JiMEHistorias
{
    // Narra as mensagens das histórias adaptadas: áudio "SdA_" + chave da
    // mensagem, carregado da nuvem e tocado no canal de narração do jogo.
    // Sem o arquivo, nada é tocado.
    public static class Narracao
    {
        public const string Prefixo = "SdA_";

        private static readonly Dictionary<string, AudioClip> cache = new Dictionary<string, AudioClip>();
        /// <summary>
        /// Narration name for each adventure card id, used as the last fallback in NarracaoDoCard.
        /// </summary>
        public static readonly Dictionary<int, string> Cards = new Dictionary<int, string>();
        /// <summary>
        /// For each adventure id, the text prefixes whose "SdA_Msg_" audio belongs to that chapter;
        /// FalasDo builds the preload list from them.
        /// </summary>
        public static readonly Dictionary<int, string[]> Capitulos = new Dictionary<int, string[]>();
        /// <summary>
        /// Compared with the save's CampaignId in VigiarCapitulo and PrefixoDoCapitulo; stays -1
        /// until it is set.
        /// </summary>
        public static int IdCampanha = -1;
        /// <summary>
        /// Objective message key marking a chapter's last step, mapped to the adventure id whose
        /// speech PatchUltimaEtapa downloads ahead of time.
        /// </summary>
        public static readonly Dictionary<string, int> UltimaEtapa = new Dictionary<string, int>();
        /// <summary>
        /// Adventure id last preloaded by VigiarCapitulo; -1 means none yet.
        /// </summary>
        private static int capituloCarregado = -1;

        // Prefixo de texto de cada capítulo adaptado, pelo id da aventura.
        public static readonly Dictionary<int, string> PrefixoCapitulo = new Dictionary<int, string>();

        private static System.Collections.IEnumerator Nada()
        {
            yield break;
        }

        // Dialogos tensos abertos, por ação: abrem e fecham junto com o texto,
        // entao a musica acompanha a leitura.
        private static readonly Dictionary<FsmStateAction, string> abertas = new Dictionary<FsmStateAction, string>();

        // Fala que esta tocando agora, e a ação que a abriu.
        private static string tocandoMsg;
        /// <summary>
        /// Real time when the current speech was requested; PatchCaixaFechou ignores a close that
        /// comes less than half a second after it.
        /// </summary>
        private static float inicioFala;
        /// <summary>
        /// Patches compare their action with this field to stop only their own speech. Callers with
        /// reused actions set it to null first, so TocarDaAcao does not drop the new text as a
        /// repeat.
        /// </summary>
        private static FsmStateAction tocandoDe;

        /// <summary>
        /// Player preference keys: story narration on or off, game narration on or off, and how
        /// often to narrate, stored as "sempre" or "uma".
        /// </summary>
        public const string PrefHistoria = "PREF_JIME_NARRAR_HISTORIA";
        public const string PrefJogo = "PREF_JIME_NARRAR_JOGO";
        public const string PrefVezes = "PREF_JIME_NARRAR_VEZES";
        public const string VezesSempre = "sempre";
        public const string VezesUma = "uma";

        // Chave de sabor da exploração em andamento.
        private static string saborExplorar;

        // As falas de um capítulo, pelo prefixo dos seus textos.
        private static IEnumerable<string> FalasDo(int adv)
        {
            string[] prefixos;
            // An adventure without prefixes gives an empty list, so the preload has nothing to
            // fetch.
            if (!Capitulos.TryGetValue(adv, out prefixos)) return new string[0];
            // A prefix "X_" selects every name starting with "SdA_Msg_X_".
            return Nuvem.Narracoes(n => prefixos.Any(p => n.StartsWith("SdA_Msg_" + p)));
        }

        public static void IniciarPrecarga()
        {
            // O pacote geral só fora da campanha oficial; depois, o vigia do
            // capítulo e o da pré-carga.
            if (!Plugin.Oficial) Plugin.Instancia.StartCoroutine(Nuvem.Precarregar(
                Nuvem.Narracoes(n => n.StartsWith(Prefixo) && !n.StartsWith("SdA_Msg_")), true, true));
            // Both watchers loop forever, and nothing here stops a second call from starting a
            // second set.
            Plugin.Instancia.StartCoroutine(VigiarCapitulo());
            Plugin.Instancia.StartCoroutine(Precarga.Vigiar());
        }

        // Capítulo atual vindo do save (GameData.Game.SerializedGame), a cada
        // 1 s: quando muda, carrega as falas dele.
        private static System.Collections.IEnumerator VigiarCapitulo()
        {
            var espera = new WaitForSecondsRealtime(1f);
            while (true)
            {
                yield return espera;
                // -1 covers no save, another campaign and a read error; the check below skips all
                // of them.
                int atual = -1;
                try
                {
                    var ser = GameData.Game?.SerializedGame;
                    if (ser != null && ser.CampaignId == IdCampanha) atual = ser.CurrentAdventureId;
                }
                catch { }
                // Unchanged chapters and chapters without a speech list are skipped.
                if (atual < 0 || atual == capituloCarregado || !Capitulos.ContainsKey(atual)) continue;
                // Já havendo um carregado, não troca durante a partida.
                if (capituloCarregado >= 0 && LevelLoader.CurrentScene == Scene.Game) continue;
                // Recorded before the preload starts, so the next tick does not start it again
                // while it is still running.
                capituloCarregado = atual;
                Plugin.Log.LogInfo("[narracao] capitulo atual " + atual + ": carregando e descartando o anterior");
                Plugin.Instancia.StartCoroutine(Nuvem.Precarregar(FalasDo(atual), false, true));
            }
        }

        // Cena nova: esquece as caixas abertas, para a fala e relê a partida.
        public static void NovaCena()
        {
            // Open tense dialogs are dropped without calling MensagemFechada; Musica clears its
            // own count only when Ajustar finds no game or no registered adventure.
            abertas.Clear();
            PararTudo();
            Nuvem.Desmarcar("cena", null);
            // Clearing these makes the next Narrados call read the save slot again.
            partida = null; narrados = null;
        }

        // Para a fala e esquece qual estava tocando.
        public static void PararTudo()
        {
            Parar();
            tocandoDe = null;
            tocandoMsg = null;
        }

        private static void Parar()
        {
            // Errors from the audio controller are swallowed, so stopping never throws to the
            // caller.
            try { SingletonBehaviour<AudioController>.Instance?.StopFx("Narration", 0f); }
            catch { }
            // Clears the name that TocarClipe gave to Nuvem.
            Nuvem.Tocando = null;
        }

        private static void TocarClipe(AudioController audio, AudioClip clip)
        {
            // Corta a narração anterior e toca o clipe no canal de narração.
            audio.StopFx("Narration", 0f);
            Nuvem.Tocando = clip.name;
            audio.CreateAndPlayFx("Narration", clip, 0f, 1f, 1f);
        }

        // A narração do card selecionado na tela do mapa.
        private static string NarracaoDoCard(UIMapScene tela)
        {
            // Private fields of the map screen are read by reflection; a missing array or an
            // out-of-range index gives null.
            var cards = Traverse.Create(tela).Field("_adventures").GetValue<AdventureModel[]>();
            int idx = Traverse.Create(tela).Field("_selectedIndex").GetValue<int>();
            AdventureModel card = (cards != null && idx >= 0 && idx < cards.Length) ? cards[idx] : null;
            if (card == null) return null;

            // Com texto de descanso salvo, a narração é a da chave dele.
            string restOverride = GameData.Game.SerializedGame.RestTextOverride;
            // A saved rest text override takes priority over the card. Its compressed message is
            // unpacked and its key mapped to audio, and if unpacking fails there is no narration.
            if (!string.IsNullOrEmpty(restOverride))
            {
                var entry = MasterMessageCache.DecompressMessage(restOverride);
                if (entry == null) return null;
                return NarracaoOficial.AudioDaChave(entry.MessageKey);
            }
            // Senão, o áudio do RestStoryKey do card e, por fim, o do card.
            string nome = NarracaoOficial.AudioDaChave(card.RestStoryKey);
            // Example: a card whose RestStoryKey has no audio but whose Id is in Cards plays that
            // name; if neither gives a name, the result is null.
            if (nome == null && !Cards.TryGetValue(card.Id, out nome)) return null;
            return nome;
        }

        private static System.Collections.IEnumerator Tocar(string nome)
        {
            // Espera a tela do card se abrir antes de falar.
            yield return new WaitForSecondsRealtime(1.5f);
            var audio = SingletonBehaviour<AudioController>.Instance;
            // With voiceover off in the game settings, card narration is skipped.
            if (audio == null || !audio.IsVoiceoverON) yield break;
            AudioClip clip = null;
            // CarregarAudio hands the clip to the callback; a null clip means it could not be
            // loaded and nothing plays.
            yield return Nuvem.CarregarAudio(nome, (c) => clip = c);
            if (clip == null) yield break;
            // Card speech leaves tocandoMsg and tocandoDe untouched, so closing message boxes does
            // not stop it; PatchCardSai and PatchCardContinua do.
            TocarClipe(audio, clip);
            Plugin.Log.LogInfo("[narracao] card: " + nome);
        }

        // O nome do áudio de uma fala: compartilhado ou por chave.
        // Sem o arquivo, fala nenhuma é carregada nem tocada.
        private static string AudioDaMensagem(string chave)
        {
            if (string.IsNullOrEmpty(chave)) return null;
            // Shared audio wins over per-key names.
            if (NarracaoOficial.AudioCompartilhado(chave) is string s)
                return s;
            // In the official campaign only the "Msg_" name is tried, elsewhere "Gen_" as well,
            // and a name counts only if Nuvem has an .ogg or .wav for it. Example: key K outside
            // the official campaign tries "SdA_Msg_K", then "SdA_Gen_K".
            foreach (var cand in NarracaoOficial.EmCampanhaOficial
                ? new[] { Prefixo + "Msg_" + chave }
                : new[] { Prefixo + "Msg_" + chave, Prefixo + "Gen_" + chave })
                if (Nuvem.Existe(cand + ".ogg") || Nuvem.Existe(cand + ".wav")) return cand;
            return null;
        }

        private static bool Permitida(string nome)
        {
            // Turning story narration off blocks everything; the game option affects only
            // "SdA_Gen_" names. Both default to on.
            if (!FFGPlayerPrefs.GetBool(PrefHistoria, true)) return false;
            return !nome.StartsWith(Prefixo + "Gen_") || FFGPlayerPrefs.GetBool(PrefJogo, true);
        }

        /// <summary>
        /// Once-per-game mode applies only when the stored value is exactly "uma"; the default is
        /// "sempre".
        /// </summary>
        public static bool UmaVez => FFGPlayerPrefs.GetString(PrefVezes, VezesSempre) == VezesUma;
        public static void DefinirVezes(string v) => FFGPlayerPrefs.SetString(PrefVezes, v);

        /// <summary>
        /// Id of the save whose list is held in narrados, either a SlotGUID or "slot" plus the
        /// index; null means not read yet.
        /// </summary>
        private static string partida;
        private static HashSet<string> narrados;

        // O slot como o jogo o nomeia: SlotGUID (32 hex) do cabeçalho do save,
        // ou "slot" + índice numa partida nova, sem save ainda.
        private static string ArqNarrados(string id) =>
            Path.Combine(Plugin.Pasta, "narrados", id + ".txt");

        // As falas já narradas na partida atual. Uma partida nova (sem GUID)
        // passa a sua lista para o arquivo do GUID quando o save o recebe.
        private static HashSet<string> Narrados()
        {
            // Partida com GUID já resolvida: não lê o save de novo.
            if (partida != null && !partida.StartsWith("slot")) return narrados;
            string novo = null;
            try
            {
                // Any error reading the slot keeps the current list, which may be null.
                int slot = GameData.Instance.CurrentSaveIndex;
                string arq = SaveLoadUtility.GetFilePath(slot, false);
                var m = File.Exists(arq)
                    ? Regex.Match(File.ReadAllText(arq), "\"SlotGUID\"\\s*:\\s*\"([0-9a-f]{32})\"")
                    : Match.Empty;
                // Example: slot 2 whose file has no SlotGUID gives "slot2".
                novo = m.Success ? m.Groups[1].Value : "slot" + slot;
            }
            catch { return narrados; }
            // Same save as before: the list in memory is reused.
            if (novo == partida) return narrados;

            var ids = new HashSet<string>();
            // Each line of the file becomes one name; a missing or unreadable file starts an empty
            // list.
            try { if (File.Exists(ArqNarrados(novo))) ids.UnionWith(File.ReadAllLines(ArqNarrados(novo))); }
            catch { }
            // A partida nova deste slot recebeu um GUID: o arquivo dela passa
            // a ser o do GUID.
            if (partida != null && partida.StartsWith("slot") && !novo.StartsWith("slot") && narrados != null)
            {
                // Example: a new game in slot 2 gets its GUID when first saved. The names from
                // "slot2.txt" merge into the GUID's file, and "slot2.txt" is deleted.
                ids.UnionWith(narrados);
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(ArqNarrados(novo)));
                    File.WriteAllLines(ArqNarrados(novo), ids);
                    File.Delete(ArqNarrados(partida));
                }
                catch { }
            }
            partida = novo;
            narrados = ids;
            return narrados;
        }

        /// <summary>
        /// A null list counts as nothing narrated.
        /// </summary>
        private static bool JaNarrado(string nome) => Narrados()?.Contains(nome) ?? false;

        private static void MarcarNarrado(string nome)
        {
            var ids = Narrados();
            // Add returns false for names already present, so each name is written to the file
            // only once.
            if (ids == null || !ids.Add(nome)) return;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(ArqNarrados(partida)));
                // One name per line, matching the ReadAllLines in Narrados.
                File.AppendAllText(ArqNarrados(partida), nome + "\n");
            }
            catch { }
        }

        // Opção desligada no meio da fala: corta o que está tocando.
        public static void OpcaoMudou()
        {
            // Speech that the current options no longer allow is cut at once.
            if (tocandoMsg != null && !Permitida(tocandoMsg)) PararTudo();
        }

        private static void TocarDaAcao(FsmStateAction acao, string chave)
        {
            // The same action asking for the audio already playing is a repeat and is ignored, so
            // the speech does not restart.
            if (acao == tocandoDe && AudioDaMensagem(chave) == tocandoMsg) return;
            // Each action registers as an open tense dialog once, before any audio check, so the
            // music reacts even to messages without narration. PatchMensagemFim undoes this when
            // the action finishes.
            if (chave != null && Musica.DialogosTensos.Contains(chave) && !abertas.ContainsKey(acao))
            {
                abertas[acao] = chave;
                Musica.MensagemAberta(chave);
            }
            try
            {
                string nome = AudioDaMensagem(chave);
                if (nome == null || !Permitida(nome)) return;
                // Skipped if the name is already in this save's list; it is marked only after it
                // actually plays, in TocarMensagem.
                if (UmaVez && JaNarrado(nome))
                {
                    if (Depuracao.Ativa) Plugin.Log.LogInfo("[narracao] ja narrado nesta partida: " + nome);
                    return;
                }
                var audio = SingletonBehaviour<AudioController>.Instance;
                if (audio == null || !audio.IsVoiceoverON) return;
                // Recorded before the asynchronous load, so TocarMensagem can tell whether a newer
                // speech or a close came in meanwhile.
                tocandoMsg = nome;
                tocandoDe = acao;
                inicioFala = Time.realtimeSinceStartup;
                // Corta o que esta sendo narrado antes de carregar, nao depois:
                // do contrario a narracao anterior fica audivel durante a busca
                // na nuvem, transbordando sobre a fala nova.
                audio.StopFx("Narration", 0f);
                Plugin.Instancia.StartCoroutine(TocarMensagem(acao, nome));
            }
            catch (Exception e) { Plugin.Log.LogError("Erro na narracao da mensagem: " + e); }
        }

        private static System.Collections.IEnumerator TocarMensagem(FsmStateAction acao, string nome)
        {
            AudioClip clip = null;
            yield return Nuvem.CarregarAudio(nome, (c) => clip = c);
            // The clip is dropped if loading failed, or if another speech replaced this one or it
            // was stopped while loading.
            if (clip == null || acao != tocandoDe || tocandoMsg != nome) yield break;
            var audio = SingletonBehaviour<AudioController>.Instance;
            if (audio == null) yield break;
            TocarClipe(audio, clip);
            // Only speech that really started is recorded for once-per-game mode.
            MarcarNarrado(nome);
            if (Depuracao.Ativa) Plugin.Log.LogInfo("[narracao] tocando: " + nome);
        }

        // Um áudio avulso, pelo nome: sem o arquivo, só registra no log.
        public static void TocarAvulso(string nome)
        {
            if (!Nuvem.Existe(nome + ".ogg") && !Nuvem.Existe(nome + ".wav"))
            {
                Plugin.Log.LogInfo("[narracao] sem audio: " + nome);
                return;
            }
            Plugin.Instancia.StartCoroutine(TocarAvulsoAos(nome));
        }

        private static System.Collections.IEnumerator TocarAvulsoAos(string nome)
        {
            AudioClip clip = null;
            yield return Nuvem.CarregarAudio(nome, (c) => clip = c);
            var audio = SingletonBehaviour<AudioController>.Instance;
            // Single clips are not tracked in tocandoMsg or tocandoDe, so no close or finish patch
            // stops them; only a later clip or Parar does.
            if (clip == null || audio == null) yield break;
            TocarClipe(audio, clip);
        }

        // Merry e Pippin no grupo: a variável global do FSM é maior que zero.
        // Se não der para ler, conta como no grupo.
        private static bool MerryPippinNoGrupo()
        {
            try
            {
                // Any error reading the variable counts as in the group, so PatchSaborExplorar
                // does not choose the "_ANTES" text.
                return FsmVariables.GlobalVariables.GetFsmInt("Adventure/SdA/MerryPippin").Value > 0;
            }
            catch { return true; }
        }

        // Prefixo de mensagem do capítulo em andamento, se for um dos adaptados.
        // Lido do save.
        private static string PrefixoDoCapitulo()
        {
            try
            {
                var ser = GameData.Game?.SerializedGame;
                // Returns null outside the adapted campaign and for chapters without a prefix.
                if (ser == null || ser.CampaignId != IdCampanha) return null;
                return PrefixoCapitulo.TryGetValue(ser.CurrentAdventureId, out var p) ? p : null;
            }
            catch { return null; }
        }

        // Última etapa de um capítulo: baixa as falas do seguinte.
        [HarmonyPatch(typeof(SetObjective), "OnEnter")]
        private static class PatchUltimaEtapa
        {
            private static void Postfix(SetObjective __instance)
            {
                // Only localized objective messages have a key; all others are ignored.
                var key = __instance.Message?.Key;
                if (key == null || !UltimaEtapa.TryGetValue(key, out int adv)) return;
                Plugin.Log.LogInfo("[narracao] ultima etapa: baixando o capitulo " + adv);
                // Starts downloading the next chapter's speech before VigiarCapitulo would see the
                // chapter change.
                Plugin.Instancia.StartCoroutine(Nuvem.Precarregar(FalasDo(adv), false, false));
            }
        }

        // Fechou a caixa: a fala dela para, salvo se acabou de começar.
        [HarmonyPatch(typeof(MessagePopup), "Close", new[] { typeof(bool), typeof(Action) })]
        private static class PatchCaixaFechou
        {
            private static void Prefix()
            {
                if (tocandoDe == null) return;
                // Fechada menos de 0,5 s depois de a fala começar: segue tocando.
                if (Time.realtimeSinceStartup - inicioFala < 0.5f) return;
                Parar();
                tocandoDe = null;
                tocandoMsg = null;
            }
        }

        // --- A narração do card na tela do mapa ---

        // Continuar: a fala é a do card que está na tela. Com o epílogo
        // visível, não toca nada.
        [HarmonyPatch(typeof(UIMapScene), "OnContinueButtonClicked")]
        private static class PatchCardContinua
        {
            private static void Prefix(UIMapScene __instance)
            {
                try
                {
                    // With the epilogue showing, any card narration is stopped instead.
                    if (Traverse.Create(__instance).Field("isEpilogueVisible").GetValue<bool>())
                    {
                        Parar();
                        return;
                    }
                    string nome = NarracaoDoCard(__instance);
                    // Tocar waits 1.5 s before loading, so the speech starts after the card screen
                    // opens.
                    if (nome != null) Plugin.Instancia.StartCoroutine(Tocar(nome));
                }
                catch (Exception e) { Plugin.Log.LogError("Erro na narracao do card: " + e); }
            }
        }

        // Saiu do mapa: a narração do card já não cabe mais.
        [HarmonyPatch(typeof(UIMapScene), "Unload")]
        private static class PatchCardSai
        {
            private static void Postfix() => Parar();
        }

        // --- As mensagens dos capítulos adaptados ---

        // Mensagens sem áudio não tocam nada e seguem normalmente.
        [HarmonyPatch(typeof(DisplayMessageBase), "BeginDisplayMessage")]
        private static class PatchMensagem
        {
            private static void Postfix(DisplayMessageBase __instance)
            {
                // TocarDaAcao receives the key that ChaveComAudio picks, with AudioDaMensagem as
                // the test for audio; the tense-dialog check uses that same key.
                TocarDaAcao(__instance, NarracaoOficial.ChaveComAudio(__instance.Message, k => AudioDaMensagem(k) != null));
            }
        }

        // Mensagens de ativação de inimigo.
        [HarmonyPatch(typeof(SpawnEnemyGroup), "OnEnter")]
        private static class PatchMensagemInimigo
        {
            private static void Postfix(SpawnEnemyGroup __instance)
            {
                TocarDaAcao(__instance, NarracaoOficial.ChaveComAudio(__instance.Message, k => AudioDaMensagem(k) != null));
            }
        }

        [HarmonyPatch(typeof(SpawnRandomEnemyGroups), "OnEnter")]
        private static class PatchMensagemInimigos
        {
            private static void Postfix(SpawnRandomEnemyGroups __instance)
            {
                TocarDaAcao(__instance, NarracaoOficial.ChaveComAudio(__instance.Message, k => AudioDaMensagem(k) != null));
            }
        }

        // O sabor da exploração: uma chave "TILE_" troca pela do capítulo
        // adaptado, quando há texto para ela ("_ANTES" no SDA2_ sem Merry e
        // Pippin no grupo), e é guardada para a narração.
        [HarmonyPatch(typeof(ExploreTile), "GetFlavorMessage")]
        private static class PatchSaborExplorar
        {
            private static void Postfix(ref LocalizationPacket __result)
            {
                string key = __result?.Key;
                if (key != null && key.StartsWith("TILE_"))
                {
                    string pre = PrefixoDoCapitulo();
                    // The adapted text replaces the tile's key only when a text exists for prefix
                    // plus key.
                    if (pre != null && Textos.Tem(pre + key))
                    {
                        string nova = pre + key;
                        // Example: in the chapter with prefix "SDA2_", "TILE_X" becomes
                        // "SDA2_TILE_X", or "SDA2_TILE_X_ANTES" when that text exists and the
                        // group variable is not above zero.
                        if (pre == "SDA2_" && Textos.Tem(nova + "_ANTES") && !MerryPippinNoGrupo()) nova = nova + "_ANTES";
                        __result = new LocalizationPacket(nova);
                    }
                }
                // Stored even when nothing was replaced, so the plain key can still be narrated if
                // it has audio.
                saborExplorar = __result?.Key;
            }
        }

        [HarmonyPatch(typeof(ExploreTile), "OnEnter")]
        private static class PatchMensagemExplorar
        {
            /// <summary>
            /// Cleared before each tile action, so a flavor key from an earlier tile is not
            /// narrated again.
            /// </summary>
            private static void Prefix() => saborExplorar = null;
            private static void Postfix(ExploreTile __instance)
            {
                // Narrates only when GetFlavorMessage ran during this OnEnter and left a key.
                if (saborExplorar != null) TocarDaAcao(__instance, saborExplorar);
            }
        }

        // Ação vazia, para falas que não vêm de uma ação do FSM.
        private sealed class SemAcao : FsmStateAction { }
        /// <summary>
        /// A single fixed action object is the source of last stand speech; because it never
        /// changes, tocandoDe is cleared before each call so a new last stand is not taken as a
        /// repeat.
        /// </summary>
        private static readonly SemAcao resistencia = new SemAcao();

        // --- A resistência final ---

        [HarmonyPatch(typeof(UIHeroMenuDialog), "PerformLastStand")]
        private static class PatchResistenciaFinal
        {
            private static void Postfix(UIHeroMenuDialog __instance)
            {
                var src = Traverse.Create(__instance).Field("_messageLastStand")
                                  .GetValue<LocalizationPacket>();
                if (src == null) return;
                // Cleared so a new last stand text on the same fixed action is not dropped as a
                // repeat.
                tocandoDe = null;
                TocarDaAcao(resistencia, src.Key);
            }
        }

        // A informação do evento de ameaça aberta no indicador: só as com áudio.
        private static readonly SemAcao infoAmeaca = new SemAcao();

        [HarmonyPatch(typeof(UIThreatMeter), "LoadThreatEventInfo")]
        private static class PatchInfoAmeaca
        {
            private static void Postfix(int index)
            {
                try
                {
                    var ameacas = SingletonBehaviour<GameController>.Instance.CurrentAdventure.ActiveThreatEvents;
                    // An index outside the active threat list is ignored.
                    if (index < 0 || ameacas == null || index >= ameacas.Count) return;
                    string chave = ameacas[index].InfoKey;
                    // Only threat info with audio goes on. Clearing tocandoDe lets reopening the
                    // same info play it again.
                    if (AudioDaMensagem(chave) == null) return;
                    tocandoDe = null;
                    TocarDaAcao(infoAmeaca, chave);
                }
                catch { }
            }
        }

        [HarmonyPatch(typeof(UIThreatMeter), "OnThreatInfoCloseButtonClicked")]
        private static class PatchInfoAmeacaFecha
        {
            private static void Prefix()
            {
                // Closing the info panel stops the speech only if the threat info started it.
                if (tocandoDe == infoAmeaca) PararTudo();
            }
        }

        // Caixas de ativação de inimigo.
        [HarmonyPatch(typeof(MessagePopup), "ShowNormalMessage")]
        private static class PatchAtivacaoNormal
        {
            private static void Postfix(MessagePopup __instance, LocalizationPacket messageText)
            {
                NarrarAtivacao(__instance, messageText);
            }
        }

        [HarmonyPatch(typeof(MessagePopup), "ShowMultipleChoiceMessage")]
        private static class PatchAtivacaoEscolha
        {
            private static void Postfix(MessagePopup __instance, LocalizationPacket messageText)
            {
                NarrarAtivacao(__instance, messageText);
            }
        }

        [HarmonyPatch(typeof(MessagePopup), "ShowAdditionalInformationMessage")]
        private static class PatchAtivacaoAtaque
        {
            private static void Postfix(MessagePopup __instance, LocalizationPacket messageText)
            {
                NarrarAtivacao(__instance, messageText);
            }
        }

        // A caixa de ativação e reutilizada: cada texto novo nela toca a sua
        // fala, mesmo vindo da mesma caixa.
        private static void NarrarAtivacao(MessagePopup caixa, LocalizationPacket texto)
        {
            try
            {
                // Only the game's enemy activation dialog is narrated; other boxes shown through
                // these methods are ignored.
                if (caixa == null || texto == null ||
                    caixa != SingletonBehaviour<UI_Game>.Instance?.MessageDialogEnemyActivation) return;
                // The box is reused for several texts, so clearing tocandoDe keeps each new text
                // from being dropped as a repeat.
                tocandoDe = null;
                TocarDaAcao(ativacao, NarracaoOficial.ChaveComAudio(texto, k => AudioDaMensagem(k) != null));
            }
            catch { }
        }

        /// <summary>
        /// Static field initializers run before the class is first used, so this is ready before
        /// any patch calls NarrarAtivacao.
        /// </summary>
        private static readonly SemAcao ativacao = new SemAcao();

        // Uma mensagem terminou (caixa fechada, fala interrompida).
        [HarmonyPatch(typeof(FsmStateAction), "Finish")]
        private static class PatchMensagemFim
        {
            private static void Prefix(FsmStateAction __instance)
            {
                // An action registered as an open tense dialog is reported closed to Musica when
                // it finishes.
                if (abertas.TryGetValue(__instance, out string chave))
                {
                    abertas.Remove(__instance);
                    Musica.MensagemFechada(chave);
                }
                // Speech started by this action stops; unlike a box close, there is no half-second
                // grace here.
                if (tocandoDe != null && __instance == tocandoDe)
                {
                    Parar();
                    tocandoDe = null;
                    tocandoMsg = null;
                }
            }
        }

        // Narração de cena com áudio do mod: carregada da nuvem em vez dos
        // assets do jogo.
        [HarmonyPatch(typeof(PersistentGameObject), "CoroutineLoadNarrationClip")]
        private static class PatchCarregar
        {
            private static bool Prefix(string clipname, ref System.Collections.IEnumerator __result)
            {
                // Official keys are mapped to mod audio first. Only names with the "SdA_" prefix
                // are taken over, and the rest go to the game's own loader.
                clipname = NarracaoOficial.AudioDaChave(clipname) ?? clipname;
                if (clipname == null || !clipname.StartsWith(Prefixo)) return true;
                // Returning false makes the game run this coroutine instead of its own loader.
                __result = CarregarCena(clipname);
                return false;
            }

            // Carrega o áudio e o marca como da cena.
            private static System.Collections.IEnumerator CarregarCena(string nome)
            {
                yield return Nuvem.CarregarAudio(nome, null);
                // Marked as scene audio only when the load succeeded; NovaCena clears that mark on
                // the next scene change.
                if (Nuvem.AudioPronto(nome) != null) Nuvem.Marcar("cena", new[] { nome });
            }
        }

        // Entrega o áudio já carregado da nuvem.
        [HarmonyPatch(typeof(PersistentGameObject), "GetNarrationClip")]
        private static class PatchObter
        {
            private static bool Prefix(string clipname, ref AudioClip __result)
            {
                clipname = NarracaoOficial.AudioDaChave(clipname) ?? clipname;
                if (clipname == null || !clipname.StartsWith(Prefixo)) return true;
                // Returns whatever Nuvem has ready, which is null if the load started by
                // PatchCarregar has not finished or failed.
                __result = Nuvem.AudioPronto(clipname);
                return false;
            }
        }
    }
}
