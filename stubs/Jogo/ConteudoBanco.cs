// Stand-in for the game itself: the game's plain data, built by the host. Banco builds the
// database (campaign 1 with one adventure and its cutscenes, the base box with its heroes, skills,
// items, title, enemies, encounters, tiles and roles), the global variables, the prefabs the game
// ships under Resources (the first adventure and three encounters, each with its machine) and the
// adventure music playlist; the collection is then initialized as the game does at start.
using System.Collections.Generic;
using System.Linq;
using DarkTonic.MasterAudio;
using FFG.Common;
using FFG.JIME;
using FFG.JIME.Builders;
using HutongGames.PlayMaker;
using UnityEngine;

public static partial class Conteudo
{
    public static JIME_Database Database { get; private set; }
    public static ProductModel Basica { get; private set; }
    public static CampaignModel Campanha1 { get; private set; }

    static T Modelo<T>(int id, string nome) where T : ModelBase<int>
    {
        var m = ScriptableObject.CreateInstance<T>();
        m.name = nome;
        typeof(ModelBase<int>).GetField("_id", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).SetValue(m, id);
        return m;
    }

    static readonly string[] NomesHerois = { "1_Aragorn", "2_Legolas", "3_Gimli", "4_Bilbo", "5_Balin", "6_Beravor", "7_Elena", "8_Gandalf", "9_Bifur" };

    /// <summary>The database, globals, prefabs and music (built once); then UserCollectionManager.Initialize.</summary>
    public static JIME_Database Banco()
    {
        // The database is one asset for the whole session: later calls initialize the collection anew
        if (Database != null) { UserCollectionManager.Initialize(Database); return Database; }
        var textos = new Dictionary<string, string>();
        var b = Basica = Modelo<ProductModel>(1, "Base");
        b.Type = ProductModel.ExpansionType.Base;

        b.Skills = new[] { 97, 98, 99, 113, 123, 127, 192, 194, 196 }
            .Select(i => new SkillQuantity { Skill = Modelo<SkillModel>(i, i + "_Skill"), Quantity = 1 }).ToArray();
        b.Items = new[] { 17, 21, 37, 49, 179 }
            .Select(i => new ItemQuantity { Item = Modelo<ItemModel>(i, i + "_Item"), Quantity = 1 }).ToArray();
        var titulo = Modelo<TitleModel>(17, "17_Title");
        titulo.NameKey = "TITLE_17_NAME"; textos[titulo.NameKey] = "Friend of the Shire";
        b.Titles = new[] { titulo };

        b.Heroes = NomesHerois.Select(n =>
        {
            var h = Modelo<HeroModel>(int.Parse(n.Split('_')[0]), n);
            string nome = n.Split('_')[1];
            h.NameKey = "HERO_" + nome.ToUpperInvariant() + "_NAME"; textos[h.NameKey] = nome;
            h.Portrait = new RuntimeTexture { Path = "Assets/Resources/Heroes/" + nome + "_Portrait.png" };
            h.Icon = new RuntimeTexture { Path = "Assets/Resources/Heroes/" + nome + "_Icon.png" };
            Resources.Registrar("Heroes/" + nome + "_Portrait", Textura(nome + "_Portrait", 64, 160));
            Resources.Registrar("Heroes/" + nome + "_Icon", Textura(nome + "_Icon", 64, 64));
            h.StartingSkills = b.Skills.Take(5).ToArray();
            return h;
        }).ToArray();

        b.Roles = new[] { "Captain", "Burglar", "Guardian", "Hunter" }.Select((n, i) =>
        {
            var r = Modelo<RoleModel>(i + 1, (i + 1) + "_" + n);
            r.NameKey = "ROLE_" + n.ToUpperInvariant(); textos[r.NameKey] = n;
            return r;
        }).ToArray();
        b.Roles[3].RestrictedHeroes = new[] { b.Heroes[2] };

        var ativacao = new EnemyActivationModel { KeyActivation = "ENEMY_ACT_1", KeyAttackFlavor = "ENEMY_FLAVOR_1" };
        var rufiao = Modelo<EnemyModel>(2, "2_Ruffian");
        rufiao.MaxUnitCount = 4;
        rufiao.Costs = new[] { (1, 3), (2, 5), (3, 8), (4, 11) }.Select(c => new CostPerNumber { Num = c.Item1, Cost = c.Item2 }).ToArray();
        rufiao.Activations = new[] { ativacao };
        var wight = Modelo<EnemyModel>(7, "7_Wight");
        wight.MaxUnitCount = 2;
        wight.Costs = new[] { new CostPerNumber { Num = 1, Cost = 6 }, new CostPerNumber { Num = 2, Cost = 11 } };
        wight.Activations = new[] { ativacao };
        b.Enemies = new[] { rufiao, wight };

        var encontros = new (int id, string nome)[] { (100100, "Thieves"), (100101, "Thicket Clue 1"), (100105, "Fort") };
        b.Encounters = encontros.Select(e =>
        {
            var m = Modelo<EncounterModel>(e.id, e.id + "_" + e.nome);
            string caminho = "Encounters_Runtime/" + e.id + "_" + e.nome;
            m.Prefab = new RuntimeGameObject { Path = "Assets/Resources/" + caminho + ".prefab" };
            var go = new GameObject(m.name);
            go.AddComponent<GameNode>().EncounterId = e.id;
            Maquina(go, "Idle", "Clicked");
            Resources.Registrar(caminho, go);
            return m;
        }).ToArray();

        var codigos = Enumerable.Range(100, 30).Select(n => n + "A").Concat(new[] { "206A" })
            .Concat(Enumerable.Range(301, 6).Select(n => n + "A")).ToList();
        b.Tiles = codigos.Select((c, i) =>
        {
            var t = Modelo<TileModel>(i + 1, c);
            t.HashId = int.Parse(c.TrimEnd('A')) * 10 + 1;
            t.TileSet = c.StartsWith("3") ? TileSet.Base_Town : TileSet.Base;
            t.DefaultExploreKeys = new[] { "TILE_" + c + "_EXPLORE" };
            return t;
        }).ToArray();

        var aventura = Modelo<AdventureModel>(101, "1_Bandit Hunt");
        aventura.NameKey = "ADV_1_NAME"; aventura.RestStoryKey = "ADV_1_REST";
        aventura.Prefab = new RuntimeGameObject { Path = "Assets/Resources/Adventures_Runtime/Cam_1/1_Bandit Hunt.prefab" };
        var c1 = Campanha1 = Modelo<CampaignModel>(1, "1_Bones of Arnor");
        c1.TitleKey = "CAMPAIGN_1_TITLE"; c1.AssetBundleCode = "BonesOfArnor"; c1.RequiredProduct = b;
        c1.Adventures = new[] { aventura };
        c1.CutscenePrologue = Modelo<CutsceneModel>(1001, "BonesOfArnor_Prologue");
        c1.CutsceneVictory = Modelo<CutsceneModel>(1002, "BonesOfArnor_Epilogue_Victory");
        c1.CutsceneDefeat = Modelo<CutsceneModel>(1003, "BonesOfArnor_Epilogue_Defeat");
        foreach (var cena in new[] { c1.CutscenePrologue, c1.CutsceneVictory, c1.CutsceneDefeat }) { cena.TextKey = cena.name; cena.NarrationClip = cena.name; }
        PersistentGameObject.Idiomas[1] = new[] { "English", "Portuguese" };

        var globais = PlayMakerGlobals.Instance.Variables;
        if (globais.FindFsmInt("PlayerCount") == null)
            globais.IntVariables = globais.IntVariables.Concat(new[] { new FsmInt("PlayerCount") { Value = 2 } }).ToArray();

        Resources.Registrar("Adventures_Runtime/Cam_1/1_Bandit Hunt", PrefabAventura(aventura, b.Tiles));

        MasterAudio.Playlists["AdventureMusic"] = new[] { "08 Stream", "12 Elvish Woods", "02 Store Menu", "04 The Palantir", "09 Spooky Forest" }
            .Select(n => new AudioClip { name = n }).ToList();

        Database = ScriptableObject.CreateInstance<JIME_Database>();
        Database.name = "JIME_Database";
        Database.Products = new[] { b };
        Database.Campaigns = new[] { c1 };
        Localization.Carregar(textos);
        UserCollectionManager.Initialize(Database);
        return Database;
    }

