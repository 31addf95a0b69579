/*
 * The hero swap itself, behind the camp window of TelaTroca. Trocar rewrites one entry of the
 * loaded game's serialized party: the hero at a position becomes another hero in a chosen role,
 * keeping the fallen hero's experience and title. It throws when the swap can't be made, and leaves
 * saving and rebuilding the camp to the caller. AbrirTeste starts the swap flow from the debug
 * channel. Plugin adds the component outside the official edition; it does no per-frame work.
 */
using System;
using FFG.JIME;
using UnityEngine;

namespace JiMEHistorias
{
    /// <summary>
    /// Troca de herói caído: a ficha serializada do grupo passa a ser a do substituto.
    /// </summary>
    public class TrocaHeroi : MonoBehaviour
    {
        /// <summary>Comando "troca" da depuração: abre o teste da troca no acampamento.</summary>
        public static void AbrirTeste()
        {
            Plugin.Log.LogInfo("[troca] teste pedido pela depuracao");
            TelaTroca.IniciarTeste();
        }

        /// <summary>
        /// All the experience the hero earned, as its serialized record keeps it; 0 without a
        /// record.
        /// </summary>
        public static int ExperienciaTotal(SerializedHero heroi)
        {
            return heroi != null ? heroi.Experience : 0;
        }

        /// <summary>
        /// The hero at posicao in the serialized party becomes novo in role papel, with a fresh
        /// record that carries only the fallen hero's experience and title. Throws without a
        /// loaded game or with a position outside the party, leaving the party unchanged.
        /// </summary>
        public static void Trocar(int posicao, HeroModel novo, RoleModel papel)
        {
            SerializedGame save = GameData.Game?.SerializedGame;
            if (save == null || save.HeroInfo == null)
                throw new InvalidOperationException("nenhuma partida carregada");
            if (posicao < 0 || posicao >= save.HeroInfo.Length)
                throw new ArgumentOutOfRangeException(nameof(posicao), posicao, "fora do grupo de " + save.HeroInfo.Length);

            SerializedHero caido = save.HeroInfo[posicao];

            // Só a experiência e o título passam ao substituto; o resto é dele.
            SerializedHero substituto = new SerializedHero
            {
                Id = novo.Id,
                RoleId = papel.Id,
                TitleId = caido.TitleId,
                Experience = ExperienciaTotal(caido),
            };
            save.HeroInfo[posicao] = substituto;
            Plugin.Log.LogInfo($"[troca] posição {posicao}: herói {caido.Id} -> {novo.name} (papel {papel.Id}), " +
                $"{substituto.Experience} EXP, título {substituto.TitleId}");
        }
    }
}
