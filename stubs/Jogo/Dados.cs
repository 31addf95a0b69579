// Stand-in for the game itself: singletons, scenes and the level loader, the loaded game and its
// saves, preferences, localization packets with inserts, the persistent object that serves scene
// narration, and the audio controller, which records what its channels play and stop.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using UnityEngine;

namespace FFG.Common
{
    public class SingletonBehaviour<T> : MonoBehaviour where T : SingletonBehaviour<T>
    {
        static T instancia;
        public static T Instance => instancia;
        public static bool IsInitialized => instancia != null;
        protected virtual void Awake() { if (instancia == null) instancia = (T)this; }
        protected virtual void OnDestroy() { if (instancia == this) instancia = null; }
    }

    public enum Scene { Unknown = -1, TITLE_SCREEN = 0, TITLESCREEN = 0, MainMenu = 0, LoadingNewScene = 1, ADVENTURE = 2, Game = 2, Battleboard = 2, REST_SCENE = 4 }

    public class LevelLoader : SingletonBehaviour<LevelLoader>
    {
        public static Scene CurrentScene { get; set; } = Scene.Unknown;

        /// <summary>Changes scene: the Unity scene of that name loads and the game's scene follows.</summary>
        public void Transicao(Scene cena, string nomeUnity)
        {
            CurrentScene = Scene.LoadingNewScene;
            Motor.CarregarCena(nomeUnity);
            CurrentScene = cena;
        }

        public void MapSceneToRestScene() => Transicao(Scene.REST_SCENE, "RestScene");
        public void TitlescreenToRestScene(FFG.JIME.SerializedGame save, bool tutorial) => Transicao(Scene.REST_SCENE, "RestScene");
        public void TitlescreenToGame(FFG.JIME.SerializedGame save, FFG.JIME.AdventureModel adventure, bool tutorial) => Transicao(Scene.ADVENTURE, "Game");
        public void GameToTitlescreen() => Transicao(Scene.TITLE_SCREEN, "Titlescreen");
    }
}

namespace FFG.JIME
{
    using FFG.Common;

    [Serializable]
    public class SerializedHero
    {
        public int Id;
        public int RoleId = -1;
        public int TitleId = -1;
        public int Experience;
    }

    [Serializable]
    public class SerializedGame
    {
        public string SlotGUID;
        public long Timestamp;
        public string PartyName;
        public int CampaignId = -1;
        public int CampaignDifficulty;
        public int CurrentAdventureId = -1;
        public Scene CurrentScene;
        public string RestTextOverride;
        public SerializedHero[] HeroInfo = new SerializedHero[0];
    }

    public class Hero { public HeroModel Model; public RoleModel Role; }

    public class GlobalGameVariables { public int EnemyPoints; }

    public class GameData : SingletonBehaviour<GameData>
    {
        public static GameData Game => IsInitialized && Instance.SerializedGame != null ? Instance : null;
        public static GlobalGameVariables GlobalVariables { get; } = new GlobalGameVariables();

        public SerializedGame SerializedGame { get; private set; }
        public List<Hero> Players { get; } = new List<Hero>();
        public int PlayerCount => Players.Count;
        public int CurrentSaveIndex { get; set; } = -1;

        /// <summary>Loads a game: its serialized state and a hero for each of its party.</summary>
        public void Initialize(SerializedGame save)
        {
            SerializedGame = save;
            Players.Clear();
            foreach (var h in save?.HeroInfo ?? new SerializedHero[0])
                Players.Add(new Hero
                {
                    Model = UserCollectionManager.GetHero(h.Id, false),
                    Role = UserCollectionManager.GetRoles(false).FirstOrDefault(r => r.Id == h.RoleId),
                });
        }

        /// <summary>Writes the game to its slot, then hands the slot to the cloud step.</summary>
        public IEnumerator CoroutineSave(bool showIcon, bool backup)
        {
            var sg = SerializedGame;
            if (sg == null || CurrentSaveIndex < 0) yield break;
            if (string.IsNullOrEmpty(sg.SlotGUID)) sg.SlotGUID = Guid.NewGuid().ToString("N");
            sg.Timestamp = Math.Max(sg.Timestamp + 1, DateTimeOffset.UtcNow.ToUnixTimeSeconds());
            IOUtility.WriteJsonToFile(SaveLoadUtility.GetFilePath(CurrentSaveIndex, false), sg);
            yield return null;
            yield return CoroutineUpdateCloudSlot(CurrentSaveIndex, sg.SlotGUID);
        }

        public IEnumerator CoroutineUpdateCloudSlot(int saveIndex, string slotGUID)
        {
            yield break;
        }
    }

    public static class SaveLoadUtility
    {
        /// <summary>Host side: the folder that holds the numbered save folders.</summary>
        public static string Pasta;
        public static string GetSaveGamesDir() => Pasta ?? Path.Combine(Application.persistentDataPath, "SavedGames");
        public static string GetFilePath(int index, bool backup)
            => Path.Combine(GetSaveGamesDir(), index.ToString(), backup ? "SavedGameB" : "SavedGameA");
    }