    /// <summary>A blank texture of one colour: missing art is a placeholder.</summary>
    public static Texture2D Textura(string nome, int w, int h, Color32 cor = default)
    {
        var t = new Texture2D(w, h, TextureFormat.RGBA32, false) { name = nome };
        var px = new Color32[w * h];
        for (int i = 0; i < px.Length; i++) px[i] = cor;
        t.SetPixels32(px);
        return t;
    }

    static PlayMakerFSM Maquina(GameObject go, params string[] estados)
    {
        var pm = go.AddComponent<PlayMakerFSM>();
        var fsm = pm.Fsm;
        fsm.States = estados.Select(n => new FsmState(fsm) { Name = n }).ToArray();
        for (int i = 0; i + 1 < fsm.States.Length; i++)
            fsm.States[i].Transitions = new[] { new FsmTransition { FsmEvent = FsmEvent.GetFsmEvent("NEXT"), ToState = fsm.States[i + 1].Name } };
        fsm.StartState = estados[0];
        return pm;
    }

    static GameObject PrefabAventura(AdventureModel modelo, TileModel[] pecas)
    {
        var go = new GameObject(modelo.name);
        var adv = go.AddComponent<Adventure>();
        adv.Model = modelo;
        Maquina(go, "Start", "Setup", "Play");
        var timer = No(go, "Dudes Timer");
        adv.Timers = new[] { Maquina(timer, "Wait") };

        var mapa = No(go, "Map");
        var mb = mapa.AddComponent<MapBuilder>();
        var balde = No(mapa, "StandardTiles"); balde.tag = "StandardTiles";
        mb.StandardTiles = balde.AddComponent<TileBucket>();
        mb.StandardTiles.Tiles = pecas.Select(p => Peca(balde, p)).ToArray();
        mb.Sections = Enumerable.Range(0, 5).Select(i =>
        {
            var s = No(mapa, "Section_Builder_" + i);
            var sb = s.AddComponent<SectionBuilder>();
            sb.RequiredTiles = new[] { new SectionBuilder.ReservedTile { IsStandard = true, TileCode = pecas[i].name } };
            return sb;
        }).ToArray();

        var custom = No(go, "CustomTiles");
        adv.CustomTiles = custom.AddComponent<TileBucket>();
        var propria = ScriptableObject.CreateInstance<TileModel>();
        propria.name = "C1"; propria.HashId = 9001;
        adv.CustomTiles.Tiles = new[] { Peca(custom, propria) };

        for (int i = 0; i < 5; i++)
        {
            var t = No(go, "Threat_" + (i + 1));
            t.AddComponent<ThreatEvent>().Threshold = 10 * (i + 1);
            Maquina(t, "Wait", "Fire");
        }
        var logica = No(go, "EnemyLogic");
        logica.AddComponent<EnemyLogic>();
        Maquina(logica, "Wait");
        return go;
    }

    static Tile Peca(GameObject pai, TileModel m)
    {
        var go = No(pai, m.name);
        var t = go.AddComponent<Tile>();
        t.Model = m;
        return t;
    }
}
