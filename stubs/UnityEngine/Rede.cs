// Stand-in for the Unity engine (UnityEngine.Networking): UnityWebRequest performs the HTTP request
// (or reads a file:/// URL) with its headers on a background task; GetAudioClip gives a clip only
// for bytes that start as an Ogg or RIFF WAVE file. Nothing is decoded or played.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public class DownloadHandler : IDisposable
    {
        public byte[] data { get; internal set; }
        public string text => data == null ? null : System.Text.Encoding.UTF8.GetString(data);
        public void Dispose() { }
    }

    public sealed class DownloadHandlerAudioClip : DownloadHandler
    {
        internal readonly AudioType tipo;
        internal readonly string nome;
        public DownloadHandlerAudioClip(string url, AudioType audioType)
        {
            tipo = audioType;
            nome = Path.GetFileNameWithoutExtension(UnityWebRequest.Caminho(url));
        }
        /// <summary>
        /// compressed and streamAudio are only stored in this stub; in Unity they decide whether
        /// the clip stays compressed in memory and whether it can play while still downloading.
        /// </summary>
        public bool compressed { get; set; }
        public bool streamAudio { get; set; }
        public AudioClip audioClip => data == null ? null : AudioClip.Criar(nome, data);
        public static AudioClip GetContent(UnityWebRequest www) => ((DownloadHandlerAudioClip)www.downloadHandler).audioClip;

        internal static bool EhAudio(byte[] d)
        {
            if (d == null || d.Length < 12) return false;
            string ini = System.Text.Encoding.ASCII.GetString(d, 0, 4);
            return ini == "OggS" || ini == "RIFF" && System.Text.Encoding.ASCII.GetString(d, 8, 4) == "WAVE";
        }
    }

    public sealed class UnityWebRequestAsyncOperation : AsyncOperation
    {
        internal Task tarefa;
        public override bool isDone { get => tarefa != null && tarefa.IsCompleted; internal set { } }
        public UnityWebRequest webRequest { get; internal set; }
    }

    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

        static readonly HttpClient cliente = new HttpClient();
        readonly Dictionary<string, string> cabecalhos = new Dictionary<string, string>();
        Dictionary<string, string> resposta = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public UnityWebRequest(string url, string method) { this.url = url; this.method = method; }
        public string url { get; set; }
        public string method { get; set; }
        public int timeout { get; set; }
        /// <summary>
        /// Every request here starts with a plain handler, whereas in Unity the (url, method)
        /// constructor leaves downloadHandler null and Get is what supplies a
        /// DownloadHandlerBuffer.
        /// </summary>
        public DownloadHandler downloadHandler { get; set; } = new DownloadHandler();
        public Result result { get; private set; } = Result.InProgress;
        public string error { get; private set; }
        public long responseCode { get; private set; }
        public ulong downloadedBytes { get; private set; }
        public bool isDone => result != Result.InProgress;

        public static UnityWebRequest Get(string uri) => new UnityWebRequest(uri, "GET");
        public void SetRequestHeader(string name, string value) => cabecalhos[name] = value;
        public string GetResponseHeader(string name) => resposta.TryGetValue(name, out var v) ? v : null;

        public UnityWebRequestAsyncOperation SendWebRequest()
            => new UnityWebRequestAsyncOperation { webRequest = this, tarefa = Task.Run(Executar) };

        async Task Executar()
        {
            try
            {
                byte[] dados;
                if (url.StartsWith("file:", StringComparison.OrdinalIgnoreCase))
                {
                    string arquivo = Caminho(url);
                    if (!File.Exists(arquivo)) { Falhar(Result.ConnectionError, "Cannot connect to destination host"); return; }
                    dados = File.ReadAllBytes(arquivo);
                    responseCode = 200;
                }
                else
                {
                    var pedido = new HttpRequestMessage(new HttpMethod(method), new Uri(url));
                    foreach (var c in cabecalhos) pedido.Headers.TryAddWithoutValidation(c.Key, c.Value);
                    using (var fonte = new System.Threading.CancellationTokenSource(timeout > 0 ? timeout * 1000 : -1))
                    using (var r = await cliente.SendAsync(pedido, fonte.Token))
                    {
                        responseCode = (long)r.StatusCode;
                        resposta = r.Headers.Concat(r.Content.Headers)
                            .ToDictionary(h => h.Key, h => string.Join(",", h.Value), StringComparer.OrdinalIgnoreCase);
                        dados = await r.Content.ReadAsByteArrayAsync();
                        if (!r.IsSuccessStatusCode) { Falhar(Result.ProtocolError, "HTTP/1.1 " + responseCode + " " + r.ReasonPhrase); return; }
                    }
                }
                downloadedBytes = (ulong)dados.Length;
                if (downloadHandler is DownloadHandlerAudioClip && !DownloadHandlerAudioClip.EhAudio(dados))
                {
                    Falhar(Result.DataProcessingError, "Error: Cannot create FMOD::Sound instance for clip \"\" (FMOD error: Unsupported file or audio format. )");
                    return;
                }
                downloadHandler.data = dados;
                result = Result.Success;
            }
            catch (Exception e) { Falhar(Result.ConnectionError, e.GetBaseException().Message); }
        }

        /// <summary>
        /// The local path of a URL. In a file: URL, extra leading slashes fold into one, as a POSIX
        /// path does ("file:///" + "/tmp/a.ogg" reads /tmp/a.ogg); a drive letter keeps none.
        /// </summary>
        internal static string Caminho(string url)
        {
            if (!url.StartsWith("file:", StringComparison.OrdinalIgnoreCase)) return new Uri(url).LocalPath;
            string p = Uri.UnescapeDataString(url.Substring(5)).TrimStart('/');
            return p.Length > 1 && p[1] == ':' ? p : "/" + p;
        }

        void Falhar(Result r, string msg) { error = msg; result = r; }
        /// <summary>
        /// Dispose does nothing in this stub, where Unity's releases the request's native resources
        /// and aborts a request still in flight.
        /// </summary>
        public void Dispose() { }
    }

    public static class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType)
            => new UnityWebRequest(uri, "GET") { downloadHandler = new DownloadHandlerAudioClip(uri, audioType) };
    }
}
