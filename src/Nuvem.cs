/*
 * Resolves narration and image files by name, preferring the plugin folder and otherwise a server
 * whose address and key come from nuvem.txt. Configurar reads that file, and Iniciar loads the
 * server's file list once into lista, which Existe, TemAudio and Bytes consult without further
 * requests. Audio loads through a Unity coroutine queue: Marcar tags names with a set and queues
 * them, Bomba starts downloads within concurrency and memory limits, Baixar decodes and caches
 * each clip, and Desmarcar and Aparar release clips no set still uses. CarregarAudio pushes one
 * name ahead of the queue and waits for it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using UnityEngine;
using UnityEngine.Networking;

namespace JiMEHistorias
{
/// <summary>
/// Every lookup here goes through Nuvem.Existe, so results depend on local files or on the list
/// Nuvem.Iniciar loaded.
/// </summary>
public static class NarracaoOficial
{
    public const int IdOssos = 1;

    /// <summary>
    /// Keys already starting with SdA_ return null, so a name is never prefixed twice. A key in
    /// nomes wins only if its mapped .ogg exists; otherwise the prefixed key is tried as .ogg or
    /// .wav. Example: BonesOfArnor_Prologue gives SdA_Msg_OA_CAM_1_CUTSCENE_PROLOGUE if that .ogg
    /// exists, else SdA_Msg_OA_BonesOfArnor_Prologue if found, else null.
    /// </summary>
    public static string AudioDaChave(string chave)
    {
        if (string.IsNullOrEmpty(chave) || chave.StartsWith("SdA_")) return null;
        if (nomes.TryGetValue(chave, out string n) && Nuvem.Existe(n + ".ogg")) return n;
        string sda = "SdA_Msg_OA_" + chave;
        return Nuvem.Existe(sda + ".ogg") || Nuvem.Existe(sda + ".wav") ? sda : null;
    }

    public static bool EmCampanhaOficial
    {
        get
        {
            // Any exception while reading game state counts as false, so this can be asked before
            // a game is loaded.
            try
            {
                var sg = FFG.JIME.GameData.Game?.SerializedGame;
                return sg != null && sg.CampaignId != Sociedade.IdCampanha;
            }
            catch { return false; }
        }
    }

    public static string AudioCompartilhado(string chave)
    {
        if (string.IsNullOrEmpty(chave) || !EmCampanhaOficial) return null;
        // SdA_Msg_OF_ is tried before SdA_Msg_OA_Base_, and only as .ogg; the first found wins.
        foreach (var cand in new[] { "SdA_Msg_OF_" + chave, "SdA_Msg_OA_Base_" + chave })
            if (Nuvem.Existe(cand + ".ogg")) return cand;
        return null;
    }

    /// <summary>
    /// The caller's temAudio test decides. The packet key wins; otherwise each used insert with the
    /// LocationAlert_Audio filter offers its LocalizationKey key, then its CompressedStringData.
    /// With no match the packet key is still returned, so null comes only from a null packet.
    /// </summary>
    public static string ChaveComAudio(LocalizationPacket pacote, Func<string, bool> temAudio)
    {
        if (pacote == null) return null;
        if (temAudio(pacote.Key)) return pacote.Key;

        if (pacote is FFG.JIME.IA_LocalizationPacket ia && ia.Inserts != null)
            foreach (var insert in ia.Inserts)
            {
                if (insert == null || !insert.IsUsed || insert.Filter != FFG.JIME.LocalizationFilterType.LocationAlert_Audio)
                    continue;
                if (insert.LocalizationKey != null && temAudio(insert.LocalizationKey.Key))
                    return insert.LocalizationKey.Key;
                if (temAudio(insert.CompressedStringData))
                    return insert.CompressedStringData;
            }

        return pacote.Key;
    }

    /// <summary>
    /// Cutscene keys whose audio name does not follow the prefix-plus-key pattern; ShadowedPaths
    /// defeat maps to a FAILURE file.
    /// </summary>
    static readonly Dictionary<string, string> nomes = new Dictionary<string, string>
    {
        { "BonesOfArnor_Prologue", "SdA_Msg_OA_CAM_1_CUTSCENE_PROLOGUE" },
        { "BonesOfArnor_Epilogue_Victory", "SdA_Msg_OA_CAM_1_CUTSCENE_VICTORY" },
        { "BonesOfArnor_Epilogue_Defeat", "SdA_Msg_OA_CAM_1_CUTSCENE_DEFEAT" },
        { "EmberCrown_Prologue", "SdA_Msg_OA_CAM_2_CUTSCENE_PROLOGUE" },
        { "EmberCrown_Epilogue_Victory", "SdA_Msg_OA_CAM_2_CUTSCENE_VICTORY" },
        { "EmberCrown_Epilogue_Defeat", "SdA_Msg_OA_CAM_2_CUTSCENE_DEFEAT" },
        { "ShadowedPaths_Prologue", "SdA_Msg_OA_CAM_3_CUTSCENE_PROLOGUE" },
        { "ShadowedPaths_Epilogue_Victory", "SdA_Msg_OA_CAM_3_CUTSCENE_VICTORY" },
        { "ShadowedPaths_Epilogue_Defeat", "SdA_Msg_OA_CAM_3_CUTSCENE_FAILURE" },
        { "HauntingOfDale_Prologue", "SdA_Msg_OA_CAM_4_CUTSCENE_PROLOGUE" },
        { "HauntingOfDale_Epilogue_Victory", "SdA_Msg_OA_CAM_4_CUTSCENE_VICTORY" },
        { "HauntingOfDale_Epilogue_Defeat", "SdA_Msg_OA_CAM_4_CUTSCENE_DEFEAT" },
        { "SpreadingWar_Prologue", "SdA_Msg_OA_CAM_5_CUTSCENE_PROLOGUE" },
        { "SpreadingWar_Epilogue_VictoryRohan", "SdA_Msg_OA_CAM_5_CUTSCENE_VICTORY_ROHAN" },
        { "SpreadingWar_Epilogue_VictoryGondor", "SdA_Msg_OA_CAM_5_CUTSCENE_VICTORY_GONDOR" },
        { "SpreadingWar_Epilogue_Defeat", "SdA_Msg_OA_CAM_5_CUTSCENE_DEFEAT" },
        { "PoisonPromise_Prologue", "SdA_Msg_OA_CAM_6_CUTSCENE_PROLOGUE" },
        { "PoisonPromise_Epilogue_Victory_1", "SdA_Msg_OA_CAM_6_CUTSCENE_VICTORY_1" },
        { "PoisonPromise_Epilogue_Victory_2", "SdA_Msg_OA_CAM_6_CUTSCENE_VICTORY_2" },
        { "PoisonPromise_Epilogue_Defeat", "SdA_Msg_OA_CAM_6_CUTSCENE_DEFEAT" },
    };
}

public static class Nuvem
{
    public static string Url;    // sem "/" no fim
    public static string Chave;

    /// <summary>
    /// Url stays null when nuvem.txt is missing or has fewer than two lines, leaving only local
    /// files.
    /// </summary>
    public static bool Ativa => Url != null;

    public static void Configurar()
    {
        // Enables TLS 1.2 for every later HttpWebRequest; the first file line is the address and
        // the second the X-Chave value, extra lines ignored.
        ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
        var arquivo = Path.Combine(Plugin.Pasta, "nuvem.txt");
        if (!File.Exists(arquivo))
        {
            Plugin.Log.LogInfo("Nuvem: sem nuvem.txt, usando arquivos locais.");
            return;
        }
        var l = File.ReadAllLines(arquivo);
        if (l.Length < 2) return;
        Url = l[0].Trim().TrimEnd('/');
        Chave = l[1].Trim();
    }

    // Stale .ogg in temp cache + ask the server for the file list once
    public static void Iniciar()
    {
        // Runs before the Url check, so leftover temp audio from Baixar is removed even without a
        // server; failures are ignored.
        try { foreach (var f in Directory.GetFiles(Application.temporaryCachePath, "*.ogg")) File.Delete(f); } catch { }
        if (Url == null) return;
        try
        {
            // GET /a returns one name per line; Trim also drops a trailing carriage return, and
            // blank lines are skipped.
            foreach (var n in Texto("/a").Split('\n'))
                if (n.Trim().Length > 0) lista.Add(n.Trim());
            Plugin.Log.LogInfo($"Nuvem: {lista.Count} arquivos de midia disponiveis em {Url}");
            if (!Plugin.Oficial) PreBaixarImagens();
        }
        catch (Exception e)
        {
            // On failure lista stays empty, so every server lookup answers as absent.
            Plugin.Log.LogWarning($"Nuvem: sem conexao com o servidor ({e.Message}). Narracoes e imagens da nuvem ficam indisponiveis.");
        }
    }

    static readonly HashSet<string> lista = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Holds everything Bytes downloads for the life of the process; locked because
    /// PreBaixarImagens fills it from another thread.
    /// </summary>
    static readonly Dictionary<string, byte[]> imagens = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Only names ending in .ogg or .wav, case-sensitive, resolve into the narracao subfolder; all
    /// others go to the plugin folder itself.
    /// </summary>
    static string Local(string arquivo)
        => Path.Combine(Plugin.Pasta, arquivo.EndsWith(".ogg") || arquivo.EndsWith(".wav") ? "narracao" : "", arquivo);

    // Existe local ou no manifesto da nuvem
    public static bool Existe(string arquivo)
        => File.Exists(Local(arquivo)) || lista.Contains(arquivo);

    /// <summary>
    /// Applies a 15 s timeout and 30 s read/write timeout, the X-Chave header, whatever
    /// JiMEComum.Licenca.Cabecalho adds, and X-Token when SavesNuvem.Token is set; nothing is sent
    /// here.
    /// </summary>
    public static HttpWebRequest Pedido(string metodo, string caminho)
    {
        var req = (HttpWebRequest)WebRequest.Create(Url + caminho);
        req.Method = metodo;
        req.Timeout = 15000;
        req.ReadWriteTimeout = 30000;
        req.Headers["X-Chave"] = Chave;
        JiMEComum.Licenca.Cabecalho(req);
        if (SavesNuvem.Token != null) req.Headers["X-Token"] = SavesNuvem.Token;
        return req;
    }

    /// <summary>
    /// Reads the whole body; with X-Cifra: 1 the bytes go through JiMEComum.Licenca.Desembaralhar
    /// with the last path segment, e.g. mapa.png for /a/mapa.png. GetResponse throws on non-success
    /// statuses.
    /// </summary>
    public static byte[] Baixar(string caminho)
    {
        using (var resposta = (HttpWebResponse)Pedido("GET", caminho).GetResponse())
        using (var fluxo = resposta.GetResponseStream())
        using (var ms = new MemoryStream())
        {
            fluxo.CopyTo(ms);
            var data = ms.ToArray();
            return resposta.Headers["X-Cifra"] == "1"
                ? JiMEComum.Licenca.Desembaralhar(data, caminho.Substring(caminho.LastIndexOf('/') + 1))
                : data;
        }
    }

    public static string Texto(string caminho)
        => Encoding.UTF8.GetString(Baixar(caminho));

    /// <summary>
    /// The empty using around GetResponse completes the call and surfaces HTTP errors as
    /// exceptions.
    /// </summary>
    public static void Enviar(string metodo, string caminho, byte[] corpo)
    {
        var req = Pedido(metodo, caminho);
        if (corpo != null)
        {
            req.ContentLength = corpo.Length;
            using (var fluxo = req.GetRequestStream()) fluxo.Write(corpo, 0, corpo.Length);
        }
        using (req.GetResponse()) { }
    }

    // Primeiro local, depois nuvem (cache)
    public static byte[] Bytes(string arquivo)
    {
        var local = Local(arquivo);
        if (File.Exists(local)) return File.ReadAllBytes(local);
        // Names absent from the server list return null without a request, and cached bytes skip a
        // second download.
        if (!Ativa || !lista.Contains(arquivo)) return null;
        lock (imagens) if (imagens.TryGetValue(arquivo, out var emCache)) return emCache;
        var data = Baixar("/a/" + arquivo);
        lock (imagens) imagens[arquivo] = data;
        return data;
    }

    /// <summary>
    /// The names are copied before the thread starts; ImagensProntas is set after the loop even if
    /// some downloads failed.
    /// </summary>
    static void PreBaixarImagens()
    {
        var nomes = lista.Where(a => a.EndsWith(".jpg") || a.EndsWith(".png")).ToList();
        new System.Threading.Thread(() =>
        {
            // one failed download must not lose the others
            foreach (var n in nomes) { try { Bytes(n); } catch { } }
            ImagensProntas = true;
            Plugin.Log.LogInfo($"[nuvem] {nomes.Count} imagens baixadas em segundo plano");
        })
        { IsBackground = true }.Start();
    }

    public static bool ImagensProntas;

    // Chaves de dialogo que o servidor sabe narrar
    public static IEnumerable<string> Narracoes(Func<string, bool> filtro)
        => lista.Where(a => a.EndsWith(".ogg")).Select(a => a.Substring(0, a.Length - 4)).Where(filtro).ToList();

    /// <summary>
    /// The server list holds only .ogg, while local files may be .ogg or .wav.
    /// </summary>
    public static bool TemAudio(string nome)
        => nome != null && (lista.Contains(nome + ".ogg") || File.Exists(Local(nome + ".ogg")) || File.Exists(Local(nome + ".wav")));

    // Ja decodificado?
    public static AudioClip AudioPronto(string nome)
        => nome != null && cache.TryGetValue(nome, out var c) && c != null ? c : null;

    static readonly Dictionary<string, AudioClip> cache = new Dictionary<string, AudioClip>();
    /// <summary>
    /// Per-clip size added to bytes on load and subtracted by Descartar.
    /// </summary>
    static readonly Dictionary<string, long> tamanho = new Dictionary<string, long>();

    /// <summary>
    /// Names with no audio are skipped. A loaded clip is pulled from soltos so Aparar cannot drop
    /// it; a name with no request gets one at the back of fila, never twice. Bombear then starts
    /// the pump if idle.
    /// </summary>
    public static void Marcar(string conjunto, IEnumerable<string> nomes)
    {
        foreach (var n in nomes)
        {
            if (!TemAudio(n)) continue;
            if (!conjuntosDo.TryGetValue(n, out var cs)) conjuntosDo[n] = cs = new HashSet<string>();
            cs.Add(conjunto);
            if (AudioPronto(n) != null) soltos.Remove(n);
            else if (!pedidos.ContainsKey(n))
            {
                pedidos[n] = new PedidoAudio { Nome = n };
                fila.AddLast(n);
            }
        }
        Bombear();
    }

    /// <summary>
    /// Names that manter keeps are untouched. A name left in no set is counted; if loaded it is
    /// discarded at once, unless it is Tocando, which goes to the end of soltos. If only queued,
    /// not started and not urgent, its request is dropped. Iterates a copy because entries are
    /// removed.
    /// </summary>
    public static int Desmarcar(string conjunto, Func<string, bool> manter = null)
    {
        int r = 0;
        foreach (var kv in conjuntosDo.ToList())
        {
            if (!kv.Value.Contains(conjunto) || manter != null && manter(kv.Key)) continue;
            kv.Value.Remove(conjunto);
            if (kv.Value.Count > 0) continue;
            conjuntosDo.Remove(kv.Key);
            r++;
            if (AudioPronto(kv.Key) != null)
            {
                soltos.Remove(kv.Key);
                if (kv.Key == Tocando) soltos.AddLast(kv.Key);
                else Descartar(kv.Key);
            }
            else if (pedidos.TryGetValue(kv.Key, out var p) && !p.Iniciado && !p.Urgente)
            { pedidos.Remove(kv.Key); fila.Remove(kv.Key); }
        }
        Aparar();
        return r;
    }

    public static IEnumerable<string> DoConjunto(string conjunto)
        => conjuntosDo.Where(kv => kv.Value.Contains(conjunto)).Select(kv => kv.Key).ToList();

    /// <summary>
    /// Example: 10 names, 6 loaded and 2 started gives 6/10 prontos, 2 baixando.
    /// </summary>
    public static string Situacao(string conjunto)
    {
        var todos = DoConjunto(conjunto).ToList();
        int prontos = todos.Count(n => AudioPronto(n) != null);
        int ativos = todos.Count(n => pedidos.TryGetValue(n, out var p) && p.Iniciado);
        return $"{prontos}/{todos.Count} prontos, {ativos} baixando";
    }

    /// <summary>
    /// Integer division shows whole MB, so 1.9 MB reads as 1.
    /// </summary>
    public static string Resumo()
        => $"{cache.Count} audios na memoria ({bytes / 1024 / 1024} MB de {LimiteBytes / 1024 / 1024}), " +
           $"{fila.Count} na fila, {ativosTotal} baixando";

    const int MaxFundo = 3;     // pre-carga em fundo
    const int MaxTotal = 5;     // inclui pedidos urgentes
    /// <summary>
    /// Bomba pauses at 90% of this; Aparar trims soltos only above the full value.
    /// </summary>
    const long LimiteBytes = 128L * 1024 * 1024;
    const int MaxSoltos = 40;   // audios na memoria sem conjunto
    /// <summary>
    /// ativosFundo counts non-urgent loads, ativosTotal all of them; Iniciar raises both and Baixar
    /// lowers them.
    /// </summary>
    static int ativosFundo, ativosTotal;
    static int baixadosLote, falhasLote;
    static long bytes;
    static bool bombeando;
    static bool avisouLimite;

    /// <summary>
    /// At 90% of LimiteBytes it trims and, if still over, retries after 2 s, warning once per
    /// stretch. Otherwise it waits 0.1 s while 3 background or 5 total loads run, or starts the
    /// front name unless already started, yielding a frame between starts. Clearing bombeando lets
    /// the next Marcar start a new pump.
    /// </summary>
    static IEnumerator Bomba()
    {
        var espera = new WaitForSecondsRealtime(0.1f);
        while (fila.Count > 0)
        {
            if (bytes >= LimiteBytes * 90 / 100)
            {
                if (!avisouLimite) { avisouLimite = true; Plugin.Log.LogWarning("[precarga] limite de memoria atingido: pre-carga em pausa. " + Resumo()); }
                Aparar();
                if (bytes >= LimiteBytes * 90 / 100) { yield return new WaitForSecondsRealtime(2f); continue; }
            }
            avisouLimite = false;
            if (ativosFundo >= MaxFundo || ativosTotal >= MaxTotal) { yield return espera; continue; }
            var nome = fila.First.Value;
            fila.RemoveFirst();
            if (pedidos.TryGetValue(nome, out var p) && !p.Iniciado) { Iniciar(p); yield return null; }
        }
        bombeando = false;
    }

    /// <summary>
    /// Urgente marks a CarregarAudio request: it counts only against MaxTotal and Desmarcar never
    /// cancels it. Esperando callbacks run once, with the clip or null.
    /// </summary>
    sealed class PedidoAudio
    {
        public string Nome;
        public bool Urgente;
        public bool Iniciado, Pronto;
        public AudioClip Clip;
        public readonly List<Action<AudioClip>> Esperando = new List<Action<AudioClip>>();
    }

    static readonly Dictionary<string, HashSet<string>> conjuntosDo = new Dictionary<string, HashSet<string>>();
    static readonly LinkedList<string> soltos = new LinkedList<string>();   // na memoria sem conjunto (LRU p/ descarte)
    public static string Tocando;   // clip que esta tocando agora: nao e descartado
    /// <summary>
    /// Baixar removes each entry on completion, success or failure.
    /// </summary>
    static readonly Dictionary<string, PedidoAudio> pedidos = new Dictionary<string, PedidoAudio>();
    static readonly LinkedList<string> fila = new LinkedList<string>();

    /// <summary>
    /// Chapter calls with descartar first release the previous chapter's names except those in the
    /// new list. It then checks every 0.5 s, for at most 600 s, until each name is loaded or no
    /// longer pending; a failed name leaves pedidos and stops blocking.
    /// </summary>
    public static IEnumerator Precarregar(IEnumerable<string> nomes, bool permanente = false, bool descartar = true)
    {
        var novos = nomes.Where(TemAudio).ToList();
        var conjunto = permanente ? "sempre" : "sda-capitulo";
        if (!permanente && descartar)
        {
            var mantidos = new HashSet<string>(novos);
            Desmarcar(conjunto, n => mantidos.Contains(n));
        }
        Marcar(conjunto, novos);
        var espera = new WaitForSecondsRealtime(0.5f);
        float limite = Time.realtimeSinceStartup + 600f;
        while (novos.Any(n => AudioPronto(n) == null && pedidos.ContainsKey(n)) && Time.realtimeSinceStartup < limite)
            yield return espera;
        Plugin.Log.LogInfo($"[narracao] pre-carga ({conjunto}): {novos.Count(n => AudioPronto(n) != null)} de {novos.Count} prontas. {Resumo()}");
    }

    static void Bombear()
    {
        // Without Plugin.Instancia there is no coroutine host, so names stay queued until a later
        // Marcar.
        if (bombeando || Plugin.Instancia == null) return;
        bombeando = true;
        Plugin.Instancia.StartCoroutine(Bomba());
    }

    static void Iniciar(PedidoAudio p)
    {
        p.Iniciado = true;
        ativosTotal++;
        if (!p.Urgente) ativosFundo++;
        Plugin.Instancia.StartCoroutine(Baixar(p));
    }

    // What is collectible: unreferenced, and not the clip currently playing.
    static void Aparar()
    {
        // Walks from the oldest entry while soltos exceeds 40 or bytes exceed LimiteBytes,
        // skipping Tocando. Example: 42 entries with the oldest playing drops the second and
        // third, leaving 40.
        for (var n = soltos.First; n != null && (soltos.Count > MaxSoltos || bytes > LimiteBytes); )
        {
            var proximo = n.Next;
            if (n.Value != Tocando) { Descartar(n.Value); soltos.Remove(n); }
            n = proximo;
        }
    }

    // Libera a memoria de um audio da cache (fim do conjunto ou LRU no limite).
    static void Descartar(string nome)
    {
        // Destroy is what frees the clip, as Baixar marks clips DontUnloadUnusedAsset.
        if (cache.TryGetValue(nome, out var c) && c != null) UnityEngine.Object.Destroy(c);
        cache.Remove(nome);
        if (tamanho.TryGetValue(nome, out long t)) { bytes -= t; tamanho.Remove(nome); }
    }

    // Entrega o AudioClip do nome (WAV ou OGG, local ou da nuvem).
    //   pronto: chamado no clip pronto (ou null se nao acha / falha)
    public static IEnumerator CarregarAudio(string nome, Action<AudioClip> pronto = null)
    {
        var clip = AudioPronto(nome);
        // Moving the name to the end of soltos marks it recently used for Aparar.
        if (clip != null) { if (soltos.Remove(nome)) soltos.AddLast(nome); pronto?.Invoke(clip); yield break; }
        if (!TemAudio(nome)) { pronto?.Invoke(null); yield break; }
        if (!pedidos.TryGetValue(nome, out var p)) pedidos[nome] = p = new PedidoAudio { Nome = nome };
        bool feito = false;
        AudioClip res = null;
        // Joins any pending request, so a name queued by Marcar loads once and serves both.
        p.Esperando.Add(c => { res = c; feito = true; });
        // A request already started in the background is only waited for and stays non-urgent.
        if (!p.Iniciado)
        {
            p.Urgente = true;          // a propria fala travada vai na frente do pre-carga
            fila.Remove(nome);
            Iniciar(p);
        }
        while (!feito) yield return null;
        pronto?.Invoke(res);
    }

    // Baixa (se preciso) e decodifica um audio, depois avisa quem espera por ele.
    static IEnumerator Baixar(PedidoAudio p)
    {
        // Whether this was a background load, for the counters and the log text.
        bool fundo = !p.Urgente;
        string url = null;
        var tipo = AudioType.OGGVORBIS;
        // Local .ogg, then local .wav, then server .ogg; with none url stays null and the result
        // is a null clip.
        if (File.Exists(Local(p.Nome + ".ogg")))
            url = "file:///" + Local(p.Nome + ".ogg").Replace('\\', '/');
        else if (File.Exists(Local(p.Nome + ".wav")))
        {
            url = "file:///" + Local(p.Nome + ".wav").Replace('\\', '/');
            tipo = AudioType.WAV;
        }
        else if (Ativa && lista.Contains(p.Nome + ".ogg"))
            url = Url + "/a/" + p.Nome + ".ogg";

        AudioClip clip = null;
        long tam = 0;
        string temp = null;

        // Server audio arrives as raw bytes, goes through Desembaralhar when X-Cifra is 1, and is
        // written to a uniquely named temp .ogg so the audio loader can read it by file URL.
        if (url != null && url.StartsWith("http"))
        {
            using (var www = UnityWebRequest.Get(url))
            {
                www.SetRequestHeader("X-Chave", Chave);
                if (JiMEComum.Licenca.Token != null) www.SetRequestHeader("X-Instalacao", JiMEComum.Licenca.Token);
                www.timeout = 60;
                yield return www.SendWebRequest();
                if (www.result != UnityWebRequest.Result.Success)
                {
                    Plugin.Log.LogWarning("Narracao " + p.Nome + ": " + www.error + (fundo ? " (pre-carga; sera pedida de novo ao tocar)" : ""));
                    url = null;
                }
                else
                {
                    var data = www.downloadHandler.data;
                    if (www.GetResponseHeader("X-Cifra") == "1")
                        data = JiMEComum.Licenca.Desembaralhar(data, p.Nome + ".ogg");
                    try
                    {
                        temp = Path.Combine(Application.temporaryCachePath, Guid.NewGuid().ToString("N") + ".ogg");
                        File.WriteAllBytes(temp, data);
                        url = "file:///" + temp.Replace('\\', '/');
                    }
                    catch (Exception e)
                    {
                        Plugin.Log.LogWarning("Narracao " + p.Nome + ": " + e.Message);
                        url = null;
                    }
                }
            }
        }

        if (url != null)
        {
            // compressed = true keeps the clip compressed in memory rather than fully decoded.
            using (var www = UnityWebRequestMultimedia.GetAudioClip(url, tipo))
            {
                ((DownloadHandlerAudioClip)www.downloadHandler).compressed = true;
                www.timeout = 60;
                yield return www.SendWebRequest();
                if (www.result != UnityWebRequest.Result.Success)
                    Plugin.Log.LogWarning("Narracao " + p.Nome + ": " + www.error + (fundo ? " (pre-carga; sera pedida de novo ao tocar)" : ""));
                else
                {
                    clip = DownloadHandlerAudioClip.GetContent(www);
                    // The size of the file read, which bytes and LimiteBytes track.
                    tam = (long)www.downloadedBytes;
                }
            }
        }

        if (temp != null) { try { File.Delete(temp); } catch { } }

        // Counters and pedidos are cleared before callbacks run, so a callback asking again starts
        // a fresh request.
        ativosTotal--;
        if (fundo) ativosFundo--;
        pedidos.Remove(p.Nome);

        // A clip no set claims goes to the end of soltos for later trimming; on failure the name
        // leaves its sets.
        if (clip != null)
        {
            clip.name = p.Nome;
            clip.hideFlags = HideFlags.DontUnloadUnusedAsset;
            cache[p.Nome] = clip;
            tamanho[p.Nome] = tam;
            bytes += tam;
            if (!conjuntosDo.ContainsKey(p.Nome)) soltos.AddLast(p.Nome);
        }
        else conjuntosDo.Remove(p.Nome);

        p.Clip = clip;
        p.Pronto = true;
        if (clip == null) falhasLote++; else baixadosLote++;

        // Logs once per batch, when queue and downloads are both empty, then resets the counts.
        if (fila.Count == 0 && ativosTotal == 0 && baixadosLote + falhasLote > 0)
        {
            Plugin.Log.LogInfo($"[nuvem] downloads concluidos: {baixadosLote} audios{(falhasLote > 0 ? $", {falhasLote} falharam" : "")}. {Resumo()}");
            baixadosLote = falhasLote = 0;
        }

        // One throwing callback is logged and does not stop the others.
        foreach (var espera in p.Esperando)
        {
            try { espera(clip); }
            catch (Exception e) { Plugin.Log.LogError("Narracao: " + e); }
        }
        // The new clip may push bytes or soltos past their limits.
        Aparar();
    }
}
}
