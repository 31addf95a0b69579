/*
 * Adds vertical scrolling to the options window once added rows make the grid taller than the
 * window. Medir runs before any row is added and stores the window's bounds in the position and
 * scale of an empty marker object under the window. Garantir runs after the grid is repositioned
 * and reads that marker back. If an added row is active, it moves the grid under a new clipped
 * UIPanel that holds a UIScrollView, a drag-catching background and a scrollbar. Ajustar then fits
 * the background, resets the view and sizes the bar to the clip, once right away and again two
 * frames later.
 */
using System;
using System.Collections;
using HarmonyLib;
using UnityEngine;

namespace JiMEHistorias
{
    /// <summary>
    /// Rolagem para as opcoes que nao cabem na janela de configuracoes. A
    /// janela e medida antes das linhas acrescentadas; com elas, a grade passa
    /// para um painel recortado nessa medida, com uma barra de rolagem propria.
    /// </summary>
    internal static class RolagemOpcoes
    {
        /// <summary>
        /// Later openings find the objects already created by these names and reuse them instead of
        /// making duplicates.
        /// </summary>
        private const string NomeMarcador = "JanelaOpcoes";
        private const string NomePainel = "RolagemOpcoes";
        private const string NomeFundo = "FundoRolagem";
        private const string NomeBarra = "BarraRolagem";

        /// <summary>A janela da grade: o pai dela, ou o do painel de rolagem quando
        /// ela ja foi envolvida por ele.</summary>
        private static Transform Pai(UIGrid g)
            => g.transform.parent != null && g.transform.parent.name == NomePainel
                ? g.transform.parent.parent : g.transform.parent;

        /// <summary>
        /// The marker is written once per window: if it exists, or any grid child already has the
        /// Opcao prefix, nothing is measured, so the stored size always reflects the game's rows
        /// alone.
        /// </summary>
        public static void Medir(UIGrid grade)
        {
            Transform pai = Pai(grade);
            if (pai == null || pai.Find(NomeMarcador) != null)
            {
                return;
            }
            // A medida vale so para as linhas do jogo: com qualquer linha
            // acrescentada ja no lugar, nao se mede
            foreach (Transform t in grade.transform)
            {
                if (t.name.StartsWith("Opcao"))
                {
                    return;
                }
            }

            // These are the bounds of every widget under the grid, expressed in the window's local
            // space.
            Bounds janela = NGUIMath.CalculateRelativeWidgetBounds(pai, grade.transform);

            // The marker carries no component. A 600 by 400 area centred at (0, -20) becomes
            // localPosition (0, -20, 0) and localScale (600, 400, 1).
            GameObject marcador = new GameObject(NomeMarcador);
            marcador.transform.SetParent(pai, false);
            marcador.transform.localPosition = janela.center;
            marcador.transform.localScale = new Vector3(janela.size.x, janela.size.y, 1f);
        }

        public static void Garantir(UIGrid grade)
        {
            Transform pai = Pai(grade);
            Transform marcador = pai != null ? pai.Find(NomeMarcador) : null;
            if (marcador == null)
            {
                return;
            }
            // The bounds are rebuilt from the marker's position and scale, reversing what Medir
            // stored.
            Bounds janela = new Bounds(marcador.localPosition, marcador.localScale);

            // A vista so e criada quando ha alguma linha acrescentada ativa
            bool alta = false;
            // alta becomes true if any added row is active; inactive added rows do not count.
            foreach (Transform t in grade.transform)
            {
                if (t.name.StartsWith("Opcao") && t.gameObject.activeSelf)
                {
                    alta = true;
                }
            }

            UIScrollView vista;
            // A grid already inside the scroll panel reuses its view even when no added row is
            // active; otherwise a view is created only when alta is true.
            if (grade.transform.parent.name == NomePainel)
            {
                // Ja esta numa vista (voltas ao menu)
                vista = grade.transform.parent.GetComponent<UIScrollView>();
            }
            else
            {
                if (!alta)
                {
                    return;
                }
                vista = Criar(grade, pai, janela);
            }
            if (vista == null)
            {
                return;
            }

            // Todas as opcoes, fora os sliders, ganham o arrasto que rola a vista
            foreach (Collider c in grade.GetComponentsInChildren<Collider>(true))
            {
                if (c.GetComponentInParent<UISlider>() == null
                    && c.GetComponent<UIDragScrollView>() == null)
                {
                    c.gameObject.AddComponent<UIDragScrollView>().scrollView = vista;
                }
            }

            // Ajusta agora e de novo alguns frames depois, quando o painel
            // ja se recompos
            Ajustar(grade, vista);
            // The coroutine runs on the plugin's MonoBehaviour because this static class has none
            // of its own.
            Plugin.Instancia.StartCoroutine(AjustarDepois(grade, vista));
        }

