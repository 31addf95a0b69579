/*
 * Registers a three-chapter campaign in the game's data tables and builds each chapter's scene and
 * encounters on demand. Criar runs first. It clones a stock campaign, adventure and encounter
 * templates under new ids, fills the difficulty, narration and music tables, and registers one
 * builder per prefab name. The builders (the Montar methods, EncontroEscolha and SomenteHeroi)
 * later clone template prefabs and rewrite their PlayMaker state machines through Roteiro, reading
 * the models, enemies and heroes that Criar left in static fields. Chapters and encounters
 * coordinate through the global variables named by the constants and through broadcast events, for
 * example an encounter announcing a clue that the adventure's own machine then counts down.
 */
using FFG.JIME;
using FFG.JIME.Builders;
using HarmonyLib;
using HutongGames.PlayMaker;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

using A = JiMEHistorias.Acoes;

namespace JiMEHistorias
{
    /// <summary>
    /// Holds all campaign content as static state. Criar must run before any registered builder is
    /// invoked, because the builders read festa, fuga, ponei, the enemy and hero models and the enc
    /// map that Criar fills.
    /// </summary>
    public static class Sociedade
    {

        /// <summary>
        /// Campaign id. It is also the seed for generated encounter ids: IdCampanha * 10000 + 100 =
        /// 9000100.
        /// </summary>
        public const int IdCampanha = 900;

        /// <summary>
        /// Resource paths of the prefabs that get cloned. Molde is the adventure scene. MoldePessoa
        /// and MoldeBusca back visible encounter nodes, and MoldeEscondido backs the nodes that
        /// stay hidden until revealed by script (FestaBolsao, PoneiEstalagem).
        /// </summary>
        const string Molde = "Adventures_Runtime/Cam_1/1_Bandit Hunt";
        const string MoldePessoa = "Encounters_Runtime/100100_Thieves";
        const string MoldeBusca = "Encounters_Runtime/100101_Thicket Clue 1";
        const string MoldeEscondido = "Encounters_Runtime/100105_Fort";

        /// <summary>
        /// Names of global variables shared between the adventure machines and the encounter
        /// machines. Criar gives each one its default value, and every chapter's start state resets
        /// the ones it uses.
        /// </summary>
        const string Pistas = "Adventure/SdA/Pistas";
        const string BalsaReal = "Adventure/SdA/BalsaReal";
        const string Venceu = "Adventure/SdA/Venceu";
        const string AnelResistido = "Adventure/SdA/AnelResistido";
        const string Afugentado = "Adventure/SdA/CavaleiroAfugentado";
        const string GandalfPistas = "Adventure/SdA/GandalfPistas";
        const string CarrocaPeca = "Adventure/SdA/CarrocaPeca";
        /// <summary>
        /// Set to 1 on normal and 2 on hard by RoteiroBase. It is then used as the failing bound of
        /// the climax tests, as a term in the ferry test bound, and as the base of the night length
        /// in chapter three.
        /// </summary>
        const string Exigencia = "Adventure/SdA/Exigencia";
        const string RodadasNoite = "Adventure/SdA/RodadasNoite";
        const string PoneiBillVar = "Adventure/SdA/PoneiBill";
        const string GandalfTraicao = "Adventure/SdA/GandalfTraicao";
        /// <summary>
        /// Compared against a range of hero counts before a title is offered (see Escolhas and
        /// EncontroEscolha). Criar defaults it to 2.
        /// </summary>
        public const string Herois = "Adventure/SdA/Herois";
        public const string MerryPippin = "Adventure/SdA/MerryPippin";

        /// <summary>
        /// Filled once by Criar. The Montar builders read them, so a builder invoked before Criar
        /// would see null models.
        /// </summary>
        static AdventureModel festa, fuga, ponei;
        static EnemyModel cavaleiro, rufiao;
        static HeroModel gandalf, aragorn;
        /// <summary>
        /// Maps each prefab name to the encounter model cloned for it. PrepararAventura and
        /// EventosSorteados look encounters up here by name, so a name missing from the Encontro
        /// calls throws KeyNotFoundException.
        /// </summary>
        static readonly Dictionary<string, EncounterModel> enc = new Dictionary<string, EncounterModel>();

        /// <summary>
        /// Pre-incremented before each use, so the first encounter gets 9000101, the next 9000102,
        /// and so on, in the order of the Encontro calls.
        /// </summary>
        static int proximoIdEncontro = IdCampanha * 10000 + 100;

        /// <summary>
        /// Read from disk on every access rather than cached. When the file is present, only
        /// chapter one is offered and the demo epilogue replaces the victory cutscene.
        /// </summary>
        public static bool Demo => File.Exists(Path.Combine(Plugin.Pasta, "demo.txt"));

