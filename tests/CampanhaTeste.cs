// The campaign: registration, chapter and encounter building, map shaping, difficulty tuning, and
// the rules they rest on.
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using FFG.JIME;
using FFG.JIME.Actions;
using FFG.JIME.Builders;
using HarmonyLib;
using HutongGames.PlayMaker;
using UnityEngine;
using Xunit;

namespace JiMEHistorias.Testes
{
    public class CampanhaTeste
    {
        /// <summary>
        /// Resets the title screen, loads the plug-in into a new folder and applies the Harmony
        /// patches, which Ambiente does only once per process, then returns the game database for
        /// the test to inspect.
        /// </summary>
        static JIME_Database Preparar()
        {
            Ambiente.Iniciar();
            Ambiente.AplicarPatches();
            return Conteudo.Banco();
        }

        /// <summary>
        /// Builds a saved game on the mod's campaign; the hero ids matter only by their number and
        /// identity, for example (0, 1, 8) gives two heroes, one of them hero 8.
        /// </summary>
        static void Jogo(int dificuldade, params int[] herois) => GameData.Instance.Initialize(new SerializedGame
        { CampaignId = Sociedade.IdCampanha, CampaignDifficulty = dificuldade, HeroInfo = herois.Select(i => new SerializedHero { Id = i }).ToArray() });

        /// <summary>
        /// Mod prefabs are loaded from Resources under the JiMEMod/ prefix, and each call makes a
        /// new instance.
        /// </summary>
        static GameObject Instancia(string nome) => Object.Instantiate(Resources.Load<GameObject>("JiMEMod/" + nome));

        /// <summary>
        /// One frame is run after instantiation so the FSM has started before the test sends it
        /// events.
        /// </summary>
        static Fsm Rodar(string nome)
        {
            var go = Instancia(nome);
            Motor.Quadro();
            return go.GetComponent<PlayMakerFSM>().Fsm;
        }

        /// <summary>
        /// Every choice and message the FSMs show goes through this popup, which the tests drive
        /// with Escolher, Contar, Decidir and Ok.
        /// </summary>
        static MessagePopup Popup => UI_Game.Instance.MessageDialog;

        /// <summary>
        /// Collects the names of FsmEvents held by an action, walking its public instance fields
        /// and arrays; strings, Unity objects, FSM variables and primitives are skipped, and past
        /// depth 3 only an FsmEvent itself is still returned, so an action → array → element →
        /// event chain is found.
        /// </summary>
        static IEnumerable<string> Eventos(object o, int nivel = 0)
        {
            if (o is FsmEvent ev) return new[] { ev.Name };
            if (o == null || nivel > 3 || o is string || o is Object || o is NamedVariable || o.GetType().IsPrimitive) return new string[0];
            if (o is System.Array a) return a.Cast<object>().SelectMany(x => Eventos(x, nivel + 1));
            return o.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public).SelectMany(f => Eventos(f.GetValue(o), nivel + 1));
        }

        [Fact]
        public void RegistroEntraNaColecao()
        {
            var db = Preparar();
            // The mod's campaign has id 900, its three chapters 90001 to 90003, and its encounters
            // are numbered from the chapter id, as 9000101 for the first one of chapter 1.
            var c = db.Campaigns.Single(x => x.Id == 900);
            Assert.Equal(new[] { 90001, 90002, 90003 }, c.Adventures.Select(a => a.Id));
            Assert.Equal("9000101_FestaGandalf", UserCollectionManager.GetEncounter(9000101)?.name);
            UserCollectionManager.LoadUserCollection();
            Assert.True(UserCollectionManager.OwnsEncounter(9000101));
            Assert.NotNull(FsmVariables.GlobalVariables.FindFsmInt(Sociedade.Herois));
            Assert.NotNull(FsmVariables.GlobalVariables.FindFsmBool("Adventure/SdA/Venceu"));
            string idioma = Localization.language;
            try
            {
                // A language that no campaign ships is still accepted for the mod's campaign but
                // refused for the game's first campaign.
                Localization.language = "Klingon";
                Assert.True(PersistentGameObject.Instance.IsCurrentLanguageSupportedForCampaign(c));
                Assert.False(PersistentGameObject.Instance.IsCurrentLanguageSupportedForCampaign(Conteudo.Campanha1));
            }
            finally { Localization.language = idioma; }
        }