        private static UIScrollView Criar(UIGrid grade, Transform pai, Bounds janela)
        {
            // A vista recorta a grade com a propria mascara, na janela medida
            UIPanel painelPai = NGUITools.FindInParents<UIPanel>(pai.gameObject);

            GameObject painel = new GameObject(NomePainel) { layer = grade.gameObject.layer };
            painel.transform.SetParent(pai, false);
            UIPanel recorte = painel.AddComponent<UIPanel>();
            // One depth above the window's panel, so the clipped grid draws over the window.
            recorte.depth = (painelPai != null ? painelPai.depth : 0) + 1;
            recorte.clipping = UIDrawCall.Clipping.SoftClip;
            // The clip is the measured window widened by 80 and made 6 taller; a 600 by 400 window
            // clips 680 by 406 around the same centre.
            recorte.baseClipRegion = new Vector4(
                janela.center.x, janela.center.y, janela.size.x + 80f, janela.size.y + 6f);
            // The softness fades the rows over 10 units at the top and bottom edges, with no fade
            // at the sides.
            recorte.clipSoftness = new Vector2(0f, 10f);

            UIScrollView vista = painel.AddComponent<UIScrollView>();
            vista.movement = UIScrollView.Movement.Vertical;
            vista.dragEffect = UIScrollView.DragEffect.MomentumAndSpring;
            // Content dragged past its bounds springs back inside the panel.
            vista.restrictWithinPanel = true;
            // Sem arrasto quando tudo cabe
            vista.disableDragIfFits = true;
            vista.scrollWheelFactor = 0.5f;
            vista.showScrollBars = UIScrollView.ShowCondition.OnlyIfNeeded;

            // SetParent(t, true) guarda a posicao no mundo; MarkParentAsChanged
            // avisa os widgets da troca de painel
            grade.transform.SetParent(painel.transform, true);
            NGUITools.MarkParentAsChanged(grade.gameObject);

            // Fundo invisivel que captura o arrasto entre as linhas
            GameObject fundo = new GameObject(NomeFundo) { layer = grade.gameObject.layer };
            fundo.transform.SetParent(painel.transform, false);
            UIWidget captura = fundo.AddComponent<UIWidget>();
            // Depth -100 keeps the background under the rows, so the rows take their own clicks
            // and the background only catches drags in the gaps between them.
            captura.depth = -100;
            NGUITools.AddWidgetCollider(fundo);
            fundo.AddComponent<UIDragScrollView>().scrollView = vista;

            // Barra reuses a bar already under the window, so repeated creation does not add a
            // second one.
            vista.verticalScrollBar = Barra(pai, painelPai);

            Plugin.Log.LogInfo("[opcoes] rolagem criada");
            return vista;
        }

        /// <summary>Espera dois frames, para o painel da janela se recompor, e
        /// ajusta a grade, o recorte e a barra de novo.</summary>
        private static IEnumerator AjustarDepois(UIGrid grade, UIScrollView vista)
        {
            yield return null;
            yield return null;
            // Either object may have been destroyed during the wait; Unity's null check then ends
            // the coroutine without adjusting.
            if (grade == null || vista == null)
            {
                yield break;
            }
            grade.Reposition();
            vista.panel.Refresh();
            Ajustar(grade, vista);
        }