        /// <summary>
        /// Order matters. The Encontro calls must fill enc before EventosSorteados is built.
        /// Enemies and heroes are looked up before any builder can run. Prefabs are registered
        /// last, so the builders only run after all static state exists.
        /// </summary>
        public static void Criar()
        {

            // Campaign 1 and its first adventure serve only as templates. First throws if that
            // campaign is absent.
            var original = Base.Banco.Campaigns.First(c => c.Id == 1);
            var aventuraModelo = original.Adventures[0];

            // Defaults for the shared globals. BalsaReal starts at 1 and Herois at 2. Chapter
            // start states overwrite most of these again.
            Base.VariavelGlobalInt(Pistas, 0);
            Base.VariavelGlobalInt(BalsaReal, 1);
            Base.VariavelGlobalInt(AnelResistido, 0);
            Base.VariavelGlobalInt(Afugentado, 0);
            Base.VariavelGlobalInt(GandalfPistas, 0);
            Base.VariavelGlobalInt(CarrocaPeca, 0);
            Base.VariavelGlobalInt(RodadasNoite, 0);
            Base.VariavelGlobalInt(Exigencia, 0);
            Base.VariavelGlobalInt(Herois, 2);
            Base.VariavelGlobalInt(MerryPippin, 0);

            // Narracao.UltimaEtapa maps an objective key to an adventure id. SDA1_OBJ_FINAL points
            // at 90002 and SDA2_OBJ_FINAL at 90003, which are the ids of the following chapters.
            Dificil.IdCampanha = IdCampanha;
            Narracao.IdCampanha = IdCampanha;
            Narracao.UltimaEtapa["SDA1_OBJ_FINAL"] = 90002;
            Narracao.UltimaEtapa["SDA2_OBJ_FINAL"] = 90003;

            Narracao.PrefixoCapitulo[90001] = "SDA1_";
            Narracao.PrefixoCapitulo[90002] = "SDA2_";
            Narracao.PrefixoCapitulo[90003] = "SDA3_";
            // Each chapter gets a list of text-key prefixes: fixed ones plus each random event's
            // key with "_" appended. The appended underscore means, for example, that
            // "SDA_EV_COGUMELOS_" is not the start of "SDA_EV_COGUMELOS2_TESTE_COMER", so chapter
            // one's entry does not take in chapter two's event.
            Narracao.Capitulos[90001] = new[] { "SDA1_", "SDA_COLOCAR", "SDA_GANDALF", "SDA_FOGOS", "SDA_BILBO_", "SDA_ROSINHA", "SDA_PERGAMINHOS", "SDA_BOLSAO", "SDA_DIFICIL_ESPIAO_FESTA" }.Concat(EventosFesta.Select(e => e.Chave + "_")).ToArray();
            Narracao.Capitulos[90002] = new[] { "SDA2_", "SDA_COLOCAR", "SDA_PLANTACAO", "SDA_CAVALEIRO", "SDA_MARGEM", "SDA_BALSA", "SDA_PEGADAS", "SDA_MARIPOSA", "SDA_DIFICIL_ESPIAO_BALSA" }.Concat(EventosFuga.Select(e => e.Chave + "_")).ToArray();
            Narracao.Capitulos[90003] = new[] { "SDA3_", "SDA_COLOCAR", "SDA_PORTEIRO", "SDA_FERNY", "SDA_BILL_", "SDA_ESTALAGEM", "SDA_QUARTO", "SDA_VOZ" }.Concat(EventosPonei.Select(e => e.Chave + "_")).ToArray();

            // Difficulty tiers are keyed by the test key that Escolhas builds as prefix +
            // "_TESTE_" + option. For example, EncontroEscolha with "SDA_FOGOS" and
            // Teste("IMPEDIR") produces "SDA_FOGOS_TESTE_IMPEDIR", which this loop marks Leve. The
            // Gandalf variant adds "_G", giving keys like "SDA_GANDALF_G_TESTE_ESPETACULO".
            foreach (var testeLeve in new[] { "SDA_FOGOS_TESTE_IMPEDIR", "SDA_ROSINHA_TESTE_ENCORAJAR", "SDA_GANDALF_G_TESTE_CRIANCAS", "SDA_EV_ANAO_TESTE_CONVERSAR", "SDA_EV_BARRIL_TESTE_BEBER", "SDA_EV_BEBADO_TESTE_CANTAR", "SDA_EV_CAO_TESTE_ALIMENTAR", "SDA_EV_CAVALO_TESTE_RESISTIR", "SDA_EV_COGUMELOS2_TESTE_COMER", "SDA_EV_CORVO_TESTE_ESPANTAR", "SDA_EV_CRIANCAS_TESTE_BRINCAR", "SDA_EV_CRIANCA_TESTE_AJUDAR", "SDA_EV_ESPANTALHO_TESTE_PASSAR", "SDA_EV_FEITOR_TESTE_OUVIR", "SDA_EV_LAVADEIRA_TESTE_OUVIR", "SDA_EV_MENESTREL_TESTE_OUVIR", "SDA_EV_PONTE_TESTE_ATRAVESSAR", "SDA_EV_ROJAO_TESTE_DESMONTAR" })
            {
                Dificil.Testes[testeLeve] = Dificil.Nivel.Leve;
            }
            foreach (var testeMedio in new[] { "SDA_FOGOS_TESTE_ACENDER", "SDA_GANDALF_TESTE_FOGOS", "SDA_GANDALF_TESTE_BILBO", "SDA_BILBO_TESTE_DISCURSO", "SDA_PLANTACAO_TESTE_ACALMAR", "SDA_PEGADAS_TESTE_SEGUIR", "SDA_MARIPOSA_TESTE_MENSAGEM", "SDA_PORTEIRO_TESTE_CONVENCER", "SDA_FERNY_TESTE_CONFRONTAR", "SDA_BILL_TESTE_COMPRAR", "SDA_EV_BARCO_TESTE_REVIRAR", "SDA_EV_CARTAZ_TESTE_ARRANCAR", "SDA_EV_CHARADAS_TESTE_RESPONDER", "SDA_EV_COGUMELOS_TESTE_COMER", "SDA_EV_CORVO_TESTE_OBSERVAR", "SDA_EV_CRIANCAS_TESTE_HISTORIA", "SDA_EV_ERVAS_TESTE_NEGOCIAR", "SDA_EV_ESTALAGEM_TESTE_BATER", "SDA_EV_FOGUEIRA_TESTE_EXAMINAR", "SDA_EV_MAPA_TESTE_ESTUDAR", "SDA_EV_NEBLINA_TESTE_ORIENTAR", "SDA_EV_PONEI_TESTE_FERRADURA", "SDA_EV_RAPOSA_TESTE_SEGUIR", "SDA_EV_TORTA_TESTE_PEGAR" })
            {
                Dificil.Testes[testeMedio] = Dificil.Nivel.Medio;
            }
            foreach (var testePesado in new[] { "SDA_PERGAMINHOS_TESTE_ESTUDAR", "SDA_GANDALF_G_TESTE_ESPETACULO", "SDA_VOZ_TESTE" })
            {
                Dificil.Testes[testePesado] = Dificil.Nivel.Pesado;
            }
            foreach (var grupoLeve in new[] { "SDA_PLANTACAO_TESTE_CORRER", "SDA_PORTEIRO_TESTE_ESGUEIRAR", "SDA_EV_BARRIL_TESTE_ROLAR", "SDA_EV_BRIGA_TESTE_APARTAR", "SDA_EV_PEDAGIO_TESTE_ENFRENTAR", "SDA_EV_VESPAS_TESTE_ESGUEIRAR" })
            {
                Dificil.Testes[grupoLeve] = Dificil.Nivel.GrupoLeve;
            }
            // The group tiers cover the fixed tests written directly in MontarFestaBolsao,
            // MontarPoneiEstalagem, MontarMargem and the rider encounter, rather than option
            // tests.
            foreach (var grupoPesado in new[] { "SDA_BOLSAO_BILBO_TESTE", "SDA_CAVALEIRO_TESTE_ESCONDER", "SDA_CAVALEIRO_TESTE_RESISTIR", "SDA_ESTALAGEM_PIPPIN_TESTE" })
            {
                Dificil.Testes[grupoPesado] = Dificil.Nivel.GrupoPesado;
            }
            foreach (var grupoClimax in new[] { "SDA_BOLSAO_TESTE", "SDA_ESTALAGEM_ANEL_TESTE", "SDA_BALSA_TESTE" })
            {
                Dificil.Testes[grupoClimax] = Dificil.Nivel.GrupoClimax;
            }

            // Pairs an enemy-spawn key, as passed to A.Inimigo or used for threat messages, with
            // an integer stored in Dificil.Orcamento. Keys without an entry are simply absent from
            // the table.
            foreach (var (chave, orcamento) in new[] { ("SDA1_AMEACA_3", 7), ("SDA1_AMEACA_5", 9), ("SDA2_AMEACA_1", 6), ("SDA2_AMEACA_3", 8), ("SDA2_AMEACA_5", 10), ("SDA3_AMEACA_1", 7), ("SDA3_AMEACA_3", 8), ("SDA3_AMEACA_5", 10), ("SDA_FERNY_RUFIOES", 6), ("SDA_MARGEM_VAZIA_INIMIGOS", 4), ("SDA_EV_BARRIL_INIMIGO", 4), ("SDA_EV_ROJAO_INIMIGO", 4), ("SDA_EV_ESPANTALHO_INIMIGO", 4), ("SDA_EV_BRIGA_INIMIGO", 4), ("SDA_EV_PEDAGIO_INIMIGO", 6) })
            {
                Dificil.Orcamento[chave] = orcamento;
            }
            // Pairs each fixed-size rider spawn key with the size its builder writes; PatchReforco
            // adds one in the hard modes.
            foreach (var (chave, tamanho) in new[] { ("SDA1_AMEACA_4", 1), ("SDA2_AMEACA_4", 1), ("SDA_CAVALEIRO_DESCOBERTO", 1), ("SDA_PEGADAS_CAVALEIRO", 1), ("SDA_BALSA_CAVALEIROS", 2), ("SDA3_NOITE_CAVALEIROS", 3), ("SDA_EV_CAVALO_INIMIGO", 1) })
            {
                Dificil.Reforco[chave] = tamanho;
            }
            Base.VariavelGlobalInt(PoneiBillVar, 0);
            Base.VariavelGlobalInt(GandalfTraicao, 0);
            Base.VariavelGlobalBool(Venceu, false);

            // Creates the three adventure models with ids 90001 to 90003. Only the third is
            // flagged as the finale. The last argument is stored as the adventure's map location.
            festa = Aventura(aventuraModelo, 90001, "SdA1", "SDA1", false, "card_festa", 19);
            fuga = Aventura(aventuraModelo, 90002, "SdA2", "SDA2", false, "card_fuga", 20);
            ponei = Aventura(aventuraModelo, 90003, "SdA3", "SDA3", true, "card_ponei", 3);

            // Each call clones an original encounter (100100 person, 100101 search, 100105 hidden)
            // and records it in enc under the prefab name. The two trailing ints become the
            // required and excluded SpaceTraits masks.
            Encontro("FestaGandalf", 100100, 4, 0);
            Encontro("FestaFogos", 100101, 0, 0);
            Encontro("FestaBilbo", 100100, 0, 0);
            Encontro("FestaBolsao", 100105, 0, 0);
            Encontro("FestaRosinha", 100100, 0, 0);
            // The Pessoa flag picks the original encounter here, and the same flag picks the
            // matching prefab template at registration, so model and prefab come from the same
            // kind of encounter.
            foreach (var ev in EventosFesta)
                Encontro(ev.Prefab, ev.Pessoa ? 100100 : 100101, 0, 0);
            Encontro("FestaPergaminhos", 100101, 0, 0);

            Encontro("FugaPlantacao", 100101, 0, 0);
            Encontro("FugaCavaleiro", 100100, 4, 0);
            // The three riverbank encounters share one model setup. They require trait mask 32 and
            // exclude 32 * 8 = 256, and each gets its own prefab name FugaMargem1 to FugaMargem3.
            for (int n = 1; n <= 3; n++)
                Encontro("FugaMargem" + n, 100101, 32, 32 * 8);
            Encontro("FugaPegadas", 100101, 0, 0);
            Encontro("FugaMariposa", 100101, 0, 0);
            foreach (var ev in EventosFuga)
                Encontro(ev.Prefab, ev.Pessoa ? 100100 : 100101, 0, 0);

            Encontro("PoneiPorteiro", 100100, 0, 0);
            Encontro("PoneiFerny", 100100, 0, 0);
            Encontro("PoneiEstalagem", 100105, 0, 0);
            Encontro("PoneiBill", 100100, 0, 0);
            Encontro("PoneiVozSaruman", 100101, 0, 0);
            foreach (var ev in EventosPonei)
                Encontro(ev.Prefab, ev.Pessoa ? 100100 : 100101, 0, 0);

            // Looked up now but used later. The option lambdas in the event tables and the Montar
            // builders read these fields only when a prefab is built.
            cavaleiro = Base.InimigoDisponivel("7_Wight");
            rufiao = Base.InimigoDisponivel("2_Ruffian");
            gandalf = Base.Heroi("8_Gandalf");
            aragorn = Base.Heroi("1_Aragorn");

            // The cloned campaign keeps the template's other settings. Below, its keys, chapter
            // list, last stands, cutscenes and art are replaced.
            var campanha = Base.Clonar(original, IdCampanha, IdCampanha + "_A Sociedade do Anel");
            campanha.TitleKey = "FC_TITULO";
            campanha.DescriptionKey = "FC_DESCRICAO";
            campanha.ContentsKey = "FC_CONTEUDO";
            campanha.AssetBundleCode = "BonesOfArnor";
            campanha.HasTutorial = false;
            campanha.RequiredProduct = null;
            // Demo mode exposes only the first chapter. MontarFesta also passes no next adventure
            // in that case.
            campanha.Adventures = Demo ? new[] { festa } : new[] { festa, fuga, ponei };
            campanha.LastStands = new LastStandModel[0];
            campanha.CutscenePrologue = Cena(original.CutscenePrologue, 90010, "FC_PROLOGO", "SdA_Prologo");
            campanha.CutsceneVictory = Demo ? Cena(original.CutsceneVictory, 90011, "FC_EPILOGO_DEMO", "SdA_EpilogoDemo") : Cena(original.CutsceneVictory, 90011, "FC_EPILOGO_VITORIA", "SdA_EpilogoVitoria");
            campanha.CutsceneDefeat = Cena(original.CutsceneDefeat, 90012, "FC_EPILOGO_DERROTA", "SdA_EpilogoDerrota");
            campanha.CutsceneExtras = new CutsceneModel[0];
            // The png is tried before the jpg because FirstOrDefault returns the first name for
            // which Imagens.Existe is true. With neither present, the template's images and
            // cutscene textures stay.
            var capa = new[] { "capa.png", "capa.jpg" }.FirstOrDefault(Imagens.Existe);
            if (capa != null)
            {
                campanha.Image = new RuntimeSprite { Path = Imagens.Registrar("Capa", capa, 1.8f) };
                campanha.ThumbnailImage = new RuntimeSprite { Path = Imagens.Registrar("CapaMiniatura", capa, 16f / 9) };
                var cena = new RuntimeTexture { Path = Imagens.Registrar("CapaCena", capa, 16f / 9) };
                // All three cutscenes share one registered texture, registered at a 16:9 ratio.
                foreach (var cutscene in new[] { campanha.CutscenePrologue, campanha.CutsceneVictory, campanha.CutsceneDefeat })
                    cutscene.Texture = cena;
            }
            // These private fields are written through Harmony's Traverse, because the campaign
            // model does not expose them. Every store code is set to an empty string.
            Traverse.Create(campanha).Field("_skus").SetValue(new IAPSKU { IOS = "", AndroidGooglePlay = "", AndroidAmazon = "", Steam = "" });
            Traverse.Create(campanha).Field("_isNew").SetValue(true);
            Base.Campanhas.Add(campanha);

            Musica.Base[90001] = Musica.Calmas;
            Musica.Base[90002] = Musica.Tensas;
            Musica.Base[90003] = Musica.Calmas;
            // Dialog keys listed here are marked tense for Musica. Chapter base moods are calm for
            // one and three and tense for two.
            foreach (var d in new[] { "SDA1_AMEACA_4", "SDA_BOLSAO_CONFRONTO", "SDA_BOLSAO_CONFRONTO_G", "SDA_BOLSAO_BILBO_TESTE", "SDA_BOLSAO_LAREIRA", "SDA_BOLSAO_TESTE", "SDA_BOLSAO_GOLLUM", "SDA_BILBO_TESTE_DISCURSO", "SDA_CAVALEIRO_ESCOLHA", "SDA_ESTALAGEM_ANEL_TESTE", "SDA_EV_CORVO_ESCOLHA", "SDA_BALSA_CAVALEIROS", "SDA3_NOITE_CAVALEIROS", "SDA3_AMEACA_4", "SDA_ESTALAGEM_PIPPIN_FALHA", "SDA_ESTALAGEM_ANEL_FALHA", "SDA_QUARTO_ESCOLHA", "SDA_VOZ_CHAMADO", "SDA_VOZ_ARMADILHA", "SDA3_NOITE_QUASE" })
                Musica.DialogosTensos.Add(d);
            Musica.Iniciar();

            // Builders are registered by prefab name and run later, when the game asks for that
            // prefab. The names match those given to Aventura and Encontro.
            Base.RegistrarPrefab("SdA1", MontarFesta);
            Base.RegistrarPrefab("SdA2", MontarFuga);
            Base.RegistrarPrefab("SdA3", MontarPonei);
            Base.RegistrarPrefab("FestaGandalf", MontarFestaGandalf);
            Base.RegistrarPrefab("FestaFogos", MontarFestaFogos);
            Base.RegistrarPrefab("FestaBilbo", MontarFestaBilbo);
            Base.RegistrarPrefab("FestaBolsao", MontarFestaBolsao);
            Base.RegistrarPrefab("FestaRosinha", MontarFestaRosinha);
            // The foreach variable is a fresh variable per iteration in C#, so each lambda keeps
            // its own ev. Ops() is called inside the lambda, so each build gets new Op objects.
            foreach (var ev in EventosFesta)
                Base.RegistrarPrefab(ev.Prefab, () => EncontroEscolha(ev.Prefab, ev.Pessoa ? MoldePessoa : MoldeBusca, ev.Chave, null, ev.Ops()));
            // Random-event pools per adventure: the encounter models in the same order as the
            // table, paired with an int array passed through as given.
            Base.EventosSorteados[90001] = (EventosFesta.Select(e => enc[e.Prefab]).ToArray(), new[] { 0, 1, 1, 1, 1 });
            Base.BuscaDeItem[90002] = 2;
            Base.BuscaDeItem[90003] = 4;
            foreach (var ev in EventosFuga)
                Base.RegistrarPrefab(ev.Prefab, () => EncontroEscolha(ev.Prefab, ev.Pessoa ? MoldePessoa : MoldeBusca, ev.Chave, null, ev.Ops()));
            Base.EventosSorteados[90002] = (EventosFuga.Select(e => enc[e.Prefab]).ToArray(), new[] { 0, 0, 1, 1, 1, 1, 0 });
            Base.RegistrarPrefab("FestaPergaminhos", MontarFestaPergaminhos);
            Base.RegistrarPrefab("FugaPlantacao", MontarFugaPlantacao);
            Base.RegistrarPrefab("FugaCavaleiro", MontarFugaCavaleiro);
            Base.RegistrarPrefab("FugaPegadas", MontarFugaPegadas);
            Base.RegistrarPrefab("FugaMariposa", MontarFugaMariposa);
            for (int n = 1; n <= 3; n++)
            {
                // A for-loop variable is shared by all iterations. Without this copy every lambda
                // would see the final value 4 and build "FugaMargem4". With k, they build
                // FugaMargem1, 2 and 3.
                int k = n;
                Base.RegistrarPrefab("FugaMargem" + k, () => MontarMargem(k));
            }
            Base.RegistrarPrefab("PoneiPorteiro", MontarPoneiPorteiro);
            Base.RegistrarPrefab("PoneiFerny", MontarPoneiFerny);
            Base.RegistrarPrefab("PoneiEstalagem", MontarPoneiEstalagem);
            Base.RegistrarPrefab("PoneiBill", MontarPoneiBill);
            Base.RegistrarPrefab("PoneiVozSaruman", MontarPoneiVozSaruman);
            foreach (var ev in EventosPonei)
                Base.RegistrarPrefab(ev.Prefab, () => EncontroEscolha(ev.Prefab, ev.Pessoa ? MoldePessoa : MoldeBusca, ev.Chave, null, ev.Ops()));
            Base.EventosSorteados[90003] = (EventosPonei.Select(e => enc[e.Prefab]).ToArray(), new[] { 0, 1, 0, 1, 1, 1 });
            Base.SecoesCidade[90003] = new[] { 2, 3, 4, 5 };
        }