        [Fact]
        public void CapituloMontadoDoMolde()
        {
            Preparar();
            var molde = Resources.Load<GameObject>("Adventures_Runtime/Cam_1/1_Bandit Hunt");
            var sda1 = Resources.Load<GameObject>("JiMEMod/SdA1");
            // The same object comes back for a different letter case, so the mod's Resources
            // lookup ignores case and returns the already built prefab.
            Assert.Same(sda1, Resources.Load<GameObject>("JiMEMod/sda1"));
            var fsm = sda1.GetComponent<PlayMakerFSM>().Fsm;
            Assert.Equal("Espera", fsm.StartState);
            Assert.Equal("Dificuldade", fsm.GetState("Inicio").Transitions.Single().ToState);
            Assert.Contains(fsm.GlobalTransitions, g => g.EventName == "FESTA_PISTA" && g.ToState == "Pista");
            var declarados = fsm.Events.Select(e => e.Name).ToList();
            var usados = fsm.States.SelectMany(s => s.Transitions.Select(t => t.EventName).Concat(s.Actions.SelectMany(a => Eventos(a)))).ToList();
            // Every event named by a transition or found in an action must be declared on the FSM;
            // the result lists any that are not.
            Assert.Empty(usados.Except(declarados));

            var m = molde.GetComponent<PlayMakerFSM>().Fsm;
            // The template still holds its own states, its Dudes Timer child and a single custom
            // tile after the chapter was loaded, so building the chapter left it unchanged.
            Assert.Equal(new[] { "Start", "Setup", "Play" }, m.States.Select(s => s.Name));
            Assert.NotNull(molde.transform.Find("Dudes Timer"));
            Assert.Single(molde.GetComponent<Adventure>().CustomTiles.Tiles);

            // The chapter runs from the game's start event to its intro
            GameData.Instance.Initialize(null);
            var adv = Instancia("SdA1").GetComponent<Adventure>();
            Motor.Quadro();
            adv.BeginAdventure();
            Assert.Equal("IntroGandalfNpc", adv.GetComponent<PlayMakerFSM>().ActiveStateName);
            Assert.Equal(1, FsmVariables.GlobalVariables.FindFsmInt("Adventure/SdA/Exigencia").Value);

            Object.Destroy(sda1);
            var nova = Resources.Load<GameObject>("JiMEMod/SdA1");
            // After the prefab is destroyed, a new load returns a different object, so the loader
            // builds the chapter again instead of handing back the destroyed one.
            Assert.True(nova != null && !ReferenceEquals(nova, sda1));

            var g = Resources.Load<GameObject>("JiMEMod/FestaGandalf").GetComponent<PlayMakerFSM>().Fsm;
            Assert.Equal("QualVersao", g.GetState("Clique").Transitions.Single().ToState);
            Assert.Equal(new[] { "CANCEL", "FOGOS", "BILBO" }, g.GetState("Escolha").Transitions.Select(t => t.EventName));
        }

        [Fact]
        public void MapaDoCapituloUm()
        {
            Preparar();
            GameData.Instance.Initialize(null);
            var adv = Instancia("SdA1").GetComponent<Adventure>();
            var mb = adv.GetComponentInChildren<MapBuilder>(true);
            string[][] Encontros() => mb.Sections.Select(s => s.SectionEncounters.Select(e => e.name).ToArray()).ToArray();
            // Building the map twice with the same chapter and seed 11 must give the same
            // encounters in every section.
            mb.CreateMap(90001, 11);
            var primeira = Encontros();
            mb.CreateMap(90001, 11);
            Assert.Equal(primeira, Encontros());
            // Five sections result: the start section has no encounters, and each of the others
            // holds exactly one FestaEv encounter among its 2, 3, 3 and 1 encounters.
            Assert.Equal(new[] { 0, 1, 1, 1, 1 }, primeira.Select(s => s.Count(n => n.Contains("FestaEv"))));
            Assert.Equal(new[] { 0, 2, 3, 3, 1 }, primeira.Select(s => s.Length));

            // Tile 100A is kept out of the map; even after Reset and in a fresh bucket holding the
            // same tiles, it is not handed out.
            int cem = mb.StandardTiles.Tiles.Single(t => t.name == "100A").Model.HashId;
            Assert.DoesNotContain(mb.Map.Sections.SelectMany(s => s.Tiles), t => t.name == "100A");
            var balde = mb.StandardTiles;
            balde.Reset();
            Assert.False(balde.Contains(cem));
            mb.StandardTiles = new GameObject("Cheio").AddComponent<TileBucket>();
            mb.StandardTiles.Tiles = balde.Tiles;
            Assert.Null(mb.GetTile(cem, false));
            // The original bucket is put back so the reveal below works on the map as built.
            mb.StandardTiles = balde;

            // Section 1 is revealed together with the start section's hidden tiles
            adv.StartCoroutine(adv.CoroutineRevealSection(mb.Map.GetSection(1), new List<int>()));
            // Half a second of frames lets the reveal coroutine finish before its tiles are
            // checked.
            Motor.Rodar(0.5f);
            Assert.All(mb.Map.GetSection(0).Tiles.Concat(mb.Map.GetSection(1).Tiles), t => Assert.True(t.IsVisible));
            Assert.Equal(4, mb.Map.GetSection(1).Tiles.Count);

            var sala = new GameObject("Sala").AddComponent<MapRoomVisuals>();
            sala.Locations = Enumerable.Range(0, 25).Select(i => new GameObject("Local" + i).transform).ToArray();
            // With 25 locations in the room, chapter 90001 maps to location 19.
            Assert.Same(sala.Locations[19], sala.GetMapLocation(90001));
        }

