// Stand-in for the UI library the game ships (NGUI, global namespace): widgets hold their state
// (text, colour, depth, size, pivot) and nothing is drawn. Clicks arrive as OnClick messages, as
// they do from the library's event system.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;

public class EventDelegate
{
    public delegate void Callback();
    readonly Callback chamada;
    public EventDelegate(Callback call) { chamada = call; target = call?.Target as MonoBehaviour; }
    public EventDelegate(MonoBehaviour target, string methodName)
    {
        this.target = target;
        // The call goes through SendMessage, so every component on the target's object that has a
        // method of that name runs, and a missing method is silent; NGUI's EventDelegate calls the
        // named method on the target itself through reflection.
        chamada = () => target.SendMessage(methodName, SendMessageOptions.DontRequireReceiver);
    }
    public MonoBehaviour target { get; set; }
    public bool isValid => chamada != null;
    public bool Execute() { if (chamada == null) return false; chamada(); return true; }
    public static void Execute(List<EventDelegate> list)
    {
        if (list == null) return;
        foreach (var d in list.ToList()) d?.Execute();
    }
}

public class BetterList<T> : IEnumerable<T>
{
    readonly List<T> itens = new List<T>();
    public int size => itens.Count;
    public T this[int i] { get => itens[i]; set => itens[i] = value; }
    public void Add(T item) => itens.Add(item);
    public T[] ToArray() => itens.ToArray();
    public IEnumerator<T> GetEnumerator() => itens.GetEnumerator();
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => itens.GetEnumerator();
}

public interface INGUIAtlas { BetterList<string> GetListOfSprites(); }
public interface INGUIFont { }

/// <summary>An atlas asset: a named set of sprite names.</summary>
public class NGUIAtlas : ScriptableObject, INGUIAtlas
{
    public List<string> Sprites = new List<string>();
    public BetterList<string> GetListOfSprites()
    {
        var r = new BetterList<string>();
        foreach (var s in Sprites) r.Add(s);
        return r;
    }
}

public class NGUIFont : ScriptableObject, INGUIFont { }

public abstract class UIRect : MonoBehaviour
{
    public Transform anchorTarget { get; private set; }
    public abstract float alpha { get; set; }
    public virtual float finalAlpha
    {
        get
        {
            float a = alpha;
            var pai = transform.parent != null ? transform.parent.GetComponentInParent<UIRect>() : null;
            return pai != null ? a * pai.finalAlpha : a;
        }
    }
    public void SetAnchor(Transform t) { anchorTarget = t; }
}

public class UIWidget : UIRect
{
    public enum Pivot { TopLeft, Top, TopRight, Left, Center, Right, BottomLeft, Bottom, BottomRight }
    Color cor = Color.white;
    public int width { get; set; } = 100;
    public int height { get; set; } = 100;
    public int depth { get; set; }
    public Pivot pivot { get; set; } = Pivot.Center;
    public Color color { get => cor; set => cor = value; }
    public override float alpha { get => cor.a; set => cor.a = value; }
    public virtual Texture mainTexture { get; set; }
    public UIPanel panel => NGUITools.FindInParents<UIPanel>(gameObject);
    void OnEnable() => panel?.Registrar(this);
    void OnDisable() => panel?.widgets.Remove(this);
}

public class UIBasicSprite : UIWidget
{
    public enum Type { Simple, Sliced, Tiled, Filled, Advanced }
    public Type type { get; set; }
}

public class UISprite : UIBasicSprite
{
    public INGUIAtlas atlas { get; set; }
    public string spriteName { get; set; }
}

public class UITexture : UIBasicSprite
{
    public Rect uvRect { get; set; } = new Rect(0, 0, 1, 1);
}

public class UILabel : UIWidget
{
    public enum Overflow { ShrinkContent, ClampContent, ResizeFreely, ResizeHeight }
    public string text { get; set; } = "";
    public Overflow overflowMethod { get; set; }
    public int fontSize { get; set; } = 20;
    public NGUIText.Alignment alignment { get; set; }
    public Font trueTypeFont { get; set; }
    public INGUIFont bitmapFont { get; set; }
}

public class UIDrawCall
{
    public enum Clipping { None = 0, TextureMask = 1, SoftClip = 3, ConstrainButDontClip = 4 }
}

public class UIPanel : UIRect
{
    float a = 1f;
    public override float alpha { get => a; set => a = value; }
    public int depth { get; set; }
    public int sortingOrder { get; set; }
    public List<UIWidget> widgets { get; } = new List<UIWidget>();
    public UIDrawCall.Clipping clipping { get; set; }
    public Vector4 baseClipRegion { get; set; }
    public Vector2 clipSoftness { get; set; }

    internal void Registrar(UIWidget w) { if (!widgets.Contains(w)) widgets.Add(w); }
    public void Refresh()
    {
        foreach (var w in GetComponentsInChildren<UIWidget>()) if (w.panel == this) Registrar(w);
    }

