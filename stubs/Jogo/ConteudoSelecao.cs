// Stand-in for the game itself: the host's side that adds to the title screen built by Titulo the
// game setup (driven by its menu transitioner) with its campaign and hero selection (one slot per
// hero, each with its portrait and name), a sprite of the game's main atlas and the loading
// screen's texture. Parts already there are kept.
using System.Collections.Generic;
using FFG.JIME;
using UnityEngine;

public static partial class Conteudo
{
    /// <summary>The setup controller of the title screen, with its hero selection.</summary>
    public static GameSetupController SelecaoHerois(int vagas = 12)
    {
        var ui = Interface.gameObject;
        var titulo = Interface.PanelTitlescreen;
        var setup = titulo.GetComponentInChildren<GameSetupController>(true)
            ?? Filho<GameSetupController>(titulo, "Panel_GameSetup");
        (titulo.GetComponent<MenuTransitioner>() ?? titulo.AddComponent<MenuTransitioner>()).GameSetup = setup;
        if (setup.CampaignSelectController == null)
            setup.CampaignSelectController = Filho<CampaignSelectController>(setup.gameObject, "CampaignSelect");
        if (setup.HeroSelectController == null)
        {
            var selecao = setup.HeroSelectController = Filho<HeroSelectController>(setup.gameObject, "HeroSelect");
            var slots = new List<HeroSelectionSlot>();
            for (int i = 0; i < vagas; i++)
            {
                var slot = Filho<HeroSelectionSlot>(selecao.gameObject, "HeroSelectionSlot_" + i);
                slot.HeroPortrait = Filho<UITexture>(slot.gameObject, "Texture_Portrait");
                slot.HeroPortrait.width = 150; slot.HeroPortrait.height = 300; slot.HeroPortrait.depth = 5;
                slot.LabelName = Filho<UILabel>(slot.gameObject, "Label_Name");
                slot.LabelName.height = 30; slot.LabelName.depth = 6;
                slot.Controller = selecao;
                slots.Add(slot);
            }
            Campo(selecao, "HeroSelectionSlots", slots);
        }

        bool temAtlas = false;
        foreach (var s in ui.GetComponentsInChildren<UISprite>(true))
            if (s.atlas == (INGUIAtlas)AtlasMain) temAtlas = true;
        if (!temAtlas) AtlasPrincipal();

        if (Interface.TextureLoadingScreen == null)
        {
            var carregando = Interface.TextureLoadingScreen = Filho<UITexture>(ui, "Texture_LoadingScreen");
            carregando.width = 1920; carregando.height = 1080;
        }
        return setup;
    }
}
