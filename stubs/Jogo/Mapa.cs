// Stand-in for the game itself: the board. MapBuilder deals tiles from its bucket to its sections
// by the seed, TileBucket refills itself on Reset, an Adventure reveals sections tile by tile, and
// GameController holds the live map and adventure.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace FFG.JIME
{
    using FFG.Common;

    public class Tile : MonoBehaviour
    {
        public TileModel Model;
        public bool IsVisible;
        public bool OverrideDefaultExploreKeys;
        public string[] ExploreKeyOverrides;
        public List<EncounterModel> Encontros = new List<EncounterModel>();
    }

    public class Section
    {
        public int Id;
        public List<Tile> Tiles = new List<Tile>();
        public List<EncounterModel> Encounters = new List<EncounterModel>();
    }

    public class Map
    {
        public List<Section> Sections = new List<Section>();
        public Section GetSection(int id) => Sections.FirstOrDefault(s => s.Id == id);
    }

    public class GameNode : MonoBehaviour { public int EncounterId = -1; }
    public class ThreatEvent : MonoBehaviour { public int Threshold; public string InfoKey; }
    public class EnemyLogic : MonoBehaviour { }

    public class EnemyGroup : MonoBehaviour
    {
        public EnemyModel Model;
        public int UnitStartCount = 1;
        public int[] Vida = new int[0];
        public int GetUnitHealth(int index) => index < Vida.Length ? Vida[index] : 0;
    }

    public class MapRoomVisuals : MonoBehaviour
    {
        public Transform[] Locations = new Transform[0];
        /// <summary>Host side: where each official adventure sits on the map room.</summary>
        public readonly Dictionary<int, int> LocalDaAventura = new Dictionary<int, int>();

        public Transform GetMapLocation(int adventureId)
        {
            int i = LocalDaAventura.TryGetValue(adventureId, out int l) ? l : adventureId;
            return i >= 0 && i < Locations.Length ? Locations[i] : null;
        }
    }

    public class Adventure : MonoBehaviour
    {
        public AdventureModel Model;
        public PlayMakerFSM[] Timers = new PlayMakerFSM[0];
        public FFG.JIME.Builders.TileBucket CustomTiles;
        public List<EnemyGroup> EnemiesInPlay = new List<EnemyGroup>();
        public List<EnemyGroup> PendingEnemiesToAdd = new List<EnemyGroup>();
        public List<EnemyModel> CurrentEnemyReserveList = new List<EnemyModel>();
        public List<GameNode> ActiveEncounters = new List<GameNode>();
        public Dictionary<int, int> TerrainNodeCounts = new Dictionary<int, int>();
        public List<ThreatEvent> ActiveThreatEvents = new List<ThreatEvent>();

        public void BeginAdventure()
        {
            var fsm = GetComponent<PlayMakerFSM>();
            fsm?.Fsm.Event("SCENARIO_BEGIN");
        }

        public IEnumerator CoroutineRevealSection(Section section, List<int> tileIdsToIgnore)
        {
            foreach (var t in section.Tiles.ToList())
            {
                if (t == null || tileIdsToIgnore != null && t.Model != null && tileIdsToIgnore.Contains(t.Model.HashId)) continue;
                t.IsVisible = true;
                t.gameObject.SetActive(true);
                yield return null;
            }
        }
    }

    public class GameController : SingletonBehaviour<GameController>
    {
        public Map GameMap;
        public Adventure CurrentAdventure;
        public int Round;
        public void EndRound() { Round++; }
    }
}

namespace FFG.JIME.Builders
{
    /// <summary>Tiles is the set the bucket holds; the draw takes tiles out of it until Reset.</summary>
    public class TileBucket : MonoBehaviour
    {
        public Tile[] Tiles = new Tile[0];
        [NonSerialized] List<Tile> monte;

        internal List<Tile> Monte => monte ?? (monte = Tiles.Where(t => t != null).ToList());

        /// <summary>Puts every tile of the set back in the bucket.</summary>
        public void Reset() { monte = Tiles.Where(t => t != null).ToList(); }
        public bool Contains(int hashId) => Monte.Any(t => t != null && t.Model != null && t.Model.HashId == hashId);
        public void RemoveTile(int hashId) => Monte.RemoveAll(t => t != null && t.Model != null && t.Model.HashId == hashId);
    }

    public class SectionBuilder : MonoBehaviour
    {
        [Serializable] public class ReservedTile { public bool IsStandard; public string TileCode; }
        [Serializable] public class TileEncounter { public EncounterModel Encounter; public string TileCode; }
        [Serializable] public class SpaceTraitsRequirement { public SpaceTraits Trait; public int Count; }