    public static class IOUtility
    {
        static readonly JsonSerializerOptions opcoes = new JsonSerializerOptions { IncludeFields = true };
        public static T ReadJsonFromFile<T>(string path) => JsonSerializer.Deserialize<T>(File.ReadAllText(path), opcoes);
        public static void WriteJsonToFile<T>(string path, T data)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, JsonSerializer.Serialize(data, opcoes));
        }
    }

    public static class FFGPlayerPrefs
    {
        public static bool GetBool(string key, bool defaultValue) => PlayerPrefs.GetInt(key, defaultValue ? 1 : 0) != 0;
        public static void SetBool(string key, bool value) => PlayerPrefs.SetInt(key, value ? 1 : 0);
        public static string GetString(string key, string defaultValue) => PlayerPrefs.GetString(key, defaultValue);
        public static void SetString(string key, string value) => PlayerPrefs.SetString(key, value);
        public static int GetInt(string key, int defaultValue) => PlayerPrefs.GetInt(key, defaultValue);
        public static void SetInt(string key, int value) => PlayerPrefs.SetInt(key, value);
    }

    public enum LocalizationFilterType { None, LocationAlert_Audio, LocationAlert_Text, HeroName }

    [Serializable]
    public class IA_LocalizationInsert
    {
        public bool IsUsed;
        public LocalizationFilterType Filter;
        public LocalizationPacket LocalizationKey;
        public string CompressedStringData;
    }

    /// <summary>A packet whose text takes inserts ({0}, {1}…) when its arguments are resolved.</summary>
    [Serializable]
    public class IA_LocalizationPacket : LocalizationPacket
    {
        public IA_LocalizationInsert[] Inserts = new IA_LocalizationInsert[0];
        public IA_LocalizationPacket() { }
        public IA_LocalizationPacket(string key) : base(key) { }
        public override void ResolveArguments()
        {
            string t = Localization.Get(Key);
            for (int i = 0; i < (Inserts?.Length ?? 0); i++)
            {
                var ins = Inserts[i];
                if (ins == null || !ins.IsUsed) continue;
                t = t.Replace("{" + i + "}", ins.LocalizationKey != null ? Localization.Get(ins.LocalizationKey.Key) : ins.CompressedStringData);
            }
            LocalizedValue = t;
        }
    }

    public class MasterMessageEntry { public string MessageKey; }

    public static class MasterMessageCache
    {
        /// <summary>A stored message is its key, then its arguments after '|'.</summary>
        public static MasterMessageEntry DecompressMessage(string compressed)
            => string.IsNullOrEmpty(compressed) ? null : new MasterMessageEntry { MessageKey = compressed.Split('|')[0] };
    }

    public class PersistentGameObject : SingletonBehaviour<PersistentGameObject>
    {
        /// <summary>Host side: the languages each campaign's texts come in.</summary>
        public static readonly Dictionary<int, string[]> Idiomas = new Dictionary<int, string[]>();
        readonly Dictionary<string, AudioClip> narracoes = new Dictionary<string, AudioClip>();

        public bool IsCurrentLanguageSupportedForCampaign(CampaignModel campaign)
            => campaign != null && Idiomas.TryGetValue(campaign.Id, out var l) && l.Contains(Localization.language);

        public IEnumerator CoroutineLoadNarrationClip(string clipname)
        {
            var c = Resources.Load<AudioClip>("Narration/" + clipname);
            if (c != null) narracoes[clipname] = c;
            yield return null;
        }

        public AudioClip GetNarrationClip(string clipname) => narracoes.TryGetValue(clipname ?? "", out var c) ? c : null;
    }

    /// <summary>The game's audio: each effects channel plays one clip; what played and stopped is kept.</summary>
    public class AudioController : SingletonBehaviour<AudioController>
    {
        public bool IsVoiceoverON { get; set; } = true;
        public readonly Dictionary<string, AudioClip> Tocando = new Dictionary<string, AudioClip>();
        public readonly List<string> Historico = new List<string>();

        public void StopFx(string channel, float fadeTime)
        {
            if (Tocando.TryGetValue(channel, out var c) && c != null) Historico.Add("parou " + channel + " " + c.name);
            Tocando.Remove(channel);
        }

        public void CreateAndPlayFx(string channel, AudioClip clip, float delay, float volume, float pitch)
        {
            Tocando[channel] = clip;
            Historico.Add("tocou " + channel + " " + clip?.name);
        }

        public void Efeito(string nome) => Historico.Add("efeito " + nome);
    }

    public static class JIME_AudioExtension
    {
        public static void PlayCheckBoxSound(this AudioController audio) => audio.Efeito("CheckBox");
        public static void PlayDifficultyHardSelect(this AudioController audio) => audio.Efeito("DifficultyHardSelect");
        public static void PlayFireLoop(this AudioController audio) => audio.Efeito("FireLoop");
    }
}