        /// <summary>
        /// Clones the template adventure under the given id, points it at the prefab path and
        /// derives its text keys from the prefix. For example, "SDA1" gives SDA1_NOME, SDA1_LOCAL
        /// and SDA1_DESCRICAO. It also records the id in Base.AventurasDoMod.
        /// </summary>
        static AdventureModel Aventura(AdventureModel modelo, int id, string prefab, string prefixo,
            bool final, string card, int localOficial)
        {
            var aventura = Base.Clonar(modelo, id, id + "_" + prefab);
            aventura.Prefab = Base.Caminho(prefab);
            aventura.NameKey = prefixo + "_NOME";
            aventura.LocationKey = prefixo + "_LOCAL";
            aventura.RestStoryKey = prefixo + "_DESCRICAO";
            aventura.IsFinale = final;
            aventura.CanFail = true;
            // Card art is optional. If neither file exists, LocationArt keeps the cloned
            // template's value.
            var fundo = new[] { card + ".png", card + ".jpg" }.FirstOrDefault(Imagens.Existe);
            if (fundo != null)
                aventura.LocationArt = new RuntimeTexture { Path = Imagens.Registrar("Card" + prefab, fundo, 0.72f) };
            Base.LocalNoMapa[id] = localOficial;
            // For prefab "SdA2" this gives "SdA_Card2". The narration is registered only if an
            // .ogg or .wav with that name exists in Nuvem.
            var narrado = "SdA_Card" + prefab.Replace("SdA", "");
            if (Nuvem.Existe(narrado + ".ogg") || Nuvem.Existe(narrado + ".wav"))
                Narracao.Cards[id] = narrado;
            Base.AventurasDoMod.Add(id);
            return aventura;
        }

        /// <summary>
        /// Each call consumes one id from proximoIdEncontro. The encounter is marked non-repeatable
        /// and its tile-explore override is cleared. Calling twice with the same prefab adds a
        /// second model and makes enc keep only the later one.
        /// </summary>
        static void Encontro(string prefab, int idOriginal, int traits, int excluir)
        {
            // C# evaluates arguments left to right, so the name uses the already incremented id.
            // The first call yields 9000101 with the name "9000101_FestaGandalf".
            var encontro = Base.Clonar(Base.EncontroOriginal(idOriginal), ++proximoIdEncontro, proximoIdEncontro + "_" + prefab);
            encontro.Prefab = Base.Caminho(prefab);
            encontro.RequiredTraits = (SpaceTraits)traits;
            encontro.ExcludedTraits = (SpaceTraits)excluir;
            encontro.TileExploreOverrideKey = "";
            encontro.IsRepeatable = false;
            Base.Encontros.Add(encontro);
            enc[prefab] = encontro;
        }

        /// <summary>
        /// An empty narration clip is stored when neither audio file exists.
        /// </summary>
        static CutsceneModel Cena(CutsceneModel modelo, int id, string chave, string narracao)
        {
            var cena = Base.Clonar(modelo, id, id + "_" + chave);
            cena.TextKey = chave;
            cena.NarrationClip = Nuvem.Existe(narracao + ".ogg") || Nuvem.Existe(narracao + ".wav") ? narracao : "";
            return cena;
        }

        /// <summary>
        /// Clones the adventure template and strips its template-specific content. It then reshapes
        /// its map sections to match secoes and returns the pieces the chapter builders wire up.
        /// The threat events come back sorted by Threshold, and logica is the first EnemyLogic
        /// object, or null if none exists.
        /// </summary>
        static (GameObject go, Adventure adv, ThreatEvent[] ameacas, GameObject logica) PrepararAventura(string nome, AdventureModel modelo, Secao[] secoes, int limiteAmeaca)
        {

            var go = Base.Molde(Molde, nome);
            // The template's timer child and timer machines are removed, so no template-driven
            // timers run in these chapters.
            Base.Apagar(go, "Dudes Timer");
            var adv = go.GetComponent<Adventure>();
            adv.Model = modelo;
            adv.Timers = new PlayMakerFSM[0];
            // Template custom tiles are destroyed and the list emptied, so only tiles requested
            // through Secao.Peca are reserved.
            if (adv.CustomTiles != null)
            {
                foreach (var tile in adv.CustomTiles.Tiles)
                    if (tile != null)
                        UnityEngine.Object.DestroyImmediate(tile.gameObject);
                adv.CustomTiles.Tiles = new Tile[0];
            }

            // Threat limit becomes a fixed value (64 in every chapter) instead of scaling with
            // player count. The field is not public, so Traverse sets it.
            modelo.ThreatLimitScaledPerPlayer = false;
            Traverse.Create(modelo).Field("ThreatLimit").SetValue(limiteAmeaca);

            var mapa = go.GetComponentInChildren<MapBuilder>(true);
            var sections = mapa.Sections;
            // The first section's template tile reservations and tile encounters are cleared up
            // front. Later sections are overwritten in the loop below only when secoes has an
            // entry for them.
            sections[0].RequiredTiles = new SectionBuilder.ReservedTile[0];
            sections[0].TileEncounters = new SectionBuilder.TileEncounter[0];
            // When a chapter needs more sections than the template has, the last section is cloned
            // under the same parent until the counts match. For example, with five template
            // sections and seven configs, copies named Section_Builder_5 and Section_Builder_6 are
            // added.
            if (secoes.Length > sections.Length)
            {
                var l = sections.ToList();
                while (l.Count < secoes.Length)
                {
                    var novo = UnityEngine.Object.Instantiate(sections[sections.Length - 1].gameObject,
                        sections[sections.Length - 1].transform.parent).gameObject;
                    novo.name = "Section_Builder_" + l.Count;
                    l.Add(novo.GetComponent<SectionBuilder>());
                }
                sections = mapa.Sections = l.ToArray();
            }
            // Connections are replaced only if some config names one. Liga and Longe indices refer
            // to positions in secoes, and so to the same positions in sections. Liga pairs become
            // required connections and Longe pairs forbidden ones.
            if (secoes.Any(x => x.Liga != null || x.Longe != null))
            {
                var ligadas = new List<MapBuilder.SectionPair>();
                var longes = new List<MapBuilder.SectionPair>();
                for (int i = 0; i < secoes.Length; i++)
                {
                    foreach (var j in secoes[i].Liga ?? new int[0])
                        ligadas.Add(new MapBuilder.SectionPair { Section1 = sections[i], Section2 = sections[j] });
                    foreach (var j in secoes[i].Longe ?? new int[0])
                        longes.Add(new MapBuilder.SectionPair { Section1 = sections[i], Section2 = sections[j] });
                }
                mapa.RequiredConnections = ligadas.ToArray();
                mapa.InvalidConnections = longes.ToArray();
            }
            for (int i = 0; i < secoes.Length; i++)
            {
                var cfg = secoes[i];
                sections[i].MinimumSpaces = cfg.Min;
                sections[i].MaximumSpaces = cfg.Max;
                sections[i].RandomFillPercent = cfg.Aleatorios;
                // An encounter placed on the reserved tile is left out of the section's general
                // pool, so it is not placed a second time.
                sections[i].SectionEncounters = cfg.Encontros.Where(e => e != cfg.EncontroNaPeca).Select(e => enc[e]).ToArray();
                sections[i].RequiredTiles = cfg.Peca != null ? new[] { new SectionBuilder.ReservedTile { IsStandard = true, TileCode = cfg.Peca } } : new SectionBuilder.ReservedTile[0];
                sections[i].TileEncounters = cfg.Peca != null && cfg.EncontroNaPeca != null ? new[] { new SectionBuilder.TileEncounter { Encounter = enc[cfg.EncontroNaPeca], TileCode = cfg.Peca } } : new SectionBuilder.TileEncounter[0];
                // Repeated trait values collapse into one requirement with a count. Terrenos { 4 }
                // gives Trait 4, Count 1, and { 32, 32 } would give Trait 32, Count 2.
                sections[i].SpaceTraitRequirements = cfg.Terrenos
                    .GroupBy(t => t)
                    .Select(g => new SectionBuilder.SpaceTraitsRequirement { Trait = (SpaceTraits)g.Key, Count = g.Count() })
                    .ToArray();
            }

            // Sorting by Threshold makes index i line up with limiares[i] in the threat methods,
            // which then overwrite each threshold.
            var ameacas = go.GetComponentsInChildren<ThreatEvent>(true).OrderBy(t => t.Threshold).ToArray();

            var logica = go.GetComponentsInChildren<EnemyLogic>(true).FirstOrDefault()?.gameObject;
            return (go, adv, ameacas, logica);
        }

        /// <summary>
        /// Wires each threat event's machine from generic parameters. limiares and pontos must be
        /// at least as long as ameacas. One index, escuridao, turns on darkness instead of spawning
        /// enemies.
        /// </summary>
        static void Ameacas(ThreatEvent[] ameacas, string p, int[] limiares, int[] pontos, int escuridao)
        {
            for (int i = 0; i < ameacas.Length; i++)
            {
                var t = ameacas[i];
                t.Threshold = limiares[i];
                t.InfoKey = $"{p}_AMEACA_{i + 1}_INFO";
                // Each threat's machine idles in Espera until the global THREAT_EVENT_START
                // arrives, then runs Dispara.
                var r = new Roteiro(t.GetComponent<PlayMakerFSM>()).Int("EP", 0);
                r.E("Espera");
                r.Global("THREAT_EVENT_START", "Dispara");
                string depois = i + 1 < ameacas.Length ? "Proxima" : "Fim";
                // For the non-darkness threats, PlayerCount times pontos[i] goes into EP, and
                // random enemies are drawn with EP. With 3 players and pontos 5, EP is 15.
                if (i == escuridao)
                    r.E("Dispara", A.DefBool("IsDarkness", true), A.Msg(p + "_AMEACA_" + (i + 1))).Depois(depois);
                else
                    r.E("Dispara", A.Multiplicar("PlayerCount", pontos[i], "EP"), A.InimigosAleatorios(p + "_AMEACA_" + (i + 1), "EP")).Depois(depois);
                // Only the first threat is armed at chapter start, by RoteiroBase. Each threat
                // arms the next once it fires, so they trigger in threshold order. The last one
                // goes straight to Fim.
                if (i + 1 < ameacas.Length)
                    r.E("Proxima", A.Ameaca(ameacas[i + 1].gameObject)).Depois("Fim");
                r.E("Fim", A.EsconderNo(), A.FimRoteiro());
                r.Aplicar("Espera");
            }
        }

        /// <summary>
        /// Same chaining as Ameacas, but each chapter supplies the actions per index.
        /// reforcoDificil may return null for an index. When it returns actions, an extra
        /// difficulty branch runs them only on hard, then continues the chain.
        /// </summary>
        static void AmeacasPersonalizadas(ThreatEvent[] ameacas, string p, int[] limiares, Func<int, FsmStateAction[]> acoes, Func<int, FsmStateAction[]> reforcoDificil = null)
        {

            for (int i = 0; i < ameacas.Length; i++)
            {
                var t = ameacas[i];
                t.Threshold = limiares[i];
                t.InfoKey = $"{p}_AMEACA_{i + 1}_INFO";
                var r = new Roteiro(t.GetComponent<PlayMakerFSM>()).Int("EP", 0);
                r.E("Espera");
                r.Global("THREAT_EVENT_START", "Dispara");
                string depois = i + 1 < ameacas.Length ? "Proxima" : "Fim";
                // In MontarFesta only index 3 returns reinforcements, so only the fourth threat
                // grows a Dif/Reforco branch. Every other index goes straight from Dispara onward.
                var extra = reforcoDificil?.Invoke(i);
                if (extra == null)
                {
                    r.E("Dispara", acoes(i)).Depois(depois);
                }
                else
                {
                    r.E("Dispara", acoes(i)).Depois("Dif");
                    r.E("Dif", A.Dificuldade("NORMAL", "DIFICIL")).Vai("NORMAL", depois).Vai("DIFICIL", "Reforco");
                    r.E("Reforco", extra).Depois(depois);
                }
                if (i + 1 < ameacas.Length)
                    r.E("Proxima", A.Ameaca(ameacas[i + 1].gameObject)).Depois("Fim");
                r.E("Fim", A.EsconderNo(), A.FimRoteiro());
                r.Aplicar("Espera");
            }
        }