    /// <summary>The clip region's corners in world space (bottom-left, top-left, top-right, bottom-right).</summary>
    public Vector3[] worldCorners
    {
        get
        {
            // The corners come from baseClipRegion alone, whatever the clipping; NGUI's panel also
            // adds its clip offset, and with no clipping it gives the camera's corners.
            Vector4 r = baseClipRegion;
            float x0 = r.x - r.z / 2, x1 = r.x + r.z / 2, y0 = r.y - r.w / 2, y1 = r.y + r.w / 2;
            return new[] { new Vector3(x0, y0), new Vector3(x0, y1), new Vector3(x1, y1), new Vector3(x1, y0) }
                .Select(transform.TransformPoint).ToArray();
        }
    }
}

public class UIGrid : MonoBehaviour
{
    public enum Sorting { None, Alphabetic, Horizontal, Vertical, Custom }
    public Sorting sorting = Sorting.None;
    public float cellHeight = 60f;
    /// <summary>Lays the active children out in one column, in sibling order.</summary>
    public void Reposition()
    {
        // sorting is ignored and there is no cell width or line limit here, so the layout is
        // always one column; NGUI's grid sorts by the chosen mode and can lay out rows and
        // columns.
        int i = 0;
        foreach (Transform t in transform)
            if (t.gameObject.activeSelf) t.localPosition = new Vector3(0f, -cellHeight * i++, 0f);
    }
}

public class UIWidgetContainer : MonoBehaviour { }

public class UIProgressBar : UIWidgetContainer
{
    public enum FillDirection { LeftToRight, RightToLeft, BottomToTop, TopToBottom }
    public FillDirection fillDirection;
    public UIWidget backgroundWidget, foregroundWidget;
    public float value;
}
public class UIScrollBar : UIProgressBar { public float barSize = 1f; }
public class UISlider : UIProgressBar { }

public class UIScrollView : MonoBehaviour
{
    public enum Movement { Horizontal, Vertical, Unrestricted, Custom }
    public enum DragEffect { None, Momentum, MomentumAndSpring }
    public enum ShowCondition { Always, OnlyIfNeeded, WhenDragging }
    public Movement movement;
    public DragEffect dragEffect;
    public bool restrictWithinPanel, disableDragIfFits;
    public float scrollWheelFactor = 0.25f;
    public ShowCondition showScrollBars;
    public UIProgressBar verticalScrollBar;
    public UIPanel panel => GetComponent<UIPanel>();
    /// <summary>
    /// These three do nothing here; in NGUI they recompute the content bounds, move the view back
    /// to its start and refresh the scroll bars.
    /// </summary>
    public void InvalidateBounds() { }
    public void ResetPosition() { }
    public void UpdateScrollbars(bool recalculateBounds) { }
}

public class UIDragScrollView : MonoBehaviour { public UIScrollView scrollView; }

public class UIToggle : UIWidgetContainer
{
    bool valor;
    public List<EventDelegate> onChange = new List<EventDelegate>();
    public bool value { get => valor; set => Set(value, true); }
    public void Set(bool state, bool notify)
    {
        if (valor == state) return;
        valor = state;
        if (notify) EventDelegate.Execute(onChange);
    }
    void OnClick() => value = !value;
}

public class UIButton : UIWidgetContainer
{
    public List<EventDelegate> onClick = new List<EventDelegate>();
    public bool isEnabled { get; set; } = true;
    void OnClick() { if (isEnabled) EventDelegate.Execute(onClick); }
}

public class UIEventTrigger : MonoBehaviour
{
    public List<EventDelegate> onClick = new List<EventDelegate>();
    void OnClick() => EventDelegate.Execute(onClick);
}

public class UIEventListener : MonoBehaviour
{
    public delegate void VoidDelegate(GameObject go);
    public VoidDelegate onClick;
    public static UIEventListener Get(GameObject go) => go.GetComponent<UIEventListener>() ?? go.AddComponent<UIEventListener>();
    void OnClick() => onClick?.Invoke(gameObject);
}

public class UIInput : MonoBehaviour
{
    public string value { get; set; } = "";
    public List<EventDelegate> onSubmit = new List<EventDelegate>();
    public void Submit() => EventDelegate.Execute(onSubmit);
}

public class UILocalize : MonoBehaviour
{
    public string key;
    public string value { set { var l = GetComponent<UILabel>(); if (l != null) l.text = value; } }
    void OnEnable() { if (!string.IsNullOrEmpty(key)) value = Localization.Get(key); }
}

