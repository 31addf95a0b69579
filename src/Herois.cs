/*
 * Builds two extra hero models at runtime and adds them, with their starting cards, to the base
 * product before the player's collection is initialized. It then filters them out of the hero list
 * unless a switch file exists in the mod folder. Portraits and icons are registered in Imagens
 * under game-style paths. Imagens fetches the bytes through Nuvem, either ahead of time in
 * Preparar or on demand in Obter, and caches a center crop at each registration's width/height
 * ratio. Mod textures bypass the game's Unload, and the loading-screen patch sets uvRect so a mod
 * image keeps its ratio.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using FFG.Common;
using FFG.JIME;

namespace JiMEHistorias
{
    /// <summary>
    /// Heróis do mod. Definidos em código e registrados na caixa básica, de onde
    /// entram na lista de seleção.
    /// </summary>
    public static class Herois
    {
        public const int IdGaladriel = 900;
        public const int IdFingolfin = 901;

        /// <summary>
        /// Equipment ids go through ItemPorId, where a negative id gives no item. Each (id, qtd)
        /// pair goes through SkillPorId, and unresolved cards are dropped, so a missing skill id
        /// lowers the card total and triggers the warning below rather than an error.
        /// </summary>
        static HeroModel Criar(JIME_Database db, int id, string nome, string raca,
            HeroModel.HeroTraits traits, HeroModel.CharacterGender genero,
            string retrato, string icone, int armadura, int arma, int segunda,
            params (int id, int qtd)[] cartas)
        {
            var h = ScriptableObject.CreateInstance<HeroModel>();
            // The name is the id plus the hero name, for example 900_Galadriel;
            // Indisponivel.Mensagem matches its block rules against this name by substring.
            h.name = id + "_" + nome;
            h.hideFlags = HideFlags.DontUnloadUnusedAsset;    // não é descarregado pelo jogo
            // The id lives in a private field of ModelBase<int>, so it is written through
            // AccessTools reflection.
            AccessTools.Field(typeof(ModelBase<int>), "_id").SetValue(h, id);

            // For example, Galadriel gives HERO_GALADRIEL_NAME.
            h.NameKey = "HERO_" + nome.ToUpperInvariant() + "_NAME";
            h.RaceKey = raca;
            h.Traits = traits;
            h.Gender = genero;
            // The portrait is cropped to a width half its height (ratio 0.5) and the icon to a
            // square (ratio 1).
            h.Portrait = new RuntimeTexture() {
                Path = Imagens.Registrar("Heroi" + nome + "Retrato", retrato, 0.5f) };
            h.Icon = new RuntimeTexture() {
                Path = Imagens.Registrar("Heroi" + nome + "Icone", icone, 1f) };
            h.DefaultArmor = ItemPorId(db, armadura);
            h.DefaultWeapon = ItemPorId(db, arma);
            h.DefaultSecondWeapon = ItemPorId(db, segunda);
            h.StartingSkills = cartas
                .Select(c => new SkillQuantity { Skill = SkillPorId(db, c.id), Quantity = c.qtd })
                .Where(q => q.Skill != null).ToArray();
            if (h.StartingSkills.Sum(q => q.Quantity) != 5)
                Plugin.Log.LogWarning($"Herói {nome}: {h.StartingSkills.Sum(q => q.Quantity)} cartas iniciais (oficiais têm 5)");
            return h;
        }

        // heróis criados pelo mod
        static readonly List<HeroModel> criados = new List<HeroModel>();

        static void CriarTodos(JIME_Database db)
        {
            criados.Add(Criar(db, IdGaladriel, "Galadriel", "RACE_ELF",
                HeroModel.HeroTraits.Magic, HeroModel.CharacterGender.Female,
                "heroi_galadriel_retrato.jpg", "heroi_galadriel_icone.jpg",
                49, 17, -1, (97, 1), (98, 1), (99, 1), (123, 1), (127, 1)));
            criados.Add(Criar(db, IdFingolfin, "Fingolfin", "RACE_ELF",
                HeroModel.HeroTraits.Magic, HeroModel.CharacterGender.Male,
                "heroi_fingolfin_retrato.jpg", "heroi_fingolfin_icone.jpg",
                37, 21, -1, (196, 1), (113, 1), (194, 1), (192, 1), (98, 1)));
        }

        // Herois a mais ligados: arquivo na pasta do mod. Sem ele, ninguém vê.
        public static bool Liberados
        {
            // The file is checked on every read, so creating or deleting it takes effect at the
            // next GetHeroes call.
            get { return File.Exists(Path.Combine(Plugin.Pasta, "herois_novos.txt")); }
        }

        // Os heróis do mod e suas cartas iniciais entram na caixa básica antes
        // de a coleção do jogador ser montada.
        [HarmonyPatch(typeof(UserCollectionManager), "Initialize")]
        static class PatchRegistrar
        {
            /// <summary>
            /// As a Prefix this runs before the original Initialize, so the collection it builds
            /// already sees the added heroes; the parameter name must match the original's for
            /// Harmony to pass it.
            /// </summary>
            static void Prefix(JIME_Database database)
            {
                try
                {
                    var basica = database.Products.FirstOrDefault(p => p != null &&
                        p.Type == ProductModel.ExpansionType.Base);
                    if (basica == null) { Plugin.Log.LogWarning("Heróis do mod: caixa básica não encontrada"); return; }

                    // The heroes are created only once, so repeated Initialize calls reuse the
                    // same objects, and that is what lets the Contains checks below avoid
                    // duplicates.
                    if (criados.Count == 0)
                        CriarTodos(database);

                    var herois = basica.Heroes.ToList();
                    var cartas = (basica.Skills ?? new SkillQuantity[0]).ToList();
                    foreach (var h in criados)
                    {
                        if (!herois.Contains(h)) herois.Add(h);
                        // A starting card is added only when the box has no entry for that skill
                        // id yet; an existing entry keeps its own quantity.
                        foreach (var q in h.StartingSkills)
                            if (!cartas.Any(c => c?.Skill != null && c.Skill.Id == q.Skill.Id))
                                cartas.Add(new SkillQuantity { Skill = q.Skill, Quantity = q.Quantity });
                    }
                    basica.Heroes = herois.ToArray();
                    basica.Skills = cartas.ToArray();
                    Plugin.Log.LogInfo("Heróis do mod registrados: " + string.Join(", ",
                        criados.Select(h => h.name)));
                }
                catch (Exception e) { Plugin.Log.LogError("Erro registrando heróis: " + e); }
            }
        }

        // Herois.Liberados: herois_novos.txt controla se o novato pode ser escolhido.
        [HarmonyPatch(typeof(UserCollectionManager), "GetHeroes")]
        static class PatchEsconder
        {
            /// <summary>
            /// Assigning the ref __result replaces the list the caller receives. For example, with
            /// the switch file missing and six heroes that include both mod heroes, the caller gets
            /// the other four.
            /// </summary>
            static void Postfix(ref List<HeroModel> __result)
            {
                if (__result == null || criados.Count == 0 || Liberados) return;
                if (!__result.Any(criados.Contains)) return;
                __result = __result.Where(h => !criados.Contains(h)).ToList();
            }
        }

        // Imagem do mod não passa pelo Unload do jogo: só esquece o asset em cache.
        [HarmonyPatch]
        static class PatchDescarregar
        {
            /// <summary>
            /// Selects the Unload method of the closed type RuntimeAsset&lt;Texture&gt; as the
            /// patch target.
            /// </summary>
            static MethodBase TargetMethod()
            {
                return AccessTools.Method(typeof(RuntimeAsset<Texture>), "Unload");
            }

            /// <summary>
            /// Returning false skips the game's Unload for mod paths. Clearing _cachedAsset only
            /// drops the reference; the texture stays in the Imagens cache with
            /// DontUnloadUnusedAsset. A null path or any other path runs the original.
            /// </summary>
            static bool Prefix(object __instance)
            {
                var t = Traverse.Create(__instance);
                string caminho = t.Field("Path").GetValue<string>();
                if (caminho == null || caminho.IndexOf("JiMEMod/Img/", StringComparison.OrdinalIgnoreCase) < 0)
                    return true;
                t.Field("_cachedAsset").SetValue(null);
                return false;
            }
        }

        /// <summary>
        /// Returns the first item with that id across all products in database order; a negative
        /// id, or an id found nowhere, gives null.
        /// </summary>
        static ItemModel ItemPorId(JIME_Database db, int i)
        {
            if (i < 0) return null;
            return db.Products.Where(p => p.Items != null)
                .SelectMany(p => p.Items).Select(q => q?.Item)
                .FirstOrDefault(x => x != null && x.Id == i);
        }

        /// <summary>
        /// The same search over product skills, with no negative-id shortcut; an unknown id gives
        /// null, and Criar drops that card.
        /// </summary>
        static SkillModel SkillPorId(JIME_Database db, int i)
        {
            return db.Products.Where(p => p.Skills != null)
                .SelectMany(p => p.Skills).Select(q => q?.Skill)
                .FirstOrDefault(x => x != null && x.Id == i);
        }
    }

    /// <summary>
    /// Imagens do mod, baixadas da nuvem e recortadas na proporção registrada.
    /// </summary>
    public static class Imagens
    {
        /// <summary>
        /// Registry keys are this prefix plus the name given to Registrar; Obter looks them up in
        /// that form, case-insensitively.
        /// </summary>
        public const string Prefixo = "JiMEMod/Img/";

        /// <summary>
        /// Original is the decoded download, and it can be shared between registrations of the same
        /// file; Pronto is the cropped result cached by the first Obter.
        /// </summary>
        sealed class Registro
        {
            public string Arquivo;     // no repositório da nuvem
            public float Proporcao;    // largura / altura do corte
            public Texture2D Original;
            public UnityEngine.Object Pronto;   // Texture2D ou Sprite
        }

        static readonly Dictionary<string, Registro> registros =
            new Dictionary<string, Registro>(StringComparer.OrdinalIgnoreCase);

        public static bool Existe(string arquivo) { return Nuvem.Existe(arquivo); }

        // true se a textura é uma imagem do mod (original ou recortada).
        public static bool EhDoMod(Texture t)
        {
            // A sprite made by Obter wraps Original, so its texture is checked too.
            foreach (var r in registros.Values)
                if (r.Original == t || r.Pronto == t || (r.Pronto as Sprite)?.texture == t)
                    return true;
            return false;
        }

        public static string Registrar(string nome, string arquivo, float proporcao)
        {
            registros[Prefixo + nome] = new Registro { Arquivo = arquivo, Proporcao = proporcao };
            // caminho no estilo do jogo
            return "Assets/Resources/JiMEMod/Img/" + nome + ".png";
        }

        /// <summary>
        /// A coroutine that waits up to 30 real seconds while Nuvem is active and its images are
        /// not ready. It then decodes each registered file not yet loaded, one per frame, so a
        /// failure affects only that image.
        /// </summary>
        public static System.Collections.IEnumerator Preparar()
        {
            float t0 = Time.realtimeSinceStartup;
            while (!Nuvem.ImagensProntas && Nuvem.Ativa && Time.realtimeSinceStartup - t0 < 30f)
                yield return null;
            // Iterates a copy because the coroutine yields between files, and a Registrar call
            // during a yield would invalidate a live dictionary enumerator.
            foreach (var r in new List<Registro>(registros.Values))
            {
                if (r.Original != null) continue;
                try
                {
                    byte[] bytes = Nuvem.Bytes(r.Arquivo);
                    if (bytes == null) continue;
                    // The 2x2 texture is a placeholder; LoadImage resizes it to the decoded image.
                    r.Original = new Texture2D(2, 2, TextureFormat.RGBA32, false) { name = r.Arquivo };
                    if (!ImageConversion.LoadImage(r.Original, bytes)) { UnityEngine.Object.Destroy(r.Original); r.Original = null; continue; }
                    r.Original.hideFlags = HideFlags.DontUnloadUnusedAsset;
                }
                catch (Exception e) { Plugin.Log.LogWarning($"Imagem {r.Arquivo}: {e.Message}"); }
                yield return null;    // um arquivo por quadro
            }
            Infernal.PreCarregar();
        }

        /// <summary>
        /// Devolve Texture2D ou Sprite conforme o tipo pedido, sempre com o corte
        /// na proporção registrada.
        /// </summary>
        public static UnityEngine.Object Obter(string caminho, Type tipo)
        {
            if (!registros.TryGetValue(caminho, out Registro r))
                return null;
            try
            {
                // The first requested type decides what is cached, so a later call asking for the
                // other type gets the same object back.
                if (r.Pronto != null) return r.Pronto;
                if (r.Original == null)
                {
                    // dois registros podem apontar o mesmo arquivo (retrato e ícone):
                    // reaproveita a textura já baixada em vez de carregar de novo
                    foreach (var outro in registros.Values)
                        if (outro.Original != null && outro.Arquivo == r.Arquivo)
                        { r.Original = outro.Original; break; }
                }
                if (r.Original == null)
                {
                    byte[] bytes = Nuvem.Bytes(r.Arquivo);
                    if (bytes == null) return null;
                    r.Original = new Texture2D(2, 2, TextureFormat.RGBA32, false) { name = r.Arquivo };
                    if (!ImageConversion.LoadImage(r.Original, bytes)) { UnityEngine.Object.Destroy(r.Original); r.Original = null; return null; }
                    r.Original.hideFlags = HideFlags.DontUnloadUnusedAsset;
                }
                var o = r.Original;
                int w = o.width, h = o.height;
                // The crop keeps the full height when the image is wider than the ratio, and
                // otherwise the full width. For example, 1000x800 at ratio 0.5 gives w 400, h 800
                // and a rect starting at x 300, y 0. A 600x1600 image at ratio 0.5 gives w 600, h
                // 1200 and y 200.
                if ((float)w / h > r.Proporcao) w = Mathf.RoundToInt(h * r.Proporcao);
                else h = Mathf.RoundToInt(w / r.Proporcao);
                var rect = new Rect((o.width - w) / 2, (o.height - h) / 2, w, h);   // corte: centro

                // The sprite shares Original's pixels, with a centered pivot at 100 pixels per
                // unit. The texture branch copies the pixels instead, which needs Original to be
                // readable; LoadImage leaves it readable by default.
                if (tipo == typeof(Sprite))
                    r.Pronto = Sprite.Create(o, rect, new Vector2(0.5f, 0.5f), 100f);
                else
                {
                    // copia só a área do corte para uma textura nova
                    var tex = new Texture2D(w, h, TextureFormat.RGBA32, false) { name = r.Arquivo };
                    tex.SetPixels(o.GetPixels((int)rect.x, (int)rect.y, w, h));
                    tex.Apply();
                    r.Pronto = tex;
                }
                r.Pronto.hideFlags = HideFlags.DontUnloadUnusedAsset;
                return r.Pronto;
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"Erro carregando imagem {r.Arquivo}: {e}");
                return null;
            }
        }
    }
    // imagem do mod na tela de carregamento: recorta pelo uvRect para manter a
    // proporção; qualquer outra imagem usa o uv inteiro
    [HarmonyPatch(typeof(UI_Game), "SetLoadingScreenTexture")]
    static class PatchTelaCarregamento
    {
        /// <summary>
        /// Runs after the game sets the image and shows only a centered part with the area's ratio.
        /// For example, a 1920x1080 area (1.78) and a 1000x1000 image (1.0) take the else branch: v
        /// is 0.5625 and the band runs from 0.21875 to 0.78125 of the height.
        /// </summary>
        static void Postfix(UI_Game __instance, Sprite sprite)
        {
            var tx = __instance.TextureLoadingScreen;
            if (tx == null) return;
            var tex = tx.mainTexture;

            if (sprite == null || tex == null || !Imagens.EhDoMod(tex))
            {
                // Resetting to the full rect undoes a crop left by an earlier mod image.
                if (tx != null) tx.uvRect = new Rect(0, 0, 1, 1);
                return;
            }
            float alvo = (float)tx.width / tx.height;
            float img = (float)tex.width / tex.height;
            if (img > alvo)
            {
                float u = alvo / img;
                tx.uvRect = new Rect((1 - u) / 2, 0, u, 1);
            }
            else
            {
                float v = img / alvo;
                tx.uvRect = new Rect(0, (1 - v) / 2, 1, v);
            }
            Plugin.Log.LogInfo($"[carregamento] area {tx.width}x{tx.height}, imagem {tex.width}x{tex.height}, uv {tx.uvRect}");
        }
    }
}
