/*
 * Stand-in (replacement) for the mod's cloud server, written from the mod's callers (Nuvem.cs,
 * Atualizacao.cs, SavesNuvem.cs). Usage: ServidorNuvem <folder> <port>. It listens on
 * http://127.0.0.1:<port>/ and answers only requests whose X-Chave header equals the folder's
 * chave.txt (trimmed), else 403. Routes, all computed from the folder at request time:
 *   GET /a               names of the files in a/, one a line
 *   GET /a/<name>        one file of a/
 *   GET /m/versao.txt    "<name> <sha256 hex>" for each file in m/
 *   GET /m/<name>        one file of m/
 *   /s...                saves; X-Token must match a "<user> <token>" line of contas.txt, else 401
 *   GET /s               {"<guid>": {"ts": n, "arquivos": [...]}, ..., "remover": [...]}
 *   PUT /s/<guid>/<name> store a file (403 another account's save, 410 deleted by this account)
 *   GET /s/<guid>/<name> one stored file
 *   DELETE /s/<guid>     delete the save and list it under "remover"
 * Save state lives in the folder: s/contas/<user>/<guid>/<name>, s/contas/<user>/removidos.txt
 * (guids this account deleted) and s/donos/<guid> (the owning user), so a restart keeps it.
 * It never sets X-Cifra, so the mod uses every body as sent.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace JiMEHistorias.ServidorNuvem
{
    public static class Programa
    {
        record Resposta(int Status, byte[] Corpo, string Tipo);

        static string Pasta, Chave;
        static string Contas => Path.Combine(Pasta, "s", "contas");
        static string Donos => Path.Combine(Pasta, "s", "donos");
        // Serializes every /s request, since they read and rewrite the same state files.
        static readonly object trava = new object();

        public static int Main(string[] args)
        {
            if (args.Length != 2 || !Directory.Exists(args[0]) || !int.TryParse(args[1], out int porta) || porta < 1 || porta > 65535)
            {
                Console.Error.WriteLine("uso: ServidorNuvem <pasta> <porta>");
                return 2;
            }
            Pasta = Path.GetFullPath(args[0]);
            var arqChave = Path.Combine(Pasta, "chave.txt");
            Chave = File.Exists(arqChave) ? File.ReadAllText(arqChave).Trim() : "";
            if (Chave == "")
            {
                Console.Error.WriteLine("sem chave em " + arqChave);
                return 2;
            }
            var ouvinte = new HttpListener();
            ouvinte.Prefixes.Add($"http://127.0.0.1:{porta}/");
            try { ouvinte.Start(); }
            catch (HttpListenerException e) { Console.Error.WriteLine($"nao abriu a porta {porta}: {e.Message}"); return 1; }
            Console.CancelKeyPress += (s, e) => { e.Cancel = true; ouvinte.Stop(); };
            Console.WriteLine($"ServidorNuvem ouvindo em http://127.0.0.1:{porta}/ servindo {Pasta}");
            while (ouvinte.IsListening)
            {
                HttpListenerContext ctx;
                // Stop makes GetContext throw, which ends the loop.
                try { ctx = ouvinte.GetContext(); }
                catch (Exception) { break; }
                ThreadPool.QueueUserWorkItem(_ => Atender(ctx));
            }
            Console.WriteLine("ServidorNuvem parado");
            return 0;
        }

        static void Atender(HttpListenerContext ctx)
        {
            Resposta r;
            try { r = Rotear(ctx.Request); }
            catch (Exception e) { r = Texto(500, "erro: " + e.Message); }
            Console.WriteLine($"{ctx.Request.HttpMethod} {ctx.Request.Url.AbsolutePath} {r.Status}");
            try { Responder(ctx.Response, r); }
            catch (Exception e) { Console.Error.WriteLine("resposta interrompida: " + e.Message); }
        }

        static void Responder(HttpListenerResponse saida, Resposta r)
        {
            saida.StatusCode = r.Status;
            saida.ContentType = r.Tipo;
            saida.ContentLength64 = r.Corpo.Length;
            saida.OutputStream.Write(r.Corpo, 0, r.Corpo.Length);
            saida.OutputStream.Close();
        }

        static Resposta Texto(int status, string texto, string tipo = "text/plain; charset=utf-8")
            => new Resposta(status, Encoding.UTF8.GetBytes(texto), tipo);

        static Resposta NaoAchou() => Texto(404, "nao encontrado");

        static Resposta Rotear(HttpListenerRequest req)
        {
            var chave = Encoding.UTF8.GetBytes(req.Headers["X-Chave"] ?? "");
            if (!CryptographicOperations.FixedTimeEquals(chave, Encoding.UTF8.GetBytes(Chave))) return Texto(403, "chave invalida");
            // Segments are unescaped one by one, so an escaped "/" lands inside a name and is rejected.
            var p = req.Url.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries).Select(Uri.UnescapeDataString).ToArray();
            if (p.Length == 0 || p.Length > 3) return NaoAchou();
            if (p[0] == "s") return Saves(req, p);
            if (req.HttpMethod != "GET") return Texto(405, "metodo nao aceito");
            if (p[0] == "a" && p.Length == 1)
                return Texto(200, string.Concat(Nomes(Path.Combine(Pasta, "a")).Select(n => n + "\n")));
            if (p[0] == "m" && p.Length == 2 && p[1] == "versao.txt")
                return Texto(200, Versao());
            if ((p[0] == "a" || p[0] == "m") && p.Length == 2)
                return Arquivo(Path.Combine(Pasta, p[0]), p[1]);
            return NaoAchou();
        }

        static bool NomeValido(string nome)
            => !string.IsNullOrEmpty(nome) && nome != "." && nome.IndexOfAny(new[] { '/', '\\' }) < 0 && !nome.Contains("..") && nome.All(c => c >= ' ');

        // The mod only ever reads guids made of 32 lowercase hex digits.
        static bool GuidValido(string guid) => Regex.IsMatch(guid, "^[0-9a-f]{32}$");

        static IEnumerable<string> Nomes(string dir)
            => Directory.Exists(dir)
                ? Directory.GetFiles(dir).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal)
                : Enumerable.Empty<string>();

        static Resposta Arquivo(string dir, string nome)
        {
            var caminho = Path.Combine(dir, nome);
            if (!NomeValido(nome) || !File.Exists(caminho)) return NaoAchou();
            try { return new Resposta(200, File.ReadAllBytes(caminho), "application/octet-stream"); }
            catch (FileNotFoundException) { return NaoAchou(); }
        }

        // Atualizacao.Verificar splits each line on a space, so names holding whitespace are left
        // out; a real versao.txt inside m/ is ignored, the list is always computed.
        static string Versao()
        {
            var sb = new StringBuilder();
            foreach (var n in Nomes(Path.Combine(Pasta, "m")))
            {
                if (n == "versao.txt" || n.Any(char.IsWhiteSpace)) continue;
                using (var f = File.OpenRead(Path.Combine(Pasta, "m", n)))
                    sb.Append(n).Append(' ').Append(Convert.ToHexStringLower(SHA256.HashData(f))).Append('\n');
            }
            return sb.ToString();
        }

        // contas.txt is read on every request, so accounts can be added without a restart.
        static string Usuario(string token)
        {
            var arq = Path.Combine(Pasta, "contas.txt");
            if (string.IsNullOrEmpty(token) || !File.Exists(arq)) return null;
            foreach (var l in File.ReadAllLines(arq))
            {
                var c = l.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                if (c.Length >= 2 && c[1] == token && NomeValido(c[0])) return c[0];
            }
            return null;
        }

        static Resposta Saves(HttpListenerRequest req, string[] p)
        {
            var usuario = Usuario(req.Headers["X-Token"]);
            if (usuario == null) return Texto(401, "token desconhecido");
            string m = req.HttpMethod;
            if (p.Length == 1)
                return m == "GET" ? Texto(200, Listar(usuario), "application/json; charset=utf-8") : Texto(405, "metodo nao aceito");
            string guid = p[1];
            if (!GuidValido(guid) || p.Length == 3 && !NomeValido(p[2])) return NaoAchou();
            // The body is read before taking the lock, so a slow upload does not hold other requests.
            byte[] corpo = null;
            if (m == "PUT" && p.Length == 3)
                using (var ms = new MemoryStream()) { req.InputStream.CopyTo(ms); corpo = ms.ToArray(); }
            lock (trava)
            {
                var dirSave = Path.Combine(Contas, usuario, guid);
                if (p.Length == 3 && m == "GET") return Arquivo(dirSave, p[2]);
                if (p.Length == 3 && m == "PUT" || p.Length == 2 && m == "DELETE")
                {
                    var dono = Dono(guid);
                    if (dono != null && dono != usuario) return Texto(403, "save de outra conta");
                    var removidos = Removidos(usuario);
                    if (m == "PUT")
                    {
                        if (removidos.Contains(guid)) return Texto(410, "save excluido por esta conta");
                        Directory.CreateDirectory(dirSave);
                        File.WriteAllBytes(Path.Combine(dirSave, p[2]), corpo);
                    }
                    else
                    {
                        if (Directory.Exists(dirSave)) Directory.Delete(dirSave, true);
                        if (!removidos.Contains(guid))
                            File.AppendAllLines(Path.Combine(Contas, usuario, "removidos.txt"), new[] { guid });
                    }
                    // The first account to touch a guid owns it for good, deleted or not.
                    if (dono == null)
                    {
                        Directory.CreateDirectory(Donos);
                        File.WriteAllText(Path.Combine(Donos, guid), usuario);
                    }
                    return Texto(200, "ok");
                }
                return m == "GET" || m == "PUT" || m == "DELETE" ? NaoAchou() : Texto(405, "metodo nao aceito");
            }
        }

        static string Dono(string guid)
        {
            var arq = Path.Combine(Donos, guid);
            return File.Exists(arq) ? File.ReadAllText(arq).Trim() : null;
        }

        static HashSet<string> Removidos(string usuario)
        {
            var arq = Path.Combine(Contas, usuario, "removidos.txt");
            return File.Exists(arq)
                ? new HashSet<string>(File.ReadAllLines(arq).Select(l => l.Trim()).Where(GuidValido))
                : new HashSet<string>();
        }

        // Same pattern as SavesNuvem.Ts: the number after "Timestamp" in SavedGameA, else 0.
        static long Ts(string arquivo)
        {
            var m = Regex.Match(File.ReadAllText(arquivo), "\"Timestamp\"\\s*:\\s*(\\d+)");
            return m.Success && long.TryParse(m.Groups[1].Value, out long ts) ? ts : 0;
        }

        // Entries keep the exact order SavesNuvem's regex needs ("ts" then "arquivos"). Saves with
        // no SavedGameA yet are left out: the mod could not place them in a slot.
        static string Listar(string usuario)
        {
            var sb = new StringBuilder("{");
            var dir = Path.Combine(Contas, usuario);
            if (Directory.Exists(dir))
                foreach (var d in Directory.GetDirectories(dir).OrderBy(x => x, StringComparer.Ordinal))
                {
                    var guid = Path.GetFileName(d);
                    if (!GuidValido(guid) || !File.Exists(Path.Combine(d, "SavedGameA"))) continue;
                    var arquivos = Nomes(d).OrderBy(n => n == "SavedGameA" ? 0 : 1);
                    sb.Append($"\"{guid}\": {{\"ts\": {Ts(Path.Combine(d, "SavedGameA"))}, \"arquivos\": [")
                      .Append(string.Join(", ", arquivos.Select(Json))).Append("]}, ");
                }
            sb.Append("\"remover\": [").Append(string.Join(", ", Removidos(usuario).OrderBy(g => g, StringComparer.Ordinal).Select(Json))).Append("]}");
            return sb.ToString();
        }

        static string Json(string s)
        {
            var sb = new StringBuilder("\"");
            foreach (var c in s)
                if (c == '"' || c == '\\') sb.Append('\\').Append(c);
                else if (c < ' ') sb.Append($"\\u{(int)c:x4}");
                else sb.Append(c);
            return sb.Append('"').ToString();
        }
    }
}
