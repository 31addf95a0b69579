// Cloud saves across PCs: save folders of one account kept in step through the cloud server
// replacement (run as a child process on a free loopback port), then the sync's rules.
using System;
using System.IO;
using FFG.JIME;
using UnityEngine;
using Xunit;

namespace JiMEHistorias.Testes
{
    public sealed class SavesNuvemTeste : IDisposable
    {
        readonly string raiz = Ambiente.PastaNova();
        readonly Servidor servidor = new Servidor();

        public SavesNuvemTeste()
        {
            File.WriteAllText(Path.Combine(servidor.Pasta, "contas.txt"), "ana tokA\nbia tokB\n");
        }

        public void Dispose()
        {
            Esperar.Ate(() => !SavesNuvem.Sincronizando);
            SavesNuvem.Usuario = SavesNuvem.Token = null;
            SaveLoadUtility.Pasta = null;
            servidor.Dispose();
            try { Directory.Delete(raiz, true); } catch { }
        }

        string Saves(string pc) => Path.Combine(raiz, pc, "SavedGames");
        string NaNuvem(string conta, string guid) => Path.Combine(servidor.Pasta, "s", "contas", conta, guid, "SavedGameA");

        /// <summary>
        /// The game starting on one PC: its plug-in folder (nuvem.txt, and conta.txt when lines are
        /// given) and save folder, the plug-in loaded and started as past the licence check.
        /// </summary>
        void Pc(string pc, params string[] conta)
        {
            var plugin = Directory.CreateDirectory(Path.Combine(raiz, pc, "plugin")).FullName;
            File.WriteAllText(Path.Combine(plugin, "nuvem.txt"), servidor.Url + "\n" + Servidor.Chave + "\n");
            if (conta.Length > 0) File.WriteAllLines(Path.Combine(plugin, "conta.txt"), conta);
            Ambiente.Iniciar(plugin);
            Ambiente.AplicarPatches();
            SaveLoadUtility.Pasta = Saves(pc);
            SavesNuvem.Iniciar();
        }

        /// <summary>A return to the title screen: the sync, waited for.</summary>
        static void Sincronizar()
        {
            SavesNuvem.Sincronizar();
            Assert.True(Esperar.Ate(() => !SavesNuvem.Sincronizando));
        }

        /// <summary>The game saving its loaded game to a slot; the log tells how the upload ended.</summary>
        static void Salvar(int indice, SerializedGame sg, string registro)
        {
            lock (Ambiente.Log.Linhas) Ambiente.Log.Linhas.Clear();
            var jogo = GameData.Instance;
            jogo.Initialize(sg);
            jogo.CurrentSaveIndex = indice;
            jogo.StartCoroutine(jogo.CoroutineSave(true, false));
            Assert.True(Esperar.Ate(() => Ambiente.Log.Tem(registro)), registro);
        }

        /// <summary>The save list opened, as the game does.</summary>
        static SavedGameController Lista()
        {
            var c = new GameObject("SavedGames").AddComponent<SavedGameController>();
            c.LoadPage();
            return c;
        }

        static void Excluir(SavedGameController lista, int slot)
        {
            lock (Ambiente.Log.Linhas) Ambiente.Log.Linhas.Clear();
            lista.DeleteSlot(lista.Slots[slot]);
            lista.OnDeleteConfirmed();
            Assert.True(Esperar.Ate(() => Ambiente.Log.Tem("excluido na nuvem")));
        }

        static SerializedGame Ler(SaveSlot slot) => IOUtility.ReadJsonFromFile<SerializedGame>(SaveLoadUtility.GetFilePath(slot.SlotIndex, false));

        [Fact]
        public void SaveSegueAContaEntrePcs()
        {
            Pc("pc1", "ana", "tokA");
            var jogo = new SerializedGame { PartyName = "Sociedade", CampaignId = 900 };
            Salvar(0, jogo, "slot 0 enviado");

            // O segundo PC recebe o save na sincronizacao; a lista espera por ela
            Pc("pc2", "ana", "tokA");
            SavesNuvem.Sincronizar();
            var lista = Lista();
            Assert.False(SavesNuvem.Sincronizando);
            var noPc2 = Ler(Assert.Single(lista.Slots));
            Assert.Equal(jogo.SlotGUID, noPc2.SlotGUID);
            Assert.Equal("Sociedade", noPc2.PartyName);

            // Editado no segundo, volta ao primeiro
            Salvar(lista.Slots[0].SlotIndex, noPc2, "enviado");
            Assert.True(noPc2.Timestamp > jogo.Timestamp);
            Pc("pc1");
            Sincronizar();
            lista = Lista();
            Assert.Equal(noPc2.Timestamp, Ler(Assert.Single(lista.Slots)).Timestamp);

            // Excluido no primeiro, sai do segundo
            Excluir(lista, 0);
            Assert.Empty(Lista().Slots);
            Pc("pc2");
            Sincronizar();
            Assert.Empty(Lista().Slots);
            Assert.False(Directory.Exists(Path.Combine(raiz, "pc2", "SavedGames_guardados")));
        }

