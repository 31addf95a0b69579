/*
 * Injects the mod's campaigns and encounters into the game database when the user collection
 * initializes, then reshapes map building for the mod's adventures. On map creation it shuffles
 * story events into sections with the map seed, swaps in an empty encounter group, switches marked
 * sections to town tiles when enough are owned, and records forbidden tile hashes. The
 * bucket-reset and GetTile patches then keep those hashes out of the draw. Resources.Load calls
 * under the mod prefix are answered from registered prefab builders, built lazily and cached, or
 * from Imagens. Other patches force language support, supply map locations, merge hidden starting
 * tiles into section 1's reveal, and skip items from unowned expansions.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Logging;
using FFG.Common;
using FFG.JIME;
using FFG.JIME.Actions;
using FFG.JIME.Builders;
using HarmonyLib;
using HutongGames.PlayMaker;
using UnityEngine;

namespace JiMEHistorias
{
    public static class Base
    {
        /// <summary>
        /// Set in the Initialize prefix; every lookup below dereferences it, so calling them
        /// earlier throws NullReferenceException.
        /// </summary>
        public static JIME_Database Banco;

        // Aqui o caminho referenciado e montado na hora, direto a partir do original do jogo,
        // e entregue pelo Resources.Load.
        public const string PrefixoCaminho = "JiMEMod/";
        /// <summary>
        /// Keys are full paths ("JiMEMod/" plus the registered name), compared case-insensitively
        /// like the incoming Resources.Load paths.
        /// </summary>
        private static readonly Dictionary<string, Func<GameObject>> construtores =
            new Dictionary<string, Func<GameObject>>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Cache of built prefabs; an entry whose object was destroyed compares equal to null and
        /// is rebuilt on the next request.
        /// </summary>
        private static readonly Dictionary<string, GameObject> prontos =
            new Dictionary<string, GameObject>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Inactive parent kept across scene loads; clones placed under it stay inactive in the
        /// hierarchy.
        /// </summary>
        private static GameObject guarda;

        // Devolve um clone com id novo.
        public static T Clonar<T>(T original, int id, string nome) where T : ScriptableObject
        {
            var copia = UnityEngine.Object.Instantiate(original);
            copia.name = nome;
            copia.hideFlags = HideFlags.HideAndDontSave;
            // Writes the private _id of ModelBase<int> by reflection; if T does not derive from
            // it, SetValue throws.
            AccessTools.Field(typeof(ModelBase<int>), "_id").SetValue(copia, id);
            return copia;
        }

        /// <summary>
        /// Appended to database.Campaigns during Initialize; each campaign is added only once even
        /// if Initialize runs again.
        /// </summary>
        public static readonly List<CampaignModel> Campanhas = new List<CampaignModel>();
        /// <summary>
        /// Written by Id into the game's all-encounters and owned-encounters dictionaries, so an Id
        /// already used by the game is overwritten.
        /// </summary>
        public static readonly List<EncounterModel> Encontros = new List<EncounterModel>();

        /// <summary>
        /// For example, "X" becomes "Assets/Resources/JiMEMod/X.prefab".
        /// </summary>
        public static RuntimeGameObject Caminho(string nome) =>
            new RuntimeGameObject { Path = "Assets/Resources/JiMEMod/" + nome + ".prefab" };

        // Atalhos de leitura - lookups de modelo.
        public static EncounterModel EncontroOriginal(int id) =>
            Banco.Products.Where(p => p.Encounters != null).SelectMany(p => p.Encounters)
                .FirstOrDefault(e => e != null && e.Id == id)
            ?? Resources.FindObjectsOfTypeAll<EncounterModel>().FirstOrDefault(e => e.Id == id);
        /// <summary>
        /// Owned product lists are searched first; any loaded asset of the type with that name is
        /// the fallback.
        /// </summary>
        public static EnemyModel InimigoOriginal(string nome) =>
            Banco.Products.Where(p => p.Enemies != null).SelectMany(p => p.Enemies)
                .FirstOrDefault(e => e != null && e.name == nome)
            ?? Resources.FindObjectsOfTypeAll<EnemyModel>().FirstOrDefault(e => e.name == nome);

        // Primeiro que o usuario possui, senao o original.
        public static EnemyModel InimigoDisponivel(params string[] nomes)
        {
            // Names are tried in order against this list.
            var possuidos = UserCollectionManager.GetEnemies(true);
            foreach (var nome in nomes)
            {
                var achado = possuidos?.FirstOrDefault(x => x != null && x.name == nome);
                if (achado != null) return achado;
            }
            // With nothing owned, the last name is used, so ("A", "B") gives owned A, else owned
            // B, else the original B; an empty array throws IndexOutOfRangeException.
            return InimigoOriginal(nomes[nomes.Length - 1]);
        }
        public static TitleModel Titulo(int id) =>
            Banco.Products.Where(p => p.Titles != null).SelectMany(p => p.Titles)
                .FirstOrDefault(t => t != null && t.Id == id);
        /// <summary>
        /// Products hold wrapper entries, so each one is unwrapped through its Item before matching
        /// the Id.
        /// </summary>
        public static ItemModel Item(int id) =>
            Banco.Products.Where(p => p.Items != null).SelectMany(p => p.Items)
                .Select(q => q?.Item).FirstOrDefault(i => i != null && i.Id == id);
        public static HeroModel Heroi(string nome) =>
            Banco.Products.Where(p => p.Heroes != null).SelectMany(p => p.Heroes)
                .FirstOrDefault(h => h != null && h.name == nome)
            ?? Resources.FindObjectsOfTypeAll<HeroModel>().FirstOrDefault(h => h.name == nome);

        // A fila de eventos e embaralhada com a semente do mapa e repartida pelas secoes.
        public static readonly HashSet<int> AventurasDoMod = new HashSet<int>();
        /// <summary>
        /// Adventure Id to the smallest player count that keeps the app's random item-search pool.
        /// </summary>
        public static readonly Dictionary<int, int> BuscaDeItem = new Dictionary<int, int>();
        /// <summary>
        /// Tile names excluded from the draw; they are turned into hashes at each map creation.
        /// </summary>
        public static readonly HashSet<string> PecasProibidas = new HashSet<string> { "100A" };
        private static readonly HashSet<int> hashesProibidos = new HashSet<int>();
        /// <summary>
        /// Per adventure: the event pool and how many events each section index receives.
        /// </summary>
        public static readonly Dictionary<int, (EncounterModel[] eventos, int[] porSecao)>
            EventosSorteados = new Dictionary<int, (EncounterModel[], int[])>();
        /// <summary>
        /// Remembers each section's authored encounters from the first draw, so a repeated
        /// CreateMap appends to those and not to an earlier draw.
        /// </summary>
        private static readonly Dictionary<SectionBuilder, EncounterModel[]> encontrosDaHistoria =
            new Dictionary<SectionBuilder, EncounterModel[]>();

        /// <summary>
        /// Adventure Id to the section indices that may switch to town tiles.
        /// </summary>
        public static readonly Dictionary<int, int[]> SecoesCidade = new Dictionary<int, int[]>();
        private static readonly Dictionary<SectionBuilder, TileSet> tilesetOriginal =
            new Dictionary<SectionBuilder, TileSet>();
        /// <summary>
        /// Adventure Id to the location index used when the game finds no map location.
        /// </summary>
        public static readonly Dictionary<int, int> LocalNoMapa = new Dictionary<int, int>();

        static void AplicarCidade(MapBuilder mb, int adventureId)
        {
            if (!SecoesCidade.TryGetValue(adventureId, out var secoes)) return;

            // Counts tiles carrying the Base_Town flag across owned products only.
            int pecas = 0;
            foreach (var p in Banco.Products)
                if (p?.Tiles != null && UserCollectionManager.IsOwned(p))
                    pecas += p.Tiles.Count(t => t != null && t.HasAny(TileSet.Base_Town));
            // Six or more switches the sections; with four owned, each section keeps its saved
            // tile set.
            bool cidade = pecas >= 6;

            foreach (var i in secoes)
            {
                // Indices past the map's sections are skipped.
                if (i >= mb.Sections.Length) continue;
                var s = mb.Sections[i];
                // Saved only the first time, so a later map with too few town tiles restores the
                // authored set and not an earlier override.
                if (!tilesetOriginal.ContainsKey(s)) tilesetOriginal[s] = s.AllowedTileSets;
                s.AllowedTileSets = cidade
                    ? TileSet.Base_Town | TileSet.Base_Town_Expansion
                    : tilesetOriginal[s];
            }

            Plugin.Log.LogInfo($"[mapa] pecas de cidade possuidas: {pecas} -> {(cidade ? "Bri com pecas de cidade" : "Bri com pecas do jogo base")}");
        }

        static void SortearEventos(MapBuilder mb, int adventureId, int seed)
        {
            if (!EventosSorteados.TryGetValue(adventureId, out var historia)) return;

            var rng = new System.Random(seed);
            // Random sort keys shuffle the pool; the same seed always yields the same order and so
            // the same map.
            var eventos = historia.eventos.OrderBy(_ => rng.Next()).ToList();
            var sorteados = new List<string>();
            for (int i = 0; i < mb.Sections.Length; i++)
            {
                var s = mb.Sections[i];
                var literais = encontrosDaHistoria.TryGetValue(s, out var l)
                    ? l : (encontrosDaHistoria[s] = s.SectionEncounters ?? new EncounterModel[0]);

                // Sections beyond the count array get nothing. With 5 events and counts {2,0,3},
                // section 0 takes the first two, section 1 none and section 2 the other three.
                int qtd = i < historia.porSecao.Length ? historia.porSecao[i] : 0;
                var sorteio = eventos.Take(qtd).ToList();
                // Math.Min keeps RemoveRange in range when a count exceeds what remains; Take has
                // already returned only the remaining events.
                eventos.RemoveRange(0, Math.Min(qtd, eventos.Count));
                s.SectionEncounters = literais.Concat(sorteio).ToArray();
                sorteados.AddRange(sorteio.Select(e => e.name));
            }
            Plugin.Log.LogInfo("[mapa] eventos sorteados: " + string.Join(", ", sorteados));
        }

        private static EncounterGroupModel grupoVazio;
        /// <summary>
        /// Built once with a fixed Id, no required or optional encounters and repeatable, and kept
        /// across scene loads.
        /// </summary>
        private static EncounterGroupModel GrupoVazio
        {
            get
            {
                if (grupoVazio != null) return grupoVazio;
                grupoVazio = ScriptableObject.CreateInstance<EncounterGroupModel>();
                grupoVazio.name = "SdA_GrupoVazio";
                Traverse.Create(grupoVazio).Field("_id").SetValue(9000999);
                grupoVazio.RequiredEncounters = new EncounterModel[0];
                grupoVazio.OptionalEncounters = new EncounterModel[0];
                grupoVazio.RequiredNumberOfOptionalEncounters = 0;
                grupoVazio.IsRepeatable = true;
                UnityEngine.Object.DontDestroyOnLoad(grupoVazio);
                return grupoVazio;
            }
        }

        /// <summary>
        /// Adds the global only when missing; an existing variable keeps its value and the default
        /// is ignored.
        /// </summary>
        public static void VariavelGlobalInt(string nome, int valor = 0)
        {
            var globais = PlayMakerGlobals.Instance.Variables;
            if (globais.FindFsmInt(nome) != null) return;
            globais.IntVariables = globais.IntVariables
                .Concat(new[] { new FsmInt(nome) { Value = valor } }).ToArray();
            globais.Init();
        }

        public static void VariavelGlobalBool(string nome, bool valor = false)
        {
            var globais = PlayMakerGlobals.Instance.Variables;
            if (globais.FindFsmBool(nome) != null) return;
            globais.BoolVariables = globais.BoolVariables
                .Concat(new[] { new FsmBool(nome) { Value = valor } }).ToArray();
            globais.Init();
        }

        public static void RegistrarPrefab(string nome, Func<GameObject> construtor)
        {
            construtores[PrefixoCaminho + nome] = construtor;
        }

        /// <summary>
        /// An unregistered path returns null; a builder that throws is logged and not cached, so
        /// the next request tries again.
        /// </summary>
        public static GameObject ObterPrefab(string caminho)
        {
            if (prontos.TryGetValue(caminho, out var pronto) && pronto != null) return pronto;
            if (!construtores.TryGetValue(caminho, out var construtor)) return null;
            try
            {
                pronto = construtor();
                prontos[caminho] = pronto;
                Plugin.Log.LogInfo("Prefab montado: " + caminho);
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"Erro montando {caminho}: {e}");
            }
            return pronto;
        }

        public static GameObject Molde(string caminhoOriginal, string nome)
        {
            if (guarda == null)
            {
                guarda = new GameObject("JiMEHistorias_Moldes");
                guarda.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(guarda);
            }
            // Throws if the game prefab is absent; the clone lands under the inactive holder.
            var original = Resources.Load<GameObject>(caminhoOriginal);
            if (original == null)
                throw new Exception("Prefab original nao encontrado: " + caminhoOriginal);
            var copia = UnityEngine.Object.Instantiate(original, guarda.transform);
            copia.name = nome;
            return copia;
        }

        public static void Apagar(GameObject raiz, string nomeFilho)
        {
            // Searches inactive children too and destroys only the first match by name.
            var filho = raiz.GetComponentsInChildren<Transform>(true).FirstOrDefault(x => x.name == nomeFilho);
            if (filho != null) UnityEngine.Object.DestroyImmediate(filho.gameObject);
        }

        /// <summary>
        /// For example, typeof(int[]) gives an empty int[]; a non-array type has no element type
        /// and CreateInstance throws.
        /// </summary>
        public static Array Vazio(Type tipoArray) =>
            Array.CreateInstance(tipoArray.GetElementType(), 0);

        /// <summary>
        /// Returns the Harmony prefix decision: true runs the real loader, false returns resultado,
        /// which is null for an unregistered mod path.
        /// </summary>
        private static bool Carregar(object[] args, ref UnityEngine.Object resultado)
        {
            var caminho = args[0] as string;
            if (caminho == null || !caminho.StartsWith(PrefixoCaminho, StringComparison.OrdinalIgnoreCase))
                return true;
            var tipo = args[1] as Type;
            // Paths under JiMEMod/Img/ go to Imagens with the requested type; other mod paths are
            // prefabs.
            resultado = caminho.StartsWith("JiMEMod/Img/", StringComparison.OrdinalIgnoreCase)
                ? Imagens.Obter(caminho, tipo)
                : ObterPrefab(caminho);
            return false;
        }

        [HarmonyPatch(typeof(MapBuilder), nameof(MapBuilder.CreateMap))]
        static class PatchMontarMapa
        {
            static void Prefix(MapBuilder __instance, int adventureId, int seed)
            {
                // Cleared on every map so exclusions from a mod adventure do not carry into
                // base-game maps.
                hashesProibidos.Clear();
                if (!AventurasDoMod.Contains(adventureId)) return;

                try
                {
                    // Any failure is swallowed so map creation still proceeds.
                    FsmVariables.GlobalVariables.GetFsmInt("Adventure/SdA/Herois").Value =
                        SingletonBehaviour<GameData>.Instance.PlayerCount;
                }
                catch { }

                // Events are drawn before the encounter group and tiles sets are changed, all
                // before the real CreateMap runs.
                SortearEventos(__instance, adventureId, seed);
                __instance.SpecifiedEncounterGroup = GrupoVazio;
                AplicarCidade(__instance, adventureId);

                // Falls back to the object tagged StandardTiles when the builder has no bucket
                // assigned.
                var bucket = __instance.StandardTiles
                    ?? GameObject.FindGameObjectWithTag("StandardTiles")?.GetComponent<TileBucket>();
                if (bucket?.Tiles == null) return;
                foreach (var tile in bucket.Tiles)
                    if (tile != null && PecasProibidas.Contains(tile.name))
                        hashesProibidos.Add(tile.Model.HashId);
                Plugin.Log.LogInfo($"[mapa] pecas fora do sorteio: {hashesProibidos.Count}");
            }

            static void Postfix(MapBuilder __instance, int adventureId)
            {
                if (!AventurasDoMod.Contains(adventureId)) return;
                // Private pool read by reflection and emptied in place.
                var candidatas = Traverse.Create(__instance).Field("_randomItemEncounterPool")
                    .GetValue<List<EncounterModel>>();
                if (candidatas == null || candidatas.Count == 0) return;

                // Two is used when the player count cannot be read. With a minimum of 3, two
                // players clear the pool and four keep it.
                int heroisDoJogador = 2;
                try { heroisDoJogador = SingletonBehaviour<GameData>.Instance.PlayerCount; } catch { }
                if (BuscaDeItem.TryGetValue(adventureId, out int minimo)
                    && heroisDoJogador >= minimo)
                {
                    Plugin.Log.LogInfo($"[mapa] ficha de busca de item mantida ({heroisDoJogador} heróis)");
                    return;
                }
                Plugin.Log.LogInfo($"[mapa] busca de item do app removida ({candidatas.Count} candidatas)");
                candidatas.Clear();
            }
        }

        [HarmonyPatch(typeof(TileBucket), nameof(TileBucket.Reset))]
        static class PatchMonteReiniciado
        {
            /// <summary>
            /// Runs after the bucket refills and removes each forbidden hash it contains.
            /// </summary>
            static void Postfix(TileBucket __instance)
            {
                if (hashesProibidos.Count == 0) return;
                foreach (int hash in hashesProibidos)
                    if (__instance.Contains(hash)) __instance.RemoveTile(hash);
            }
        }

        [HarmonyPatch]
        static class PatchPecaProibida
        {
            // Selects the GetTile overload taking (int, bool).
            static MethodBase TargetMethod() =>
                AccessTools.Method(typeof(MapBuilder), nameof(MapBuilder.GetTile),
                    new[] { typeof(int), typeof(bool) });
            static bool Prefix(int tileId, bool isCustomTile, ref Tile __result)
            {
                // Custom tiles always pass; a forbidden id returns a null tile without running the
                // original.
                if (isCustomTile || !hashesProibidos.Contains(tileId)) return true;
                __result = null;
                return false;
            }
        }

        [HarmonyPatch(typeof(UserCollectionManager), nameof(UserCollectionManager.Initialize))]
        static class PatchInicializar
        {
            /// <summary>
            /// Runs before Initialize so the added campaigns are already in the database it reads;
            /// errors are logged without stopping the game's initialization.
            /// </summary>
            static void Prefix(JIME_Database database)
            {
                try
                {
                    Banco = database;

                    // Campaign creation runs only while the list is empty, so repeated
                    // initialization does not rebuild it.
                    if (Campanhas.Count == 0) Sociedade.Criar();

                    var original = database.Campaigns.ToList();
                    foreach (var c in Campanhas) if (!original.Contains(c)) original.Add(c);
                    database.Campaigns = original.ToArray();
                    Plugin.Log.LogInfo("Campanhas registradas: " + string.Join(", ", Campanhas.Select(c => c.name)));
                }
                catch (Exception e)
                {
                    Plugin.Log.LogError("Erro registrando campanhas: " + e);
                }
            }

            static void Postfix()
            {
                // GetEncounter consulta so esse dicionario.
                var tudo = Traverse.Create(typeof(UserCollectionManager))
                    .Field("s_allEncounters").GetValue<Dictionary<int, EncounterModel>>();
                // Runs after Initialize has filled the dictionary.
                foreach (var e in Encontros) tudo[e.Id] = e;
            }
        }

        [HarmonyPatch(typeof(UserCollectionManager), nameof(UserCollectionManager.LoadUserCollection))]
        static class PatchColecao
        {
            static void Postfix()
            {
                var possuidos = Traverse.Create(typeof(UserCollectionManager))
                    .Field("s_ownedEncounters").GetValue<Dictionary<int, EncounterModel>>();
                // Reapplied after every collection load so mod encounters always count as owned.
                foreach (var e in Encontros) possuidos[e.Id] = e;
            }
        }

        [HarmonyPatch(typeof(PersistentGameObject), nameof(PersistentGameObject.IsCurrentLanguageSupportedForCampaign))]
        static class PatchIdioma
        {
            static bool Prefix(CampaignModel campaign, ref bool __result)
            {
                // Mod campaigns are reported as supported in every language; other campaigns use
                // the game's check.
                if (campaign == null || !Campanhas.Contains(campaign)) return true;
                __result = true;
                return false;
            }
        }

        [HarmonyPatch]
        static class PatchResourcesLoad
        {
            static MethodBase TargetMethod() =>
                AccessTools.Method(typeof(Resources), nameof(Resources.Load),
                    new[] { typeof(string), typeof(Type) });
            // Both Resources.Load and the ResourcesAPI backend are patched, sharing the same
            // handler.
            static bool Prefix(object[] __args, ref UnityEngine.Object __result) => Carregar(__args, ref __result);
        }

        [HarmonyPatch]
        static class PatchResourcesApiLoad
        {
            static MethodBase TargetMethod() =>
                AccessTools.Method(typeof(ResourcesAPI), nameof(Resources.Load),
                    new[] { typeof(string), typeof(Type) });
            static bool Prefix(object[] __args, ref UnityEngine.Object __result) => Carregar(__args, ref __result);
        }

        [HarmonyPatch(typeof(MapRoomVisuals), "GetMapLocation")]
        static class PatchLocalMapa
        {
            static void Postfix(MapRoomVisuals __instance, int adventureId, ref Transform __result)
            {
                // Fills in only when the game found nothing and the adventure has a mapped
                // location.
                if (__result != null || !LocalNoMapa.TryGetValue(adventureId, out int local)) return;
                __result = __instance.GetMapLocation(local);
            }
        }

        [HarmonyPatch(typeof(Adventure), "CoroutineRevealSection")]
        static class PatchJuntarSecaoInicial
        {
            static bool Prefix(Adventure __instance, Section section, List<int> tileIdsToIgnore, ref IEnumerator __result)
            {
                // The flag stops recursion, because Juntar calls this same patched method.
                if (juntando || section == null || section.Id != 1 || __instance.Model == null
                    || !AventurasDoMod.Contains(__instance.Model.Id)) return true;

                var inicial = SingletonBehaviour<GameController>.Instance.GameMap?.GetSection(0);
                // Only tiles of section 0 that are still hidden are merged.
                var extras = inicial?.Tiles.Where(t => t != null && !t.IsVisible).ToList();
                if (extras == null || extras.Count == 0) return true;

                __result = Juntar(__instance, section, extras, tileIdsToIgnore);
                return false;
            }
        }

        /// <summary>
        /// True only while Juntar creates the inner reveal iterator.
        /// </summary>
        static bool juntando;

        static IEnumerator Juntar(Adventure adv, Section secao, List<Tile> extras, List<int> ignorar)
        {
            // Extras go ahead of the section's own tiles for the reveal.
            secao.Tiles.InsertRange(0, extras);
            juntando = true;
            IEnumerator revelar;
            // Harmony prefixes run when the iterator is created, not while it runs, so the flag
            // needs only to cover this call.
            try { revelar = adv.CoroutineRevealSection(secao, ignorar); }
            finally { juntando = false; }
            try { yield return adv.StartCoroutine(revelar); }
            finally { foreach (var t in extras) secao.Tiles.Remove(t); }
            Plugin.Log.LogInfo($"[mapa] seção 1 revelada junto com {extras.Count} peça(s) da seção inicial");
        }

        [HarmonyPatch(typeof(AddItemToInventory), nameof(AddItemToInventory.OnEnter))]
        static class PatchItemDeExpansao
        {
            // Compara pelo Id do modelo em vez de nome/referência do asset.
            static bool Prefix(AddItemToInventory __instance)
            {
                var item = __instance.Item;
                // Items the collection owns, and any item outside the mod's adventures, run
                // normally.
                if (item == null || UserCollectionManager.GetItem(item.Id, true) != null) return true;

                var adv = SingletonBehaviour<GameController>.Instance?.CurrentAdventure?.Model;
                if (adv == null || !AventurasDoMod.Contains(adv.Id)) return true;

                Plugin.Log.LogInfo($"[itens] {item.name} pulado: expansão não marcada na coleção");
                // Ends the action without adding the item.
                __instance.Finish();
                return false;
            }
        }
    }
}
