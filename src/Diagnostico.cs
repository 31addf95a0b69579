/*
 * Harmony patches that only write to the log and never change game state. They log state entries
 * of PlayMaker scripts on mod objects, every map section and tile when a mod adventure begins,
 * section-visibility requests, the start-tile value and the variable it lands in, and the tile
 * variable that exploration reads.
 */
using HarmonyLib;
using HutongGames.PlayMaker;
using FFG.Common;
using FFG.JIME;
using FFG.JIME.Actions;

namespace JiMEHistorias
{
    // Instrumentação de diagnóstico. Nada de gameplay: só escreve no log.
    internal static class Diagnostico
    {
        /// <summary>
        /// An FSM counts as the mod's when either its own object or that object's root has a name
        /// starting with one of the prefixes. A null FSM or one with no GameObject counts as not
        /// the mod's.
        /// </summary>
        private static bool EhDoMod(Fsm fsm)
        {
            UnityEngine.GameObject dono = fsm?.GameObject;
            if (dono == null) return false;
            string raiz = dono.transform.root.name;
            // Os prefixos dos objetos do mod
            foreach (string prefixo in new[] { "SdA", "Festa", "Fuga", "Ponei" })
                if (raiz.StartsWith(prefixo) || dono.name.StartsWith(prefixo)) return true;
            return false;
        }

        [HarmonyPatch(typeof(FsmState), "OnEnter")]
        private static class PatchEstado
        {
            /// <summary>
            /// This postfix runs on every state entry of every FSM, so the filter comes first and
            /// only mod objects are logged, as "object -&gt; state".
            /// </summary>
            private static void Postfix(FsmState __instance)
            {
                if (!EhDoMod(__instance.Fsm)) return;
                Plugin.Log.LogInfo($"[roteiro] {__instance.Fsm.GameObject.name} -> {__instance.Name}");
            }
        }

        // Lista as seções e peças do mapa quando começa uma aventura do mod
        [HarmonyPatch(typeof(Adventure), "BeginAdventure")]
        private static class PatchInicioAventura
        {
            private static void Postfix(Adventure __instance)
            {
                Map mapa = GameController.Instance.GameMap;
                // Nothing is logged unless a map exists, the adventure has a model and its id is
                // in Base.AventurasDoMod. Each section then gets one line listing its tiles'
                // names, hash ids and visibility.
                if (mapa == null || __instance.Model == null || !Base.AventurasDoMod.Contains(__instance.Model.Id)) return;
                foreach (Section secao in mapa.Sections)
                    Plugin.Log.LogInfo($"[mapa] secao {secao.Id}: " + string.Join(", ",
                        System.Linq.Enumerable.Select(secao.Tiles, t => $"{t.name}(hash {t.Model?.HashId}, visivel {t.IsVisible})")));
            }
        }

        // Registra qual seção o roteiro mostra e se ela existe no mapa
        [HarmonyPatch(typeof(SetSectionVisibility), "OnEnter")]
        private static class PatchSecao
        {
            /// <summary>
            /// As a prefix it logs before the section is shown. A null SectionId is printed as -99
            /// and also looked up as -99.
            /// </summary>
            private static void Prefix(SetSectionVisibility __instance)
            {
                Map mapa = GameController.Instance.GameMap;
                int? alvo = __instance.SectionId?.Value;
                Plugin.Log.LogInfo($"[secao] mostrar {(alvo ?? -99)}: encontrada={mapa?.GetSection(alvo ?? -99) != null}");
            }
        }

        // Registra o valor da peça inicial e a variável em que ele foi gravado
        [HarmonyPatch(typeof(GetStartTileId), "OnEnter")]
        private static class PatchPecaInicial
        {
            /// <summary>
            /// As a postfix it sees the value already stored. "mesmaVar" compares by reference
            /// whether the action's target is the FSM's own StartTileId variable, and the line also
            /// lists every int variable name and the data version.
            /// </summary>
            private static void Postfix(GetStartTileId __instance)
            {
                Fsm fsm = __instance.Fsm;
                FsmInt existente = fsm?.Variables?.FindFsmInt("StartTileId");
                Plugin.Log.LogInfo($"[peca inicial] {__instance.storeValue?.Name} = {__instance.storeValue?.Value} | usaVar={__instance.storeValue?.UseVariable} | mesmaVar={existente == (NamedVariable)__instance.storeValue} | local={existente?.Value} | vars=[{string.Join(",", System.Linq.Enumerable.Select(fsm?.Variables?.IntVariables ?? new FsmInt[0], v => v.Name))}] | dataVersion={fsm?.DataVersion}");
            }
        }

        // Vê qual variável de peça a exploração usa e o seu valor
        [HarmonyPatch(typeof(ExploreTile), "OnEnter")]
        private static class PatchExplorar
        {
            /// <summary>
            /// Looks up the FSM variable with the same name as TileId and reports whether it is the
            /// same object the action will read.
            /// </summary>
            private static void Prefix(ExploreTile __instance)
            {
                Plugin.Log.LogInfo($"[explorar] {__instance.Fsm?.GameObject?.name}: {__instance.TileId?.Name} = {__instance.TileId?.Value} | mesmaVar={__instance.Fsm?.Variables?.FindFsmInt(__instance.TileId?.Name ?? "") == (NamedVariable)__instance.TileId}");
            }
        }
    }
}
