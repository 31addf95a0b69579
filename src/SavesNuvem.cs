/*
 * Keeps the game's numbered save folders in step with one account's cloud store, using a marks
 * file in the save directory that records, for each slot GUID, the owning account and the last
 * timestamp that went through the cloud. Iniciar reads the account name and token once.
 * Sincronizar then runs SincronizarAgora on a background thread, which takes other accounts' saves
 * off the list, drops marks of deleted saves, and reconciles with the server listing so the newer
 * timestamp wins. Harmony prefixes upload a slot after the game saves it, delete it in the cloud
 * before the game removes it, and hold the save list while a sync runs. All background threads
 * take the same lock, so only one thread at a time reads and rewrites the marks file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using FFG.JIME;
using HarmonyLib;
using UnityEngine;

namespace JiMEHistorias
{
    // Faz os saves da conta aparecerem no jogo em qualquer PC — sem precisar clicar em nada.
    // Funciona com consumidor normal (o instalador entrega conta.txt, criado com o cadastro).
    public static partial class SavesNuvem
    {
        /// <summary>
        /// The account file lives in the plugin folder, not in the save folder, so it is not tied
        /// to any save.
        /// </summary>
        static string ArqConta => Path.Combine(Plugin.Pasta, "conta.txt");
        public static string Usuario, Token;
        /// <summary>
        /// Token stays null until Iniciar reads a valid account file, so nothing syncs or uploads
        /// before that.
        /// </summary>
        public static bool Ligado => !Depuracao.Ativa && Nuvem.Ativa && Token != null;
        /// <summary>
        /// Volatile because the sync thread clears it while PatchLista polls it from the game's
        /// thread.
        /// </summary>
        public static volatile bool Sincronizando;

        public static void Iniciar()
        {
            if (!File.Exists(ArqConta)) return;
            var linhas = File.ReadAllLines(ArqConta).Select(x => x.Trim()).ToArray();
            // A missing file, fewer than two lines, or a blank user or token leaves Token null,
            // which keeps Ligado false.
            if (linhas.Length < 2 || linhas[0] == "" || linhas[1] == "") return;
            Usuario = linhas[0];
            Token = linhas[1];
            // A "reivindicar" line anywhere in the trimmed file makes the next sync claim every
            // unmarked local save for this account.
            reivindicar = linhas.Contains("reivindicar");
            Plugin.Log.LogInfo("[saves] conta: " + Usuario);
        }

        static bool reivindicar;

        static string Pasta => SaveLoadUtility.GetSaveGamesDir();
        static string Dir(int i) => Path.Combine(Pasta, i.ToString());

        static string ArqMarcas => Path.Combine(Pasta, "_contas.txt");

        // Cada save guarda quem o enviou e a ultima versao que foi para a nuvem. Sem isso, dois
        // consumidores no mesmo PC passariam a perna um no save do outro.
        class Marca { public string Conta; public long Sinc; }

        /// <summary>
        /// Each line is "guid account sinc". Lines with fewer than three parts or a non-numeric
        /// third part are skipped, and a repeated GUID keeps its last line.
        /// </summary>
        static Dictionary<string, Marca> LerMarcas()
        {
            var d = new Dictionary<string, Marca>();
            if (!File.Exists(ArqMarcas)) return d;
            foreach (var l in File.ReadAllLines(ArqMarcas))
            {
                var p = l.Split(' ');
                if (p.Length >= 3 && long.TryParse(p[2], out var s)) d[p[0]] = new Marca { Conta = p[1], Sinc = s };
            }
            return d;
        }

        static void GravarMarcas(Dictionary<string, Marca> d)
        {
            Directory.CreateDirectory(Pasta);
            // Rewrites the whole file. CreateDirectory lets the first write succeed before the
            // game has made its save folder.
            File.WriteAllLines(ArqMarcas, d.Select(kv => $"{kv.Key} {kv.Value.Conta} {kv.Value.Sinc}"));
        }

        /// <summary>
        /// The per-slot files sent to the cloud; Enviar skips any that do not exist.
        /// </summary>
        static readonly string[] Arquivos = { "SavedGameA", "SavedGameB", "LogA.txt", "LogB.txt" };

        /// <summary>
        /// Finds the slot GUID with a regex on the raw text and accepts only 32 lowercase hex
        /// digits. An unreadable file or no match gives null, and callers then ignore the slot.
        /// </summary>
        static string Guid(string arquivo)
        {
            try
            {
                var m = Regex.Match(File.ReadAllText(arquivo), "\"SlotGUID\"\\s*:\\s*\"([0-9a-f]{32})\"");
                return m.Success ? m.Groups[1].Value : null;
            }
            catch { return null; }
        }

        /// <summary>
        /// Returns 0 when the file is unreadable or has no Timestamp. For example, "Timestamp":
        /// 1234 gives 1234.
        /// </summary>
        static long Ts(string arquivo)
        {
            try
            {
                var m = Regex.Match(File.ReadAllText(arquivo), "\"Timestamp\"\\s*:\\s*(\\d+)");
                return m.Success ? long.Parse(m.Groups[1].Value) : 0;
            }
            catch { return 0; }
        }

        /// <summary>
        /// Only folders with a non-negative integer name and a readable GUID count. If two folders
        /// hold the same GUID, the first one listed wins and the rest are ignored.
        /// </summary>
        static Dictionary<string, int> Locais()
        {
            var r = new Dictionary<string, int>();
            if (!Directory.Exists(Pasta)) return r;
            foreach (var d in Directory.GetDirectories(Pasta))
            if (int.TryParse(Path.GetFileName(d), out int i) && i >= 0)
            {
                var guid = Guid(Path.Combine(d, "SavedGameA"));
                if (guid != null && !r.ContainsKey(guid)) r[guid] = i;
            }
            return r;
        }

        // Numero de pasta sem save.
        static int Livre(Dictionary<string, int> locais)
        {
            // Skips numbers already mapped and any folder that exists on disk, even one without a
            // valid save. For example, mapped 0 and 2 plus an empty folder 1 give 3.
            var i = 0;
            while (locais.ContainsValue(i) || Directory.Exists(Dir(i))) i++;
            return i;
        }

        // Save de outra conta neste PC: sai da lista do jogo (fica guardado), ou
        // so some se ninguem editou nele — assim dois consumidores no mesmo PC nao brigam.
        static void TirarDoPc(string guid, int i, bool guardar)
        {
            if (guardar)
            {
                // An edited save is moved to a SavedGames_guardados sibling folder named by its
                // GUID, replacing any earlier copy; an unedited save is simply deleted.
                var destino = Path.Combine(Path.GetDirectoryName(Pasta), "SavedGames_guardados", guid);
                if (Directory.Exists(destino)) Directory.Delete(destino, true);
                Directory.CreateDirectory(Path.GetDirectoryName(destino));
                Directory.Move(Dir(i), destino);
            }
            else Directory.Delete(Dir(i), true);
        }


        /// <summary>
        /// Returns 0 when there is no HTTP response, such as a timeout, so only real 401, 403 or
        /// 410 replies match the filters.
        /// </summary>
        static int Status(WebException e) =>
            e.Response is HttpWebResponse r ? (int)r.StatusCode : 0;

        /// <summary>
        /// Each file is sent with PUT to /s/guid/name. A failure throws out of the loop, so the
        /// remaining files are not sent.
        /// </summary>
        static void Enviar(string guid, int i)
        {
            foreach (var a in Arquivos)
            {
                var caminho = Path.Combine(Dir(i), a);
                if (File.Exists(caminho)) Nuvem.Enviar("PUT", "/s/" + guid + "/" + a, File.ReadAllBytes(caminho));
            }
        }

        /// <summary>
        /// Serializes the full sync with the save and delete patches, since all of them read and
        /// rewrite the marks file.
        /// </summary>
        static readonly object trava = new object();

        public static void Sincronizar()
        {
            if (!Ligado || !Nuvem.Ativa) return;
            // Set before the thread starts, so a save list opened at once already waits.
            Sincronizando = true;
            new System.Threading.Thread(() =>
            {
                // A 401 means the session expired. The finally always clears the flag, so the list
                // never waits longer than its own timeout.
                lock (trava)
                try { SincronizarAgora(); }
                catch (WebException e) when (Status(e) == 401) { Plugin.Log.LogWarning("[saves] a sessao desta conta expirou: entre de novo pelo instalador."); }
                catch (Exception e) { Plugin.Log.LogWarning("[saves] sem sincronizar: " + e.Message); }
                finally { Sincronizando = false; }
            }) { IsBackground = true }.Start();
        }

        // Saves de outra conta nao aparecem para quem nao e o dono. A lista do jogo espera por aqui.
        static void SincronizarAgora()
        {
            // Checked again because the thread may run after the state has changed.
            if (!Ligado) return;
            var marcas = LerMarcas();
            var locais = Locais();
            int baixados = 0, enviados = 0, tirados = 0;

            // 1. Saves de outras contas neste PC saem da tela (guardados se foram editados)
            foreach (var l in locais.ToList())
            {
                // Only saves marked for another account are taken away; unmarked saves stay.
                if (marcas.TryGetValue(l.Key, out var antiga) && antiga.Conta != Usuario)
                {
                    // A timestamp that differs from the last synced one means someone played it
                    // here since, so it is kept aside instead of deleted.
                    var editado = Ts(Path.Combine(Dir(l.Value), "SavedGameA")) != antiga.Sinc;
                    TirarDoPc(l.Key, l.Value, editado);
                    marcas.Remove(l.Key);
                    locais.Remove(l.Key);
                    tirados++;
                }
            }
            // Save apagado no jogo: a marca deixa de existir antes de qualquer listagem
            foreach (var g in marcas.Keys.Where(g => !locais.ContainsKey(g)).ToList()) marcas.Remove(g);
            // Saved before any network call, so the local cleanup sticks even if the server cannot
            // be reached.
            GravarMarcas(marcas);
            if (!Ligado)
            {
                if (tirados > 0) Plugin.Log.LogInfo($"[saves] sem conta neste PC: {tirados} saves de contas tirados");
                return;
            }

            if (reivindicar)
            {
                // Claimed saves get Sinc 0, so step 4 uploads them. The account file is then
                // rewritten without the flag, which makes the claim happen once.
                var semDono = locais.Keys.Where(g => !marcas.ContainsKey(g)).ToList();
                foreach (var g in semDono) marcas[g] = new Marca { Conta = Usuario };
                reivindicar = false;
                try { File.WriteAllLines(ArqConta, new[] { Usuario, Token }); } catch {}
                GravarMarcas(marcas);
            }

            var resposta = Nuvem.Texto("/s");
            // If the listing has no "remover" array the group is empty and the set is empty.
            var remover = new HashSet<string>(Regex.Matches(Regex.Match(resposta, "\"remover\"\\s*:\\s*\\[([^\\]]*)\\]").Groups[1].Value, "\"([0-9a-f]{32})\"").Cast<Match>().Select(m => m.Groups[1].Value));
            var remotos = new Dictionary<string, (long ts, string[] arquivos)>();
            // Entries must be "guid": {"ts": n, "arquivos": [...]} in that order. Any other shape
            // is ignored and the save is treated as missing in the cloud.
            foreach (Match m in Regex.Matches(resposta, "\"([0-9a-f]{32})\"\\s*:\\s*\\{\\s*\"ts\"\\s*:\\s*(\\d+)\\s*,\\s*\"arquivos\"\\s*:\\s*\\[([^\\]]*)\\]"))
                remotos[m.Groups[1].Value] = (long.Parse(m.Groups[2].Value), Regex.Matches(m.Groups[3].Value, "\"([^\"]+)\"").Cast<Match>().Select(x => x.Groups[1].Value).ToArray());

            // 2. Saves que ja eram da conta e o servidor diz que sumiram (foram apagados em outro lugar)
            foreach (var r in remover)
            {
                // Removes only saves held here, marked for this account and absent from the
                // listing, so a save listed both ways is kept.
                if (locais.TryGetValue(r, out int i)
                    && marcas.TryGetValue(r, out var antiga) && antiga.Conta == Usuario && !remotos.ContainsKey(r))
                {
                    var editado = Ts(Path.Combine(Dir(i), "SavedGameA")) != antiga.Sinc;
                    TirarDoPc(r, i, editado);
                    locais.Remove(r); marcas.Remove(r); tirados++;
                }
            }

            // 3. Nuvem e PC: quem foi editado por ultimo prevalece (a marca sempre guarda a ultima
            //    versao que passou pela nuvem, entao nao se sobrepoem edicoes de contas diferentes).
            foreach (var kv in remotos)
            {
                if (locais.TryGetValue(kv.Key, out int i))
                {
                    // An unmarked local save that also exists in the cloud is neither overwritten
                    // nor uploaded.
                    if (!marcas.TryGetValue(kv.Key, out var antiga)) continue;
                    long local = Ts(Path.Combine(Dir(i), "SavedGameA"));
                    // For example, cloud ts 500 with local 400 downloads, local 600 uploads, and
                    // equal values only record 500 or 600 as synced.
                    if (kv.Value.ts > local)
                    {
                        Baixar(kv.Key, i, kv.Value.arquivos);
                        antiga.Sinc = kv.Value.ts; baixados++;
                    }
                    else if (local > kv.Value.ts)
                    {
                        Enviar(kv.Key, i);
                        antiga.Sinc = local; enviados++;
                    }
                    else antiga.Sinc = local;
                }
                else
                {
                    // Save da nuvem que ainda nao esta neste PC vai para uma pasta livre.
                    int livre = Livre(locais);
                    // Livre sees the updated locais, so two downloads in one pass get different
                    // folders.
                    Baixar(kv.Key, livre, kv.Value.arquivos);
                    locais[kv.Key] = livre;
                    marcas[kv.Key] = new Marca { Conta = Usuario, Sinc = kv.Value.ts };
                    baixados++;
                }
            }

            // 4. Save novo neste PC vai para a nuvem (exceto os que a nuvem pediu para remover).
            foreach (var l in locais)
                if (!remotos.ContainsKey(l.Key) && !remover.Contains(l.Key) && marcas.TryGetValue(l.Key, out var antiga) && antiga.Conta == Usuario)
                {
                    try
                    {
                        Enviar(l.Key, l.Value);
                        antiga.Sinc = Ts(Path.Combine(Dir(l.Value), "SavedGameA"));
                        enviados++;
                    }
                    catch (WebException e) when (Status(e) == 403 || Status(e) == 410) { Plugin.Log.LogWarning($"[saves] {l.Key} pertence a outra conta ou foi excluido; ficou so neste PC"); }
                }
            GravarMarcas(marcas);
            Plugin.Log.LogInfo($"[saves] {Usuario}: {baixados} baixados, {enviados} enviados, {tirados} tirados deste PC");
        }

        // Save gravado pelo jogo vai para a nuvem.
        [HarmonyPatch(typeof(GameData), nameof(GameData.CoroutineUpdateCloudSlot))]
        static class PatchSalvou
        {
            static void Prefix(int saveIndex, string slotGUID)
            {
                // A negative index or an empty GUID means there is no slot folder to upload.
                if (!Ligado || saveIndex < 0 || string.IsNullOrEmpty(slotGUID)) return;
                new System.Threading.Thread(() =>
                {
                    lock (trava)
                    try
                    {
                        // The marks are read inside the lock because the sync thread may have
                        // rewritten them.
                        var marcas = LerMarcas();
                        // Sem marca, o save e desta conta
                        if (!marcas.TryGetValue(slotGUID, out Marca dona)) marcas[slotGUID] = dona = new Marca { Conta = Usuario };
                        if (dona.Conta != Usuario) return;     // save de outra conta
                        // Marked before the upload, so one that fails is sent by the next sync.
                        GravarMarcas(marcas);
                        Enviar(slotGUID, saveIndex);
                        dona.Sinc = Ts(Path.Combine(Dir(saveIndex), "SavedGameA"));
                        GravarMarcas(marcas);
                        Plugin.Log.LogInfo($"[saves] slot {saveIndex} enviado");
                    }
                    catch (Exception e) { Plugin.Log.LogWarning("[saves] falha ao enviar: " + e.Message); }
                }) { IsBackground = true }.Start();
            }
        }

        // A lista de saves espera a sincronizacao terminar (ate 4 segundos).
        [HarmonyPatch(typeof(SavedGameController), nameof(SavedGameController.LoadPage))]
        static class PatchLista
        {
            static void Prefix()
            {
                // Blocks the game's thread, polling every 50 ms. After four seconds the list loads
                // with whatever is on disk.
                var ate = DateTime.Now.AddSeconds(4);
                while (Sincronizando && DateTime.Now < ate) System.Threading.Thread.Sleep(50);
            }
        }

        // O save apagado no jogo tambem some na nuvem; tudo antes de o jogo apagar o arquivo.
        [HarmonyPatch(typeof(SavedGameController), nameof(SavedGameController.OnDeleteConfirmed))]
        static class PatchExcluiu
        {
            static void Prefix(SavedGameController __instance)
            {
                // The GUID is read right away, before the game deletes the file; the cloud delete
                // then runs on a thread. The outer catch keeps any failure from stopping the
                // game's own delete.
                try
                {
                    var slot = Traverse.Create(__instance).Field("_slotToDelete").GetValue<SaveSlot>();
                    if (slot == null || !Ligado) return;
                    var guid = Guid(SaveLoadUtility.GetFilePath(slot.SlotIndex, false));
                    if (guid == null) return;
                    new System.Threading.Thread(() =>
                    {
                        lock (trava)
                        try
                        {
                            var marcas = LerMarcas();
                            // The cloud copy is deleted only for a save marked for this account;
                            // other saves are only deleted locally by the game.
                            if (!marcas.TryGetValue(guid, out Marca dona) || dona.Conta != Usuario) return;
                            Nuvem.Enviar("DELETE", "/s/" + guid, null);
                            marcas.Remove(guid); GravarMarcas(marcas);
                            Plugin.Log.LogInfo("[saves] excluido na nuvem: " + guid);
                        }
                        catch (Exception e) { Plugin.Log.LogWarning("[saves] falha ao excluir: " + e.Message); }
                    }) { IsBackground = true }.Start();
                }
                catch (Exception e) { Plugin.Log.LogWarning("[saves] exclusao: " + e.Message); }
            }
        }
    }
}
