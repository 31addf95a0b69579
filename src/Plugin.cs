/*
 * Boots the plugin. Awake stores the logger, folder and instance the other classes use, and starts
 * the licence check. Depending on the licence and edition, it then applies a subset of the
 * assembly's Harmony patches and starts cloud saves, update checks and scene hooks. With an
 * inactive licence, only the text patches and the update checks run. The edition is exposed
 * through Oficial, which Awake may force on before the patches are chosen.
 */
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using System;
using System.IO;
using System.Reflection;
using UnityEngine.SceneManagement;
using UnityEngine;

namespace JiMEHistorias
{
    [BepInPlugin("callalor.jime.historias", "JiME Historias", "0.14.0")]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// These are set at the start of Awake and read by the other classes, so they are null
        /// until Awake has run.
        /// </summary>
        internal static ManualLogSource Log;
        internal static string Pasta;
        internal static Plugin Instancia;

        // Overlay de atualizacao
        private void OnGUI()
        {
            Atualizacao.Desenhar();
        }

        // Ao sair: grava as preferencias, desliga os ouvintes do registro e
        // encerra o processo de vez
        private void OnApplicationQuit()
        {
            // Each step has its own catch, so a failure in saving or in clearing listeners still
            // lets the process be killed.
            try { PlayerPrefs.Save(); }
            catch { }
            try { Logger.Listeners.Clear(); }
            catch { }
            System.Diagnostics.Process.GetCurrentProcess().Kill();
        }

        // A edicao oficial: narracao, sem os avisos extras nem as ferramentas
        // de troca de heroi (null = ainda nao lida). Vale se houver oficial.txt
        // na pasta do plugin, ou se a licenca nao liberar as campanhas
        private static bool? oficial;

        /// <summary>
        /// The result is cached after the first read, and a value assigned in Awake replaces it;
        /// Pasta must already be set, because Path.Combine throws on null.
        /// </summary>
        public static bool Oficial
            => (bool)(oficial = oficial ?? File.Exists(Path.Combine(Pasta, "oficial.txt")));

        // Os ajustes aplicados na edicao oficial
        private static readonly System.Collections.Generic.HashSet<string> AjustesOficial =
            new System.Collections.Generic.HashSet<string> { "Narracao", "Rede", "Textos", "Opcoes" };

        // A edicao informada a licenca
        private static string Edicao
            => Oficial ? "narracao"
                : File.Exists(Path.Combine(Pasta, "demo.txt")) ? "demo" : "completa";

        private void Awake()
        {
            Log = Logger;
            Instancia = this;
            Pasta = Path.GetDirectoryName(Info.Location);

            try
            {
                // Nuvem is configured first because its Url and Chave are passed to the licence
                // check.
                Nuvem.Configurar();
                // Licenca: o plugin inteiro so roda com a assinatura ativa no servidor
                JiMEComum.Licenca.Iniciar(
                    Nuvem.Url, Nuvem.Chave, Pasta, "historias", Edicao, Info.Metadata.Version.ToString(),
                    m => Log.LogInfo(m), m => Log.LogWarning(m), (k, t) => Textos.Definir(k, t), "SDA_LICENCA");
                Textos.CarregarInicio();
                Harmony harmony = new Harmony("callalor.jime.historias");
                // The licence watcher starts whether or not the licence is active.
                StartCoroutine(JiMEComum.Licenca.Vigiar());

                if (!JiMEComum.Licenca.Ativo)
                {
                    // Sem licenca ativa so os textos ficam: o resto do plugin segue desligado
                    harmony.CreateClassProcessor(typeof(Textos).GetNestedType("PatchGet", BindingFlags.NonPublic)).Patch();
                    harmony.CreateClassProcessor(typeof(Textos).GetNestedType("PatchHas", BindingFlags.NonPublic)).Patch();

                    // o aviso de atualizacao segue valendo sem a licenca ativa
                    Atualizacao.Verificar(Info.Location);
                    StartCoroutine(Atualizacao.Vigiar());
                    Log.LogInfo("JiME Historias desligado pela licenca (" + JiMEComum.Licenca.Motivo + ").");
                    return;
                }

                // Assinatura sem as campanhas: so a edicao oficial
                if (!JiMEComum.Licenca.Pode("campanha"))
                {
                    // Assigning here overrides the oficial.txt check, so every later read of
                    // Oficial sees the official edition.
                    oficial = true;
                }

                bool narracao = JiMEComum.Licenca.Pode("narracao");

                Nuvem.Iniciar();
                if (!Oficial)
                {
                    SavesNuvem.Iniciar();
                }

                Atualizacao.Verificar(Info.Location);

                // Only types carrying HarmonyPatch are applied. Their owner is the declaring
                // class, so Opcoes.PatchOpcoes counts as "Opcoes" and is kept in the official
                // edition.
                foreach (Type t in typeof(Plugin).Assembly.GetTypes())
                {
                    if (t.GetCustomAttributes(typeof(HarmonyPatch), false).Length == 0)
                    {
                        continue;
                    }
                    string dona = t.DeclaringType?.Name ?? t.Name;
                    if (Oficial && !AjustesOficial.Contains(dona))
                    {
                        continue;
                    }
                    // Sem a narracao na licenca, os ajustes dela ficam de fora
                    if (!narracao && (dona == "Narracao" || dona == "NarracaoOficial"))
                    {
                        continue;
                    }
                    // Each class is patched separately, so one failing class is logged and the
                    // rest are still applied.
                    try { harmony.CreateClassProcessor(t).Patch(); }
                    catch (Exception e)
                    {
                        // Um ajuste que falha nao impede os demais
                        Log.LogError("Ajuste " + t.FullName + " nao aplicado: " + e.GetBaseException().Message);
                    }
                }

                // Na edicao oficial nao ha heroi a trocar
                if (!Oficial)
                {
                    gameObject.AddComponent<TrocaHeroi>();
                }
                // Depuracao is added in every edition.
                gameObject.AddComponent<Depuracao>();

                // Saves prontos na entrada do menu — boot, troca de campanha e
                // conclusao terminam em nova cena "Titlescreen"
                SceneManager.sceneLoaded += (cena, modo) =>
                {
                    // Every return to the title scene refreshes narration and, outside the
                    // official edition, syncs cloud saves and prepares images.
                    if (cena.name == "Titlescreen")
                    {
                        Narracao.NovaCena();
                        if (!Oficial)
                        {
                            SavesNuvem.Sincronizar();
                            StartCoroutine(Imagens.Preparar());
                        }
                    }
                };

                // Preloading and update watching start only after the patches and the scene hook
                // are in place.
                Narracao.IniciarPrecarga();
                StartCoroutine(Atualizacao.Vigiar());

                Log.LogInfo(string.Format("JiME Historias carregado ({0} textos){1}.",
                    Textos.Total, Oficial ? " - edicao Narracao Beta (so campanhas oficiais)" : ""));
            }
            catch (Exception e)
            {
                // Any startup failure is logged, and the plugin stays in whatever state it had
                // reached at that point.
                Log.LogError("Falha ao iniciar: " + e);
            }
        }
    }
}
