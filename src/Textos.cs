/*
 * Holds the mod's own texts, keyed like the game's localization. CarregarInicio reads the file
 * embedded in the assembly (textos_pt.txt), and Carregar replaces the whole set with a downloaded
 * copy of that file, from any thread: a new dictionary is built and the reference swapped. Definir
 * adds single texts at run time, kept apart so a reload does not drop them. Texto answers with the
 * mod's text, then the game's, then the key itself. Two Harmony prefixes make the game's
 * Localization.Get and Localization.Has answer with the mod's texts for the keys it has.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using HarmonyLib;

namespace JiMEHistorias
{
    // Os textos do mod: um por linha no arquivo, "CHAVE=texto".
    public static class Textos
    {
        /// <summary>
        /// The texts of the file last loaded. The dictionary is never changed after it is built;
        /// Carregar swaps in a new one, so readers on any thread see one whole set or the other.
        /// </summary>
        private static volatile Dictionary<string, string> textos = new Dictionary<string, string>();

        /// <summary>
        /// Texts set through Definir. They win over the file's and survive a Carregar; every
        /// access takes the lock, since Definir may run while the game reads.
        /// </summary>
        private static readonly Dictionary<string, string> definidos = new Dictionary<string, string>();

        private static volatile string sha = "";

        /// <summary>Lower-case SHA-256 hex of the bytes last given to Carregar; "" before any.</summary>
        public static string Sha => sha;

        /// <summary>How many texts the file last loaded holds.</summary>
        public static int Total => textos.Count;

        /// <summary>
        /// Loads the texts shipped inside the plug-in. A missing resource is logged and leaves the
        /// set empty, so the game's own texts still show.
        /// </summary>
        public static void CarregarInicio()
        {
            using (Stream s = typeof(Textos).Assembly.GetManifestResourceStream("textos_pt.txt"))
            {
                if (s == null)
                {
                    Plugin.Log.LogWarning("[textos] textos_pt.txt ausente do plugin");
                    return;
                }
                using (MemoryStream ms = new MemoryStream())
                {
                    s.CopyTo(ms);
                    Carregar(ms.ToArray());
                }
            }
        }

        /// <summary>
        /// Replaces the loaded texts with those of a whole file: "KEY=text" per line, "\n" (a
        /// backslash and an n) standing for a line break, spaces around key and text dropped;
        /// blank lines, lines starting with '#' and lines without '=' are skipped, and a repeated
        /// key keeps its last text.
        /// </summary>
        public static void Carregar(byte[] dados)
        {
            Dictionary<string, string> novos = new Dictionary<string, string>();
            // The reader takes UTF-8 and drops a byte order mark if the file has one.
            using (StreamReader r = new StreamReader(new MemoryStream(dados), Encoding.UTF8, true))
            {
                string linha;
                while ((linha = r.ReadLine()) != null)
                {
                    string l = linha.Trim();
                    if (l.Length == 0 || l[0] == '#') continue;
                    int igual = l.IndexOf('=');
                    if (igual <= 0) continue;
                    string chave = l.Substring(0, igual).Trim();
                    if (chave.Length == 0) continue;
                    novos[chave] = l.Substring(igual + 1).Trim().Replace("\\n", "\n");
                }
            }
            string hash;
            using (SHA256 h = SHA256.Create())
                hash = BitConverter.ToString(h.ComputeHash(dados)).Replace("-", "").ToLowerInvariant();
            textos = novos;
            sha = hash;
        }

        /// <summary>Sets one text at run time; it wins over the file's text for the same key.</summary>
        public static void Definir(string chave, string texto)
        {
            if (chave == null) return;
            lock (definidos) definidos[chave] = texto;
        }

        /// <summary>Whether the mod has a text for the key.</summary>
        public static bool Tem(string chave)
        {
            return Obter(chave, out _);
        }

        /// <summary>
        /// The mod's text for the key, else the game's, else the key itself.
        /// </summary>
        public static string Texto(string chave)
        {
            string t;
            if (Obter(chave, out t)) return t;
            // Fora do mod: o texto do jogo, se ele tiver a chave
            if (chave != null && Localization.Has(chave)) return Localization.Get(chave);
            return chave;
        }

        private static bool Obter(string chave, out string texto)
        {
            texto = null;
            if (chave == null) return false;
            lock (definidos)
                if (definidos.TryGetValue(chave, out texto)) return true;
            return textos.TryGetValue(chave, out texto);
        }

        // O jogo pergunta pelo texto: as chaves do mod respondem com o texto do mod
        [HarmonyPatch(typeof(Localization), nameof(Localization.Get))]
        private static class PatchGet
        {
            /// <summary>
            /// Skips the game's lookup only for keys the mod has; this must not call
            /// Localization.Get, which would run this prefix again.
            /// </summary>
            private static bool Prefix(string key, ref string __result)
            {
                string t;
                if (!Obter(key, out t)) return true;
                __result = t;
                return false;
            }
        }

        // E as chaves do mod existem para o jogo
        [HarmonyPatch(typeof(Localization), nameof(Localization.Has))]
        private static class PatchHas
        {
            private static bool Prefix(string key, ref bool __result)
            {
                if (!Obter(key, out _)) return true;
                __result = true;
                return false;
            }
        }
    }
}
