/*
 * Checks a remote manifest for newer plugin files, downloads them on a background thread and, once
 * a file is staged, asks the player on the title screen to restart the game. Verificar runs the
 * worker that fills the static estado flag, and Vigiar is a coroutine that polls that flag and
 * shows a confirm dialog only when the title-screen UI is idle. Escurecer and Clarear put a
 * dimming backdrop under that dialog and remove it. A confirmed dialog ends in Reiniciar, which
 * schedules a relaunch and quits.
 */
namespace JiMEHistorias
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Security.Cryptography;
    using System.Threading;
    using FFG.Common;
    using FFG.JIME;
    using UnityEngine;

    public static class Atualizacao
    {

        /// <summary>
        /// Returns the SHA-256 of a file as lowercase hex with no dashes, or an empty string
        /// instead of throwing when the file does not exist.
        /// </summary>
        private static string Sha(string arquivo)
        {
            if (!File.Exists(arquivo)) return "";
            using (SHA256 sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(File.ReadAllBytes(arquivo))).Replace("-", "").ToLowerInvariant();
        }

        private static string Sha(byte[] dados)
        {
            using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(dados)).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>
        /// Resolves both paths to absolute form and checks the prefix. For example, pasta "C:\mods"
        /// with caminho "C:\mods\..\x.dll" gives "C:\x.dll", which does not start with "C:\mods\",
        /// so the result is false. The appended separator stops "C:\modsX\a" from matching. An
        /// empty pasta means the current directory, and any path error counts as outside.
        /// </summary>
        private static bool DentroDaPasta(string pasta, string caminho)
        {
            try
            {
                string baseCompleta = Path.GetFullPath(string.IsNullOrEmpty(pasta) ? "." : pasta)
                    .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
                return Path.GetFullPath(caminho).StartsWith(baseCompleta, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Written by the download thread and read by the Vigiar coroutine on the main thread, so
        /// it is volatile.
        /// </summary>
        private static volatile int estado; // 0 nada, 1 baixando, 2 pronto
        /// <summary>
        /// Set the first time the dialog is shown, so the player is asked at most once per session
        /// whether or not they accept.
        /// </summary>
        private static bool dispensado;

        public static void Desenhar() { }

        /// <summary>
        /// Wakes every half second of real time, so it keeps running while the game is paused.
        /// </summary>
        public static IEnumerator Vigiar()
        {
            WaitForSecondsRealtime espera = new WaitForSecondsRealtime(0.5f);
            string ultimo = null;
            while (true)
            {
                yield return espera;
                // Does nothing until a file has been staged.
                if (estado != 2 || dispensado) continue;
                string aguardando = null;
                MessagePopup popup = null;
                if (LevelLoader.CurrentScene != Scene.TITLE_SCREEN)
                    aguardando = "fora da tela inicial (" + LevelLoader.CurrentScene + ")";
                else if (!SingletonBehaviour<UI_Game>.IsInitialized)
                    aguardando = "interface ainda carregando";
                else
                {
                    UI_Game uiG = SingletonBehaviour<UI_Game>.Instance;
                    popup = uiG.MessageDialogTutorialTitlesceen ?? uiG.MessageDialogInterrupt ?? uiG.MessageDialog;
                    if (popup == null)
                        aguardando = "sem janela de mensagem";
                    else if (popup.IsShowingMessage) aguardando = "outra mensagem aberta";
                    else if (uiG.TitleScreenController != null && !uiG.TitleScreenController.ButtonsInteractable)
                        aguardando = "tela inicial ainda montando";
                }
                if (aguardando != null)
                {
                    // Logs the blocking reason only when it changes, so the half-second loop does
                    // not flood the log.
                    if (aguardando != ultimo) Plugin.Log.LogInfo("[atualizacao] aviso aguardando: " + aguardando);
                    ultimo = aguardando;
                    continue;
                }
                dispensado = true;
                Plugin.Log.LogInfo("[atualizacao] mostrando aviso de reinicio na janela " + popup.name);
                GameObject fundo = null;
                // fundo is captured by the callback and assigned after the dialog opens. The
                // callback runs later on a button press, so it sees the backdrop created below.
                popup.ShowConfirmCancelMessage(
                    new LocalizationPacket(Plugin.Oficial ? "SDA_ATUALIZADA_OFICIAL" : "SDA_ATUALIZADA"),
                    new LocalizationPacket("UI_REINICIAR"),
                    new LocalizationPacket("UI_DEPOIS"),
                    default(PopupOptions),
                    ok =>
                    {
                        Clarear(fundo, popup);
                        popup.Close(true, () => { if (ok) Reiniciar(); });
                    });
                fundo = Escurecer(popup);
            }
        }

        private static int profundidadeOriginal;

        /// <summary>
        /// Puts a new panel at the dialog's own depth and raises the dialog one step, so the
        /// backdrop draws just beneath it. The 8000-unit black texture at 70% opacity covers the
        /// screen, and its collider takes clicks that would reach the title screen. The old depth
        /// is kept in a single static field, so only one backdrop at a time can be restored
        /// correctly.
        /// </summary>
        internal static GameObject Escurecer(MessagePopup j)
        {
            try
            {
                UIPanel janela = NGUITools.FindInParents<UIPanel>(j.gameObject);
                if (janela == null) return null;
                Plugin.Log.LogInfo("[atualizacao] camada do aviso: " + janela.name + " (profundidade " + janela.depth + ", " + janela.widgets.Count + " elementos)");
                profundidadeOriginal = janela.depth;
                GameObject fundo = new GameObject("SdA_FundoAviso");
                fundo.layer = j.gameObject.layer;
                fundo.transform.SetParent(janela.transform.parent, false);
                fundo.transform.localPosition = janela.transform.localPosition;
                UIPanel painel = fundo.AddComponent<UIPanel>();
                painel.depth = janela.depth;
                painel.sortingOrder = janela.sortingOrder;
                janela.depth = profundidadeOriginal + 1;
                UITexture retangulo = fundo.AddComponent<UITexture>();
                retangulo.mainTexture = Texture2D.whiteTexture;
                retangulo.color = new Color(0f, 0f, 0f, 0.7f);
                retangulo.width = 8000;
                retangulo.height = 8000;
                fundo.AddComponent<BoxCollider>().size = new Vector3(8000, 8000, 0);
                return fundo;
            }
            catch (Exception e) { Plugin.Log.LogWarning("[atualizacao] fundo do aviso: " + e.Message); return null; }
        }

        /// <summary>
        /// Restores the dialog's saved depth before destroying the backdrop. A null fundo means
        /// Escurecer failed, and nothing was changed.
        /// </summary>
        internal static void Clarear(GameObject fundo, MessagePopup j)
        {
            if (fundo == null) return;
            UIPanel janela = NGUITools.FindInParents<UIPanel>(j.gameObject);
            if (janela != null) janela.depth = profundidadeOriginal;
            UnityEngine.Object.Destroy(fundo);
        }

        private static void Reiniciar()
        {
            try
            {
                int meu = Process.GetCurrentProcess().Id;
                Process.Start(new ProcessStartInfo("powershell.exe",
                    "-NoProfile -WindowStyle Hidden -Command \"Wait-Process -Id " + meu +
                    " -ErrorAction SilentlyContinue; Start-Sleep -Seconds 2; Start-Process 'steam://rungameid/1003400'\"")
                { UseShellExecute = false, CreateNoWindow = true });
                Plugin.Log.LogInfo("[atualizacao] reiniciando o jogo");
            }
            catch (Exception e) { Plugin.Log.LogWarning("[atualizacao] nao conseguiu agendar a reabertura: " + e.Message); }
            Application.Quit();
        }


        /// <summary>
        /// Skipped when the cloud service is off or debug mode is on. Otherwise the check runs on a
        /// background thread so the network calls do not block the game.
        /// </summary>
        public static void Verificar(string arquivoDll)
        {
            if (!Nuvem.Ativa || Depuracao.Ativa) return;
            new Thread(() =>
            {
                try
                {
                    // Each manifest line is a file name and its expected hash separated by a
                    // space. Lines with fewer than two fields are skipped.
                    var arquivos = Nuvem.Texto("/m/versao.txt").Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0);
                    foreach (string linha in arquivos)
                    {
                        string[] p = linha.Split(' ');
                        if (p.Length < 2) continue;
                        string nome = p[0], hashDesejado = p[1].ToLowerInvariant();
                        string local = nome == "JiMEHistorias.dll"
                            ? arquivoDll
                            : Path.Combine(Plugin.Pasta, nome);
                        // Only the plugin DLL may live outside the plugin folder. Any other name
                        // that resolves elsewhere, such as one containing "..", is refused.
                        if (nome != "JiMEHistorias.dll" && !DentroDaPasta(Plugin.Pasta, local))
                        {
                            Plugin.Log.LogWarning("[atualizacao] nome de arquivo ignorado: " + nome);
                            continue;
                        }
                        // The text file is compared with the loaded copy in memory. Other files
                        // count as current when either the installed copy or a staged ".novo" copy
                        // already matches, so a pending update is not downloaded again.
                        if (nome == "textos_pt.txt") { if (Textos.Sha == hashDesejado) continue; }
                        else if (Sha(local) == hashDesejado || Sha(local + ".novo") == hashDesejado) continue;
                        // Text updates apply in place and need no restart, so they do not mark a
                        // download in progress.
                        if (nome != "textos_pt.txt" && estado != 2) estado = 1;
                        byte[] dados = Nuvem.Baixar("/m/" + nome);
                        if (Sha(dados) != hashDesejado)
                        {
                            Plugin.Log.LogWarning("[atualizacao] download corrompido: " + nome);
                        }
                        else if (nome == "textos_pt.txt")
                        {
                            Textos.Carregar(dados);
                            Plugin.Log.LogInfo("[atualizacao] textos atualizados");
                        }
                        else
                        {
                            // The new bytes are written next to the original with a ".novo" suffix
                            // instead of replacing the file in use.
                            File.WriteAllBytes(local + ".novo", dados);
                            estado = 2;
                            Plugin.Log.LogInfo("[atualizacao] " + nome + ": versao nova baixada, entra na proxima vez que o jogo abrir");
                        }
                    }
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning("[atualizacao] nao verificada: " + e.Message);
                    // Resets only an in-progress state, so a file staged earlier in the loop still
                    // triggers the restart prompt.
                    if (estado == 1) estado = 0;
                }
            }) { IsBackground = true }.Start();
        }
    }
}
