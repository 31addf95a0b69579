// Boot behind the refused licence, and the mod's texts.
using System.Text;
using JiMEHistorias;
using Xunit;

namespace JiMEHistorias.Testes
{
    /// <summary>
    /// Checks that a boot refused by the licence server still leaves the mod's texts readable
    /// through both Localization and Textos, and that Carregar swaps in a new table until
    /// CarregarInicio puts the starting texts back.
    /// </summary>
    public class TextosTeste
    {
        [Fact]
        public void BootRecusadoDeixaSoOsTextos()
        {
            Ambiente.Iniciar();
            Assert.True(Ambiente.Log.Tem("JiME Historias desligado pela licenca (servidor de licencas indisponivel)"));
            Assert.Equal("Reiniciar", Localization.Get("UI_REINICIAR"));
            Assert.True(Localization.Has("UI_DEPOIS"));
            Assert.Equal("Continue", Localization.Get("UI_CONTINUE"));
            Assert.True(Textos.Total > 100);
        }

        [Fact]
        public void CarregarTrocaOsTextos()
        {
            Ambiente.Iniciar();
            // A comment line, a blank line and two entries, one holding an escaped newline; Total
            // must come out as 2, so neither of the first two lines counts as an entry.
            var dados = Encoding.UTF8.GetBytes("# comentario\n\nSDA_X=primeira\\nsegunda\nUI_REINICIAR=De novo\n");
            try
            {
                Textos.Carregar(dados);
                Assert.Equal(2, Textos.Total);
                Assert.Equal(64, Textos.Sha.Length);
                Assert.Equal("primeira\nsegunda", Textos.Texto("SDA_X"));
                Assert.Equal("De novo", Localization.Get("UI_REINICIAR"));
                Assert.False(Textos.Tem("UI_DEPOIS"));
                Assert.False(Textos.Tem("# comentario"));
                Textos.Definir("SDA_Y", "definida");
                Assert.True(Textos.Tem("SDA_Y"));
                // Keys absent from the loaded table still resolve: UI_CANCEL gives its usual text,
                // and a key known nowhere comes back as the key itself.
                Assert.Equal("Cancel", Textos.Texto("UI_CANCEL"));
                Assert.Equal("CHAVE_NENHUMA", Textos.Texto("CHAVE_NENHUMA"));
            }
            finally { Textos.CarregarInicio(); }
        }
    }
}
