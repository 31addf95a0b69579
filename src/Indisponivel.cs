/*
 * Greys out and blocks heroes per campaign. Mensagem reads the campaign id from the title-screen
 * setup and maps a substring of the hero's asset name to a message key. After each selection slot
 * is shown, Aplicar swaps in a grey portrait, dims the name and adds a band, or reverts all of it
 * when the hero is no longer blocked. A click on a blocked slot is swallowed, and a one-button
 * popup with the message is shown instead.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using FFG.Common;
using FFG.JIME;

namespace JiMEHistorias
{
    public static class Indisponivel
    {
        // por campanha: parte do nome do herói -> chave da mensagem de bloqueio
        static readonly Dictionary<int, Dictionary<string, string>> bloqueios =
            new Dictionary<int, Dictionary<string, string>>
            {
                [Herois.IdGaladriel] = new Dictionary<string, string> {
                    ["Balin"] = "SDA_INDISP_BALIN"
                }
            };

        /// <summary>
        /// Any missing link in the chain gives -1, which has no entry, so nothing is blocked.
        /// </summary>
        static int Campanha()
        {
            return SingletonBehaviour<UI_Game>.Instance?.PanelTitlescreen
                ?.GetComponentInChildren<GameSetupController>(true)?.DataModel?.CampaignId ?? -1;
        }

        public static string Mensagem(HeroModel h)
        {
            if (h == null || !bloqueios.TryGetValue(Campanha(), out var mapa)) return null;
            // The first matching rule in dictionary order wins; null means the hero is allowed.
            foreach (var regra in mapa)
                if (h.name.Contains(regra.Key)) return regra.Value;
            return null;
        }

        /// <summary>
        /// Each blocked portrait is converted only once. A cached texture that was destroyed
        /// compares equal to null in Unity and is rebuilt.
        /// </summary>
        static readonly Dictionary<HeroModel, Texture> cinzas = new Dictionary<HeroModel, Texture>();

        [HarmonyPatch(typeof(HeroSelectionSlot), "Show")]
        static class PatchMostrar
        {
            static void Postfix(HeroSelectionSlot __instance) { Aplicar(__instance); }
        }

        [HarmonyPatch(typeof(HeroSelectController), "OnSelectionSlotSelected")]
        static class PatchClique
        {
            /// <summary>
            /// Returning false skips the game's selection handling, so a blocked hero is never
            /// selected; while a popup is already showing, the click is ignored.
            /// </summary>
            static bool Prefix(HeroSelectionSlot newHero)
            {
                string msg = Mensagem(newHero?.Model);
                if (msg == null) return true;

                var ui = SingletonBehaviour<UI_Game>.Instance;
                var popup = ui.MessageDialogTutorialTitlesceen ?? ui.MessageDialogInterrupt ?? ui.MessageDialog;
                if (popup == null || popup.IsShowingMessage) return false;

                // fundo is assigned after the popup opens but read only inside the choice
                // callback, which runs later, so the callback sees the value from Escurecer.
                GameObject fundo = null;
                var continuar = new MessageChoiceItem { Localization = new LocalizationPacket("UI_CONTINUE"), Requirement = new HutongGames.PlayMaker.FsmBool() };
                var vazio = new MessageChoiceItem { Localization = new LocalizationPacket(""), Requirement = new HutongGames.PlayMaker.FsmBool() };
                popup.ShowMultipleChoiceMessage(
                    new LocalizationPacket(msg),
                    default(PopupOptions),
                    new[] { continuar }, vazio,
                    item => { Atualizacao.Clarear(fundo, popup); popup.Close(); }, null);
                fundo = Atualizacao.Escurecer(popup);
                Plugin.Log.LogInfo($"[indisponivel] {newHero.Model.name} bloqueado nesta campanha");

                return false;
            }
        }

        // retrato escurecido e faixa "Indisponível" sobre ele
        static void Aplicar(HeroSelectionSlot slot)
        {
            var modelo = slot.Model;
            if (modelo == null) return;
            // Aplicar runs on every Show, so this marker child decides whether the band is added,
            // kept or removed and whether the portrait is restored.
            var old = slot.HeroPortrait.transform.Find("SdA_Indisponivel");
            if (Mensagem(modelo) == null)
            {
                if (old != null)
                {
                    UnityEngine.Object.Destroy(old.gameObject);
                    slot.HeroPortrait.mainTexture = modelo.Portrait.Asset;
                    slot.LabelName.color = Color.white;
                }
                return;
            }
            if (!cinzas.TryGetValue(modelo, out var cinza) || cinza == null)
                cinzas[modelo] = cinza = TelaTroca.Cinza(modelo.Portrait.Asset);
            slot.HeroPortrait.mainTexture = cinza;
            slot.LabelName.color = new Color(0.72f, 0.69f, 0.64f);

            if (old != null) return;
            var pai = slot.HeroPortrait;
            var go = NGUITools.AddChild(pai.gameObject);
            go.name = "SdA_Indisponivel";
            var faixa = go.AddComponent<UISprite>();
            faixa.atlas = SingletonBehaviour<UI_Game>.Instance.GetComponentsInChildren<UISprite>(true)
                .Select(s => s.atlas).First(a => a != null && (
                    (a as UnityEngine.Object)?.name == "Atlas_Main"));
            faixa.spriteName = "Generic_Color";
            faixa.type = UIBasicSprite.Type.Simple;
            faixa.width = pai.width;
            // The band is 1.9 times the label's height, spans the full portrait width and sits 12%
            // of the portrait height below its center; depths +2 and +3 keep the band and the text
            // above the portrait.
            faixa.height = Mathf.RoundToInt(slot.LabelName.height * 1.9f);
            faixa.color = new Color(0.10f, 0.09f, 0.08f, 0.88f);
            faixa.depth = pai.depth + 2;
            go.transform.localPosition = new Vector3(0, -pai.height * 0.12f, 0);
            var lab = UnityEngine.Object.Instantiate(slot.LabelName.gameObject, go.transform);
            // a cópia do nome perde a localização e os componentes LabelC*,
            // para o texto da faixa não ser trocado
            foreach (var comp in lab.GetComponents<MonoBehaviour>())
            {
                if (comp == null) continue;
                var nome = comp.GetType().Name;
                if (nome.Contains("Locali") || nome.StartsWith("LabelC"))
                    UnityEngine.Object.Destroy(comp);
            }
            // Children of the copied label are removed so the copy keeps only its own UILabel.
            for (int i = lab.transform.childCount - 1; i >= 0; --i)
                UnityEngine.Object.Destroy(lab.transform.GetChild(i).gameObject);
            var txt = lab.GetComponent<UILabel>();
            txt.transform.localPosition = Vector3.zero;
            txt.transform.localScale = Vector3.one;
            txt.text = Textos.Texto("SDA_INDISPONIVEL");
            txt.color = new Color(0.85f, 0.82f, 0.76f);
            txt.depth = pai.depth + 3;
            txt.overflowMethod = UILabel.Overflow.ShrinkContent;
            // Shrinking the content with a 10-pixel margin keeps the text inside the band.
            txt.width = pai.width - 10;
        }
    }
}
