// Stand-in for the game itself: the host's side that builds the game's plain content, as the
// game's own scenes and data would have it, for the example start, the tests and any try.
// Titulo builds the title screen: the game's singletons, its interface with the message popups
// and the title-screen controller, the game's own texts, and the level loader at the title screen.
using System.Collections.Generic;
using FFG.Common;
using FFG.JIME;
using UnityEngine;

public static partial class Conteudo
{
    /// <summary>The game's own texts that its screens show.</summary>
    public static readonly Dictionary<string, string> TextosDoJogo = new Dictionary<string, string>
    {
        ["UI_CONTINUE"] = "Continue", ["UI_CANCEL"] = "Cancel", ["UI_INTERACT"] = "Interact",
        ["UI_PASS"] = "Pass", ["UI_FAIL"] = "Fail", ["UI_SUCCESS"] = "Success", ["UI_FAILURE"] = "Failure",
        ["UI_DIFFICULTY_NORMAL"] = "Normal", ["UI_DIFFICULTY_HARD"] = "Hard", ["UI_DIFFICULTY_ADVENTURE"] = "Adventure",
        ["UI_NEW_GAME"] = "New Game", ["UI_LOAD_GAME"] = "Load Game", ["UI_OPTIONS"] = "Options",
    };

    public static GameObject Jogo { get; private set; }
    public static UI_Game Interface { get; private set; }

    /// <summary>Removes every object of the running scene, as a scene change would.</summary>
    public static void Limpar()
    {
        foreach (var go in Object.FindObjectsOfType<GameObject>(true))
            if (go != null && go.transform.parent == null) Object.DestroyImmediate(go);
    }

    /// <summary>A named child object under pai.</summary>
    static GameObject No(GameObject pai, string nome)
    {
        var go = NGUITools.AddChild(pai);
        go.name = nome;
        return go;
    }

    static T Filho<T>(GameObject pai, string nome) where T : Component => No(pai, nome).AddComponent<T>();

    /// <summary>Sets a screen's serialized private field, as the scene file does.</summary>
    static void Campo(object alvo, string nome, object valor)
        => alvo.GetType().GetField(nome, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).SetValue(alvo, valor);

    static NGUIAtlas atlasMain;
    /// <summary>The game's main atlas asset, which every screen draws its sprites from.</summary>
    static NGUIAtlas AtlasMain
    {
        get
        {
            if (atlasMain == null)
            {
                atlasMain = ScriptableObject.CreateInstance<NGUIAtlas>();
                atlasMain.name = "Atlas_Main";
                atlasMain.Sprites.AddRange(new[] { "Generic_Color", "Generic_Border_Glow", "Dialog_HeroMenu", "Button_MessageBox", "Button_Main", "Character Screen Arrow v2" });
            }
            return atlasMain;
        }
    }

    /// <summary>The title screen, with the game's singletons and its interface.</summary>
    public static void Titulo()
    {
        Localization.Carregar(TextosDoJogo);
        Jogo = new GameObject("Jogo");
        Jogo.AddComponent<LevelLoader>();
        Jogo.AddComponent<GameData>();
        Jogo.AddComponent<AudioController>();
        Jogo.AddComponent<PersistentGameObject>();
        Jogo.AddComponent<GameController>();
        Jogo.AddComponent<DarkTonic.MasterAudio.PlaylistController>().ControllerName = "PlaylistControllerGame";

        var raiz = new GameObject("UI Root");
        raiz.AddComponent<UIPanel>();
        Interface = Filho<UI_Game>(raiz, "UI_Game");
        var ui = Interface.gameObject;

        var popups = Filho<UIPanel>(ui, "Panel_Popups");
        popups.depth = 50;
        Interface.MessageDialog = Popup(popups.gameObject, "MessageDialog");
        Interface.MessageDialogEnemyActivation = Popup(popups.gameObject, "MessageDialog_EnemyActivation");

        var titulo = Filho<UIPanel>(ui, "Panel_Titlescreen");
        Interface.PanelTitlescreen = titulo.gameObject;
        Interface.TitleScreenController = titulo.gameObject.AddComponent<TitleScreenController>();
        foreach (var chave in new[] { "UI_NEW_GAME", "UI_LOAD_GAME", "UI_OPTIONS" })
        {
            var botao = Filho<UIButton>(titulo.gameObject, "Button_" + chave);
            NGUITools.AddWidgetCollider(botao.gameObject);
            var rotulo = Filho<UILabel>(botao.gameObject, "Label");
            rotulo.text = Localization.Get(chave);
        }
        LevelLoader.CurrentScene = Scene.TITLE_SCREEN;
    }

    static MessagePopup Popup(GameObject pai, string nome)
    {
        var p = Filho<MessagePopup>(pai, nome);
        Filho<UILabel>(p.gameObject, "Label_Message");
        return p;
    }
}