        [Fact]
        public void DificuldadeAjustaAcoes()
        {
            Preparar();
            var somas = new List<int>();
            // Each difficulty value stands for one mode, listed here in mode order, with two
            // heroes; the test's first result pair after OnEnter, plus one, gives the successes
            // required: 2, 3, 3 and 4.
            foreach (int dificuldade in new[] { 2, 0, 1, 3 })   // modes 0 (adventure) to 3
            {
                Jogo(dificuldade, 1, 8);
                var teste = Acoes.Teste("SDA_FOGOS_TESTE_ACENDER", "Resultado", (Acoes.I(1), "FALHOU"), (Acoes.I(99), "PASSOU"));
                teste.OnEnter();
                somas.Add(teste.ResultPairs[0].Sum.Value + 1);
            }
            Assert.Equal(new[] { 2, 3, 3, 4 }, somas);

            var ameaca = new GameObject("Ameaca").AddComponent<ThreatEvent>();
            ameaca.Threshold = 10;
            var adicionar = Acoes.Ameaca(ameaca.gameObject);
            adicionar.OnEnter();
            adicionar.OnEnter();
            // Two runs of the threat action take the threshold from 10 down to 4.
            Assert.Equal(4, ameaca.Threshold);

            Jogo(1, 1);
            var reforco = Acoes.Inimigo("SDA1_AMEACA_5", Base.InimigoDisponivel("2_Ruffian"), 3);
            reforco.OnEnter();
            // With one hero at difficulty 1, the reinforcement keeps the group of 3, gains 10
            // additional points and random bonuses, and still pays its cost.
            Assert.Equal(3, reforco.GroupSize.Value);
            Assert.Equal(10, reforco.AdditionalPoints.Value);
            Assert.True(reforco.RandomBonuses.Value);
            Assert.False(reforco.IgnoreCost.Value);

            // The chapter's rider: its written size, one more in the hard modes
            var cavaleiros = new List<int>();
            foreach (int dificuldade in new[] { 2, 3 })   // modes 0 and 3
            {
                Jogo(dificuldade, 1);
                // Searches every FSM of the chapter, inactive ones included, for the one
                // SpawnEnemyGroup with that message key.
                var cavaleiro = Instancia("SdA1").GetComponentsInChildren<PlayMakerFSM>(true).SelectMany(m => m.Fsm.States)
                    .SelectMany(s => s.Actions).OfType<SpawnEnemyGroup>().Single(a => a.Message.Key == "SDA1_AMEACA_4");
                cavaleiro.OnEnter();
                cavaleiros.Add(cavaleiro.GroupSize.Value);
            }
            // The rider group is 1 in mode 0 and 2 in mode 3.
            Assert.Equal(new[] { 1, 2 }, cavaleiros);
        }