        /// <summary>
        /// Builds the states every chapter shares. The start path is Inicio, Dificuldade,
        /// ExigeNormal/ExigeDificil, then the chapter-specific estadoIntro. That intro must lead
        /// into "Peca", which continues through Herois, ExplorarInicio, Secao1, Objetivo and
        /// Pronto. The chapter then adds its own states to the returned Roteiro and calls Aplicar.
        /// </summary>
        static Roteiro RoteiroBase(Adventure adv, ThreatEvent primeira, string p, FsmStateAction[] preparo, string estadoIntro, int numSecoes = 4, int[] secoesDaHistoria = null)
        {
            secoesDaHistoria = secoesDaHistoria ?? new int[0];

            var r = new Roteiro(adv.GetComponent<PlayMakerFSM>()).Int("StartTileId", 0).Int("AdjacentSectionId", 0).Int("EP", 0);
            r.Global("SCENARIO_BEGIN", "Inicio").Global("ADJACENT_TILE_EXPLORED", "Vizinha").Global("ADVENTURE_END_VICTORY", "Vitoria").Global("ADVENTURE_END_FAILURE", "Derrota");

            r.E("Espera");
            // The chapter's preparo actions run first, then the first threat is armed.
            r.E("Inicio", preparo.Concat(new[] { A.Ameaca(primeira.gameObject) }).ToArray()).Depois("Dificuldade");
            // Exigencia is fixed here, so every later test that reads it uses 1 on normal and 2 on
            // hard.
            r.E("Dificuldade", A.Dificuldade("NORMAL", "DIFICIL")).Vai("NORMAL", "ExigeNormal").Vai("DIFICIL", "ExigeDificil");
            r.E("ExigeNormal", A.DefInt(Exigencia, A.I(1))).Depois(estadoIntro);
            r.E("ExigeDificil", A.DefInt(Exigencia, A.I(2))).Depois(estadoIntro);
            // Places and reveals the start tile, reading its id from StartTileId.
            r.E("Peca", A.PecaInicial("StartTileId"), A.RevelarPeca("StartTileId"), A.Msg("SDA_COLOCAR_302A")).Depois("Herois");
            r.E("Herois", A.Msg(p + "_HEROIS"), A.DestacarEspaco("StartTileId", 1)).Depois("ExplorarInicio");

            r.E("ExplorarInicio", A.Explorar("StartTileId", p + "_EXPLORAR", false, true, true, true)).Depois("Secao1");
            r.E("Secao1", A.MostrarSecao(1)).Depois("Objetivo");

            r.E("Objetivo", A.Objetivo(p + "_OBJ_0"), A.Msg(p + "_OBJ_0_MSG")).Depois("Pronto");
            r.E("Pronto", A.FimProcessamento());

            // Sections revealed by exploring next to them are 1 to numSecoes-1 minus the story
            // sections. With 7 sections and story { 2, 5 }, that is { 1, 3, 4, 6 }. A story
            // section appears only when a scripted state shows it.
            var comuns = Enumerable.Range(1, numSecoes - 1).Where(i => !secoesDaHistoria.Contains(i)).ToArray();
            // AdjacentSectionId is compared with each common index. A match shows that section;
            // any other value ends processing unchanged.
            var vizinha = r.E("Vizinha", A.Comparar("AdjacentSectionId", comuns.Select(i => (i, "S" + i)).ToArray()));
            foreach (int i in comuns)
            {
                vizinha.Vai("S" + i, "Mostra" + i);
                r.E("Mostra" + i, A.MostrarSecao(i)).Depois("VizinhaPronto");
            }
            vizinha.Depois("VizinhaPronto");
            r.E("VizinhaPronto", A.FimProcessamento());
            return r;
        }

        /// <summary>
        /// Attaches a title reward to an option. It is offered only when the Herois global lies
        /// between minHerois and 5.
        /// </summary>
        static Op ComTitulo(Op o, int idTitulo, int minHerois = 1)
        {
            o.Titulo = Base.Titulo(idTitulo);
            o.TituloMinHerois = minHerois;
            return o;
        }

        /// <summary>
        /// Adds a choice state and one branch per option. Cancel returns to voltar. Every branch
        /// ends in depois. sx is appended to every generated state name so two calls on one Roteiro
        /// (plain and "G" variant) do not collide.
        /// </summary>
        static void Escolhas(Roteiro r, string p, string estadoEscolha, string voltar, string depois, string sx, params Op[] ops)
        {
            // Option labels are p + "_OP_" + Ev, and the chosen option raises Ev as its event.
            r.E(estadoEscolha, A.Escolha(p + "_ESCOLHA", "UI_CANCEL", ops.Select(o => (p + "_OP_" + o.Ev, o.Ev)).ToArray())).Vai("CANCEL", voltar);
            var porEscolha = r.Ultimo;
            foreach (var o in ops)
            {
                if (o.Teste != null)
                {
                    porEscolha.Vai(o.Ev, "Teste" + o.Ev + sx);
                    // Resultado is zeroed before each roll so an earlier result cannot carry over.
                    // The test key is p + "_TESTE_" + Ev. The option's Limite, defaulting to 1, is
                    // the bound paired with FALHOU, and 99 is paired with PASSOU.
                    r.E("Teste" + o.Ev + sx, A.DefInt("Resultado", A.I(0)), A.Teste(p + "_TESTE_" + o.Ev, "Resultado", (o.Limite ?? A.I(1), "FALHOU"), (A.I(99), "PASSOU")))
                        .Vai("FALHOU", "Falha" + o.Ev + sx).Vai("PASSOU", "Sucesso" + o.Ev + sx);
                    // Success shows p_Ev_SUCESSO, then the option's own actions. It goes on to the
                    // title states if the option carries a title.
                    r.E("Sucesso" + o.Ev + sx, new FsmStateAction[] { A.Msg(p + "_" + o.Ev + "_SUCESSO") }.Concat(o.Sucesso).ToArray())
                        .Depois(o.Titulo != null ? "Titulo" + o.Ev + sx : depois);
                    if (o.Titulo != null)
                    {
                        // Accepted hero counts run from TituloMinHerois to 5. Range(min, 6 - min)
                        // with min 4 gives 4 and 5, and with min 1 gives 1 to 5. Any other Herois
                        // value skips the title.
                        var herois = Enumerable.Range(o.TituloMinHerois, 6 - o.TituloMinHerois).Select(n => (n, "SIM")).ToArray();
                        r.E("Titulo" + o.Ev + sx, A.Comparar(Herois, herois)).Vai("SIM", "TituloQuem" + o.Ev + sx).Depois(depois);
                        r.E("TituloQuem" + o.Ev + sx, A.EscolherHeroi(p + "_" + o.Ev + "_TITULO", "Quem")).Depois("TituloDar" + o.Ev + sx);
                        r.E("TituloDar" + o.Ev + sx, A.DarTitulo(o.Titulo, "Quem")).Depois(depois);
                    }
                    r.E("Falha" + o.Ev + sx, new FsmStateAction[] { A.Msg(p + "_" + o.Ev + "_FALHA") }.Concat(o.Falha).ToArray()).Depois(depois);
                }
                else
                {
                    // An untested option shows p + "_" + Ev and then its actions, with no roll.
                    porEscolha.Vai(o.Ev, "Direto" + o.Ev + sx);
                    r.E("Direto" + o.Ev + sx, new FsmStateAction[] { A.Msg(p + "_" + o.Ev) }.Concat(o.Sucesso).ToArray()).Depois(depois);
                }
            }
        }

        /// <summary>
        /// Builds a plain encounter node. Revealing shows p_INICIO, and clicking opens the choice.
        /// After the choice it optionally awards a final title, optionally broadcasts aviso, then
        /// hides the node and ends. When heroi is given, a second "G" choice set under p + "_G" is
        /// used while that hero is in play.
        /// </summary>
        static GameObject EncontroEscolha(string nome, string molde, string p, string aviso, Op[] ops, HeroModel heroi = null, Op[] opsHeroi = null,
            int tituloFinal = 0, int tituloMinHerois = 1)
        {
            var go = Base.Molde(molde, nome);
            var r = new Roteiro(go.GetComponent<PlayMakerFSM>()).Int("Resultado", 0).Int("EP", 0).Int("Quem", -1);
            r.Global("REVEALED", "Revelado");
            r.E("Espera").Depois("Clique");
            r.E("Revelado", A.Msg(p + "_INICIO")).Depois("Processado");
            r.E("Processado", A.FimProcessamento()).Depois("Clique");

            // The plain version clicks straight into the choice. The hero version first checks
            // whether the hero is present and picks EscolhaG or Escolha.
            if (heroi == null)
            {
                r.E("Clique").Vai("NODE CLICKED", "Escolha");
            }
            else
            {
                r.E("Clique").Vai("NODE CLICKED", "QualVersao");
                r.E("QualVersao", A.TemHeroi(heroi, "SIM", "NAO", null)).Vai("SIM", "EscolhaG").Vai("NAO", "Escolha");
                // Without a separate list, the hero variant reuses ops but under the "_G" keys.
                // Its state names get suffix "G", so they do not clash with the plain branch built
                // next.
                Escolhas(r, p + "_G", "EscolhaG", "Clique", tituloFinal > 0 ? "TituloFinal" : "Aviso", "G", opsHeroi ?? ops);
            }
            Escolhas(r, p, "Escolha", "Clique", tituloFinal > 0 ? "TituloFinal" : "Aviso", "", ops);

            if (tituloFinal > 0)
            {
                // Same hero-count rule as option titles. With tituloMinHerois 4, only Herois of 4
                // or 5 leads to choosing a recipient.
                var herois = Enumerable.Range(tituloMinHerois, 6 - tituloMinHerois)
                    .Select(n => (n, "SIM")).ToArray();
                r.E("TituloFinal", A.Comparar(Herois, herois)).Vai("SIM", "TituloFinalQuem").Depois("Aviso");
                r.E("TituloFinalQuem", A.EscolherHeroi(p + "_TITULO", "Quem")).Depois("TituloFinalDar");
                r.E("TituloFinalDar", A.DarTitulo(Base.Titulo(tituloFinal), "Quem")).Depois("Aviso");
            }

            // Aviso broadcasts the given event, which the adventure machine listens for as a
            // global. A null aviso leaves the state empty and it simply continues.
            r.E("Aviso", aviso != null ? new FsmStateAction[] { A.Avisar(aviso) } : new FsmStateAction[0]).Depois("Fim");
            r.E("Fim", A.EsconderNo(), A.FimRoteiro());
            r.Aplicar("Espera");
            return go;
        }

        static GameObject EncontroEscolha(string nome, string molde, string p, string aviso, params Op[] ops)
            => EncontroEscolha(nome, molde, p, aviso, ops, null, null);

        /// <summary>
        /// An encounter only the given hero may use. If the hero is absent at reveal, the node
        /// hides itself. Clicking asks who acts, and anyone other than that hero gets p_SO_ELE and
        /// is sent back to Clique.
        /// </summary>
        static GameObject SomenteHeroi(string nome, string molde, string p, HeroModel heroi, string aviso, params Op[] ops)
        {
            var go = Base.Molde(molde, nome);
            var r = new Roteiro(go.GetComponent<PlayMakerFSM>()).Int("Resultado", 0).Int("Quem", 0).Int("IndiceHeroi", 0);
            r.Global("REVEALED", "Confere");
            r.E("Espera").Depois("Clique");
            // IndiceHeroi is filled by TemHeroi with the hero's index, and Compara checks the
            // chosen Quem against it.
            r.E("Confere", A.TemHeroi(heroi, "SIM", "NAO", "IndiceHeroi")).Vai("SIM", "Revelado").Vai("NAO", "Some");
            r.E("Some", A.EsconderNo(), A.FimProcessamento()).Depois("Fim");
            r.E("Revelado", A.Msg(p + "_INICIO")).Depois("Processado");
            r.E("Processado", A.FimProcessamento()).Depois("Clique");
            r.E("Clique").Vai("NODE CLICKED", "Quem");
            r.E("Quem", A.EscolherHeroi(p + "_QUEM", "Quem")).Depois("ConfereIndice");
            r.E("ConfereIndice", A.TemHeroi(heroi, "SIM", "NAO", "IndiceHeroi")).Vai("SIM", "Compara").Vai("NAO", "Clique");
            r.E("Compara", A.IntIgual("Quem", "IndiceHeroi", "IGUAL", "OUTRO")).Vai("IGUAL", "Escolha").Vai("OUTRO", "Recusa");
            r.E("Recusa", A.Msg(p + "_SO_ELE")).Depois("Clique");
            Escolhas(r, p, "Escolha", "Clique", "Aviso", "", ops);
            r.E("Aviso", aviso != null ? new FsmStateAction[] { A.Avisar(aviso) } : new FsmStateAction[0]).Depois("Fim");
            r.E("Fim", A.EsconderNo(), A.FimRoteiro());
            r.Aplicar("Espera");
            return go;
        }

