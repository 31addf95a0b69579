/*
 * Once a second, a coroutine checks whether a chapter of an official campaign is being played.
 * Through Nuvem's tag-based Marcar and Desmarcar calls, it keeps audio names reserved under a
 * "cap:" tag per chapter and one "mapa" tag for what the live map holds. A tab-separated manifest
 * embedded in the assembly is read once when Vigiar starts and fills three dictionaries keyed by
 * adventure or encounter id. If it cannot be read, chapter and encounter lookups find nothing, but
 * the rest card, tiles, enemies and terrain still yield names. Passo chooses between releasing
 * everything, switching chapter and rescanning the map, with capAtual, capProximo and vistasNoMapa
 * carrying state between calls.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using FFG.JIME;
using UnityEngine;
using FFG.Common;

namespace JiMEHistorias
{
    /// <summary>
    /// Usada so na campanha oficial: agenda na nuvem os audios do capitulo em jogo
    /// (e do seguinte) e os do mapa carregado, liberando-os ao trocar de capitulo ou
    /// sair da campanha. Com manifesto ausente ou ruim segue so sob demanda.
    /// </summary>
    public static class Precarga
    {
        /// <summary>
        /// Manifest "A" lines map an adventure id to its text keys, and a later line with the same
        /// id replaces the earlier one.
        /// </summary>
        private static readonly Dictionary<int, string[]> chavesAventura = new Dictionary<int, string[]>();
        /// <summary>
        /// Manifest "E" lines map an encounter id to text keys, read by VarrerMapa for the
        /// encounters active on the map.
        /// </summary>
        private static readonly Dictionary<int, string[]> chavesEncontro = new Dictionary<int, string[]>();
        // Prefixos de nome de audio que pertencem a cada aventura.
        private static readonly Dictionary<int, string[]> prefixos = new Dictionary<int, string[]>();
        /// <summary>
        /// Adventure ids whose "cap:" tags are marked, or -1 for none; capProximo is only set when
        /// the id changes while a map is still on screen.
        /// </summary>
        private static int capAtual = -1, capProximo = -1;
        /// <summary>
        /// Real time before which the map is not scanned again; it starts at zero, so the first
        /// eligible step scans at once.
        /// </summary>
        private static float proxVarredura;
        /// <summary>
        /// Set by the first exception from Passo so that only that one is logged; later failures
        /// are swallowed and the loop keeps running.
        /// </summary>
        private static bool errou;

        private static void CarregarManifesto()
        {
            try
            {
                // If the resource is missing, the StreamReader constructor throws on the null
                // stream and the catch leaves the dictionaries empty; a failure mid-read keeps the
                // lines already parsed.
                using (var s = typeof(Precarga).Assembly.GetManifestResourceStream("precarga_oficial.txt"))
                using (var r = new StreamReader(s))
                {
                    string linha;
                    while ((linha = r.ReadLine()) != null)
                    {
                        if (linha.Length == 0 || linha[0] == '#') continue;
                        // A line is kind, id and a comma list separated by tabs: "A\t12\tK1,,K2"
                        // gives chavesAventura[12] = {K1, K2} because empty entries are dropped;
                        // extra columns are ignored, and lines with a non-numeric id are skipped.
                        var p = linha.Split('\t');
                        if (p.Length < 3 || !int.TryParse(p[1], out int id)) continue;
                        var chaves = p[2].Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                        // Lines of any other kind letter are ignored.
                        if (p[0] == "A") chavesAventura[id] = chaves;
                        else if (p[0] == "E") chavesEncontro[id] = chaves;
                        else if (p[0] == "P") prefixos[id] = chaves;
                    }
                }
                // The prefix entries are not counted in this log line.
                Plugin.Log.LogInfo(string.Format(
                    "[precarga] manifesto: {0} aventuras oficiais, {1} encontros",
                    chavesAventura.Count, chavesEncontro.Count));
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[precarga] manifesto indisponivel (so sob demanda): " + e.Message);
            }
        }

        /// <summary>
        /// Meant to run as a Unity coroutine that never ends; it loads the manifest once, then
        /// calls Passo every second of unscaled real time, so a paused timeScale does not stop it.
        /// </summary>
        public static IEnumerator Vigiar()
        {
            CarregarManifesto();
            // One wait object is reused for every iteration.
            var espera = new WaitForSecondsRealtime(1f);
            while (true)
            {
                yield return espera;
                // Catching here keeps an exception in Passo from ending the coroutine.
                try { Passo(); }
                catch (Exception e)
                {
                    if (!errou)
                    {
                        errou = true;
                        Plugin.Log.LogError("[precarga] " + e);
                    }
                }
            }
        }

        /// <summary>
        /// Counts the battleboard scene, any scene whose enum name starts with "Battleboard", and
        /// Unknown as being on an adventure map.
        /// </summary>
        private static bool EmAventura(Scene c)
        {
            return c == Scene.Battleboard || c == Scene.Unknown || c.ToString().StartsWith("Battleboard");
        }

        private static void Passo()
        {
            // While Nuvem is inactive, nothing is marked or released, and the chapter state stays
            // as it was.
            if (!Nuvem.Ativa) return;
            var cena = LevelLoader.CurrentScene;
            if (cena == Scene.LoadingNewScene) return;   // no meio da troca de tela, volta ja ja
            var partida = GameData.Game?.SerializedGame;
            // Official campaign means a loaded game whose campaign id is non-negative and not 900,
            // with a current adventure id set.
            bool campanha = partida != null
                && partida.CampaignId >= 0 && partida.CampaignId != Sociedade.IdCampanha
                && partida.CurrentAdventureId >= 0;

            // Saiu da campanha oficial (voltou ao menu, abriu outra, comecou partida
            // avulsa): nenhum capitulo oficial esta em vigor, e o mesmo estado se repete
            // toda vigia (~1s) em todo menu, entao so age quando ainda ha algo marcado.
            if (!campanha || cena == Scene.MainMenu)
            {
                // Liberar resets both ids to -1, so later steps in a menu return here without
                // calling Nuvem again.
                if (capAtual >= 0 || capProximo >= 0)
                    Liberar(cena == Scene.MainMenu ? "voltou ao menu" : "saiu da campanha oficial");
                return;
            }

            int adv = partida.CurrentAdventureId;

            // Capitulo novo: o anterior libera antes do novo agendar, e o mapa e
            // varrido de novo enquanto a aventura estiver na tela.
            if (adv != capAtual)
            {
                // Example: on the board in chapter 3 while the game already reports 4, chapter 4
                // is marked as capProximo and capAtual stays 3. The map scan below is then skipped
                // until the scene leaves the board and a later step takes the else branch.
                if (capAtual >= 0 && EmAventura(cena))
                {
                    // Troca registrada no meio de uma aventura: o que entra e so o capitulo seguinte.
                    if (adv != capProximo) { if (capProximo >= 0) Nuvem.Desmarcar("cap:" + capProximo, null); capProximo = adv; MarcarCapitulo(adv, "proximo"); }
                }
                else
                {
                    if (capAtual >= 0)
                    {
                        // The returned counts are used only for the log line.
                        int liberadosCapitulo = Nuvem.Desmarcar("cap:" + capAtual, null);
                        int liberadosMapa = Nuvem.Desmarcar("mapa", null);
                        Plugin.Log.LogInfo(string.Format(
                            "[precarga] capitulo {0} -> {1}: liberados {2} audios do capitulo e {3} do mapa (os compartilhados ficam). {4}",
                            capAtual, adv, liberadosCapitulo, liberadosMapa, Nuvem.Resumo()));
                    }
                    // Clearing the seen marks lets the new chapter's map mark everything again
                    // under the "mapa" tag that was just released.
                    vistasNoMapa.Clear();
                    if (capProximo >= 0 && capProximo != adv) Nuvem.Desmarcar("cap:" + capProximo, null);
                    capAtual = adv;
                    capProximo = -1;
                    MarcarCapitulo(adv, "atual");
                }
            }
            // Scans at most every 3 real seconds, and only for the current chapter: a scan at
            // 100.0 s means the next happens at or after 103.0 s, even though Passo runs every
            // second.
            if (EmAventura(cena) && adv == capAtual && Time.realtimeSinceStartup >= proxVarredura)
            {
                proxVarredura = Time.realtimeSinceStartup + 3f;
                VarrerMapa();
            }
        }

        private static void Liberar(string motivo)
        {
            // Each chapter tag is released only if it is set, while "mapa" is released every time.
            int a = capAtual >= 0 ? Nuvem.Desmarcar("cap:" + capAtual, null) : 0;
            int p = capProximo >= 0 ? Nuvem.Desmarcar("cap:" + capProximo, null) : 0;
            int m = Nuvem.Desmarcar("mapa", null);
            Plugin.Log.LogInfo(string.Format(
                "[precarga] {0}: liberados {1} audios. {2}", motivo, a + p + m, Nuvem.Resumo()));
            capAtual = capProximo = -1;
            vistasNoMapa.Clear();
        }

        // Resolve uma chave de texto no nome do audio, tentando os prefixos conhecidos.
        private static string AudioDaChave(string k)
        {
            if (string.IsNullOrEmpty(k)) return null;
            // Candidates are tried in this fixed order and the first name Nuvem knows wins, so for
            // key X "SdA_Msg_OF_X" is chosen over "SdA_Msg_X" when both exist.
            foreach (var cand in new[] { "SdA_Msg_OF_" + k, "SdA_Msg_OA_Base_" + k, "SdA_Msg_" + k, "SdA_Msg_OA_" + k })
                if (Nuvem.TemAudio(cand)) return cand;
            return null;
        }

        /// <summary>
        /// Marks the chapter's whole list under "cap:" plus the id; papel only changes the log
        /// text.
        /// </summary>
        private static void MarcarCapitulo(int adv, string papel)
        {
            var lista = AudiosDoCapitulo(adv, out int porManifesto, out int porPrefixo, out bool temCard);
            Nuvem.Marcar("cap:" + adv, lista);
            Plugin.Log.LogInfo(string.Format(
                "[precarga] capitulo {0} {1}: {2} audios agendados ({3} pelo roteiro, +{4} pelo prefixo{5}). {6}",
                papel, adv, lista.Count, porManifesto, porPrefixo, temCard ? ", + card" : "", Nuvem.Resumo()));
        }

        /// <summary>
        /// Builds the chapter list in priority order without repeats: the rest-card audio, then
        /// manifest keys with the opening ones first, then prefix matches. The out counts split the
        /// total for logging.
        /// </summary>
        private static List<string> AudiosDoCapitulo(int adv,
            out int doManifesto, out int doPrefixo, out bool temCard)
        {
            var nomes = new List<string>();
            var vistos = new HashSet<string>();
            // Add drops nulls and repeats, so the second pass over all keys adds nothing for intro
            // keys that are already taken.
            void Add(string n) { if (n != null && vistos.Add(n)) nomes.Add(n); }

            // 0. audio da carta de descanso da aventura
            string cartaChave = null;
            try
            {
                // Any error in this lookup is swallowed and leaves the card out; this resolution
                // goes through NarracaoOficial, not the local AudioDaChave.
                var ad = UserCollectionManager.GetAdventure(adv, false);
                if (ad != null) cartaChave = NarracaoOficial.AudioDaChave(ad.RestStoryKey);
            }
            catch { }
            temCard = cartaChave != null;
            Add(cartaChave);

            // 1. chaves do manifesto, as de abertura primeiro
            if (chavesAventura.TryGetValue(adv, out var ch))
            {
                // Keys containing INTRO, START or BEGIN are added first, so their audio sits at
                // the front of the list.
                var chavesIntro = ch.Where(k =>
                    k.Contains("INTRO") || k.Contains("START") || k.Contains("BEGIN"));
                foreach (var k in chavesIntro) Add(AudioDaChave(k));
                foreach (var k in ch) Add(AudioDaChave(k));
            }

            // 2. audios que casam com os prefixos da aventura no manifesto
            doManifesto = nomes.Count - (temCard ? 1 : 0);
            // A name matches when it starts with "SdA_Msg_" or "SdA_Msg_OA_", then one of the
            // adventure's prefixes, then an underscore.
            if (prefixos.TryGetValue(adv, out var ps))
                foreach (var n in Nuvem.Narracoes(n2 => ps.Any(p =>
                         n2.StartsWith("SdA_Msg_" + p + "_") || n2.StartsWith("SdA_Msg_OA_" + p + "_"))))
                    Add(n);

            // Example: with a card, 10 manifest audios and 5 new prefix matches, doManifesto is 11
            // - 1 = 10 and doPrefixo is 16 - 10 - 1 = 5.
            doPrefixo = nomes.Count - doManifesto - (temCard ? 1 : 0);
            return nomes;
        }

        // Marcas do que ja foi agendado no mapa atual; zeradas a cada troca de capitulo.
        private static readonly HashSet<string> vistasNoMapa = new HashSet<string>();

        /// <summary>
        /// True only the first time a mark appears since the last clear, so each tile key,
        /// encounter, enemy and terrain is handled once per map.
        /// </summary>
        private static bool Novo(string marca) { return vistasNoMapa.Add(marca); }

        /// <summary>
        /// Collects text keys from the live map in four separately guarded sections, so a failure
        /// in one still lets the others contribute. It then resolves the keys to audio names and
        /// marks the new ones under "mapa".
        /// </summary>
        private static void VarrerMapa()
        {
            var gc = GameController.Instance;
            var aventura = gc != null ? gc.CurrentAdventure : null;
            if (aventura == null) return;

            var chaves = new List<string>();
            int textosDePeca = 0, encontros = 0, inimigos = 0, terrenos = 0;

            // a) chaves de exploracao de cada peca do mapa, cada uma uma vez.
            try
            {
                var mapa = gc.GameMap?.Sections ?? new List<Section>();
                foreach (var secao in mapa)
                    foreach (var t in secao?.Tiles ?? new List<Tile>())
                    {
                        if (t == null) continue;
                        // As chaves sobrescritas da peca valem no lugar das padrao do modelo.
                        var chs = (t.OverrideDefaultExploreKeys && t.ExploreKeyOverrides != null)
                            ? t.ExploreKeyOverrides : t.Model?.DefaultExploreKeys;
                        if (chs == null) continue;
                        // The "P:" prefix keeps the same key on another tile, or in a later scan,
                        // from being added twice.
                        foreach (var k in chs)
                            if (Novo("P:" + k)) { chaves.Add(k); textosDePeca++; }
                    }
            }
            catch { }

            // b) chaves dos encontros ativos, pelo manifesto, cada encontro uma vez.
            try
            {
                // The encounter is marked as seen even when the manifest has no entry for it, so
                // it is not looked up again on this map.
                foreach (var en in aventura.ActiveEncounters ?? new List<GameNode>())
                    if (en != null && en.EncounterId >= 0 && Novo("E:" + en.EncounterId)
                         && chavesEncontro.TryGetValue(en.EncounterId, out var ep)) { chaves.AddRange(ep); encontros++; }
            }
            catch { }

            // c) chaves das ativacoes dos inimigos em jogo, a entrar e da reserva.
            try
            {
                var modelos = new List<EnemyModel>();
                if (aventura.EnemiesInPlay != null)
                    modelos.AddRange(aventura.EnemiesInPlay.Where(e => e != null).Select(e => e.Model));
                if (aventura.PendingEnemiesToAdd != null)
                    modelos.AddRange(aventura.PendingEnemiesToAdd.Where(e => e != null).Select(e => e.Model));
                if (aventura.CurrentEnemyReserveList != null)
                    modelos.AddRange(aventura.CurrentEnemyReserveList);
                // Distinct drops repeated model entries gathered from in play, pending and
                // reserve.
                foreach (var m in modelos.Where(m => m != null).Distinct())
                {
                    if (!Novo("I:" + m.Id)) continue;   // cada inimigo e avaliado uma vez por mapa
                    inimigos++;
                    // All five key fields of every normal and special activation are added, even
                    // null ones; AudioDaChave returns null for null or empty keys, and those are
                    // filtered out later.
                    foreach (var a in (m.Activations ?? new EnemyActivationModel[0])
                        .Concat(m.SpecialActivations ?? new EnemyActivationModel[0]))
                        if (a != null)
                            chaves.AddRange(new[] { a.KeyActivation, a.KeyAttackFlavor,
                                a.KeyAttackAdditionalEffect, a.KeyAltActivation, a.KeyInterruptActivation });
                }
            }
            catch { }

            // d) narracoes dos terrenos presentes; um codigo terminado em S tambem
            // casa na forma sem o S.
            var audiosDoMapa = new List<string>();
            try
            {
                // Only the dictionary keys, used as terrain node ids, matter here; the counts are
                // ignored.
                foreach (var chave in (aventura.TerrainNodeCounts ?? new Dictionary<int, int>()).Keys)
                {
                    var n = UserCollectionManager.GetTerrainNode(chave, false)?.NameKey;
                    if (n == null || !n.StartsWith("TERRAIN_NODE_") || !Novo("T:" + n)) continue;
                    var raiz = n.Substring("TERRAIN_NODE_".Length);
                    // Example: root FOOS gives the codes FOOS and FOO, while a root without a
                    // final S leaves one code after Distinct.
                    var codigos = new[] { raiz, raiz.EndsWith("S") ? raiz.Substring(0, raiz.Length - 1) : raiz }.Distinct().ToArray();
                    var novos = Nuvem.Narracoes(n2 =>
                        (n2.StartsWith("SdA_Msg_OF_TERRAIN_NODE_") || n2.StartsWith("SdA_Msg_OA_Base_TERRAIN_NODE_")) &&
                        codigos.Any(c => n2.Contains("TERRAIN_NODE_" + c + "_") || n2.EndsWith("TERRAIN_NODE_INFO_" + c) || n2.Contains("TERRAIN_NODE_INFO_" + c + "_"))).ToList();
                    audiosDoMapa.AddRange(novos);
                    terrenos++;
                }
            }
            catch { }
            // Tile, encounter and enemy keys are resolved here and appended after the terrain
            // audio.
            audiosDoMapa.AddRange(chaves.Select(AudioDaChave).Where(n => n != null));

            // Nothing is marked or logged when a scan finds nothing new.
            if (audiosDoMapa.Count == 0) return;
            Nuvem.Marcar("mapa", audiosDoMapa.Distinct());
            Plugin.Log.LogInfo(string.Format(
                "[precarga] mapa: +{0} audios (novos: {1} textos de pecas, {2} encontros, {3} inimigos, {4} terrenos). mapa {5}; capitulo {6}",
                audiosDoMapa.Distinct().Count(), textosDePeca, encontros, inimigos, terrenos, Nuvem.Situacao("mapa"), Nuvem.Situacao("cap:" + capAtual)));
        }
    }
}
