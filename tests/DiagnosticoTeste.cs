// The diagnostics log: state entries of the mod's own machines.
using HutongGames.PlayMaker;
using UnityEngine;
using Xunit;

namespace JiMEHistorias.Testes
{
    public class DiagnosticoTeste
    {
        static void Maquina(GameObject go, string estado)
        {
            Fsm fsm = go.AddComponent<PlayMakerFSM>().Fsm;
            fsm.States = new[] { new FsmState(fsm) { Name = estado } };
            fsm.StartState = estado;
        }

        [Fact]
        public void EstadoDeMaquinaDoModVaiAoLog()
        {
            Ambiente.Iniciar();
            Ambiente.AplicarPatches();
            Maquina(new GameObject("SdA_Portao"), "Fechado");
            var festa = new GameObject("Festa_Salao");
            var porta = new GameObject("Porta");
            porta.transform.SetParent(festa.transform);
            Maquina(porta, "Aberta");
            Maquina(new GameObject("Encounter_Thieves"), "Espera");

            Motor.Quadro();
            Assert.True(Ambiente.Log.Tem("[roteiro] SdA_Portao -> Fechado"));
            Assert.True(Ambiente.Log.Tem("[roteiro] Porta -> Aberta"));
            Assert.False(Ambiente.Log.Tem("[roteiro] Encounter_Thieves"));
        }
    }
}