        /// <summary>
        /// Builds a tested option whose Teste key equals Ev. Null action arrays become empty ones,
        /// and the failure bound defaults to 1.
        /// </summary>
        static Op Teste(string ev, FsmStateAction[] sucesso = null, FsmStateAction[] falha = null, int limite = 1) => new Op
        {
            Ev = ev,
            Teste = ev,
            Limite = A.I(limite),
            Sucesso = sucesso ?? new FsmStateAction[0],
            Falha = falha ?? new FsmStateAction[0],
        };

        /// <summary>
        /// With no actions given, params passes an empty array, so Sucesso is never null.
        /// </summary>
        static Op SemTeste(string ev, params FsmStateAction[] acoes) => new Op { Ev = ev, Sucesso = acoes };

        /// <summary>
        /// Chapter one: three clue encounters count Pistas down from 3. At zero, section 4 is shown
        /// and FESTA_BOLSAO is broadcast so the hidden final encounter can appear. Gandalf as a
        /// hero changes the intro, the objective text and the encounter variants.
        /// </summary>
        static GameObject MontarFesta()
        {
            // Index 0 is the start section. Section 4 reserves tile 206A and puts FestaBolsao on
            // it. Longe keeps it from touching sections 0 and 1.
            var secoes = new[]
            {
                new Secao { Min = 3, Max = 4 },
                new Secao { Min = 4, Max = 5, Encontros = new[] { "FestaGandalf" }, Terrenos = new[] { 4 }, Liga = new[] { 0 } },
                new Secao { Min = 4, Max = 5, Encontros = new[] { "FestaFogos", "FestaRosinha" }, Liga = new[] { 1 } },
                new Secao { Min = 4, Max = 5, Encontros = new[] { "FestaBilbo", "FestaPergaminhos" }, Liga = new[] { 1 }, Longe = new[] { 0 } },
                new Secao { Min = 3, Max = 4, Encontros = new[] { "FestaBolsao" }, Liga = new[] { 3 }, Longe = new[] { 0, 1 }, Peca = "206A", EncontroNaPeca = "FestaBolsao" },
            };
            var (go, adv, ameacas, logica) = PrepararAventura("SdA1", festa, secoes, 64);

            // Threat thresholds 14 to 54. The fourth threat spawns one rider bound to logica, and
            // on hard adds a spy through the reinforcement branch.
            AmeacasPersonalizadas(ameacas, "SDA1", new[] { 14, 24, 34, 44, 54 }, i =>
            {
                switch (i)
                {
                    case 0: return new FsmStateAction[] { A.Msg("SDA1_AMEACA_1") };
                    case 1: return new FsmStateAction[] { A.DefBool("IsDarkness", true), A.Msg("SDA1_AMEACA_2") };
                    case 2: return new FsmStateAction[] { A.Inimigo("SDA1_AMEACA_3", rufiao, 2, null) };
                    case 3: return new FsmStateAction[] { A.Inimigo("SDA1_AMEACA_4", cavaleiro, 1, logica) };
                    default: return new FsmStateAction[] { A.Inimigo("SDA1_AMEACA_5", rufiao, 3, null) };
                }
            }, i => i == 3 ? new FsmStateAction[] { A.Inimigo("SDA_DIFICIL_ESPIAO_FESTA", rufiao, 1, null) } : null);

            // The rider spawned with logica runs this machine. Its defeat broadcasts
            // SDA1_CAVALEIRO_AFUGENTADO, which the adventure's Afugentado state counts in the
            // global that chapter two reads.
            var rCavaleiro = new Roteiro(logica.GetComponent<PlayMakerFSM>());
            rCavaleiro.Global("DEFEATED", "Derrotado");
            rCavaleiro.E("Espera");
            rCavaleiro.E("Derrotado", A.Avisar("SDA1_CAVALEIRO_AFUGENTADO")).Depois("Fim");
            rCavaleiro.E("Fim", A.FimRoteiro());
            rCavaleiro.Aplicar("Espera");

            // Pistas starts at 3 because exactly three encounters (FestaGandalf, FestaFogos,
            // FestaBilbo) broadcast FESTA_PISTA. numSecoes 5 with no story sections lets sections
            // 1 to 4 be shown by adjacency.
            var r = RoteiroBase(adv, ameacas[0], "SDA1", new FsmStateAction[]
            {
                A.DefInt(Pistas, A.I(3)), A.DefInt(BalsaReal, A.I(1)), A.DefInt(AnelResistido, A.I(0)),
                A.DefInt(Afugentado, A.I(0)), A.DefInt(GandalfPistas, A.I(0)), A.DefBool(Venceu, false),
            }, "QuemEGandalf", 5);
            r.Global("FESTA_PISTA", "Pista").Global("SDA1_CAVALEIRO_AFUGENTADO", "Afugentado");

            r.E("QuemEGandalf", A.TemHeroi(gandalf, "SIM", "NAO", null)).Vai("SIM", "IntroGandalfHeroi").Vai("NAO", "IntroGandalfNpc");
            r.E("IntroGandalfHeroi", A.Msg("SDA1_INTRO")).Depois("IntroGandalfHeroi2");
            r.E("IntroGandalfHeroi2", A.Msg("SDA1_INTRO_GANDALF_HEROI")).Depois("Peca");
            r.E("IntroGandalfNpc", A.Msg("SDA1_INTRO")).Depois("IntroGandalfNpc2");
            r.E("IntroGandalfNpc2", A.Msg("SDA1_INTRO_GANDALF_NPC")).Depois("Peca");

            // Spliced in after Secao1 by the redirect below. With Gandalf as a hero, it explores
            // the tile stored in CarrocaPeca, sets the Gandalf objective and skips the common
            // Objetivo.
            r.E("GandalfSeparado", A.TemHeroi(gandalf, "SIM", "NAO", null)).Vai("SIM", "GandalfCarroca").Vai("NAO", "Objetivo");
            r.E("GandalfCarroca", A.Explorar(CarrocaPeca, "SDA1_GANDALF_CARROCA_EXPLORAR", false, true, true, true)).Depois("GandalfPosicao");
            r.E("GandalfPosicao", A.Msg("SDA1_GANDALF_POSICAO"), A.Objetivo("SDA1_OBJ_0_G")).Depois("Pronto");

            r.E("Afugentado", A.Msg("SDA1_CAVALEIRO_AFUGENTADO"), A.Somar(Afugentado, 1), A.Lore(1)).Depois("Espera");

            // Each FESTA_PISTA lowers Pistas by one. Starting from 3, the third clue reaches 0 and
            // goes to Noite. Earlier clues only refresh the objective text.
            r.E("Pista", A.Somar(Pistas, -1)).Depois("Faltam");
            r.E("Faltam", A.Comparar(Pistas, new[] { (0, "ZERO") })).Vai("ZERO", "Noite").Depois("AtualizaObjetivo");
            r.E("AtualizaObjetivo", A.TemHeroi(gandalf, "SIM", "NAO", null)).Vai("SIM", "ObjetivoG").Vai("NAO", "ObjetivoComum");
            r.E("ObjetivoG", A.Objetivo("SDA1_OBJ_0_G")).Depois("Espera");
            r.E("ObjetivoComum", A.Objetivo("SDA1_OBJ_0")).Depois("Espera");
            r.E("Noite", A.Msg("SDA1_NOITE"), A.Lore(1)).Depois("Secao3");
            r.E("Secao3", A.MostrarSecao(4)).Depois("ObjetivoFinal");
            r.E("ObjetivoFinal", A.Objetivo("SDA1_OBJ_FINAL"), A.Avisar("FESTA_BOLSAO")).Depois("Espera");

            // In demo mode no next chapter is passed, so Proxima ends the campaign.
            FimDeAventura(r, "SDA1", Demo ? null : fuga, 3);
            // Replaces Secao1's FINISHED target, Objetivo, with GandalfSeparado, which falls back
            // to Objetivo when Gandalf is not a hero.
            r.RedirecionarSaida("Secao1", "FINISHED", "GandalfSeparado");
            r.Aplicar("Espera");
            return go;
        }

        /// <summary>
        /// Both outcomes go through Proxima. Victory gives xp + 1 and one lore, and defeat gives
        /// xp. With a next chapter, play moves on to it either way. Without one, FimCampanha(true)
        /// runs after either outcome.
        /// </summary>
        static void FimDeAventura(Roteiro r, string p, AdventureModel proxima, int xp)
        {
            r.E("Vitoria", A.DefBool(Venceu, true), A.Msg(p + "_VITORIA"), A.XP(xp + 1), A.Lore(1)).Depois("Proxima");
            r.E("Derrota", A.DefBool(Venceu, false), A.Msg(p + "_DERROTA"), A.XP(xp)).Depois("Proxima");
            if (proxima != null)
                r.E("Proxima", A.ProximaAventura(proxima), A.SeguirParaProxima()).Depois("Fim");
            else
                r.E("Proxima", A.FimCampanha(true));
            r.E("Fim", A.FimRoteiro());
        }

        /// <summary>
        /// Gandalf's encounter also stores its own tile in CarrocaPeca on entering Espera. The
        /// chapter machine's GandalfCarroca state explores that tile.
        /// </summary>
        static GameObject MontarFestaGandalf()
        {
            var go = EncontroEscolha("FestaGandalf", MoldePessoa, "SDA_GANDALF", "FESTA_PISTA",
                new[] { Teste("FOGOS", new FsmStateAction[] { A.Lore(1) }), Teste("BILBO", new FsmStateAction[] { A.Lore(1) }) },
                gandalf,
                new[] { Teste("ESPETACULO", new FsmStateAction[] { A.Lore(1) }), Teste("CRIANCAS") });
            // The generic Espera built by EncontroEscolha is found by name and its actions
            // replaced. SaveActions stores the new list in the PlayMaker state so it is not lost.
            var espera = go.GetComponent<PlayMakerFSM>().Fsm.States.First(st => st.Name == "Espera");
            espera.Actions = new FsmStateAction[] { A.PecaDesteNo(CarrocaPeca) };
            espera.SaveActions();
            return go;
        }

        static GameObject MontarFestaFogos()
            => EncontroEscolha("FestaFogos", MoldeBusca, "SDA_FOGOS", "FESTA_PISTA", Teste("IMPEDIR"), Teste("ACENDER"));

        /// <summary>
        /// Bilbo's encounter awards final title 17 only when Herois is 4 or 5. A passed speech also
        /// raises AnelResistido.
        /// </summary>
        static GameObject MontarFestaBilbo()
            => EncontroEscolha("FestaBilbo", MoldePessoa, "SDA_BILBO", "FESTA_PISTA",
                new[] { Teste("DISCURSO", new FsmStateAction[] { A.Somar(AnelResistido, 1) }), SemTeste("BOLO") },
                null, null, 17, 4);

        static GameObject MontarFestaRosinha()
            => EncontroEscolha("FestaRosinha", MoldePessoa, "SDA_ROSINHA", null, Teste("ENCORAJAR"), SemTeste("CERVEJA"));

        /// <summary>
        /// Only Gandalf may study the scrolls. Success raises GandalfPistas, which chapter three's
        /// voice encounter reads.
        /// </summary>
        static GameObject MontarFestaPergaminhos()
            => SomenteHeroi("FestaPergaminhos", MoldeBusca, "SDA_PERGAMINHOS", gandalf, null,
                Teste("ESTUDAR", new FsmStateAction[] { A.Somar(GandalfPistas, 1), A.Lore(1) }), SemTeste("GUARDAR"));