        [Fact]
        public void SavesDeOutraContaSaemDoPc()
        {
            Pc("pc", "bia", "tokB");
            var editado = new SerializedGame { PartyName = "editado" };
            var intacto = new SerializedGame { PartyName = "intacto" };
            Salvar(0, editado, "slot 0 enviado");
            Salvar(1, intacto, "slot 1 enviado");
            // Jogado de novo sem a nuvem
            editado.Timestamp += 5;
            IOUtility.WriteJsonToFile(SaveLoadUtility.GetFilePath(0, false), editado);

            Pc("pc", "ana", "tokA");
            Sincronizar();
            Assert.Empty(Lista().Slots);
            var guardados = Path.Combine(raiz, "pc", "SavedGames_guardados");
            Assert.Equal(new[] { editado.SlotGUID }, Array.ConvertAll(Directory.GetDirectories(guardados), Path.GetFileName));
            Assert.Contains("\"editado\"", File.ReadAllText(Path.Combine(guardados, editado.SlotGUID, "SavedGameA")));
        }

        [Fact]
        public void SessaoExpiradaFicaNoRegistro()
        {
            Pc("pc", "ana", "tokVencido");
            Sincronizar();
            Assert.True(Ambiente.Log.Tem("a sessao desta conta expirou"));

            // Salvo com a sessao vencida: sobe na sincronizacao seguinte, com o token bom
            var jogo = new SerializedGame();
            Salvar(0, jogo, "falha ao enviar");
            Pc("pc", "ana", "tokA");
            Sincronizar();
            Assert.True(File.Exists(NaNuvem("ana", jogo.SlotGUID)));
        }

        [Fact]
        public void ReivindicarUmaVez()
        {
            // Um save de outra conta copiado para este PC, e um de antes do plug-in
            Pc("outro", "bia", "tokB");
            var daBia = new SerializedGame();
            Salvar(0, daBia, "slot 0 enviado");
            Pc("pc", "ana", "tokA", "reivindicar");
            var antigo = new SerializedGame { SlotGUID = Guid.NewGuid().ToString("N"), Timestamp = 100 };
            IOUtility.WriteJsonToFile(SaveLoadUtility.GetFilePath(0, false), antigo);
            IOUtility.WriteJsonToFile(SaveLoadUtility.GetFilePath(1, false), daBia);

            Sincronizar();
            Assert.True(File.Exists(NaNuvem("ana", antigo.SlotGUID)));
            Assert.True(Ambiente.Log.Tem(daBia.SlotGUID + " pertence a outra conta ou foi excluido"));
            Assert.Equal(2, Lista().Slots.Count);
            Assert.Equal(new[] { "ana", "tokA" }, File.ReadAllLines(Path.Combine(raiz, "pc", "plugin", "conta.txt")));

            // So uma vez: o proximo save sem dono fica de fora (e conta.txt ja nao pede)
            var novo = new SerializedGame { SlotGUID = Guid.NewGuid().ToString("N"), Timestamp = 200 };
            IOUtility.WriteJsonToFile(SaveLoadUtility.GetFilePath(2, false), novo);
            Sincronizar();
            Assert.False(Directory.Exists(Path.GetDirectoryName(NaNuvem("ana", novo.SlotGUID))));
        }

        [Fact]
        public void SaveExcluidoNaNuvemFicaNestePc()
        {
            Pc("pc1", "ana", "tokA");
            Salvar(0, new SerializedGame(), "slot 0 enviado");
            Pc("pc2", "ana", "tokA");
            Sincronizar();
            var jogando = Ler(Lista().Slots[0]);
            Pc("pc1");
            Excluir(Lista(), 0);

            // O segundo PC continua jogando: o servidor recusa (410), o save fica aqui
            Pc("pc2");
            Salvar(0, jogando, "falha ao enviar");
            Assert.True(Ambiente.Log.Tem("410"));
            Assert.False(File.Exists(NaNuvem("ana", jogando.SlotGUID)));
            Sincronizar();
            Assert.Empty(Lista().Slots);
            Assert.True(File.Exists(Path.Combine(raiz, "pc2", "SavedGames_guardados", jogando.SlotGUID, "SavedGameA")));
        }
    }
}