        [Fact]
        public void RoteiroRegistraEstadosInexistentes()
        {
            Ambiente.Iniciar();
            var r = new Roteiro(new GameObject("Maquina").AddComponent<PlayMakerFSM>());
            r.Global("IR", "Sumido");
            r.E("A").Vai("X", "Nenhum");
            r.E("B").Depois("A");
            r.Aplicar("Inicio");
            // Roteiro logs a start state, a global target and a transition target that do not
            // exist, prefixed with the machine's name.
            Assert.True(Ambiente.Log.Tem("[Maquina] estado inicial inexistente: Inicio"));
            Assert.True(Ambiente.Log.Tem("[Maquina] global IR -> estado inexistente Sumido"));
            Assert.True(Ambiente.Log.Tem("[Maquina] A --X--> estado inexistente Nenhum"));
            // B follows the existing state A, so no warning about a FINISHED transition is logged
            // for it.
            Assert.False(Ambiente.Log.Tem("B --FINISHED"));
        }

        [Fact]
        public void EscolhaSegueResultadoEHerois()
        {
            Preparar();
            // The hero count is a global FSM variable shared by all tests, so its value is saved
            // and put back in the finally block.
            var herois = FsmVariables.GlobalVariables.FindFsmInt(Sociedade.Herois);
            int antes = herois.Value;
            try
            {
                herois.Value = 4;
                var f = Rodar("FestaBilbo");
                f.Event("NODE CLICKED");
                Popup.Escolher(0);
                Popup.Contar(3);
                Popup.Decidir(true);
                // With four heroes, counting 3 and accepting gives the speech's success message,
                // and Ok moves on to TituloFinalQuem.
                Assert.Equal("SDA_BILBO_DISCURSO_SUCESSO", Popup.Mensagem.Key);
                Popup.Ok();
                Assert.Equal("TituloFinalQuem", f.ActiveStateName);

                herois.Value = 2;
                f = Rodar("FestaBilbo");
                f.Event("NODE CLICKED");
                Popup.Escolher(0);
                Popup.Contar(2);
                Popup.Decidir(true);
                // With two heroes, counting 2 gives the failure message, and after Ok the
                // encounter's object is deactivated.
                Assert.Equal("SDA_BILBO_DISCURSO_FALHA", Popup.Mensagem.Key);
                Popup.Ok();
                Assert.False(f.GameObject.activeSelf);
            }
            finally { herois.Value = antes; }
        }

        [Fact]
        public void SomenteHeroiRecusaOutro()
        {
            Preparar();
            Jogo(0, 1, 8);
            var f = Rodar("FestaPergaminhos");
            f.Event("REVEALED");
            Popup.Ok();
            f.Event("NODE CLICKED");
            Popup.Escolher(0);
            // With heroes 1 and 8, the first choice is refused with a message and the FSM goes
            // back to Clique, while the second choice reaches Escolha.
            Assert.Equal("SDA_PERGAMINHOS_SO_ELE", Popup.Mensagem.Key);
            Popup.Ok();
            Assert.Equal("Clique", f.ActiveStateName);
            f.Event("NODE CLICKED");
            Popup.Escolher(1);
            Assert.Equal("Escolha", f.ActiveStateName);

            Jogo(0, 1);
            var sem = Rodar("FestaPergaminhos");
            sem.Event("REVEALED");
            // With hero 1 alone, the encounter deactivates as soon as it is revealed.
            Assert.False(sem.GameObject.activeSelf);
        }

        [Fact]
        public void BalsaAchadaIgnoraDica()
        {
            Preparar();
            Jogo(2, 1);
            var balsa = FsmVariables.GlobalVariables.FindFsmInt("Adventure/SdA/BalsaReal");
            balsa.Value = 1;
            var f = Rodar("FugaMargem1");
            f.Event("NODE CLICKED");
            Popup.Decidir(true);
            Popup.Ok();
            Assert.Equal("Clique2", f.ActiveStateName);
            f.Event("SDA_DICA_BALSA");
            // Once BalsaReal is 1, the hint event no longer moves the FSM out of Clique2.
            Assert.Equal("Clique2", f.ActiveStateName);
        }