public class UIPopupList : UIWidgetContainer
{
    string valor;
    public List<string> items = new List<string>();
    public List<object> itemData = new List<object>();
    public List<EventDelegate> onChange = new List<EventDelegate>();
    public bool isLocalized;
    [SerializeField] GameObject eventReceiver;
    public string value
    {
        get => valor;
        set
        {
            if (valor == value) return;
            valor = value;
            EventDelegate.Execute(onChange);
            if (eventReceiver != null) eventReceiver.SendMessage("OnSelectionChange", valor, SendMessageOptions.DontRequireReceiver);
        }
    }
    public object data { get { int i = items.IndexOf(valor); return i >= 0 && i < itemData.Count ? itemData[i] : null; } }
    /// <summary>Opens the list for the player to pick from.</summary>
    public void Show() => Aberta = true;
    /// <summary>
    /// Show only sets this flag; no list is built or shown, so a pick comes only from setting
    /// value, while NGUI builds and opens the list on screen.
    /// </summary>
    public bool Aberta { get; private set; }
}

public abstract class UITweener : MonoBehaviour { public float duration = 1f; }
public class TweenPosition : UITweener { public Vector3 from, to; }

public static class NGUITools
{
    public static T FindInParents<T>(GameObject go) where T : Component => go == null ? null : go.GetComponentInParent<T>();
    public static GameObject AddChild(GameObject parent)
    {
        var go = new GameObject("GameObject");
        if (parent != null) { go.transform.SetParent(parent.transform, false); go.layer = parent.layer; }
        return go;
    }
    public static BoxCollider AddWidgetCollider(GameObject go)
    {
        var c = go.GetComponent<BoxCollider>() ?? go.AddComponent<BoxCollider>();
        UpdateWidgetCollider(go);
        return c;
    }
    public static void UpdateWidgetCollider(GameObject go)
    {
        var c = go.GetComponent<BoxCollider>();
        var w = go.GetComponent<UIWidget>();
        // Only the size follows the widget; the centre is left as it is, where NGUI also moves it
        // to match the widget's pivot.
        if (c != null && w != null) c.size = new Vector3(w.width, w.height, 0f);
    }
    public static void MarkParentAsChanged(GameObject go) { }
}

public static class NGUIText
{
    public enum Alignment { Automatic, Left, Center, Right, Justified }
    static readonly Regex simbolos = new Regex(@"\[(?:[0-9a-fA-F]{6}|[0-9a-fA-F]{8}|-|/?[bisuc]|sub|sup|/sub|/sup|/url|url=[^\]]*)\]");
    /// <summary>Removes the colour and style codes from a text.</summary>
    public static string StripSymbols(string text, bool keepNewLines = true) => text == null ? null : simbolos.Replace(text, "");
}

public static class NGUIMath
{
    /// <summary>The bounds of the widgets under content, in relativeTo's local space.</summary>
    public static Bounds CalculateRelativeWidgetBounds(Transform relativeTo, Transform content)
    {
        var ws = content.GetComponentsInChildren<UIWidget>(false);
        if (ws.Length == 0) return new Bounds(Vector3.zero, Vector3.zero);
        Bounds? b = null;
        foreach (var w in ws)
        {
            Vector3 e = w.transform.lossyScale;
            // Each widget is taken as centred on its position and unrotated, whatever its pivot;
            // NGUI uses the widget's own world corners.
            Vector3 meio = w.transform.position, metade = new Vector3(w.width * e.x / 2, w.height * e.y / 2, 0);
            foreach (var canto in new[] { meio - metade, meio + metade })
            {
                var p = relativeTo.InverseTransformPoint(canto);
                if (b == null) b = new Bounds(p, Vector3.zero);
                else { var x = b.Value; x.Encapsulate(p); b = x; }
            }
        }
        return b.Value;
    }
}

/// <summary>The library's localization: the game's texts by key, in the current language.</summary>
public static class Localization
{
    static readonly Dictionary<string, string> textos = new Dictionary<string, string>();
    /// <summary>
    /// Setting the language only stores the name; no texts are reloaded, as NGUI does when the
    /// language changes.
    /// </summary>
    public static string language { get; set; } = "English";

    /// <summary>Host side: the game's own texts.</summary>
    public static void Carregar(IDictionary<string, string> dados)
    {
        foreach (var kv in dados) textos[kv.Key] = kv.Value;
    }

    public static string Get(string key, bool warnIfMissing = true, int index = 0)
    {
        if (key == null) return null;
        return textos.TryGetValue(key, out var t) ? t : key;
    }

    public static bool Has(string key) => key != null && textos.ContainsKey(key);
}

/// <summary>A text by key, with its value once resolved.</summary>
[Serializable]
public class LocalizationPacket
{
    public string Key;
    public LocalizationPacket() { }
    public LocalizationPacket(string key) { Key = key; }
    [NonSerialized] string valor;
    public string LocalizedValue { get => valor; protected set => valor = value; }
    public virtual void ResolveArguments() { LocalizedValue = Localization.Get(Key); }
    public override string ToString() => Key;
}