        /// <summary>
        /// Hidden finale of chapter one. At PRE_REVEAL it reveals itself only if Pistas is already
        /// 0, and otherwise hides. When FESTA_BOLSAO arrives later, it reveals itself if its own
        /// tile has already been explored. Otherwise it waits in Clique and is found when the tile
        /// is explored.
        /// </summary>
        static GameObject MontarFestaBolsao()
        {
            var go = Base.Molde(MoldeEscondido, "FestaBolsao");
            var r = new Roteiro(go.GetComponent<PlayMakerFSM>()).Int("Resultado", 0).Int("MinhaPeca", 0);
            r.Global("PRE_REVEAL", "Confere").Global("FESTA_BOLSAO", "Avisado");
            r.E("Espera", A.PecaDesteNo("MinhaPeca")).Depois("Clique");
            r.E("Avisado", A.PecaExplorada("MinhaPeca", "SIM", "NAO")).Vai("SIM", "Revela").Vai("NAO", "Clique");
            r.E("Confere", A.Comparar(Pistas, new[] { (0, "SIM") })).Vai("SIM", "Revela").Depois("Esconde");
            r.E("Esconde", A.EsconderNo()).Depois("Escondido");
            r.E("Escondido", A.FimProcessamento());
            r.E("Revela", A.RevelarNo(), A.Focar(go)).Depois("Revelado");
            r.E("Revelado", A.Msg("SDA_BOLSAO_INICIO")).Depois("Processado");
            r.E("Processado", A.FimProcessamento()).Depois("Clique");
            r.E("Clique").Vai("NODE CLICKED", "Confirma");
            r.E("Confirma", A.Confirmar("SDA_BOLSAO_CLIQUE", "UI_INTERACT")).Vai("CONFIRM", "QuemEGandalf").Vai("CANCEL", "Clique");
            r.E("QuemEGandalf", A.TemHeroi(gandalf, "SIM", "NAO", null)).Vai("SIM", "ConfrontoG").Vai("NAO", "Confronto");
            r.E("ConfrontoG", A.Msg("SDA_BOLSAO_CONFRONTO_G")).Depois("TesteBilbo");
            r.E("Confronto", A.Msg("SDA_BOLSAO_CONFRONTO")).Depois("TesteBilbo");
            // Two tests in sequence, each able to raise AnelResistido. The first uses bound 1, the
            // second Exigencia. On hard the second needs a result above 2 to pass. Both outcomes
            // continue the scene, which always ends in victory.
            r.E("TesteBilbo", A.DefInt("Resultado", A.I(0)), A.Teste("SDA_BOLSAO_BILBO_TESTE", "Resultado", (A.I(1), "FALHOU"), (A.I(99), "PASSOU")))
                .Vai("FALHOU", "BilboFalhou").Vai("PASSOU", "BilboPassou");
            r.E("BilboFalhou", A.Msg("SDA_BOLSAO_BILBO_FALHA")).Depois("Partida");
            r.E("BilboPassou", A.Msg("SDA_BOLSAO_BILBO_SUCESSO"), A.Somar(AnelResistido, 1)).Depois("Partida");
            r.E("Partida", A.Msg("SDA_BOLSAO_PARTIDA")).Depois("Tempo");
            r.E("Tempo", A.Msg("SDA_BOLSAO_TEMPO")).Depois("Lareira");
            r.E("Lareira", A.Msg("SDA_BOLSAO_LAREIRA")).Depois("Teste");
            r.E("Teste", A.DefInt("Resultado", A.I(0)), A.Teste("SDA_BOLSAO_TESTE", "Resultado", (A.Var(Exigencia), "FALHOU"), (A.I(99), "PASSOU")))
                .Vai("FALHOU", "Falhou").Vai("PASSOU", "Passou");
            r.E("Falhou", A.Msg("SDA_BOLSAO_FALHA")).Depois("Gollum");
            r.E("Passou", A.Msg("SDA_BOLSAO_SUCESSO"), A.Somar(AnelResistido, 1)).Depois("Gollum");
            r.E("Gollum", A.Msg("SDA_BOLSAO_GOLLUM")).Depois("Janela");
            r.E("Janela", A.Msg("SDA_BOLSAO_SAM")).Depois("BriQuem");
            r.E("BriQuem", A.TemHeroi(gandalf, "SIM", "NAO", null)).Vai("SIM", "BriG").Vai("NAO", "Bri");
            r.E("BriG", A.Msg("SDA_BOLSAO_BRI_G")).Depois("Vence");
            r.E("Bri", A.Msg("SDA_BOLSAO_BRI")).Depois("Vence");
            r.E("Vence", A.FimAventura(true)).Depois("Fim");
            r.E("Fim", A.EsconderNo(), A.FimRoteiro());
            r.Aplicar("Espera");
            return go;
        }

        /// <summary>
        /// Chapter two: the ferry waits at one of three riverbanks, drawn into BalsaReal at start.
        /// Sections 2 and 5 are story sections shown together when FUGA_MERRY arrives from
        /// FugaPlantacao. Clue broadcasts SDA_DICA_BALSA let the right bank reveal itself.
        /// </summary>
        static GameObject MontarFuga()
        {
            var secoes = new[]
            {
                new Secao { Min = 3, Max = 4 },
                new Secao { Min = 4, Max = 5, Encontros = new[] { "FugaPlantacao" }, Liga = new[] { 0 } },
                new Secao { Min = 4, Max = 5, Encontros = new[] { "FugaCavaleiro", "FugaMariposa" }, Terrenos = new[] { 4 }, Liga = new[] { 1 }, Longe = new[] { 0 } },
                new Secao { Min = 3, Max = 4, Encontros = new[] { "FugaMargem1" }, Terrenos = new[] { 32 }, Liga = new[] { 2 }, Longe = new[] { 0, 1 } },
                new Secao { Min = 3, Max = 4, Encontros = new[] { "FugaMargem2" }, Terrenos = new[] { 32 }, Liga = new[] { 2 }, Longe = new[] { 0, 1, 3 } },
                new Secao { Min = 3, Max = 4, Encontros = new[] { "FugaPegadas" }, Liga = new[] { 1 }, Longe = new[] { 0, 2 } },
                new Secao { Min = 3, Max = 4, Encontros = new[] { "FugaMargem3" }, Terrenos = new[] { 32 }, Liga = new[] { 5 }, Longe = new[] { 0, 1, 2, 3, 4 } },
            };
            // Sections 3, 4 and 6 hold the three banks, each requiring trait 32. The Longe lists
            // keep them apart from the start area and from each other.
            var (go, adv, ameacas, _) = PrepararAventura("SdA2", fuga, secoes, 64);

            AmeacasPersonalizadas(ameacas, "SDA2", new[] { 14, 24, 36, 46, 56 }, i =>
            {
                switch (i)
                {
                    case 0: return new FsmStateAction[] { A.Inimigo("SDA2_AMEACA_1", rufiao, 2, null) };
                    case 1: return new FsmStateAction[] { A.DefBool("IsDarkness", true), A.Msg("SDA2_AMEACA_2") };
                    case 2: return new FsmStateAction[] { A.Inimigo("SDA2_AMEACA_3", rufiao, 2, null) };
                    case 3: return new FsmStateAction[] { A.Inimigo("SDA2_AMEACA_4", cavaleiro, 1, null) };
                    default: return new FsmStateAction[] { A.Inimigo("SDA2_AMEACA_5", rufiao, 3, null) };
                }
            });

            // The preparo draws a value between 1 and 3 into BalsaReal and clears MerryPippin.
            var r = RoteiroBase(adv, ameacas[0], "SDA2", new FsmStateAction[] { A.Sortear(1, 3, BalsaReal), A.DefInt(MerryPippin, A.I(0)) }, "Intro", 7, new[] { 2, 5 });
            r.Global("FUGA_MERRY", "Merry");
            // MerryPippin is set to 1 and both story sections are shown before the ferry objective
            // appears.
            r.E("Merry", A.DefInt(MerryPippin, A.I(1)), A.MostrarSecao(2)).Depois("Merry5");
            r.E("Merry5", A.MostrarSecao(5)).Depois("MerryObjetivo");
            r.E("MerryObjetivo", A.Objetivo("SDA2_OBJ_BALSA"), A.Msg("SDA2_OBJ_BALSA_MSG")).Depois("MerryPronto");
            r.E("MerryPronto", A.FimProcessamento());

            r.E("Intro", A.Msg("SDA2_INTRO")).Depois("Ferido");
            // Afugentado, carried from chapter one, is 0 unless the rider was driven off. Only
            // then is the extra intro message shown.
            r.E("Ferido", A.Comparar(Afugentado, new[] { (0, "NAO") })).Vai("NAO", "Peca").Depois("Voltou");
            r.E("Voltou", A.Msg("SDA2_INTRO_AFUGENTADO")).Depois("Peca");

            FimDeAventura(r, "SDA2", ponei, 3);
            r.Aplicar("Espera");
            return go;
        }

        /// <summary>
        /// Any choice here ends by broadcasting FUGA_MERRY. Calming with success also broadcasts
        /// the ferry hint.
        /// </summary>
        static GameObject MontarFugaPlantacao()
            => EncontroEscolha("FugaPlantacao", MoldeBusca, "SDA_PLANTACAO", "FUGA_MERRY",
                Teste("CORRER", new FsmStateAction[] { A.Lore(1) }),
                Teste("ACALMAR", new FsmStateAction[] { A.Avisar("SDA_DICA_BALSA") }));

        /// <summary>
        /// Hiding from the rider and failing spawns a rider. Resisting with success raises
        /// AnelResistido.
        /// </summary>
        static GameObject MontarFugaCavaleiro()
            => EncontroEscolha("FugaCavaleiro", MoldePessoa, "SDA_CAVALEIRO", null,
                Teste("ESCONDER", new FsmStateAction[] { A.Lore(1) }, new FsmStateAction[] { A.Inimigo("SDA_CAVALEIRO_DESCOBERTO", cavaleiro, 1, null) }),
                Teste("RESISTIR", new FsmStateAction[] { A.Somar(AnelResistido, 1) }),
                SemTeste("FUGIR"));

        static GameObject MontarFugaPegadas()
            => EncontroEscolha("FugaPegadas", MoldeBusca, "SDA_PEGADAS", null,
                Teste("SEGUIR", new FsmStateAction[] { A.Avisar("SDA_DICA_BALSA") }, new FsmStateAction[] { A.Inimigo("SDA_PEGADAS_CAVALEIRO", cavaleiro, 1, null) }),
                SemTeste("EVITAR"));

        static GameObject MontarFugaMariposa()
            => SomenteHeroi("FugaMariposa", MoldeBusca, "SDA_MARIPOSA", gandalf, null,
                Teste("MENSAGEM", new FsmStateAction[] { A.Somar(GandalfPistas, 1), A.Lore(1) }), SemTeste("DEIXAR"));

        /// <summary>
        /// One riverbank node, n from 1 to 3. A search reveals the ferry only where BalsaReal
        /// equals n. Other banks show their empty text, spawn a ruffian and hide.
        /// </summary>
        static GameObject MontarMargem(int n)
        {
            var go = Base.Molde(MoldeBusca, "FugaMargem" + n);
            var r = new Roteiro(go.GetComponent<PlayMakerFSM>()).Int("Resultado", 0).Int("EP", 0).Int("LimiteBalsa", 0).Int("Achada", 0);
            r.Global("REVEALED", "Revelado").Global("SDA_DICA_BALSA", "Dica");
            r.E("Espera").Depois("Clique");
            r.E("Revelado", A.Msg("SDA_MARGEM_INICIO")).Depois("Processado");
            r.E("Processado", A.FimProcessamento()).Depois("Clique");
            // A ferry hint reveals and focuses this node only if it is the real bank. The other
            // banks ignore the hint and keep waiting, and a bank whose ferry was found keeps
            // waiting for the crossing.
            r.E("Dica", A.Comparar("Achada", new[] { (1, "JA") }), A.Comparar(BalsaReal, new[] { (n, "AQUI") })).Vai("JA", "Clique2").Vai("AQUI", "DicaAqui").Depois("Clique");
            r.E("DicaAqui", A.RevelarNo(), A.Focar(go)).Depois("DicaAquiMsg");
            r.E("DicaAquiMsg", A.Msg("SDA_MARGEM_DICA")).Depois("Clique");
            r.E("Clique").Vai("NODE CLICKED", "Confirma");
            r.E("Confirma", A.Confirmar("SDA_MARGEM_CLIQUE", "UI_SEARCH")).Vai("CONFIRM", "Procura").Vai("CANCEL", "Clique");
            r.E("Procura", A.Comparar(BalsaReal, new[] { (n, "AQUI") })).Vai("AQUI", "Achou").Depois("Vazia");
            r.E("Vazia", A.Msg("SDA_MARGEM_VAZIA_" + n), A.Inimigo("SDA_MARGEM_VAZIA_INIMIGOS", rufiao, 1, null)).Depois("Fim");
            // Finding the ferry sets the final objective and spawns two riders, plus a spy on
            // hard. The node then waits for a second click to attempt the crossing.
            r.E("Achou", A.DefInt("Achada", A.I(1)), A.Msg("SDA_BALSA_ACHOU"), A.Lore(1), A.Objetivo("SDA2_OBJ_FINAL")).Depois("Perseguicao");
            r.E("Perseguicao", A.Inimigo("SDA_BALSA_CAVALEIROS", cavaleiro, 2, null)).Depois("PerseguicaoDif");
            r.E("PerseguicaoDif", A.Dificuldade("NORMAL", "DIFICIL")).Vai("NORMAL", "Clique2").Vai("DIFICIL", "PerseguicaoEspiao");
            r.E("PerseguicaoEspiao", A.Inimigo("SDA_DIFICIL_ESPIAO_BALSA", rufiao, 1, null)).Depois("Clique2");
            r.E("Clique2").Vai("NODE CLICKED", "Confirma2");
            r.E("Confirma2", A.Confirmar("SDA_BALSA_CLIQUE", "UI_INTERACT")).Vai("CONFIRM", "Teste").Vai("CANCEL", "Clique2");
            // The failing bound is PlayerCount + Exigencia - 1. With 3 players it is 3 on normal
            // and 4 on hard.
            r.E("Teste", A.DefInt("Resultado", A.I(0)), A.DefInt("LimiteBalsa", A.Var("PlayerCount")), A.SomarVar("LimiteBalsa", Exigencia), A.Somar("LimiteBalsa", -1),
                    A.Teste("SDA_BALSA_TESTE", "Resultado", (A.Var("LimiteBalsa"), "FALHOU"), (A.I(99), "PASSOU")))
                .Vai("FALHOU", "Falhou").Vai("PASSOU", "Passou");
            // A failed crossing returns to Clique2, so the test can be retried until it passes.
            r.E("Falhou", A.Msg("SDA_BALSA_FALHA")).Depois("Clique2");
            r.E("Passou", A.Msg("SDA_BALSA_SUCESSO")).Depois("Vence");
            r.E("Vence", A.FimAventura(true)).Depois("Fim");
            r.E("Fim", A.EsconderNo(), A.FimRoteiro());
            r.Aplicar("Espera");
            return go;
        }

