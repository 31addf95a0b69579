// The music that follows the board in a chapter of the campaign.
using System;
using System.Linq;
using DarkTonic.MasterAudio;
using FFG.JIME;
using HarmonyLib;
using JiMEHistorias;
using UnityEngine;
using Xunit;

namespace JiMEHistorias.Testes
{
    /// <summary>
    /// Checks that the track follows whether enemies are in play or a message is open, and that a
    /// missing track is skipped and logged once.
    /// </summary>
    public class MusicaTeste
    {
        [Fact]
        public void CalmaTensaEFaixaAusente()
        {
            Ambiente.Iniciar();
            Ambiente.AplicarPatches();
            Conteudo.Banco();
            // O laco da musica vive no plug-in: com um plug-in novo, Criar ja rodou antes
            Traverse.Create(typeof(Musica)).Field("rodando").SetValue(false);
            Musica.Iniciar();
            var adv = new GameObject("SdA1").AddComponent<Adventure>();
            // The adventure id 90001 is also the key into Musica.Base that is replaced further
            // down.
            adv.Model = UserCollectionManager.GetAdventure(90001, false);
            GameController.Instance.CurrentAdventure = adv;
            var pl = PlaylistController.InstanceByName("PlaylistControllerGame");
            // Returns the name of the clip now set on the game playlist, or null when there is
            // none.
            string Atual() => pl.CurrentPlaylistClip?.name;

            // 1.5 seconds of frames give the music loop time to choose a track.
            Motor.Rodar(1.5f);
            Assert.Contains(Atual(), Musica.Calmas.Select(f => f.Clip));

            var inimigo = new GameObject("Ruffian").AddComponent<EnemyGroup>();
            // Adding one enemy to EnemiesInPlay is enough to switch to a tense track, and clearing
            // the list switches back.
            adv.EnemiesInPlay.Add(inimigo);
            Motor.Rodar(1.5f);
            Assert.Contains(Atual(), Musica.Tensas.Select(f => f.Clip));
            adv.EnemiesInPlay.Clear();
            Motor.Rodar(1.5f);
            Assert.Contains(Atual(), Musica.Calmas.Select(f => f.Clip));

            // Opening the message switches the track at once, with no frames run, and closing it
            // switches back.
            Musica.MensagemAberta("SDA1_AMEACA_4");
            Assert.Contains(Atual(), Musica.Tensas.Select(f => f.Clip));
            Musica.MensagemFechada("SDA1_AMEACA_4");
            Assert.Contains(Atual(), Musica.Calmas.Select(f => f.Clip));

            // Faixa que a playlist nao tem: pulada, e nao tentada de novo
            string ausente = "Ausente " + Guid.NewGuid().ToString("N");
            try
            {
                // The list has the missing name first, then the clip already playing, so the loop
                // has a track it can fall back to.
                Musica.Base[90001] = new[] { new Musica.Faixa("AdventureMusic", ausente), new Musica.Faixa("AdventureMusic", Atual()) };
                // Marking the source as stopped makes the loop pick the next track. It is done
                // twice, so the missing name comes up again, yet the log holds only one line for
                // it.
                pl.ActiveAudioSource.isPlaying = false;
                Motor.Rodar(1.5f);
                pl.ActiveAudioSource.isPlaying = false;
                Motor.Rodar(1.5f);
                Assert.Equal(1, Ambiente.Log.Linhas.Count(l => l.Contains("faixa nao encontrada AdventureMusic/" + ausente)));
                Assert.NotEqual(ausente, Atual());
            }
            finally { Musica.Base[90001] = Musica.Calmas; }
        }
    }
}
