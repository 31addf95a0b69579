// Stand-in for the game itself: the player's collection. Initialize fills the all-encounters
// table from the database and loads the collection, which marks the owned products and their
// encounters; the lookups answer from the database.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace FFG.JIME
{
    public static class UserCollectionManager
    {
        static JIME_Database banco;
        static Dictionary<int, EncounterModel> s_allEncounters = new Dictionary<int, EncounterModel>();
        static Dictionary<int, EncounterModel> s_ownedEncounters = new Dictionary<int, EncounterModel>();
        static readonly HashSet<int> naoPossuidos = new HashSet<int>();

        /// <summary>Host side: the player does not own this product (all are owned otherwise).</summary>
        public static void DefinirPossuido(ProductModel p, bool possuido)
        {
            if (possuido) naoPossuidos.Remove(p.Id); else naoPossuidos.Add(p.Id);
        }

        public static void Initialize(JIME_Database database)
        {
            banco = database;
            s_allEncounters = new Dictionary<int, EncounterModel>();
            foreach (var e in database.Products.Where(p => p != null).SelectMany(p => p.Encounters ?? new EncounterModel[0]))
                if (e != null) s_allEncounters[e.Id] = e;
            LoadUserCollection();
        }

        public static void LoadUserCollection()
        {
            s_ownedEncounters = new Dictionary<int, EncounterModel>();
            foreach (var p in Produtos(true))
                foreach (var e in p.Encounters ?? new EncounterModel[0])
                    if (e != null) s_ownedEncounters[e.Id] = e;
        }

        public static bool IsOwned(ProductModel product) => product != null && !naoPossuidos.Contains(product.Id);

        static IEnumerable<ProductModel> Produtos(bool owned)
            => (banco?.Products ?? new ProductModel[0]).Where(p => p != null && (!owned || IsOwned(p)));

        public static List<HeroModel> GetHeroes(bool owned)
            => Produtos(owned).SelectMany(p => p.Heroes ?? new HeroModel[0]).Where(h => h != null).Distinct().ToList();
        public static List<EnemyModel> GetEnemies(bool owned)
            => Produtos(owned).SelectMany(p => p.Enemies ?? new EnemyModel[0]).Where(e => e != null).ToList();
        public static List<RoleModel> GetRoles(bool owned)
            => Produtos(owned).SelectMany(p => p.Roles ?? new RoleModel[0]).Where(r => r != null).ToList();

        public static HeroModel GetHero(int id, bool owned) => GetHeroes(owned).FirstOrDefault(h => h.Id == id);
        public static TitleModel GetTitle(int id, bool owned)
            => Produtos(owned).SelectMany(p => p.Titles ?? new TitleModel[0]).FirstOrDefault(t => t != null && t.Id == id);
        public static ItemModel GetItem(int id, bool owned)
            => Produtos(owned).SelectMany(p => p.Items ?? new ItemQuantity[0]).Select(q => q?.Item).FirstOrDefault(i => i != null && i.Id == id);
        public static TerrainNodeModel GetTerrainNode(int id, bool owned)
            => Produtos(owned).SelectMany(p => p.TerrainNodes ?? new TerrainNodeModel[0]).FirstOrDefault(t => t != null && t.Id == id);
        public static CampaignModel GetCampaign(int id, bool owned)
            => (banco?.Campaigns ?? new CampaignModel[0]).FirstOrDefault(c => c != null && c.Id == id);
        public static AdventureModel GetAdventure(int id, bool owned)
            => (banco?.Campaigns ?? new CampaignModel[0]).Where(c => c != null)
                .SelectMany(c => c.Adventures ?? new AdventureModel[0]).FirstOrDefault(a => a != null && a.Id == id);
        /// <summary>Host side: the encounters of the owned boxes, which the map's item search draws from.</summary>
        internal static IEnumerable<EncounterModel> EncontrosPossuidos()
            => Produtos(true).SelectMany(p => p.Encounters ?? new EncounterModel[0]).Where(e => e != null);
        public static EncounterModel GetEncounter(int id) => s_allEncounters.TryGetValue(id, out var e) ? e : null;
        public static bool OwnsEncounter(int id) => s_ownedEncounters.ContainsKey(id);
    }

    public static class FFGTools
    {
        public static bool Contains<T>(T[] array, T item) => array != null && System.Array.IndexOf(array, item) >= 0;
    }
}
