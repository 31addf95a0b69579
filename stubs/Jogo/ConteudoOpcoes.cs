// Stand-in for the game itself: the host's side that builds three more screens of the game's
// interface, as its scene has them, for the tests and any try. Opcoes builds the options page (a
// window with its panel and the grid of option rows: font size with its popup list, voice-over,
// and a two-column row with the classic battleboard switch); Dificuldade builds the campaign
// difficulty selection with its three cards (tween, slider, effects, click areas and renderers
// with a quad mesh and a blank placeholder texture); DialogoInimigo builds the enemy info dialog
// with its health bars. Every builder hangs its screen under the game's UI_Game.
using FFG.JIME;
using UnityEngine;

public static partial class Conteudo
{
    /// <summary>The options page, hidden until the game shows it.</summary>
    public static UIOptionsPage Opcoes()
    {
        var painel = Filho<UIPanel>(Interface.gameObject, "Panel_Options");
        painel.depth = 20;
        var pagina = painel.gameObject.AddComponent<UIOptionsPage>();
        var janela = Filho<UISprite>(painel.gameObject, "Window");
        janela.width = 900; janela.height = 420;
        var grade = Filho<UIGrid>(janela.gameObject, "Grid_AllOptions");
        grade.transform.localPosition = new Vector3(0f, 120f, 0f);

        var fonte = No(grade.gameObject, "Row_FontSize");
        Paginas.Rotulo(fonte, "Label_Title", -250f, "UI_OPTIONS_FONT_SIZE");
        var popup = Filho<FFG_UIPopupList>(fonte, "Popup_FontSize");
        popup.transform.localPosition = new Vector3(150f, 0f, 0f);
        var fundo = popup.gameObject.AddComponent<UISprite>();
        fundo.width = 240; fundo.height = 44;
        NGUITools.AddWidgetCollider(popup.gameObject);
        popup.items.AddRange(new[] { "Small", "Medium", "Large" });
        popup.value = "Medium";
        popup.gameObject.AddComponent<UIButton>().onClick.Add(new EventDelegate(popup, "Show"));
        var valor = Filho<UILabel>(popup.gameObject, "Label_Value");
        valor.width = 200; valor.height = 40; valor.text = popup.value;

        var voz = No(grade.gameObject, "Row_Voiceover");
        Paginas.Rotulo(voz, "Label_Title", -250f, "UI_OPTIONS_VOICEOVER");
        var toggleVoz = Paginas.Interruptor(voz, "Toggle_Voiceover", 150f);

        var tabuleiro = No(grade.gameObject, "Row_Board");
        Paginas.Rotulo(tabuleiro, "Label_ClassicBattleboard", -300f, "UI_OPTIONS_CLASSIC_BATTLEBOARD");
        var classico = Paginas.Interruptor(tabuleiro, "Toggle_ClassicBattleboard", -80f);
        Paginas.Rotulo(tabuleiro, "Label_Hints", 120f, "UI_OPTIONS_HINTS");
        Paginas.Interruptor(tabuleiro, "Toggle_Hints", 330f);

        Campo(pagina, "GridAllOptions", grade);
        Campo(pagina, "PopupFontSize", popup);
        Campo(pagina, "LabelSelectedFontSize", valor);
        Campo(pagina, "ToggleVoiceover", toggleVoz);
        Campo(pagina, "ToggleClassicBattleboard", classico);
        painel.gameObject.SetActive(false);
        return pagina;
    }

    /// <summary>The campaign difficulty selection with its Normal, Hard and Adventure cards, hidden
    /// until the game shows it.</summary>
    public static CampaignDifficultySelection Dificuldade()
    {
        var painel = Filho<UIPanel>(Interface.gameObject, "Panel_DifficultySelection");
        var tela = painel.gameObject.AddComponent<CampaignDifficultySelection>();
        var cards = No(painel.gameObject, "Cards");
        tela.NormalDiff = Paginas.Card(tela, cards, "NormalDiff", GameDifficulty.Normal, -200f, new Color32(50, 90, 60, 255), "SelectNormal");
        tela.HardDiff = Paginas.Card(tela, cards, "HardDiff", GameDifficulty.Hard, 200f, new Color32(170, 30, 30, 255), "SelectHard", "FlameSword", "FlameWhip");
        tela.AdventureDiff = Paginas.Card(tela, cards, "AdventureDiff", GameDifficulty.Adventure, 0f, new Color32(50, 60, 100, 255), "SelectAdventure");
        tela.AdventureDiff.transform.localPosition = tela.AdventureDiff.GetComponent<TweenPosition>().to = new Vector3(0f, -400f, 0f);
        tela.LabelDifficulty = Filho<UILabel>(painel.gameObject, "Label_Difficulty");
        tela.LabelDescription = Filho<UILabel>(painel.gameObject, "Label_Description");
        var continuar = Filho<UIButton>(painel.gameObject, "ButtonContinue");
        continuar.isEnabled = false;
        NGUITools.AddWidgetCollider(continuar.gameObject);
        tela.ButtonContinue = continuar.gameObject;
        painel.gameObject.SetActive(false);
        return tela;
    }

