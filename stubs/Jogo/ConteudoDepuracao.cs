// Stand-in for the game itself: plain pieces of its interface that the debug channel's commands
// reach, as the game's screens have them: a button with its label, a text field, and a sprite of
// the main atlas under UI_Game.
using UnityEngine;

public static partial class Conteudo
{
    /// <summary>A button under pai: a collider that takes the clicks and a label child with the text.</summary>
    public static UIButton Botao(GameObject pai, string nome, string texto)
    {
        var botao = Filho<UIButton>(pai, nome);
        Filho<UILabel>(botao.gameObject, "Label").text = texto;
        NGUITools.AddWidgetCollider(botao.gameObject);
        return botao;
    }

    /// <summary>A text field under pai.</summary>
    public static UIInput Campo(GameObject pai, string nome) => Filho<UIInput>(pai, nome);

    /// <summary>A sprite of the game's main atlas under UI_Game.</summary>
    public static UISprite AtlasPrincipal()
    {
        var s = Filho<UISprite>(Interface.gameObject, "Sprite_Fundo");
        s.atlas = AtlasMain;
        s.spriteName = "Generic_Color";
        return s;
    }
}