        private static void Ajustar(UIGrid grade, UIScrollView vista)
        {
            // The background is sized to the rows' bounds inside the view, so drags anywhere over
            // the list reach the scroll view.
            Transform fundo = vista.transform.Find(NomeFundo);
            UIWidget captura = fundo != null ? fundo.GetComponent<UIWidget>() : null;
            if (captura != null)
            {
                // Ate onde as linhas alcancam dentro da grade
                Bounds linhas = NGUIMath.CalculateRelativeWidgetBounds(vista.transform, grade.transform);
                captura.transform.localPosition = linhas.center;
                // A minimum of 2 keeps the widget and its collider non-empty even when the grid
                // has no rows.
                captura.width = Mathf.Max(2, Mathf.RoundToInt(linhas.size.x));
                captura.height = Mathf.Max(2, Mathf.RoundToInt(linhas.size.y));
                NGUITools.UpdateWidgetCollider(captura.gameObject);
            }

            // The view's bounds are recalculated after the grid moved, and ResetPosition returns
            // the list to its starting scroll position.
            vista.InvalidateBounds();
            vista.ResetPosition();
            UIScrollBar barra = vista.verticalScrollBar as UIScrollBar;
            if (barra != null)
            {
                // A barra acompanha a borda direita do recorte, na altura dele
                Transform trilho = barra.transform.parent;
                // Corners 2 and 3 are the clip's top-right and bottom-right, converted into the
                // bar parent's space.
                Vector3[] moldura = vista.panel.worldCorners;
                Vector3 acima = trilho.InverseTransformPoint(moldura[2]);
                Vector3 abaixo = trilho.InverseTransformPoint(moldura[3]);
                // In equal scales, a clip 406 units high gives strips 394 high, placed 14 units
                // left of the right edge at mid-height.
                float altura = Mathf.Abs(acima.y - abaixo.y) - 12f;
                barra.transform.localPosition = new Vector3(acima.x - 14f, (acima.y + abaixo.y) / 2f, 0f);
                foreach (UIWidget faixa in barra.GetComponentsInChildren<UIWidget>(true))
                {
                    // Both strips get the same height, with 20 as a floor, and their colliders
                    // follow the new size.
                    faixa.height = Mathf.Max(20, Mathf.RoundToInt(altura));
                    NGUITools.UpdateWidgetCollider(faixa.gameObject);
                }
            }
            vista.UpdateScrollbars(true);
        }

        /// <summary>Barra de rolagem em NGUI puro, feita de duas faixas de cor,
        /// ou a que ja existe na janela.</summary>
        private static UIScrollBar Barra(Transform pai, UIPanel painelPai)
        {
            Transform existente = pai.Find(NomeBarra);
            if (existente != null)
            {
                return existente.GetComponent<UIScrollBar>();
            }

            // Acima de todos os widgets da janela
            int maxima = 0;
            if (painelPai != null)
            {
                foreach (UIWidget w in painelPai.widgets)
                {
                    maxima = Mathf.Max(maxima, w.depth);
                }
            }

            GameObject barra = new GameObject(NomeBarra) { layer = pai.gameObject.layer };

            // Each strip is a tinted 6 by 100 white texture; its collider lets the bar take clicks
            // and drags, and its height is overwritten later by Ajustar.
            UITexture Faixa(string nome, Color cor, int profundidade)
            {
                GameObject go = new GameObject(nome) { layer = barra.layer };
                go.transform.SetParent(barra.transform, false);
                UITexture tex = go.AddComponent<UITexture>();
                tex.mainTexture = Texture2D.whiteTexture;
                tex.color = cor;
                tex.width = 6;
                tex.height = 100;
                tex.depth = profundidade;
                NGUITools.AddWidgetCollider(go);
                return tex;
            }

            barra.transform.SetParent(pai, false);
            UITexture trilho = Faixa("Trilho", new Color(0f, 0f, 0f, 0.35f), maxima + 1);
            // The thumb sits one depth above the track, so it always draws on top of it.
            UITexture marcador = Faixa("Marcador", new Color(0.66f, 0.55f, 0.36f, 0.95f), maxima + 2);

            UIScrollBar bar = barra.AddComponent<UIScrollBar>();
            bar.backgroundWidget = trilho;
            bar.foregroundWidget = marcador;
            // With top-to-bottom fill, the thumb starts at the top and moves down as the list
            // scrolls down.
            bar.fillDirection = UIProgressBar.FillDirection.TopToBottom;
            return bar;
        }
    }
}
