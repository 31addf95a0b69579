/*
 * Animates the Infernal difficulty card on unscaled time, so it moves even with the game paused.
 * Infernal.TrocarArte adds it and hands it the card art, the glow texture and its renderer, and the
 * eye image. Every frame the glow layer pulses through its material alpha, and the art is redrawn
 * from a copy of its own pixels: the eye blended over it with a pulsing strength, and a bright
 * band running down the tower from the eye. Pixel positions count from the top of the art, while
 * texture rows count from the bottom. A missing texture or renderer leaves its part out.
 */
using UnityEngine;

namespace JiMEHistorias
{
    // A arte do card do Infernal ganha vida: brilho pulsando, olho aceso e luz descendo a torre.
    public class AnimacaoInfernal : MonoBehaviour
    {
        /// <summary>
        /// The card art, redrawn every frame; Brilho is shown on Camada; OlhoFonte is blended over
        /// the art. Any of them may be null.
        /// </summary>
        public Texture2D Arte, Brilho, OlhoFonte;
        public Renderer Camada;

        /// <summary>
        /// Positions in art pixels, counted from the top. The defaults suit the art drawn 1024 px
        /// high: they are the 1280-px positions that TrocarArte sets (eye at 750,142, tower from
        /// x 655 to 835 down to y 1000) scaled by 1024/1280 = 0.8.
        /// </summary>
        public int OlhoCX = 600, OlhoCY = 114;
        public int TorreX0 = 524, TorreX1 = 668, TorreYFim = 800;

        /// <summary>
        /// The art's own pixels, read once; each frame starts from a copy of them in trabalho, so
        /// whatever is not drawn shows the art unchanged.
        /// </summary>
        private Color32[] original;
        private Color32[] trabalho;
        private Color32[] olho;
        private Material materialBrilho;
        private Color corBrilho;
        private bool preparado;

        private void Preparar()
        {
            preparado = true;
            if (Arte != null)
            {
                original = Arte.GetPixels32();
                trabalho = new Color32[original.Length];
            }
            if (OlhoFonte != null) olho = OlhoFonte.GetPixels32();
            // material gives this renderer its own copy, so the glow of other cards is untouched
            if (Camada != null && Brilho != null)
            {
                materialBrilho = Camada.material;
                materialBrilho.mainTexture = Brilho;
                corBrilho = materialBrilho.color;
            }
        }

        private void Update()
        {
            if (!preparado) Preparar();
            float t = Time.unscaledTime;

            // Brilho: o alfa da camada oscila entre 35% e 100% do original, um ciclo a cada ~3,5 s
            if (materialBrilho != null)
            {
                Color c = corBrilho;
                c.a = corBrilho.a * Mathf.Lerp(0.35f, 1f, 0.5f + 0.5f * Mathf.Sin(t * 1.8f));
                materialBrilho.color = c;
            }

            // A destroyed art compares equal to null, and a reloaded one of another size is left alone.
            if (Arte == null || original == null || original.Length != Arte.width * Arte.height) return;
            int w = Arte.width, h = Arte.height;
            System.Array.Copy(original, trabalho, original.Length);

            if (olho != null && OlhoFonte != null)
                DesenharOlho(w, h, 0.5f + 0.5f * Mathf.Sin(t * 2.6f));
            DesenharTorre(w, h, t);

            Arte.SetPixels32(trabalho);
            Arte.Apply();
        }

        // Infernal guarda a arte em cache: um card refeito deve lê-la sem o último quadro desenhado
        private void OnDestroy()
        {
            if (Arte == null || original == null || original.Length != Arte.width * Arte.height) return;
            Arte.SetPixels32(original);
            Arte.Apply();
        }

        /// <summary>
        /// Blends the eye image over the art, centred on (OlhoCX, OlhoCY). Each eye pixel weighs
        /// its own alpha times the strength, which runs from 0.25 to 1 as forca goes 0 to 1.
        /// </summary>
        private void DesenharOlho(int w, int h, float forca)
        {
            int ow = OlhoFonte.width, oh = OlhoFonte.height;
            if (olho.Length != ow * oh) return;
            float intensidade = Mathf.Lerp(0.25f, 1f, forca);
            // Canto inferior esquerdo do olho em linhas de textura (a linha 0 é a de baixo)
            int x0 = OlhoCX - ow / 2;
            int y0 = (h - 1 - OlhoCY) - oh / 2;
            for (int oy = 0; oy < oh; oy++)
            {
                int y = y0 + oy;
                if (y < 0 || y >= h) continue;
                for (int ox = 0; ox < ow; ox++)
                {
                    int x = x0 + ox;
                    if (x < 0 || x >= w) continue;
                    Color32 o = olho[oy * ow + ox];
                    float a = o.a / 255f * intensidade;
                    if (a <= 0f) continue;
                    int i = y * w + x;
                    Color32 b = trabalho[i];
                    trabalho[i] = new Color32(
                        (byte)Mathf.Lerp(b.r, o.r, a), (byte)Mathf.Lerp(b.g, o.g, a),
                        (byte)Mathf.Lerp(b.b, o.b, a), b.a);
                }
            }
        }

        /// <summary>
        /// A warm band of light that moves from the eye down to TorreYFim every 2.4 s, between
        /// columns TorreX0 and TorreX1. It lightens the art most at the band's centre line and the
        /// tower's middle column, fading to nothing at its edges; alpha is kept.
        /// </summary>
        private void DesenharTorre(int w, int h, float t)
        {
            int x0 = Mathf.Max(0, Mathf.Min(TorreX0, TorreX1)), x1 = Mathf.Min(w - 1, Mathf.Max(TorreX0, TorreX1));
            int topo = OlhoCY, fim = TorreYFim;
            if (x1 < x0 || fim <= topo) return;
            const float periodo = 2.4f;
            float fase = (t % periodo) / periodo;
            float centro = Mathf.Lerp(topo, fim, fase);
            // A faixa tem 8% da altura da torre, ao menos 12 px
            float meia = Mathf.Max(6f, (fim - topo) * 0.04f);
            float meioX = (x0 + x1) / 2f, meiaX = Mathf.Max(1f, (x1 - x0) / 2f);
            int yIni = Mathf.Max(topo, (int)(centro - meia)), yFim = Mathf.Min(fim, (int)(centro + meia));
            for (int yTopo = yIni; yTopo <= yFim; yTopo++)
            {
                // As posições contam do alto; as linhas da textura, de baixo
                int y = h - 1 - yTopo;
                if (y < 0 || y >= h) continue;
                float ky = Mathf.Clamp01(1f - Mathf.Abs(yTopo - centro) / meia);
                for (int x = x0; x <= x1; x++)
                {
                    float k = ky * Mathf.Clamp01(1f - Mathf.Abs(x - meioX) / meiaX) * 0.7f;
                    if (k <= 0f) continue;
                    int i = y * w + x;
                    Color32 b = trabalho[i];
                    trabalho[i] = new Color32(
                        (byte)Mathf.Lerp(b.r, 255f, k), (byte)Mathf.Lerp(b.g, 190f, k),
                        (byte)Mathf.Lerp(b.b, 110f, k), b.a);
                }
            }
        }
    }
}
