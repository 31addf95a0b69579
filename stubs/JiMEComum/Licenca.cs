// Stand-in for the maker's licence client and its licence server. No server can be reached from
// here, so every check ends refused: the plug-in's licence gate stays shut. No key, setting, file
// or date makes it accept.
using System;
using System.Collections;
using System.Net;

namespace JiMEComum
{
    public static class Licenca
    {
        public static bool Ativo { get; private set; }
        public static string Motivo { get; private set; } = "licenca nao verificada";
        public static string Token => null;

        public static void Iniciar(string url, string chave, string pasta, string produto, string edicao, string versao,
            Action<string> info, Action<string> aviso, Action<string, string> definirTexto, string chaveTexto)
        {
            Ativo = false;
            Motivo = "servidor de licencas indisponivel";
            aviso?.Invoke("[licenca] " + produto + " (" + edicao + " " + versao + "): recusada, " + Motivo);
        }

        public static bool Pode(string recurso) => false;

        /// <summary>The watcher: nothing to watch, since the licence never becomes active.</summary>
        public static IEnumerator Vigiar() { yield break; }

        public static void Cabecalho(HttpWebRequest pedido) { }

        public static byte[] Desembaralhar(byte[] dados, string nome) => dados;
    }
}
