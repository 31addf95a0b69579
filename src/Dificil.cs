/*
 * Tunes the campaign's tests, threat limits and enemy reinforcements by the difficulty mode (0 to
 * 3). The mod fills the Testes, Reforco and Orcamento tables and sets IdCampanha. Harmony prefixes
 * then rewrite each action's parameters just before it runs. Test sums come from Exigido, threat
 * thresholds drop once per event in modes 2 and 3, and reinforcements use either a point budget
 * spread across the heroes or a fixed count. Ativo limits the threat change and the extra
 * reinforcement to this campaign in modes 2 and above.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using HutongGames.PlayMaker;
using HutongGames.PlayMaker.Actions;
using FFG.Common;
using FFG.JIME;
using FFG.JIME.Actions;

namespace JiMEHistorias
{
    // Dificil: obstáculos da campanha ajustados pelo modo de dificuldade, em três frentes:
    //
    //   Testes    chave da mensagem -> nível. O teste (DisplayMessageChallenge) passa a
    //             exigir a soma que a tabela dá para o modo.
    //   Ameaças   a Threshold de cada ThreatEvent desce uma vez nos modos difíceis.
    //   Reforços  chave da mensagem do SpawnEnemyGroup -> orçamento de pontos por herói,
    //             ou quantidade fixa de inimigos (uma a mais nos modos difíceis).
    public static class Dificil
    {
        /// <summary>
        /// Leve through Climax index the rows of Tabela. Levels from GrupoLeve on count heroes who
        /// must pass instead of a dice sum.
        /// </summary>
        public enum Nivel { Leve, Medio, Pesado, Climax, GrupoLeve, GrupoPesado, GrupoClimax }

        /// <summary>
        /// -1 until set, so no campaign matches and no changes that depend on the campaign id take
        /// effect.
        /// </summary>
        public static int IdCampanha = -1;

        public static readonly Dictionary<string, Nivel> Testes = new Dictionary<string, Nivel>();
        public static readonly Dictionary<string, int> Reforco = new Dictionary<string, int>();

        // Quanto a Threshold de uma ameaça desce, por modo
        private static readonly int[] AmeacaAntes = { 0, 0, 4, 6 };

        /// <summary>
        /// Rows follow the order of Nivel, columns the mode. For example, Medio in hard mode is
        /// Tabela[1][2] = 3.
        /// </summary>
        private static readonly int[][] Tabela =
        {
            // por modo: 0 fácil, 1 normal, 2 difícil, 3 clímax
            new[] { 1, 2, 2, 3 },   // Leve
            new[] { 2, 3, 3, 4 },   // Medio
            new[] { 2, 3, 4, 4 },   // Pesado
            new[] { 3, 4, 5, 5 },   // Climax
        };

        public static bool Ativo
        {
            get
            {
                SerializedGame g = GameData.Game?.SerializedGame;
                // Requires both this campaign and mode 2 or 3.
                return g != null && g.CampaignId == IdCampanha && Modo >= 2;
            }
        }

        // Modo da partida: 0 fácil, 1 normal, 2 difícil, 3 clímax
        public static int Modo
        {
            get
            {
                SerializedGame g = GameData.Game?.SerializedGame;
                // With no game loaded the mode counts as normal.
                if (g == null) return 1;
                // The raw value 3 is checked before the cast and maps to the climax mode.
                if (g.CampaignDifficulty == (int)Infernal.Valor) return 3;
                GameDifficulty d = (GameDifficulty)g.CampaignDifficulty;
                if (d == GameDifficulty.Hard) return 2;
                if (d == GameDifficulty.Adventure) return 0;
                return 1;
            }
        }

        // Ajuste por modo aos pontos por herói do orçamento de reforços
        private static readonly int[] AjusteOrcamento = { -1, 0, 1, 2 };

        /// <summary>
        /// Chave da mensagem do SpawnEnemyGroup -> pontos por herói. O grupo leva tantos
        /// inimigos quanto o orçamento comporta; o que sobra vira bônus.
        /// </summary>
        public static readonly Dictionary<string, int> Orcamento = new Dictionary<string, int>();

        /// <summary>Soma exigida no teste da chave, pelo modo; -1 se a chave não tem nível.
        /// Nos níveis de grupo, o número de heróis que precisam passar.</summary>
        public static int Exigido(string chave)
        {
            Nivel nivel;
            if (!Testes.TryGetValue(chave, out nivel)) return -1;
            // With 4 heroes this gives 1 in easy, (4+1)/2 = 2 in normal, 3 in hard and 4 in
            // climax. With a single hero, hard gives Max(1, 0) = 1.
            if (nivel >= Nivel.GrupoLeve)
            {
                int j = System.Math.Max(1, Herois);      // heróis do grupo
                switch (Modo)
                {
                    case 0: return 1;                    // fácil: um só
                    case 1: return (j + 1) / 2;          // normal: maioria
                    case 2: return System.Math.Max(1, j - 1);   // difícil: todos, menos um
                    default: return j;                   // clímax: todos
                }
            }
            // Only levels below GrupoLeve reach here, so the row index stays within Tabela's four
            // rows.
            return Tabela[(int)nivel][Modo];
        }

        // Avanço por acerto: 2 nos testes de nível GrupoClimax, 1 nos demais
        public static int Cada(string chave)
        {
            Nivel nivel;
            if (Testes.TryGetValue(chave, out nivel) && nivel == Nivel.GrupoClimax) return 2;
            return 1;
        }

        /// <summary>
        /// Instance ids of threat events already lowered. The set is static and lives for the whole
        /// session.
        /// </summary>
        private static readonly HashSet<int> ajustadas = new HashSet<int>();

        [HarmonyPatch(typeof(DisplayMessageChallenge), "PerformAction")]
        private static class PatchTeste
        {
            private static void Prefix(DisplayMessageChallenge __instance)
            {
                string chave = __instance.Message?.Key;
                // Needs a message key and at least one result pair. Keys with no level give -1 and
                // leave the test untouched.
                if (chave == null || __instance.ResultPairs == null || __instance.ResultPairs.Length == 0) return;
                int exigido = Dificil.Exigido(chave);
                // The first result pair's Sum becomes one less than the required value. For
                // example, Medio in hard mode stores 2.
                if (exigido > 0) __instance.ResultPairs[0].Sum = new FsmInt { Value = exigido - 1 };
            }
        }

        [HarmonyPatch(typeof(AddThreatEvent), "OnEnter")]
        private static class PatchAmeaca
        {
            private static void Prefix(AddThreatEvent __instance)
            {
                if (!Ativo || __instance.ThreatEvent?.Value == null) return;
                ThreatEvent ev = __instance.ThreatEvent.Value.GetComponent<ThreatEvent>();
                // Add returns false for an id already seen, so repeated entries into the same
                // event don't lower it again.
                if (ev == null || !ajustadas.Add(ev.GetInstanceID())) return;   // uma vez por evento
                // Never drops below 1. For example, threshold 10 in climax becomes 4, and
                // threshold 5 in hard becomes Max(1, 1) = 1.
                ev.Threshold = System.Math.Max(1, ev.Threshold - AmeacaAntes[Modo]);
            }
        }

        // Reforços: pelo orçamento da chave, ou pela quantidade fixa (uma a mais nos modos difíceis)
        [HarmonyPatch(typeof(SpawnEnemyGroup), "OnEnter")]
        private static class PatchReforco
        {
            private static void Prefix(SpawnEnemyGroup __instance)
            {
                string chave = __instance.Message?.Key;
                if (chave == null) return;
                SerializedGame g = GameData.Game?.SerializedGame;
                // Unlike the test patch, reinforcements change only when a game is loaded in this
                // campaign.
                if (g == null || g.CampaignId != IdCampanha) return;
                int total;
                // A key in Orcamento takes precedence, so Reforco is not consulted for it.
                if (Orcamento.TryGetValue(chave, out total)) { AplicarOrcamento(__instance, total); return; }
                int quantos;
                if (Reforco.TryGetValue(chave, out quantos) && __instance.GroupSize != null)
                    __instance.GroupSize.Value = Ativo ? quantos + 1 : quantos;
            }
        }

        // Número de heróis na partida; 1 se ainda não há dados
        private static int Herois
        {
            // Any exception while reading the player count, such as having no game data, falls
            // back to 1.
            get { try { return GameData.Instance.PlayerCount; } catch { return 1; } }
        }

        private static void AplicarOrcamento(SpawnEnemyGroup a, int porJogador)
        {
            EnemyModel modelo = a.GroupToSpawn;
            if (modelo == null) return;
            // For example, 3 points per hero in hard mode (+1) with 2 heroes gives (3+1)*2 = 8
            // points.
            int orcamento = System.Math.Max(1, (porJogador + AjusteOrcamento[Modo]) * System.Math.Max(1, Herois));
            int quantos = 1;
            // Keeps the largest count whose listed cost fits, not the first one. With costs of 5,
            // 8 and 11 for 2, 3 and 4 units and a budget of 8, the result is 3. Counts with no
            // cost entry (cost 0) are skipped, and the group never goes below 1 even if that is
            // over budget.
            for (int n = 2; n <= System.Math.Max(1, modelo.MaxUnitCount); n++)
            {
                int c = Custo(modelo, n);
                if (c > 0 && c <= orcamento) quantos = n;
            }
            // Whatever the chosen size's cost doesn't use goes to bonuses. If there is no cost
            // entry for one unit, the cost counts as 0 and the whole budget is left over.
            int sobra = System.Math.Max(0, orcamento - Custo(modelo, quantos));
            a.SpecifySize = new FsmBool { Value = true };
            a.GroupSize = new FsmInt { Value = quantos };
            a.IgnoreCost = new FsmBool { Value = false };
            // Passes the whole budget through: the group's cost plus what is left over.
            a.AdditionalPoints = new FsmInt { Value = Custo(modelo, quantos) + sobra };
            a.RandomBonuses = new FsmBool { Value = sobra > 0 };
            Plugin.Log.LogInfo($"[inimigos] {a.Message?.Key}: {orcamento} pontos -> {modelo.name} x{quantos}, {sobra} para bonus");
        }

        private static int Custo(EnemyModel m, int n)
        {
            // A missing cost list, or no entry for n, returns 0, and callers treat 0 as "no
            // price".
            if (m.Costs == null) return 0;
            foreach (CostPerNumber c in m.Costs) if (c.Num == n) return c.Cost;
            return 0;
        }
    }
}