    /// <summary>The enemy info dialog with one health bar per unit a group can have.</summary>
    public static EnemyInfoDialog DialogoInimigo(int barras = 3)
    {
        var dialogo = Filho<EnemyInfoDialog>(Interface.gameObject, "EnemyInfoDialog");
        var lista = new EnemyHealthBar[barras];
        for (int i = 0; i < barras; i++)
        {
            var b = lista[i] = Filho<EnemyHealthBar>(dialogo.gameObject, "HealthBar_" + i);
            b.LabelHealth = Filho<UILabel>(b.gameObject, "Label_Health");
            b.LabelArmor = Filho<UILabel>(b.gameObject, "Label_Armor");
            b.LabelSorcery = Filho<UILabel>(b.gameObject, "Label_Sorcery");
            b.SpriteHealthValue = Filho<UISprite>(b.gameObject, "Sprite_Health");
            b.SpriteArmorValue = Filho<UISprite>(b.gameObject, "Sprite_Armor");
            b.SpriteSorceryValue = Filho<UISprite>(b.gameObject, "Sprite_Sorcery");
            b.SpriteLethalValue = Filho<UISprite>(b.gameObject, "Sprite_Lethal");
            b.SpriteSkullIcon = Filho<UISprite>(b.gameObject, "Sprite_Skull");
            b.GridTicks = Filho<UIGrid>(b.gameObject, "Grid_Ticks");
        }
        Campo(dialogo, "_healthBars", lista);
        return dialogo;
    }

    /// <summary>The pieces these screens are made of.</summary>
    static class Paginas
    {
        internal static UILabel Rotulo(GameObject linha, string nome, float x, string chave)
        {
            var l = Filho<UILabel>(linha, nome);
            l.transform.localPosition = new Vector3(x, 0f, 0f);
            l.width = 200; l.height = 40;
            l.gameObject.AddComponent<UILocalize>().key = chave;
            return l;
        }

        internal static UIToggle Interruptor(GameObject linha, string nome, float x)
        {
            var t = Filho<UIToggle>(linha, nome);
            t.transform.localPosition = new Vector3(x, 0f, 0f);
            var caixa = t.gameObject.AddComponent<UISprite>();
            caixa.width = 40; caixa.height = 40;
            NGUITools.AddWidgetCollider(t.gameObject);
            return t;
        }

        /// <summary>A renderer drawing a texture on a unit quad, as the card's art planes do.</summary>
        internal static MeshRenderer Plano(GameObject pai, string nome, Texture2D tex)
        {
            var go = No(pai, nome);
            go.AddComponent<MeshFilter>().sharedMesh = new Mesh
            {
                name = "Quad",
                vertices = new[] { new Vector3(-0.5f, -0.5f, 0f), new Vector3(-0.5f, 0.5f, 0f), new Vector3(0.5f, 0.5f, 0f), new Vector3(0.5f, -0.5f, 0f) },
                uv = new[] { new Vector2(0, 0), new Vector2(0, 1), new Vector2(1, 1), new Vector2(1, 0) },
                triangles = new[] { 0, 1, 2, 0, 2, 3 },
            };
            var r = go.AddComponent<MeshRenderer>();
            r.sharedMaterial = new Material(Shader.Find("Unlit/Transparent")) { name = nome, mainTexture = tex };
            return r;
        }

        /// <summary>A difficulty card: it slides in to x and its click selects it on the screen.</summary>
        internal static DifficultyToggle Card(CampaignDifficultySelection tela, GameObject pai, string nome,
            GameDifficulty dificuldade, float x, Color32 cor, string selecionar, params string[] chamas)
        {
            var go = No(pai, nome);
            go.transform.localPosition = new Vector3(x, 0f, 0f);
            var card = go.AddComponent<DifficultyToggle>();
            card.Difficulty = dificuldade;
            var tw = go.AddComponent<TweenPosition>();
            tw.from = new Vector3(x, -700f, 0f);
            tw.to = new Vector3(x, 0f, 0f);
            card.Slider = go.AddComponent<SlidingElement>();
            var area = go.AddComponent<UIWidget>();
            area.width = 300; area.height = 460;
            NGUITools.AddWidgetCollider(go);
            go.AddComponent<UIButton>().onClick.Add(new EventDelegate(tela, selecionar));

            string arte = nome.Replace("Diff", "").ToLowerInvariant();
            Plano(go, "BG", Textura("card_" + arte, 64, 80, cor)).transform.localScale = new Vector3(300f, 375f, 1f);
            Plano(go, "Glow", Textura("glow_" + arte, 16, 16, new Color32(255, 200, 120, 160))).transform.localScale = new Vector3(320f, 400f, 1f);
            var rotulo = Filho<UILabel>(go, "Label_Name");
            rotulo.gameObject.AddComponent<UILocalize>().key = "UI_DIFFICULTY_" + dificuldade.ToString().ToUpperInvariant();
            rotulo.transform.localPosition = new Vector3(0f, -180f, 0f);
            NGUITools.AddWidgetCollider(rotulo.gameObject);
            rotulo.gameObject.AddComponent<UIEventTrigger>().onClick.Add(new EventDelegate(tela, selecionar));

            card.EffectsParent = No(go, "Effects");
            foreach (var chama in chamas) Plano(card.EffectsParent, chama, Textura(chama.ToLowerInvariant(), 16, 32, new Color32(255, 140, 40, 255)));
            card.EffectsParent.SetActive(false);
            go.SetActive(false);
            return card;
        }
    }
}