        public TileSet AllowedTileSets = TileSet.Base;
        public EncounterModel[] SectionEncounters = new EncounterModel[0];
        public ReservedTile[] RequiredTiles = new ReservedTile[0];
        public TileEncounter[] TileEncounters = new TileEncounter[0];
        public SpaceTraitsRequirement[] SpaceTraitRequirements = new SpaceTraitsRequirement[0];
        public int MinimumSpaces = 2, MaximumSpaces = 3;
        public float RandomFillPercent;
    }

    public class MapBuilder : MonoBehaviour
    {
        [Serializable] public class SectionPair { public SectionBuilder Section1, Section2; }

        public SectionBuilder[] Sections = new SectionBuilder[0];
        public TileBucket StandardTiles;
        public EncounterGroupModel SpecifiedEncounterGroup;
        public SectionPair[] RequiredConnections = new SectionPair[0];
        public SectionPair[] InvalidConnections = new SectionPair[0];
        [SerializeField] List<EncounterModel> _randomItemEncounterPool = new List<EncounterModel>();
        public Map Map { get; private set; }

        /// <summary>
        /// Builds the board: the bucket is refilled, every section takes its reserved tiles, then
        /// each draws random ones up to its minimum; its tile encounters go onto their tiles and
        /// its other encounters onto its tiles in turn, and the item-search pool takes the owned
        /// encounters no section uses.
        /// </summary>
        public void CreateMap(int adventureId, int seed)
        {
            var rng = new System.Random(seed);
            StandardTiles.Reset();
            Map = new Map();
            for (int i = 0; i < Sections.Length; i++)
            {
                var b = Sections[i];
                var s = new Section { Id = i };
                foreach (var r in b.RequiredTiles ?? new SectionBuilder.ReservedTile[0])
                {
                    var pedida = StandardTiles.Tiles.FirstOrDefault(t => t != null && t.name == r.TileCode);
                    var tile = pedida != null ? GetTile(pedida.Model.HashId, false) : null;
                    if (tile != null) s.Tiles.Add(tile);
                }
                Map.Sections.Add(s);
            }
            for (int i = 0; i < Sections.Length; i++)
            {
                var b = Sections[i];
                var s = Map.Sections[i];
                while (s.Tiles.Count < b.MinimumSpaces)
                {
                    var livres = StandardTiles.Monte.Where(t => t != null && t.Model != null && t.Model.HasAny(b.AllowedTileSets)).ToList();
                    if (livres.Count == 0) livres = StandardTiles.Monte.Where(t => t != null && t.Model != null).ToList();
                    if (livres.Count == 0) break;
                    var tile = GetTile(livres[rng.Next(livres.Count)].Model.HashId, false);
                    if (tile == null) break;
                    s.Tiles.Add(tile);
                }
                foreach (var t in s.Tiles) t.Encontros.Clear();
                foreach (var te in b.TileEncounters ?? new SectionBuilder.TileEncounter[0])
                {
                    var t = s.Tiles.FirstOrDefault(x => x.name == te.TileCode);
                    if (t == null || te.Encounter == null) continue;
                    t.Encontros.Add(te.Encounter);
                    s.Encounters.Add(te.Encounter);
                }
                var soltos = b.SectionEncounters ?? new EncounterModel[0];
                s.Encounters.AddRange(soltos);
                for (int k = 0; k < soltos.Length && s.Tiles.Count > 0; k++) s.Tiles[k % s.Tiles.Count].Encontros.Add(soltos[k]);
            }
            var usados = new HashSet<EncounterModel>(Map.Sections.SelectMany(x => x.Encounters));
            _randomItemEncounterPool = UserCollectionManager.EncontrosPossuidos()
                .Where(e => e != null && !usados.Contains(e)).ToList();
            if (GameController.IsInitialized) GameController.Instance.GameMap = Map;
        }

        /// <summary>Takes the tile with that id out of the bucket (or the adventure's own tiles).</summary>
        public Tile GetTile(int tileId, bool isCustomTile)
        {
            var balde = isCustomTile ? GetComponentInParent<Adventure>()?.CustomTiles : StandardTiles;
            var tile = balde?.Monte.FirstOrDefault(t => t != null && t.Model != null && t.Model.HashId == tileId);
            if (tile != null) balde.RemoveTile(tileId);
            return tile;
        }
    }
}
