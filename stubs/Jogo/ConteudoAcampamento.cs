// Stand-in for the game itself: the host's side that builds the camp (rest) screen of UI_Game, as
// the game's scene has it: the hero cards (portrait, collider, XP widget, role and name labels),
// the camp's buttons, the role-selection panel with its title and its back and embark buttons,
// the story label in the Garamond font, and sprites drawn from the main atlas.
using FFG.JIME;
using UnityEngine;

public static partial class Conteudo
{
    /// <summary>The camp screen under UI_Game, with four hero cards; Titulo must have run.</summary>
    public static UIRestScene Acampamento()
    {
        var tela = Filho<UIRestScene>(Interface.gameObject, "Panel_RestScene");
        tela.gameObject.AddComponent<UIPanel>();
        tela.gameObject.layer = 5;
        Interface.PanelRestScene = tela;

        var principal = No(tela.gameObject, "Panel_Main");
        BotaoDoAcampamento(No(principal, "Table_Buttons"), "Button_SaveQuit", "UI_SAVE_QUIT");
        BotaoDoAcampamento(principal.transform.Find("Table_Buttons").gameObject, "Button_Continue", "UI_CONTINUE");
        BotaoDoAcampamento(No(principal, "Grid_Equipment"), "Button_Inventory", "UI_INVENTORY");
        BotaoDoAcampamento(principal, "Button_Epilogue", "UI_EPILOGUE");
        BotaoDoAcampamento(tela.gameObject, "Sprite_Options", "UI_OPTIONS");

        var historia = Filho<UILabel>(principal, "Label_Story");
        historia.trueTypeFont = new Font { name = "EBGaramond-Regular" };

        var herois = No(tela.gameObject, "Panel_Heroes");
        var grade = No(herois, "Grid_Heroes");
        tela.HeroViews = new RestHeroView[4];
        for (int i = 0; i < 4; i++)
        {
            var v = Filho<RestHeroView>(grade, "HeroView_" + i);
            v.transform.localPosition = new Vector3(-390f + 260f * i, 60f, 0f);
            var retrato = v.gameObject.AddComponent<UITexture>();
            retrato.width = 200; retrato.height = 280;
            NGUITools.AddWidgetCollider(v.gameObject);
            Filho<UIWidget>(v.gameObject, "Widget_XP");
            Filho<UILabel>(v.gameObject, "Label_Role").gameObject.AddComponent<UILocalize>();
            Filho<UILabel>(v.gameObject, "Label_HeroName");
            tela.HeroViews[i] = v;
        }

        var papeis = No(herois, "Panel_RoleSelection");
        Filho<UILabel>(papeis, "Label_Title").gameObject.AddComponent<UILocalize>().key = "UI_SELECT_ROLE";
        BotaoDoAcampamento(papeis, "Button_Back", "UI_BACK").SetAnchor(tela.transform);
        BotaoDoAcampamento(papeis, "Button_Embark", "UI_EMBARK").SetAnchor(tela.transform);
        papeis.SetActive(false);
        return tela;
    }

    /// <summary>A menu button: its sprite from the atlas, a collider and a translated label.</summary>
    static UISprite BotaoDoAcampamento(GameObject pai, string nome, string chave)
    {
        var fundo = Filho<UISprite>(pai, nome);
        fundo.atlas = AtlasMain;
        fundo.spriteName = "Button_Main";
        fundo.width = 240; fundo.height = 64;
        fundo.gameObject.AddComponent<UIButton>();
        NGUITools.AddWidgetCollider(fundo.gameObject);
        var rotulo = Filho<UILabel>(fundo.gameObject, "Label");
        rotulo.gameObject.AddComponent<UILocalize>().key = chave;
        return fundo;
    }
}
