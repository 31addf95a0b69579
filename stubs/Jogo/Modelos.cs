// Stand-in for the game itself: its data models (heroes, items, enemies, encounters, adventures,
// campaigns, products and the database) and the runtime asset references that load by path.
using System;
using System.Linq;
using UnityEngine;

namespace FFG.Common
{
    public class ModelBase<T> : ScriptableObject
    {
        [SerializeField] T _id;
        public T Id => _id;
    }
}

namespace FFG.JIME
{
    using FFG.Common;

    [Flags] public enum TileSet { None = 0, Base = 1, Base_Town = 2, Base_Town_Expansion = 4, Expansion = 8 }
    [Flags] public enum SpaceTraits { None = 0, Building = 1, Forest = 2, Mountain = 4, Road = 8, Town = 16, Water = 32 }
    public enum GameDifficulty { Normal = 0, Hard = 1, Adventure = 2 }

    /// <summary>A path to an asset under Assets/Resources, loaded through Resources.Load on first use.</summary>
    [Serializable]
    public class RuntimeAsset<T> where T : UnityEngine.Object
    {
        public string Path;
        [NonSerialized] T _cachedAsset;

        public string ResourcePath
        {
            get
            {
                string p = Path ?? "";
                const string raiz = "Assets/Resources/";
                if (p.StartsWith(raiz)) p = p.Substring(raiz.Length);
                int ponto = p.LastIndexOf('.');
                return ponto > p.LastIndexOf('/') ? p.Substring(0, ponto) : p;
            }
        }

        public T Asset
        {
            get
            {
                if (_cachedAsset == null && !string.IsNullOrEmpty(Path)) _cachedAsset = Resources.Load<T>(ResourcePath);
                return _cachedAsset;
            }
        }

        public void Unload()
        {
            if (_cachedAsset != null) Resources.UnloadAsset(_cachedAsset);
            _cachedAsset = null;
        }
    }

    [Serializable] public class RuntimeTexture : RuntimeAsset<Texture> { }
    [Serializable] public class RuntimeSprite : RuntimeAsset<Sprite> { }
    [Serializable] public class RuntimeGameObject : RuntimeAsset<GameObject> { }

    public class SkillModel : ModelBase<int> { public string NameKey; }
    public class ItemModel : ModelBase<int> { public string NameKey; }
    public class TitleModel : ModelBase<int> { public string NameKey; }
    public class LastStandModel : ModelBase<int> { public string MessageKey; }
    public class TerrainNodeModel : ModelBase<int> { public string NameKey; }

    public class RoleModel : ModelBase<int>
    {
        public string NameKey;
        public HeroModel[] RestrictedHeroes;
    }

    [Serializable] public class SkillQuantity { public SkillModel Skill; public int Quantity; }
    [Serializable] public class ItemQuantity { public ItemModel Item; public int Quantity; }

    public class HeroModel : ModelBase<int>
    {
        [Flags] public enum HeroTraits { None = 0, Magic = 1, Might = 2, Stealth = 4 }
        public enum CharacterGender { Male, Female }
        public string NameKey, RaceKey;
        public HeroTraits Traits;
        public CharacterGender Gender;
        public RuntimeTexture Portrait, Icon;
        public ItemModel DefaultArmor, DefaultWeapon, DefaultSecondWeapon;
        public SkillQuantity[] StartingSkills = new SkillQuantity[0];
    }

    [Serializable] public class CostPerNumber { public int Num; public int Cost; }

    [Serializable]
    public class EnemyActivationModel
    {
        public string KeyActivation, KeyAttackFlavor, KeyAttackAdditionalEffect, KeyAltActivation, KeyInterruptActivation;
    }

    public class EnemyModel : ModelBase<int>
    {
        public string NameKey;
        public int MaxUnitCount = 1;
        public CostPerNumber[] Costs = new CostPerNumber[0];
        public EnemyActivationModel[] Activations = new EnemyActivationModel[0];
        public EnemyActivationModel[] SpecialActivations = new EnemyActivationModel[0];
    }

    public class TileModel : ModelBase<int>
    {
        public int HashId;
        public TileSet TileSet;
        public string[] DefaultExploreKeys = new string[0];
        public bool HasAny(TileSet sets) => (TileSet & sets) != 0;
    }

    public class EncounterModel : ModelBase<int>
    {
        public RuntimeGameObject Prefab;
        public SpaceTraits RequiredTraits, ExcludedTraits;
        public string TileExploreOverrideKey = "";
        public bool IsRepeatable;
    }

    public class EncounterGroupModel : ModelBase<int>
    {
        public EncounterModel[] RequiredEncounters = new EncounterModel[0];
        public EncounterModel[] OptionalEncounters = new EncounterModel[0];
        public int RequiredNumberOfOptionalEncounters;
        public bool IsRepeatable;
    }

    public class AdventureModel : ModelBase<int>
    {
        public RuntimeGameObject Prefab;
        public string NameKey, LocationKey, RestStoryKey;
        public bool IsFinale, CanFail;
        public RuntimeTexture LocationArt;
        public bool ThreatLimitScaledPerPlayer = true;
        public int ThreatLimit = 48;
    }

    public class CutsceneModel : ModelBase<int>
    {
        public string TextKey, NarrationClip;
        public RuntimeTexture Texture;
    }

    [Serializable] public class IAPSKU { public string IOS, AndroidGooglePlay, AndroidAmazon, Steam; }

    public class CampaignModel : ModelBase<int>
    {
        public string TitleKey, DescriptionKey, ContentsKey, AssetBundleCode;
        public bool HasTutorial;
        public ProductModel RequiredProduct;
        public AdventureModel[] Adventures = new AdventureModel[0];
        public LastStandModel[] LastStands = new LastStandModel[0];
        public CutsceneModel CutscenePrologue, CutsceneVictory, CutsceneDefeat;
        public CutsceneModel[] CutsceneExtras = new CutsceneModel[0];
        public RuntimeSprite Image, ThumbnailImage;
        [SerializeField] IAPSKU _skus;
        [SerializeField] bool _isNew;
    }

    public class ProductModel : ModelBase<int>
    {
        public enum ExpansionType { Base, Expansion, HeroAndMonster, Campaign }
        public ExpansionType Type;
        public HeroModel[] Heroes = new HeroModel[0];
        public SkillQuantity[] Skills = new SkillQuantity[0];
        public ItemQuantity[] Items = new ItemQuantity[0];
        public EnemyModel[] Enemies = new EnemyModel[0];
        public EncounterModel[] Encounters = new EncounterModel[0];
        public TitleModel[] Titles = new TitleModel[0];
        public TileModel[] Tiles = new TileModel[0];
        public RoleModel[] Roles = new RoleModel[0];
        public TerrainNodeModel[] TerrainNodes = new TerrainNodeModel[0];
    }

    public class JIME_Database : ScriptableObject
    {
        public ProductModel[] Products = new ProductModel[0];
        public CampaignModel[] Campaigns = new CampaignModel[0];
    }
}
