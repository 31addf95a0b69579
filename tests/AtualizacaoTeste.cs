// The update check against the cloud server: new files beside the plug-in, new texts at once,
// the restart notice over its backdrop; then the error paths the check guards against.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using HarmonyLib;
using JiMEHistorias;
using UnityEngine;
using Xunit;

namespace JiMEHistorias.Testes
{
    /// <summary>
    /// Atualizacao keeps its progress in static fields, so each test first resets them through
    /// Recomecar and then starts a fresh title screen and plug-in.
    /// </summary>
    public class AtualizacaoTeste
    {
        /// <summary>
        /// Traverse on the type reaches Atualizacao's private static fields; setting estado back to
        /// 0 and dispensado back to false keeps a check run by an earlier test from carrying over
        /// into the next.
        /// </summary>
        static void Recomecar()
        {
            Traverse.Create(typeof(Atualizacao)).Field("estado").SetValue(0);
            Traverse.Create(typeof(Atualizacao)).Field("dispensado").SetValue(false);
        }

        [Fact]
        public void BaixaAVersaoNovaEAvisaNaTelaInicial()
        {
            using (var s = new Servidor())
            {
                // The Guid makes the bytes unique to this run, so the comparison with the .novo
                // file can pass only if the file was downloaded in this run.
                byte[] dll = Encoding.UTF8.GetBytes("versao nova do plug-in " + Guid.NewGuid());
                File.WriteAllBytes(Path.Combine(s.Pasta, "m", "JiMEHistorias.dll"), dll);
                // Both keys come from the served text file, so SDA_NOVA is readable only after the
                // downloaded texts are loaded into Localization.
                File.WriteAllText(Path.Combine(s.Pasta, "m", "textos_pt.txt"), "SDA_ATUALIZADA=Versao nova\nSDA_NOVA=Texto novo\n");
                Recomecar();
                string pasta = s.PastaPlugin();
                try
                {
                    Ambiente.Iniciar(pasta);
                    Motor.CarregarCena("Titlescreen");
                    var popup = Conteudo.Interface.MessageDialog;
                    // Esperar.Ate runs frames for up to ten real seconds by default, which gives
                    // the background download time to finish before the notice appears.
                    Assert.True(Esperar.Ate(() => popup.IsShowingMessage));

                    // The new DLL is written beside the plug-in under the name
                    // JiMEHistorias.dll.novo instead of overwriting the running one.
                    Assert.Equal(dll, File.ReadAllBytes(Path.Combine(pasta, "JiMEHistorias.dll.novo")));
                    Assert.Equal("Texto novo", Localization.Get("SDA_NOVA"));
                    Assert.Equal("SDA_ATUALIZADA", popup.Mensagem.Key);
                    Assert.Equal(new[] { "UI_REINICIAR", "UI_DEPOIS" }, popup.Rotulos.Select(r => r.Key));
                    var fundo = GameObject.Find("SdA_FundoAviso");
                    // The check is written with != and == rather than Assert.NotNull, so Unity's
                    // object equality applies and a destroyed backdrop compares as null.
                    Assert.True(fundo != null);

                    popup.Decidir(false);
                    Assert.False(popup.IsShowingMessage);
                    Assert.True(fundo == null);
                }
                finally { Textos.CarregarInicio(); }
            }
        }

        [Fact]
        public void NomeForaDaPastaHashErradoEServidorAusente()
        {
            // Um servidor que lista um nome fora da pasta e entrega a DLL com outro conteudo
            var ouvinte = new HttpListener();
            int porta = Servidor.PortaLivre();
            ouvinte.Prefixes.Add($"http://127.0.0.1:{porta}/");
            ouvinte.Start();
            // The listed hash is the lowercase hex SHA-256 of "esperada", while every path but
            // versao.txt is answered with "outra", so the downloaded DLL can never match it.
            string hash = BitConverter.ToString(SHA256.HashData(Encoding.UTF8.GetBytes("esperada"))).Replace("-", "").ToLowerInvariant();
            new Thread(() =>
            {
                try
                {
                    while (ouvinte.IsListening)
                    {
                        var c = ouvinte.GetContext();
                        // versao.txt holds one "name hash" pair per line; the first name climbs
                        // out of the plug-in folder and must be skipped rather than written one
                        // folder up.
                        byte[] corpo = Encoding.UTF8.GetBytes(c.Request.Url.AbsolutePath == "/m/versao.txt"
                            ? "../fora.txt " + hash + "\nJiMEHistorias.dll " + hash + "\n" : "outra");
                        c.Response.OutputStream.Write(corpo, 0, corpo.Length);
                        c.Response.Close();
                    }
                }
                catch (HttpListenerException) { }
            }) { IsBackground = true }.Start();
            try
            {
                Recomecar();
                string pasta = Ambiente.PastaNova();
                // nuvem.txt gives the server address on its first line and a key on its second.
                File.WriteAllLines(Path.Combine(pasta, "nuvem.txt"), new[] { $"http://127.0.0.1:{porta}", "k" });
                Ambiente.Iniciar(pasta);
                Assert.True(Esperar.Ate(() => Ambiente.Log.Tem("download corrompido: JiMEHistorias.dll")));
                Assert.True(Ambiente.Log.Tem("nome de arquivo ignorado: ../fora.txt"));
                Assert.False(File.Exists(Path.Combine(pasta, "JiMEHistorias.dll.novo")));
                Assert.False(File.Exists(Path.Combine(Path.GetDirectoryName(pasta), "fora.txt")));
            }
            finally { ouvinte.Stop(); }

            // Sem servidor: o plug-in segue rodando
            string sem = Ambiente.PastaNova();
            // No listener is started on this port, so the check fails to connect and the plug-in
            // must log that and keep running.
            File.WriteAllLines(Path.Combine(sem, "nuvem.txt"), new[] { $"http://127.0.0.1:{Servidor.PortaLivre()}", "k" });
            var plugin = Ambiente.Iniciar(sem);
            Assert.True(Esperar.Ate(() => Ambiente.Log.Tem("[atualizacao] nao verificada")));
            // One second of frames passes after the failed check, and the plug-in component must
            // still be active and enabled.
            Motor.Rodar(1f);
            Assert.True(plugin != null && plugin.isActiveAndEnabled);
        }
    }
}