        [Fact]
        public void InimigoDisponivelVoltaAoOriginal()
        {
            Preparar();
            // An owned enemy is returned by its first name; the fallback name is not used.
            Assert.Equal("7_Wight", Base.InimigoDisponivel("7_Wight", "2_Ruffian").name);
            var solto = ScriptableObject.CreateInstance<EnemyModel>();
            solto.name = "99_Solto";
            UserCollectionManager.DefinirPossuido(Conteudo.Basica, false);
            try
            {
                // With the core product marked as not owned, the Wight request returns the core
                // set's own 2_Ruffian model, and an enemy that belongs to no product comes back
                // unchanged.
                Assert.Same(Conteudo.Basica.Enemies.Single(e => e.name == "2_Ruffian"), Base.InimigoDisponivel("7_Wight", "2_Ruffian"));
                Assert.Same(solto, Base.InimigoDisponivel("99_Solto"));
            }
            finally
            {
                // Ownership is restored and the loose model destroyed even when an assertion
                // fails, since both are shared by later tests.
                UserCollectionManager.DefinirPossuido(Conteudo.Basica, true);
                Object.Destroy(solto);
            }
        }

        [Fact]
        public void ExigidoEmTestesDeGrupo()
        {
            Preparar();
            var exigidos = new List<int>();
            foreach (int dificuldade in new[] { 2, 0, 1, 3 })
            {
                Jogo(dificuldade, 1, 2, 3, 4);
                exigidos.Add(Dificil.Exigido("SDA_PLANTACAO_TESTE_CORRER"));
            }
            // With four heroes, the group test requires 1 to 4 successes across modes 0 to 3; one
            // hero at difficulty 1 requires 1, and a key with no level gives -1.
            Assert.Equal(new[] { 1, 2, 3, 4 }, exigidos);
            Jogo(1, 1);
            Assert.Equal(1, Dificil.Exigido("SDA_PLANTACAO_TESTE_CORRER"));
            Assert.Equal(-1, Dificil.Exigido("SDA_SEM_NIVEL"));
        }

        [Fact]
        public void ColecaoDecideCidadeBuscaEItens()
        {
            var db = Preparar();
            var adv = Instancia("SdA3").GetComponent<Adventure>();
            GameController.Instance.CurrentAdventure = adv;
            var mb = adv.GetComponentInChildren<MapBuilder>(true);
            // The map builder's search-item encounter pool is private, so it is read through
            // Traverse.
            var busca = Traverse.Create(mb).Field("_randomItemEncounterPool");
            Jogo(0, 1, 2);
            mb.CreateMap(90003, 1);
            // With two heroes, section 2 allows town tiles from the core set and its expansion,
            // and the search pool stays empty; with four heroes the pool has encounters.
            Assert.Equal(TileSet.Base_Town | TileSet.Base_Town_Expansion, mb.Sections[2].AllowedTileSets);
            Assert.Empty(busca.GetValue<List<EncounterModel>>());
            Jogo(0, 1, 2, 3, 4);
            mb.CreateMap(90003, 1);
            Assert.NotEmpty(busca.GetValue<List<EncounterModel>>());

            var produtos = db.Products;
            var expansao = ScriptableObject.CreateInstance<ProductModel>();
            var item = ScriptableObject.CreateInstance<ItemModel>();
            // The ids are set through their private fields, making an expansion 77 that holds one
            // copy of item 7701.
            Traverse.Create(expansao).Field("_id").SetValue(77);
            Traverse.Create(item).Field("_id").SetValue(7701);
            expansao.Type = ProductModel.ExpansionType.Expansion;
            expansao.Items = new[] { new ItemQuantity { Item = item, Quantity = 1 } };
            db.Products = produtos.Append(expansao).ToArray();
            UserCollectionManager.DefinirPossuido(expansao, false);
            UserCollectionManager.DefinirPossuido(Conteudo.Basica, false);
            try
            {
                mb.CreateMap(90003, 1);
                // With both the expansion and the core product marked as not owned, section 2
                // falls back to the base tiles alone.
                Assert.Equal(TileSet.Base, mb.Sections[2].AllowedTileSets);
                Acoes.DarItem(item).OnEnter();
                Assert.DoesNotContain(item, AddItemToInventory.Inventario);
                adv.Model = Conteudo.Campanha1.Adventures[0];
                Acoes.DarItem(item).OnEnter();
                // The unowned item is not given in the mod's chapter but is given once the
                // adventure's model is the first chapter of the game's first campaign.
                Assert.Contains(item, AddItemToInventory.Inventario);
            }
            finally
            {
                // The product list, both ownership flags and the inventory are restored, since all
                // of them are shared with later tests.
                db.Products = produtos;
                UserCollectionManager.DefinirPossuido(expansao, true);
                UserCollectionManager.DefinirPossuido(Conteudo.Basica, true);
                AddItemToInventory.Inventario.Remove(item);
            }
        }
    }
}
