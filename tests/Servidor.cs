// Test helper: the cloud server replacement run as a child process on a free loopback port, with
// a folder made for the test, and the plug-in folder's nuvem.txt pointing at it.
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;

namespace JiMEHistorias.Testes
{
    public sealed class Servidor : IDisposable
    {
        public const string Chave = "chave-de-teste";
        public readonly string Pasta = Ambiente.PastaNova();
        public readonly int Porta = PortaLivre();
        readonly Process processo;

        public string Url => "http://127.0.0.1:" + Porta;

        public Servidor()
        {
            File.WriteAllText(Path.Combine(Pasta, "chave.txt"), Chave);
            foreach (var d in new[] { "a", "m" }) Directory.CreateDirectory(Path.Combine(Pasta, d));
            string dll = Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "stubs", "ServidorNuvem", "bin", "Debug", "net10.0", "ServidorNuvem.dll");
            processo = Process.Start(new ProcessStartInfo("dotnet", $"\"{dll}\" \"{Pasta}\" {Porta}")
            { RedirectStandardOutput = true, UseShellExecute = false });
            // Pronto quando avisa que ouve: uma conexao durante o Start do HttpListener pode derruba-lo
            var pronto = new System.Threading.ManualResetEventSlim();
            processo.OutputDataReceived += (s, e) => { if (e.Data?.Contains("ouvindo") == true) pronto.Set(); };
            processo.BeginOutputReadLine();
            if (!pronto.Wait(15000)) throw new TimeoutException("o servidor nao abriu a porta " + Porta);
        }

        public static int PortaLivre()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int p = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return p;
        }

        /// <summary>A plug-in folder whose nuvem.txt points at this server.</summary>
        public string PastaPlugin()
        {
            string p = Ambiente.PastaNova();
            File.WriteAllLines(Path.Combine(p, "nuvem.txt"), new[] { Url, Chave });
            return p;
        }

        public void Dispose()
        {
            try { processo.Kill(); processo.WaitForExit(5000); } catch (InvalidOperationException) { }
        }
    }
}
