/*
 * Picks and switches the background track of the game's adventure playlist controller. It uses the
 * tense list when enemies are in play or a tense dialog is open, and the current adventure's calm
 * list otherwise. Ajustar does all the work. It runs once per real-time second from the Laco
 * coroutine that Iniciar starts, and it also runs right away when MensagemAberta or
 * MensagemFechada change the shared count of open tense dialogs. Nothing happens unless Base holds
 * calm tracks for the current adventure. Clips that fail to trigger go into ausentes and are
 * skipped from then on.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using DarkTonic.MasterAudio;
using FFG.Common;
using FFG.JIME;
using HarmonyLib;
using UnityEngine;

namespace JiMEHistorias
{
    // A musica muda conforme a cena: calma por padrao, tensa quando ha
    // inimigos no tabuleiro ou um dialogo tenso aberto.
    //
    // Toca via PlaylistController (nome "PlaylistControllerGame"). Verifica a
    // cada segundo: a faixa atual so e trocada quando a lista escolhida nao a
    // contem, ou quando terminou.
    public static class Musica
    {
        /// <summary>
        /// The same name goes to PlaylistController.InstanceByName and to the MasterAudio playlist
        /// calls, so the lookup and the switching always target one controller.
        /// </summary>
        private const string Controle = "PlaylistControllerGame";

        // Uma faixa: a playlist e o clipe dentro dela.
        public struct Faixa { public string Playlist; public string Clip; public Faixa(string p, string c) { Playlist = p; Clip = c; } }

        public static readonly Faixa[] Calmas = new[]
        {
            new Faixa("AdventureMusic", "08 Stream"),
            new Faixa("AdventureMusic", "12 Elvish Woods"),
            new Faixa("AdventureMusic", "05 Map Overview"),
            new Faixa("AdventureMusic", "02 Store Menu"),
        };

        // Faixas tensas.
        public static readonly Faixa[] Tensas = new[]
        {
            new Faixa("AdventureMusic", "04 The Palantir"),
            new Faixa("AdventureMusic", "09 Spooky Forest"),
            new Faixa("AdventureMusic", "FFG_LotR_NL-Mystery_v1.3"),
        };

        // Clipes que o controle nao achou: lembrados para nao repetir a
        // tentativa todo segundo.
        private static readonly HashSet<string> ausentes = new HashSet<string>();

        // Faixas calmas de cada aventura, pelo id.
        public static readonly Dictionary<int, Faixa[]> Base = new Dictionary<int, Faixa[]>();

        // Dialogos em que a aventura toca a faixa tensa enquanto estao abertos,
        // mesmo sem inimigos no tabuleiro.
        public static readonly HashSet<string> DialogosTensos = new HashSet<string>();

        /// <summary>
        /// One shared generator, used only to shuffle the candidate tracks in Ajustar.
        /// </summary>
        private static readonly System.Random rng = new System.Random();

        // Dialogos tensos abertos agora.
        private static int dialogosAbertos;

        // Uma mensagem abriu ou fechou: recalcula a faixa, se for hora de trocar.
        public static void MensagemAberta(string chave)
        {
            // Only keys listed in DialogosTensos count. Each increment needs a matching
            // MensagemFechada with the same key, or the music stays tense until Ajustar resets the
            // count.
            if (chave == null || !DialogosTensos.Contains(chave)) return;
            dialogosAbertos++;
            try { Ajustar(); }
            catch (System.Exception e) { Plugin.Log.LogWarning("Musica: " + e.Message); }
        }

        public static void MensagemFechada(string chave)
        {
            // The zero guard keeps the count from going negative when a close arrives after
            // Ajustar has already reset it.
            if (chave == null || !DialogosTensos.Contains(chave) || dialogosAbertos <= 0) return;
            dialogosAbertos--;
            try { Ajustar(); }
            catch (System.Exception e) { Plugin.Log.LogWarning("Musica: " + e.Message); }
        }

        private static bool rodando;

        public static void Iniciar()
        {
            // Repeated calls start only one polling loop.
            if (rodando) return;
            rodando = true;
            Plugin.Instancia.StartCoroutine(Laco());
        }

        private static System.Collections.IEnumerator Laco()
        {
            // A real-time wait keeps the check running even when game time is scaled or paused;
            // the same wait object is reused on every pass.
            var espera = new WaitForSecondsRealtime(1f);
            while (true)
            {
                yield return espera;
                // Errors are logged and swallowed inside the loop, because an exception escaping a
                // coroutine step would end the loop for good.
                try { Ajustar(); }
                catch (System.Exception e) { Plugin.Log.LogWarning("Musica: " + e.Message); }
            }
        }

        private static void Ajustar()
        {
            if (!GameController.IsInitialized)
            {
                // Outside a game the count is cleared, so a dialog that never reported closing
                // cannot keep the next adventure tense.
                dialogosAbertos = 0;
                return;
            }
            var adv = GameController.Instance?.CurrentAdventure;
            Faixa[] calmas;
            // Adventures without an entry in Base are left alone, so only the registered
            // adventures get music control; the count is cleared here too.
            if (adv == null || adv.Model == null || !Base.TryGetValue(adv.Model.Id, out calmas))
            {
                dialogosAbertos = 0;
                return;
            }

            // Tensa quando ha inimigos no tabuleiro ou um dialogo tenso aberto.
            var faixas = (adv.EnemiesInPlay != null && adv.EnemiesInPlay.Count > 0)
                      || dialogosAbertos > 0
                ? Tensas : calmas;

            var pl = PlaylistController.InstanceByName(Controle, false);
            // No controller yet: the next tick tries again.
            if (pl == null) return;

            // Outra playlist tocando: nao mexe.
            if (!string.IsNullOrEmpty(pl.PlaylistName) && pl.PlaylistName != "AdventureMusic") return;

            // Nao mexe durante um fade nem com o volume zerado.
            if (pl.IsFading || pl.PlaylistVolume < 0.01f) return;

            string atual = pl.CurrentPlaylistClip != null ? pl.CurrentPlaylistClip.name : null;
            var estado = pl.PlaylistState;
            // Parada, ou tocando com a fonte em silencio: a faixa terminou.
            bool vazia = estado == PlaylistController.PlaylistStates.Stopped
                || (estado == PlaylistController.PlaylistStates.Playing
                    && pl.ActiveAudioSource != null && !pl.ActiveAudioSource.isPlaying);
            // Example: with enemies in play and "09 Spooky Forest" playing, the tense list
            // contains it, so nothing changes. Once the enemies are gone, the calm list lacks it
            // and a calm track is picked.
            if (!vazia && atual != null && faixas.Any(f => f.Clip == atual)) return;

            if (vazia) Plugin.Log.LogInfo("[musica] a faixa " + atual + " terminou e nada tocou em seguida: escolhendo outra");

            // Faixas nao ausentes, a atual por ultimo e o resto sorteado; a que
            // o controle nao achar fica marcada como ausente.
            var ordem = faixas.Where(f => !ausentes.Contains(f.Playlist + "/" + f.Clip))
                              .OrderBy(f => f.Clip == atual ? 1 : 0).ThenBy(_ => rng.Next());
            // The current clip sorts last, so a different track is tried first and the current one
            // only if all others fail. Example: calm list A, B, C with A just ended tries B and C
            // in random order, then A.
            foreach (var f in ordem)
            {
                MasterAudio.ChangePlaylistByName(Controle, f.Playlist, false);
                // TriggerPlaylistClip returns false when the clip can't be played from the
                // playlist just selected; the next candidate is tried.
                if (MasterAudio.TriggerPlaylistClip(Controle, f.Clip))
                {
                    Plugin.Log.LogInfo("[musica] " + (faixas == Tensas ? "tensao" : "base") + ": " + f.Clip + " (antes: " + atual + ")");
                    return;
                }
                // The pair is remembered, so the filter above skips it from now on; if every track
                // ends up marked, the loop finds nothing and the music is left as it is.
                ausentes.Add(f.Playlist + "/" + f.Clip);
                Plugin.Log.LogWarning("Musica: faixa nao encontrada " + f.Playlist + "/" + f.Clip + " (tocando: " + atual + "); tentando outra");
            }
        }
    }
}
