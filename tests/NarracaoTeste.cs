// Cloud media, narration and the official preload, behind the refused licence: the cloud server
// replacement on a free loopback port (its folder made here, with Ogg test data), the plug-in
// loaded through the loader stand-in, its patches applied, and Nuvem and Narracao started as
// Plugin.Awake starts them past the check. Local audio is a short WAV made in code.
using System;
using System.IO;
using System.Linq;
using FFG.JIME;
using FFG.JIME.Actions;
using FFG.Common;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace JiMEHistorias.Testes
{
    /// <summary>
    /// xUnit creates a new instance for each test and disposes it afterwards. The field
    /// initializers capture the narration settings before Iniciar changes them, and Dispose puts
    /// them back.
    /// </summary>
    public class NarracaoTeste : IDisposable
    {
        /// <summary>
        /// The names the server holds, each a copy of the same Ogg. SdA_Msg_NENHUM is not among
        /// them, so it exists nowhere.
        /// </summary>
        static readonly string[] NoServidor = { "SdA_Msg_N1", "SdA_Msg_N2", "SdA_Msg_TESTE_MSG", "SdA_Msg_OA_ADV_1_REST", "SdA_Msg_OA_CAM_1_CUTSCENE_PROLOGUE", "SdA_Msg_OA_Base_ENEMY_ACT_1" };

        /// <summary>The server, once per run, serving a/ with the test Ogg under each name.</summary>
        static readonly Lazy<Servidor> servidor = new Lazy<Servidor>(() =>
        {
            // The same server is shared by every test in the run. It is created on the first
            // servidor.Value and disposed when the process exits.
            var s = new Servidor();
            foreach (var n in NoServidor) File.Copy(Path.Combine(AppContext.BaseDirectory, "../../../dados/curta.ogg"), Path.Combine(s.Pasta, "a", n + ".ogg"));
            AppDomain.CurrentDomain.ProcessExit += (o, e) => s.Dispose();
            return s;
        });

        readonly bool historia = FFGPlayerPrefs.GetBool(Narracao.PrefHistoria, true), jogo = FFGPlayerPrefs.GetBool(Narracao.PrefJogo, true);
        readonly string vezes = FFGPlayerPrefs.GetString(Narracao.PrefVezes, Narracao.VezesSempre), saves = SaveLoadUtility.Pasta;
        string pasta;
        Plugin plugin;

        public void Dispose()
        {
            // Stops narration first so that no clip carries over into the next test.
            Narracao.PararTudo();
            FFGPlayerPrefs.SetBool(Narracao.PrefHistoria, historia);
            FFGPlayerPrefs.SetBool(Narracao.PrefJogo, jogo);
            Narracao.DefinirVezes(vezes);
            SaveLoadUtility.Pasta = saves;
        }

        /// <summary>Plug-in folder pointing at the server, then what Awake does past the licence.</summary>
        void Iniciar(params string[] locais)
        {
            pasta = servidor.Value.PastaPlugin();
            Directory.CreateDirectory(Path.Combine(pasta, "narracao"));
            // Each local file is written into the narracao subfolder as an 800-sample WAV.
            foreach (var n in locais) File.WriteAllBytes(Path.Combine(pasta, "narracao", n), Wav(800));
            plugin = Ambiente.Iniciar(pasta);
            Ambiente.AplicarPatches();
            Nuvem.Iniciar();
            Narracao.IniciarPrecarga();
            Narracao.NovaCena();
            // The preferences are forced on and narration is set to always, so each test starts
            // from the same settings whatever the machine had stored.
            FFGPlayerPrefs.SetBool(Narracao.PrefHistoria, true);
            FFGPlayerPrefs.SetBool(Narracao.PrefJogo, true);
            Narracao.DefinirVezes(Narracao.VezesSempre);
        }

        /// <summary>
        /// Builds a 44-byte header followed by n bytes of 8-bit mono PCM at 8000 Hz. The RIFF size
        /// field is 36+n, so n = 800 gives an 844-byte file that lasts 0.1 second.
        /// </summary>
        static byte[] Wav(int n)
        {
            var d = new byte[44 + n];
            void Escrever(int i, string s) => System.Text.Encoding.ASCII.GetBytes(s).CopyTo(d, i);
            // Copies the low t bytes of BitConverter's output, which is little-endian on the usual
            // platforms, as WAV fields must be.
            void Int(int i, int v, int t) => BitConverter.GetBytes(v).AsSpan(0, t).CopyTo(d.AsSpan(i));
            Escrever(0, "RIFF"); Int(4, 36 + n, 4); Escrever(8, "WAVEfmt "); Int(16, 16, 4); Int(20, 1, 2); Int(22, 1, 2);
            Int(24, 8000, 4); Int(28, 8000, 4); Int(32, 1, 2); Int(34, 8, 2); Escrever(36, "data"); Int(40, n, 4);
            // Samples alternate between ten bytes of 100 and ten bytes of 156, a square wave with
            // a 20-sample period, which is 400 Hz at 8000 Hz.
            for (int i = 44; i < d.Length; i++) d[i] = (byte)(i % 20 < 10 ? 100 : 156);
            return d;
        }

        /// <summary>Frames until the condition holds, bounded in real time (downloads run on real threads).</summary>
        static bool Ate(Func<bool> condicao, double segundos = 20) => Esperar.Ate(condicao, segundos, 0.05f);

        /// <summary>A game of the mod's campaign loaded in that save slot, narrated once per game.</summary>
        static GameData PartidaDoMod(int indice)
        {
            SaveLoadUtility.Pasta = Ambiente.PastaNova();
            var dados = GameData.Instance;
            dados.CurrentSaveIndex = indice;
            // Campaign 900 is the mod's campaign, and the save folder set just above is a new
            // empty one.
            dados.Initialize(new SerializedGame { CampaignId = 900 });
            Narracao.DefinirVezes(Narracao.VezesUma);
            return dados;
        }

        /// <summary>
        /// The clip name on the Narration channel, or null when that channel has no entry or its
        /// clip is null.
        /// </summary>
        static string Tocando => AudioController.Instance.Tocando.TryGetValue("Narration", out var c) ? c?.name : null;

        /// <summary>The game's message action entering its state; true when its narration starts.</summary>
        static bool Mostrar(string chave)
        {
            // Only history entries added after this call count, so a narration that started
            // earlier cannot make the result true. The wait lasts at most 3 seconds.
            var antes = AudioController.Instance.Historico.Count;
            new DisplayMessage { Message = new IA_LocalizationPacket(chave) }.OnEnter();
            return Ate(() => AudioController.Instance.Historico.Skip(antes).Any(h => h.StartsWith("tocou Narration")), 3);
        }

        [Fact]
        public void PrecarregarCarregaEDesmarcarLiberaMenosOQueToca()
        {
            // N2 exists as a local WAV and on the server, N1 only on the server, and NENHUM
            // nowhere.
            Iniciar("SdA_Msg_N2.wav");
            plugin.StartCoroutine(Nuvem.Precarregar(new[] { "SdA_Msg_N1", "SdA_Msg_N2", "SdA_Msg_NENHUM" }));
            Assert.True(Ate(() => Nuvem.AudioPronto("SdA_Msg_N1") != null && Nuvem.AudioPronto("SdA_Msg_N2") != null));
            // The header bytes show where each clip came from: N1 begins with OggS, the downloaded
            // file, and N2 begins with RIFF, so the local file was used.
            Assert.Equal("OggS", System.Text.Encoding.ASCII.GetString(Nuvem.AudioPronto("SdA_Msg_N1").Dados, 0, 4));
            Assert.Equal("RIFF", System.Text.Encoding.ASCII.GetString(Nuvem.AudioPronto("SdA_Msg_N2").Dados, 0, 4));
            Narracao.TocarAvulso("SdA_Msg_N1");
            Assert.True(Ate(() => Tocando == "SdA_Msg_N1"));
            // Precarregar marked its names under sda-capitulo. After unmarking, the playing N1
            // stays loaded while N2 is released.
            Assert.Equal(2, Nuvem.Desmarcar("sda-capitulo"));
            Assert.NotNull(Nuvem.AudioPronto("SdA_Msg_N1"));
            Assert.Null(Nuvem.AudioPronto("SdA_Msg_N2"));
        }

        [Fact]
        public void MensagemNarraParaAoFecharEUmaVezPorPartida()
        {
            Iniciar();
            var dados = PartidaDoMod(1);
            // Saving gives the game a SlotGUID file, and 0.1 second lets the coroutine finish
            // before the message is shown.
            plugin.StartCoroutine(dados.CoroutineSave(false, false));
            Motor.Rodar(0.1f);

            // The key TESTE_MSG is narrated as SdA_Msg_ followed by the key.
            Assert.True(Mostrar("TESTE_MSG"));
            Assert.Equal("SdA_Msg_TESTE_MSG", Tocando);
            Motor.Rodar(0.6f);
            Conteudo.Interface.MessageDialog.Ok();
            Assert.Null(Tocando);
            // Closing the dialog with Ok stops the clip, and the stop is the last entry in the
            // history.
            Assert.Equal("parou Narration SdA_Msg_TESTE_MSG", AudioController.Instance.Historico.Last());

            // Because narration is set to once per game, the second showing is not narrated. The
            // narrated name is stored in narrados/<SlotGUID>.txt.
            Assert.False(Mostrar("TESTE_MSG"));
            Assert.Contains("SdA_Msg_TESTE_MSG", File.ReadAllLines(Path.Combine(pasta, "narrados", dados.SerializedGame.SlotGUID + ".txt")));
        }

        [Fact]
        public void CapituloOficialReservadoAteVoltarAoMenu()
        {
            Iniciar();
            Conteudo.Banco();
            Motor.Rodar(1.2f, 0.1f);
            var save = new SerializedGame { CampaignId = 1, CurrentAdventureId = 101 };
            GameData.Instance.Initialize(save);
            LevelLoader.Instance.TitlescreenToRestScene(save, false);
            // Entering the rest scene of adventure 101 in campaign 1 preloads its clips under the
            // set cap:101.
            Assert.True(Ate(() => Nuvem.DoConjunto("cap:101").Contains("SdA_Msg_OA_ADV_1_REST") && Nuvem.AudioPronto("SdA_Msg_OA_ADV_1_REST") != null));

            // No mapa: o inimigo que entra em jogo reserva as suas ativacoes sob "mapa"
            LevelLoader.Instance.TitlescreenToGame(save, UserCollectionManager.GetAdventure(101, false), false);
            // CurrentAdventure is set to an instance of the Bandit Hunt prefab loaded from
            // Resources, so the spawn action has an adventure to act on.
            GameController.Instance.CurrentAdventure = UnityEngine.Object.Instantiate(Resources.Load<GameObject>("Adventures_Runtime/Cam_1/1_Bandit Hunt")).GetComponent<Adventure>();
            new SpawnEnemyGroup { GroupToSpawn = Conteudo.Basica.Enemies.Single(e => e.name == "2_Ruffian") }.OnEnter();
            Assert.True(Ate(() => Nuvem.DoConjunto("mapa").Contains("SdA_Msg_OA_Base_ENEMY_ACT_1")));
            LevelLoader.Instance.GameToTitlescreen();
            // Returning to the title screen empties both sets and releases the rest clip.
            Assert.True(Ate(() => !Nuvem.DoConjunto("cap:101").Any() && !Nuvem.DoConjunto("mapa").Any()));
            Assert.Null(Nuvem.AudioPronto("SdA_Msg_OA_ADV_1_REST"));
            Assert.True(Ambiente.Log.Tem("[precarga] voltou ao menu"));
        }

        [Fact]
        public void OrdemDosNomesDeAudio()
        {
            Iniciar("SdA_Msg_R1.wav", "SdA_Gen_R1.wav", "SdA_Gen_R2.wav", "SdA_Msg_OF_R1.ogg", "SdA_Msg_OA_Base_R1.ogg",
                "SdA_Msg_R3.wav", "SdA_Msg_OA_Base_R3.ogg", "SdA_Msg_OA_EmberCrown_Prologue.wav", "SdA_Msg_OA_BonesOfArnor_Prologue.wav");
            // AudioDaMensagem is private, so it is called through reflection.
            var m = AccessTools.Method(typeof(Narracao), "AudioDaMensagem");
            string Msg(string k) => (string)m.Invoke(null, new object[] { k });
            // fora da campanha oficial: Msg antes de Gen, sem os compartilhados
            Assert.Equal(new[] { "SdA_Msg_R1", "SdA_Gen_R2", "SdA_Msg_R3" }, new[] { Msg("R1"), Msg("R2"), Msg("R3") });
            GameData.Instance.Initialize(new SerializedGame { CampaignId = 1 });
            // na oficial: OF, depois OA_Base, depois Msg; Gen nunca
            Assert.Equal(new[] { "SdA_Msg_OF_R1", null, "SdA_Msg_OA_Base_R3" }, new[] { Msg("R1"), Msg("R2"), Msg("R3") });

            // The key gets the SdA_Msg_OA_ prefix. A key with no matching audio gives null.
            Assert.Equal("SdA_Msg_OA_EmberCrown_Prologue", NarracaoOficial.AudioDaChave("EmberCrown_Prologue"));
            Assert.Null(NarracaoOficial.AudioDaChave("SdA_Msg_R1"));
            // o nome mapeado (na nuvem) vence o prefixado, e a cena do jogo o recebe
            Assert.Equal("SdA_Msg_OA_CAM_1_CUTSCENE_PROLOGUE", NarracaoOficial.AudioDaChave("BonesOfArnor_Prologue"));
            var cena = PersistentGameObject.Instance;
            // The game's own narration loader, run for that key, receives the clip under the
            // mapped name.
            plugin.StartCoroutine(cena.CoroutineLoadNarrationClip("BonesOfArnor_Prologue"));
            Assert.True(Ate(() => cena.GetNarrationClip("BonesOfArnor_Prologue") != null));
            Assert.Equal("SdA_Msg_OA_CAM_1_CUTSCENE_PROLOGUE", cena.GetNarrationClip("BonesOfArnor_Prologue").name);
        }

        [Fact]
        public void ChaveComAudioTomaAChaveDoInsert()
        {
            Iniciar("SdA_Msg_ATIV_TEXTO.wav", "SdA_Msg_ATIV_LUGAR.wav");
            IA_LocalizationInsert Insert(LocalizationFilterType f, string k, string dado = null)
                => new IA_LocalizationInsert { IsUsed = true, Filter = f, LocalizationKey = k == null ? null : new LocalizationPacket(k), CompressedStringData = dado };
            // The packet's own key has no audio. Of its two inserts, narration takes the key of
            // the LocationAlert_Audio insert.
            var pacote = new IA_LocalizationPacket("ATIV_SEM_AUDIO")
            {
                Inserts = new[] { Insert(LocalizationFilterType.LocationAlert_Text, "ATIV_TEXTO"), Insert(LocalizationFilterType.LocationAlert_Audio, "ATIV_LUGAR") }
            };
            Conteudo.Interface.MessageDialogEnemyActivation.ShowNormalMessage(pacote, default(PopupOptions));
            Assert.True(Ate(() => Tocando == "SdA_Msg_ATIV_LUGAR"));

            var comDado = new IA_LocalizationPacket("P") { Inserts = new[] { Insert(LocalizationFilterType.LocationAlert_Audio, "Q", "C") } };
            // The predicate says which keys have audio. With data set, the insert offers its data
            // C rather than its key Q. The packet key P wins when it has audio, and it is also
            // returned when nothing has audio.
            Assert.Equal("C", NarracaoOficial.ChaveComAudio(comDado, k => k == "C"));
            Assert.Equal("P", NarracaoOficial.ChaveComAudio(comDado, k => k == "P" || k == "C"));
            Assert.Equal("P", NarracaoOficial.ChaveComAudio(comDado, k => false));
        }

        [Fact]
        public void PartidaNovaPassaSuaListaAoGuid()
        {
            Iniciar();
            var dados = PartidaDoMod(2);
            // Before the game is saved, its narrated list lives in narrados/slot2.txt.
            Assert.True(Mostrar("TESTE_MSG"));
            string slot = Path.Combine(pasta, "narrados", "slot2.txt");
            Assert.True(File.Exists(slot));
            plugin.StartCoroutine(dados.CoroutineSave(false, false));
            Motor.Rodar(0.1f);
            Assert.False(Mostrar("TESTE_MSG"));
            // Saving moves the list to the file named by the SlotGUID and deletes slot2.txt, so
            // the message still counts as narrated.
            Assert.False(File.Exists(slot));
            Assert.Contains("SdA_Msg_TESTE_MSG", File.ReadAllLines(Path.Combine(pasta, "narrados", dados.SerializedGame.SlotGUID + ".txt")));
        }

        [Fact]
        public void LimiteDeMemoriaDescartaOMaisAntigoSemUso()
        {
            var nomes = new[] { "SdA_Gen_GRANDE_A", "SdA_Gen_GRANDE_B", "SdA_Gen_GRANDE_C" };
            Iniciar();
            // Each WAV holds 45,000,000 samples, so each file is 45,000,044 bytes. Setting grande
            // to null drops the test's reference to the array.
            var grande = Wav(45_000_000);
            foreach (var n in nomes) File.WriteAllBytes(Path.Combine(pasta, "narracao", n + ".wav"), grande);
            grande = null;
            try
            {
                Narracao.TocarAvulso(nomes[0]);
                Assert.True(Ate(() => Tocando == nomes[0]));
                foreach (var n in nomes.Skip(1))
                {
                    // B and C load after A, so B is the oldest clip not in use when the limit is
                    // passed.
                    plugin.StartCoroutine(Nuvem.CarregarAudio(n));
                    Assert.True(Ate(() => Nuvem.AudioPronto(n) != null));
                }
                // 135 MB passam do limite: o que toca fica, o mais antigo sem uso sai
                Assert.NotNull(Nuvem.AudioPronto(nomes[0]));
                Assert.Null(Nuvem.AudioPronto(nomes[1]));
                Assert.NotNull(Nuvem.AudioPronto(nomes[2]));
            }
            finally
            {
                Narracao.PararTudo();
                // Marking and then unmarking all three under teste releases them. The large files
                // are then deleted from the folder.
                Nuvem.Marcar("teste", nomes);
                Nuvem.Desmarcar("teste");
                Directory.Delete(Path.Combine(pasta, "narracao"), true);
            }
        }
    }
}