        /// <summary>
        /// Chapter three: two clue encounters count Pistas down from 2 and then open the inn
        /// section. The inn broadcasts PONEI_NOITE, which starts a night countdown. Dawn, either
        /// from the countdown or from defeating the night riders, ends the chapter in victory and
        /// the campaign.
        /// </summary>
        static GameObject MontarPonei()
        {
            var secoes = new[]
            {
                new Secao { Min = 3, Max = 4 },
                new Secao { Min = 3, Max = 4, Encontros = new[] { "PoneiPorteiro" }, Liga = new[] { 0 } },
                new Secao { Min = 4, Max = 5, Encontros = new[] { "PoneiFerny", "PoneiBill" }, Liga = new[] { 1 }, Longe = new[] { 0 } },
                new Secao { Min = 3, Max = 4, Liga = new[] { 2 }, Longe = new[] { 0, 1 } },
                new Secao { Min = 3, Max = 4, Encontros = new[] { "PoneiVozSaruman" }, Liga = new[] { 2 }, Longe = new[] { 0, 1, 3 } },
                new Secao { Min = 3, Max = 4, Encontros = new[] { "PoneiEstalagem" }, Liga = new[] { 3 }, Longe = new[] { 0, 1 } },
            };
            var (go, adv, ameacas, logica) = PrepararAventura("SdA3", ponei, secoes, 64);

            AmeacasPersonalizadas(ameacas, "SDA3", new[] { 14, 24, 34, 44, 54 }, i =>
            {
                switch (i)
                {
                    case 0: return new FsmStateAction[] { A.Inimigo("SDA3_AMEACA_1", rufiao, 2, null) };
                    case 1: return new FsmStateAction[] { A.DefBool("IsDarkness", true), A.Msg("SDA3_AMEACA_2") };
                    case 2: return new FsmStateAction[] { A.Inimigo("SDA3_AMEACA_3", rufiao, 2, null) };
                    case 3: return new FsmStateAction[] { A.Msg("SDA3_AMEACA_4") };
                    default: return new FsmStateAction[] { A.Inimigo("SDA3_AMEACA_5", rufiao, 3, null) };
                }
            });

            // The riders spawned with logica at nightfall run this machine. Defeating them
            // broadcasts PONEI_AMANHECER, which jumps straight to dawn.
            var rCavaleiros = new Roteiro(logica.GetComponent<PlayMakerFSM>());
            rCavaleiros.Global("DEFEATED", "Derrotados");
            rCavaleiros.E("Espera");
            rCavaleiros.E("Derrotados", A.Avisar("PONEI_AMANHECER")).Depois("Fim");
            rCavaleiros.E("Fim", A.FimRoteiro());
            rCavaleiros.Aplicar("Espera");

            // Pistas is 2 because PoneiPorteiro and PoneiFerny are the encounters that broadcast
            // PONEI_PISTA. numSecoes 6 lets sections 1 to 5 be shown by adjacency as well.
            var r = RoteiroBase(adv, ameacas[0], "SDA3", new FsmStateAction[] { A.DefInt(Pistas, A.I(2)), A.DefInt(RodadasNoite, A.I(0)) }, "Intro", 6);
            r.Global("PONEI_PISTA", "Pista").Global("PONEI_NOITE", "Noite").Global("PONEI_AMANHECER", "Amanhecer").Global("ROUND_END", "FimRodada");

            r.E("Intro", A.Msg("SDA3_INTRO")).Depois("Peca");

            r.E("Pista", A.Somar(Pistas, -1)).Depois("Faltam");
            r.E("Faltam", A.Comparar(Pistas, new[] { (0, "ZERO") })).Vai("ZERO", "Estalagem").Depois("AtualizaObjetivo");
            r.E("AtualizaObjetivo", A.Objetivo("SDA3_OBJ_0")).Depois("Espera");
            r.E("Estalagem", A.Msg("SDA3_ESTALAGEM"), A.Lore(1)).Depois("SecaoEstalagem");
            r.E("SecaoEstalagem", A.MostrarSecao(5)).Depois("ObjetivoEstalagem");
            r.E("ObjetivoEstalagem", A.Objetivo("SDA3_OBJ_ESTALAGEM"), A.Avisar("PONEI_ESTALAGEM")).Depois("Espera");

            // Night lasts Exigencia + 2 rounds: 3 on normal and 4 on hard.
            r.E("Noite", A.Objetivo("SDA3_OBJ_NOITE"), A.DefInt(RodadasNoite, A.Var(Exigencia)), A.Somar(RodadasNoite, 2)).Depois("NoiteCavaleiros");
            r.E("NoiteCavaleiros", A.Inimigo("SDA3_NOITE_CAVALEIROS", cavaleiro, 3, logica)).Depois("Espera");

            // Each ROUND_END lowers RodadasNoite while it is above 0. On normal it goes 3, 2, 1
            // (warning message), 0 (dawn). While no night is running the value is 0 and round ends
            // do nothing.
            r.E("FimRodada", A.Comparar(RodadasNoite, new[] { (0, "FORA") })).Vai("FORA", "RodadaPronta").Depois("ContaRodada");
            r.E("ContaRodada", A.Somar(RodadasNoite, -1)).Depois("Restam");
            r.E("Restam", A.Comparar(RodadasNoite, new[] { (0, "AMANHECEU"), (1, "UMA") })).Vai("AMANHECEU", "AmanhecerRodada").Vai("UMA", "QuaseAmanhece").Depois("RodadaPronta");
            r.E("QuaseAmanhece", A.Msg("SDA3_NOITE_QUASE")).Depois("RodadaPronta");
            r.E("AmanhecerRodada", A.FimProcessamento()).Depois("Amanhecer");
            r.E("RodadaPronta", A.FimProcessamento()).Depois("Espera");

            // Zeroing RodadasNoite first stops later round ends from counting again after dawn.
            // That matters when dawn came from the riders' defeat.
            r.E("Amanhecer", A.DefInt(RodadasNoite, A.I(0)), A.Msg("SDA3_AMANHECER")).Depois("CavaleirosFogem");
            r.E("CavaleirosFogem", A.Nova<FFG.JIME.Actions.EnemyGroupRemoveAll>(null)).Depois("Vence");
            r.E("Vence", A.FimAventura(true)).Depois("Espera");

            // The last chapter does not use FimDeAventura: victory and defeat end the campaign
            // directly, with a matching result flag.
            r.E("Vitoria", A.DefBool(Venceu, true), A.Msg("SDA3_VITORIA"), A.XP(4), A.Lore(2)).Depois("FimEtapa");
            r.E("Derrota", A.DefBool(Venceu, false), A.Msg("SDA3_DERROTA"), A.XP(3)).Depois("FimEtapaDerrota");
            r.E("FimEtapa", A.FimCampanha(true));
            r.E("FimEtapaDerrota", A.FimCampanha(false));
            r.Aplicar("Espera");
            return go;
        }

        static GameObject MontarPoneiPorteiro()
            => EncontroEscolha("PoneiPorteiro", MoldePessoa, "SDA_PORTEIRO", "PONEI_PISTA",
                Teste("CONVENCER", new FsmStateAction[] { A.Lore(1) }), Teste("ESGUEIRAR"));

        /// <summary>
        /// Confronting Ferny spawns two ruffians only on failure. Ignoring him always spawns one.
        /// Either way, PONEI_PISTA is broadcast afterwards.
        /// </summary>
        static GameObject MontarPoneiFerny()
            => EncontroEscolha("PoneiFerny", MoldePessoa, "SDA_FERNY", "PONEI_PISTA",
                Teste("CONFRONTAR", null, new FsmStateAction[] { A.Inimigo("SDA_FERNY_RUFIOES", rufiao, 2, null) }),
                SemTeste("IGNORAR", A.Inimigo("SDA_FERNY_RUFIOES", rufiao, 1, null)));

        /// <summary>
        /// Buying the pony sets PoneiBillVar to 1 and gives item 179.
        /// </summary>
        static GameObject MontarPoneiBill()
            => EncontroEscolha("PoneiBill", MoldePessoa, "SDA_BILL", null,
                Teste("COMPRAR", new FsmStateAction[] { A.DefInt(PoneiBillVar, A.I(1)), A.DarItem(Base.Item(179)) }),
                SemTeste("DEIXAR"));

        /// <summary>
        /// Same reveal and hero gating as SomenteHeroi, but with a fixed outcome sequence instead
        /// of options. The branch depends on the Gandalf clues gathered in chapters one and two.
        /// </summary>
        static GameObject MontarPoneiVozSaruman()
        {
            var go = Base.Molde(MoldeBusca, "PoneiVozSaruman");
            var r = new Roteiro(go.GetComponent<PlayMakerFSM>()).Int("Resultado", 0).Int("Quem", 0).Int("IndiceHeroi", 0);
            r.Global("REVEALED", "Confere");
            r.E("Espera").Depois("Clique");
            r.E("Confere", A.TemHeroi(gandalf, "SIM", "NAO", "IndiceHeroi")).Vai("SIM", "Revelado").Vai("NAO", "Some");
            r.E("Some", A.EsconderNo(), A.FimProcessamento()).Depois("Fim");
            r.E("Revelado", A.Msg("SDA_VOZ_INICIO")).Depois("Processado");
            r.E("Processado", A.FimProcessamento()).Depois("Clique");
            r.E("Clique").Vai("NODE CLICKED", "Quem");
            r.E("Quem", A.EscolherHeroi("SDA_VOZ_QUEM", "Quem")).Depois("ConfereIndice");
            r.E("ConfereIndice", A.TemHeroi(gandalf, "SIM", "NAO", "IndiceHeroi")).Vai("SIM", "Compara").Vai("NAO", "Clique");
            r.E("Compara", A.IntIgual("Quem", "IndiceHeroi", "IGUAL", "OUTRO")).Vai("IGUAL", "Ouve").Vai("OUTRO", "Recusa");
            r.E("Recusa", A.Msg("SDA_VOZ_SO_ELE")).Depois("Clique");
            r.E("Ouve", A.Msg("SDA_VOZ_CHAMADO")).Depois("Pistas");
            // GandalfPistas of 0 or 1 forces a test. 2 or more skips straight to noticing the
            // trap. Passing the test still sets GandalfTraicao to 1, and failing sets it to 2.
            r.E("Pistas", A.Comparar(GandalfPistas, new[] { (0, "POUCAS"), (1, "POUCAS") })).Vai("POUCAS", "Teste").Depois("Percebe");
            r.E("Percebe", A.Msg("SDA_VOZ_PERCEBE"), A.DefInt(GandalfTraicao, A.I(1)), A.Lore(2)).Depois("Fim");
            r.E("Teste", A.DefInt("Resultado", A.I(0)), A.Teste("SDA_VOZ_TESTE", "Resultado", (A.I(1), "FALHOU"), (A.I(99), "PASSOU")))
                .Vai("FALHOU", "Armadilha").Vai("PASSOU", "PercebeTarde");
            r.E("PercebeTarde", A.Msg("SDA_VOZ_PERCEBE_TARDE"), A.DefInt(GandalfTraicao, A.I(1)), A.Lore(1)).Depois("Fim");
            r.E("Armadilha", A.Msg("SDA_VOZ_ARMADILHA"), A.DefInt(GandalfTraicao, A.I(2))).Depois("Fim");
            r.E("Fim", A.EsconderNo(), A.FimRoteiro());
            r.Aplicar("Espera");
            return go;
        }

        /// <summary>
        /// Hidden inn encounter, revealed by the same rules as FestaBolsao but driven by Pistas
        /// reaching 0 and the PONEI_ESTALAGEM broadcast. It plays the inn scene and ends by
        /// broadcasting PONEI_NOITE rather than winning.
        /// </summary>
        static GameObject MontarPoneiEstalagem()
        {
            var go = Base.Molde(MoldeEscondido, "PoneiEstalagem");
            var r = new Roteiro(go.GetComponent<PlayMakerFSM>()).Int("Resultado", 0).Int("MinhaPeca", 0);
            r.Global("PRE_REVEAL", "Confere").Global("PONEI_ESTALAGEM", "Avisado");
            r.E("Espera", A.PecaDesteNo("MinhaPeca")).Depois("Clique");
            r.E("Avisado", A.PecaExplorada("MinhaPeca", "SIM", "NAO")).Vai("SIM", "Revela").Vai("NAO", "Clique");
            r.E("Confere", A.Comparar(Pistas, new[] { (0, "SIM") })).Vai("SIM", "Revela").Depois("Esconde");
            r.E("Esconde", A.EsconderNo()).Depois("Escondido");
            r.E("Escondido", A.FimProcessamento());
            r.E("Revela", A.RevelarNo(), A.Focar(go)).Depois("Revelado");
            r.E("Revelado", A.Msg("SDA_ESTALAGEM_INICIO")).Depois("Processado");
            r.E("Processado", A.FimProcessamento()).Depois("Clique");
            r.E("Clique").Vai("NODE CLICKED", "Confirma");
            r.E("Confirma", A.Confirmar("SDA_ESTALAGEM_CLIQUE", "UI_INTERACT")).Vai("CONFIRM", "Cevado").Vai("CANCEL", "Clique");
            r.E("Cevado", A.Msg("SDA_ESTALAGEM_CEVADO")).Depois("Pippin");
            // Both inn tests use Exigencia as the failing bound. Only the ring test can raise
            // AnelResistido.
            r.E("Pippin", A.DefInt("Resultado", A.I(0)), A.Teste("SDA_ESTALAGEM_PIPPIN_TESTE", "Resultado", (A.Var(Exigencia), "FALHOU"), (A.I(99), "PASSOU")))
                .Vai("FALHOU", "PippinFalhou").Vai("PASSOU", "PippinPassou");
            r.E("PippinFalhou", A.Msg("SDA_ESTALAGEM_PIPPIN_FALHA")).Depois("Anel");
            r.E("PippinPassou", A.Msg("SDA_ESTALAGEM_PIPPIN_SUCESSO")).Depois("Anel");
            r.E("Anel", A.DefInt("Resultado", A.I(0)), A.Teste("SDA_ESTALAGEM_ANEL_TESTE", "Resultado", (A.Var(Exigencia), "FALHOU"), (A.I(99), "PASSOU")))
                .Vai("FALHOU", "AnelFalhou").Vai("PASSOU", "AnelPassou");
            r.E("AnelFalhou", A.Msg("SDA_ESTALAGEM_ANEL_FALHA")).Depois("QuemEPassolargo");
            r.E("AnelPassou", A.Msg("SDA_ESTALAGEM_ANEL_SUCESSO"), A.Somar(AnelResistido, 1)).Depois("QuemEPassolargo");
            r.E("QuemEPassolargo", A.TemHeroi(aragorn, "SIM", "NAO", null)).Vai("SIM", "PassolargoHeroi").Vai("NAO", "PassolargoNpc");
            r.E("PassolargoHeroi", A.Msg("SDA_ESTALAGEM_PASSOLARGO_HEROI")).Depois("Quarto");
            r.E("PassolargoNpc", A.Msg("SDA_ESTALAGEM_PASSOLARGO_NPC")).Depois("Quarto");
            // No cancel key is given here, so the player must pick one of the two options.
            r.E("Quarto", A.Escolha("SDA_QUARTO_ESCOLHA", null, new[] { ("SDA_QUARTO_OP_CONFIAR", "CONFIAR"), ("SDA_QUARTO_OP_DESCONFIAR", "DESCONFIAR") }))
                .Vai("CONFIAR", "Confiou").Vai("DESCONFIAR", "Desconfiou");
            r.E("Confiou", A.Msg("SDA_QUARTO_CONFIAR"), A.Lore(1)).Depois("Noite");
            r.E("Desconfiou", A.Msg("SDA_QUARTO_DESCONFIAR")).Depois("Noite");
            r.E("Noite", A.Msg("SDA_ESTALAGEM_NOITE")).Depois("Avisa");
            r.E("Avisa", A.Avisar("PONEI_NOITE")).Depois("Fim");
            r.E("Fim", A.EsconderNo(), A.FimRoteiro());
            r.Aplicar("Espera");
            return go;
        }

        /// <summary>
        /// Random events for chapter one: prefab name, text-key prefix, person or search template,
        /// and a factory for its options. Criar uses the same table to create the models, narration
        /// prefixes and builders, so an entry needs no other registration.
        /// </summary>
        static readonly (string Prefab, string Chave, bool Pessoa, Func<Op[]> Ops)[] EventosFesta =
        {
            ("FestaEvBarril", "SDA_EV_BARRIL", false, () => new[] { Teste("BEBER", null, new FsmStateAction[] { A.Inimigo("SDA_EV_BARRIL_INIMIGO", rufiao, 1, null) }), Teste("ROLAR") }),
            ("FestaEvCriancas", "SDA_EV_CRIANCAS", true, () => new[] { Teste("BRINCAR"), SemTeste("HISTORIA") }),
            ("FestaEvTorta", "SDA_EV_TORTA", false, () => new[] { Teste("PEGAR"), SemTeste("PEDIR") }),
            ("FestaEvFeitor", "SDA_EV_FEITOR", true, () => new[] { Teste("OUVIR", new FsmStateAction[] { A.Lore(1) }), SemTeste("BATATAS") }),
            ("FestaEvCogumelos", "SDA_EV_COGUMELOS", true, () => new[] { Teste("COMER"), SemTeste("ASSISTIR") }),
            ("FestaEvPonei", "SDA_EV_PONEI", false, () => new[] { Teste("FERRADURA"), SemTeste("CARINHO") }),
            ("FestaEvCorvo", "SDA_EV_CORVO", false, () => new[] { SemTeste("ESPANTAR"), Teste("OBSERVAR", new FsmStateAction[] { A.Lore(1) }) }),
            ("FestaEvMapa", "SDA_EV_MAPA", false, () => new[] { Teste("ESTUDAR", new FsmStateAction[] { A.Lore(1) }), SemTeste("DEVOLVER") }),
            ("FestaEvRojao", "SDA_EV_ROJAO", false, () => new[] { Teste("DESMONTAR", null, new FsmStateAction[] { A.Inimigo("SDA_EV_ROJAO_INIMIGO", rufiao, 1, null) }), SemTeste("AFASTAR") }),
            ("FestaEvCharadas", "SDA_EV_CHARADAS", true, () => new[] { Teste("RESPONDER"), SemTeste("DESISTIR", A.Lore(1)) }),
        };

        /// <summary>
        /// Random events for chapter two, wired the same way as EventosFesta. The mushroom entry
        /// uses the key SDA_EV_COGUMELOS2 so its text keys differ from chapter one's
        /// SDA_EV_COGUMELOS.
        /// </summary>
        static readonly (string Prefab, string Chave, bool Pessoa, Func<Op[]> Ops)[] EventosFuga =
        {
            ("FugaEvPonte", "SDA_EV_PONTE", false, () => new[] { Teste("ATRAVESSAR"), SemTeste("CONTORNAR") }),
            ("FugaEvEspantalho", "SDA_EV_ESPANTALHO", false, () => new[] { Teste("PASSAR", null, new FsmStateAction[] { A.Inimigo("SDA_EV_ESPANTALHO_INIMIGO", rufiao, 1, null) }), SemTeste("DESVIAR") }),
            ("FugaEvRaposa", "SDA_EV_RAPOSA", false, () => new[] { Teste("SEGUIR"), SemTeste("IGNORAR") }),
            ("FugaEvVespas", "SDA_EV_VESPAS", false, () => new[] { Teste("ESGUEIRAR"), SemTeste("CORRER") }),
            ("FugaEvBarco", "SDA_EV_BARCO", false, () => new[] { Teste("REVIRAR", new FsmStateAction[] { A.Lore(1) }), SemTeste("DEIXAR") }),
            ("FugaEvFogueira", "SDA_EV_FOGUEIRA", false, () => new[] { Teste("EXAMINAR", new FsmStateAction[] { A.Lore(1) }), SemTeste("AQUECER") }),
            ("FugaEvCogumelos", "SDA_EV_COGUMELOS2", false, () => new[] { Teste("COMER"), SemTeste("GUARDAR") }),
            ("FugaEvNeblina", "SDA_EV_NEBLINA", false, () => new[] { Teste("ORIENTAR"), SemTeste("ESPERAR") }),
            ("FugaEvEstalagem", "SDA_EV_ESTALAGEM", true, () => new[] { Teste("BATER"), SemTeste("SEGUIR") }),
            ("FugaEvCavalo", "SDA_EV_CAVALO", false, () => new[] { Teste("RESISTIR", null, new FsmStateAction[] { A.Inimigo("SDA_EV_CAVALO_INIMIGO", cavaleiro, 1, null) }), SemTeste("RECUAR") }),
        };

        /// <summary>
        /// Random events for chapter three, wired the same way as EventosFesta.
        /// </summary>
        static readonly (string Prefab, string Chave, bool Pessoa, Func<Op[]> Ops)[] EventosPonei =
        {
            ("PoneiEvBebado", "SDA_EV_BEBADO", true, () => new[] { Teste("CANTAR"), SemTeste("AFASTAR") }),
            ("PoneiEvMenestrel", "SDA_EV_MENESTREL", true, () => new[] { Teste("OUVIR", new FsmStateAction[] { A.Lore(1) }), SemTeste("MOEDA") }),
            ("PoneiEvBriga", "SDA_EV_BRIGA", true, () => new[] { Teste("APARTAR", null, new FsmStateAction[] { A.Inimigo("SDA_EV_BRIGA_INIMIGO", rufiao, 1, null) }), SemTeste("DESVIAR") }),
            ("PoneiEvCao", "SDA_EV_CAO", false, () => new[] { Teste("ALIMENTAR"), SemTeste("ESPANTAR") }),
            ("PoneiEvErvas", "SDA_EV_ERVAS", true, () => new[] { Teste("NEGOCIAR"), SemTeste("RECUSAR") }),
            ("PoneiEvAnao", "SDA_EV_ANAO", true, () => new[] { Teste("CONVERSAR", new FsmStateAction[] { A.Lore(1) }), SemTeste("CUMPRIMENTAR") }),
            ("PoneiEvLavadeira", "SDA_EV_LAVADEIRA", true, () => new[] { Teste("OUVIR"), SemTeste("SEGUIR") }),
            ("PoneiEvPedagio", "SDA_EV_PEDAGIO", true, () => new[] { Teste("ENFRENTAR", null, new FsmStateAction[] { A.Inimigo("SDA_EV_PEDAGIO_INIMIGO", rufiao, 2, null) }), SemTeste("PAGAR") }),
            ("PoneiEvCrianca", "SDA_EV_CRIANCA", true, () => new[] { Teste("AJUDAR"), SemTeste("INDICAR") }),
            ("PoneiEvCartaz", "SDA_EV_CARTAZ", false, () => new[] { Teste("ARRANCAR"), SemTeste("LER") }),
        };

        /// <summary>
        /// Configuration of one map section, consumed by PrepararAventura. Liga and Longe hold
        /// indices of other sections and may be null. Peca reserves a standard tile, and
        /// EncontroNaPeca, when it also appears in Encontros, is placed on that tile instead of the
        /// general pool.
        /// </summary>
        private class Secao
        {
            public int Min, Max;
            public float Aleatorios;
            public string[] Encontros = new string[0];
            public int[] Terrenos = new int[0];
            public int[] Liga, Longe;
            public string Peca, EncontroNaPeca;
        }

        /// <summary>
        /// One option of a choice. Ev is both the option's event and the suffix of its text keys. A
        /// non-null Teste marks it as tested, with Limite as the failing bound. Titulo, when set,
        /// is offered after success subject to TituloMinHerois.
        /// </summary>
        private class Op
        {
            public string Ev, Teste;
            public FsmInt Limite;
            public FsmStateAction[] Sucesso = new FsmStateAction[0];
            public FsmStateAction[] Falha = new FsmStateAction[0];
            public TitleModel Titulo;
            public int TituloMinHerois;
        }

    }
}
