// Stand-in for the Unity engine (UnityEngine): GameObject, Component, Behaviour and MonoBehaviour,
// with the component life cycle (Awake, OnEnable, Start, OnDisable, OnDestroy) that the frame
// loop in Motor drives.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        internal readonly List<Component> componentes = new List<Component>();
        internal bool ativoProprio = true;
        /// <summary>Set on prefabs and other assets: they are never part of the running scene.</summary>
        internal bool ehAsset;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, new Type[0]) { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            var t = new Transform();
            t.dono = this;
            componentes.Add(t);
            foreach (var c in components) AddComponent(c);
        }

        public Transform transform => (Transform)componentes[0];
        public GameObject gameObject => this;
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";
        public bool activeSelf => ativoProprio;
        public bool activeInHierarchy => ativoProprio && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public bool CompareTag(string t) => tag == t;

        public void SetActive(bool valor)
        {
            if (valor == ativoProprio) return;
            bool antes = activeInHierarchy;
            ativoProprio = valor;
            bool depois = activeInHierarchy;
            if (antes == depois) return;
            foreach (var b in GetComponentsInChildren<Behaviour>(true).ToList())
            {
                if (!b.gameObject.activeInHierarchy && depois) continue;
                if (depois) Mensagens.Ativar(b);
                else Mensagens.Desativar(b);
            }
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type tipo)
        {
            if (tipo == typeof(Transform)) return transform;
            var c = (Component)Activator.CreateInstance(tipo, true);
            c.dono = this;
            c.ehAssetInterno = ehAsset;
            componentes.Add(c);
            if (c is Behaviour b && activeInHierarchy) Mensagens.Ativar(b);
            return c;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type tipo) => componentes.FirstOrDefault(c => c != null && tipo.IsInstanceOfType(c));
        public T[] GetComponents<T>() => componentes.Where(c => c != null).OfType<T>().ToArray();
        public Component[] GetComponents(Type tipo) => componentes.Where(c => c != null && tipo.IsInstanceOfType(c)).ToArray();

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var r = new List<T>();
            Coletar(this, includeInactive, r);
            return r.ToArray();
        }
        static void Coletar<T>(GameObject go, bool inativos, List<T> r)
        {
            if (!inativos && !go.activeInHierarchy) return;
            r.AddRange(go.GetComponents<T>());
            foreach (Transform f in go.transform) Coletar(f.gameObject, inativos, r);
        }
        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
        /// <summary>
        /// includeInactive is not used: inactive parents are searched too, whereas Unity skips
        /// components on inactive GameObjects unless includeInactive is true.
        /// </summary>
        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                var c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default(T);
        }
        /// <summary>
        /// Here too inactive parents are always included, unlike Unity when includeInactive is
        /// false.
        /// </summary>
        public T[] GetComponentsInParent<T>(bool includeInactive = false)
        {
            var r = new List<T>();
            for (Transform t = transform; t != null; t = t.parent) r.AddRange(t.gameObject.GetComponents<T>());
            return r.ToArray();
        }

        public void SendMessage(string methodName) => SendMessage(methodName, null, SendMessageOptions.RequireReceiver);
        public void SendMessage(string methodName, SendMessageOptions options) => SendMessage(methodName, null, options);
        public void SendMessage(string methodName, object value, SendMessageOptions options = SendMessageOptions.RequireReceiver)
        {
            bool achou = false;
            foreach (var c in componentes.ToList())
            {
                if (c == null) continue;
                if (Mensagens.Chamar(c, methodName, value)) achou = true;
            }
            if (!achou && options == SendMessageOptions.RequireReceiver)
                Debug.LogError("SendMessage " + methodName + " has no receiver!");
        }

        /// <summary>
        /// No tag check is made, so an unknown tag gives null; Unity throws a UnityException for a
        /// tag that is not defined.
        /// </summary>
        public static GameObject FindGameObjectWithTag(string tag)
            => FindObjectsOfType<GameObject>().FirstOrDefault(g => g.tag == tag);
        /// <summary>
        /// The whole name is compared, so a hierarchy path such as "a/b", which Unity's Find
        /// follows, is taken here as a plain name.
        /// </summary>
        public static GameObject Find(string name)
            => FindObjectsOfType<GameObject>().FirstOrDefault(g => g.name == name);

        internal override void AoDestruir()
        {
            foreach (Transform f in transform) DestroyImmediate(f.gameObject);
            foreach (var c in componentes.ToList()) if (c != null && !(c is Transform)) DestroyImmediate(c);
            transform.parent?.filhos.Remove(transform);
            transform.destruido = true;
        }

        internal void MarcarAsset(bool valor)
        {
            ehAsset = valor;
            foreach (var c in componentes) c.ehAssetInterno = valor;
            foreach (Transform f in transform) f.gameObject.MarcarAsset(valor);
        }
    }

    public class Component : Object
    {
        internal GameObject dono;
        internal bool ehAssetInterno;

        public GameObject gameObject => dono;
        public Transform transform => dono?.transform;
        public override string name { get => dono != null ? dono.name : base.name; set { if (dono != null) dono.name = value; else base.name = value; } }
        public string tag { get => dono.tag; set => dono.tag = value; }
        public bool CompareTag(string t) => dono.CompareTag(t);

        public T GetComponent<T>() => dono.GetComponent<T>();
        public Component GetComponent(Type tipo) => dono.GetComponent(tipo);
        public T[] GetComponents<T>() => dono.GetComponents<T>();
        public T GetComponentInChildren<T>() => dono.GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => dono.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => dono.GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => dono.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => dono.GetComponentInParent<T>();
        public T[] GetComponentsInParent<T>(bool includeInactive = false) => dono.GetComponentsInParent<T>(includeInactive);
        public void SendMessage(string methodName, SendMessageOptions options) => dono.SendMessage(methodName, options);
        public void SendMessage(string methodName, object value, SendMessageOptions options = SendMessageOptions.RequireReceiver)
            => dono.SendMessage(methodName, value, options);

        internal override void AoDestruir()
        {
            if (this is Behaviour b && b.gameObject != null && b.gameObject.activeInHierarchy && b.acordado)
            {
                if (b.enabled) Mensagens.Chamar(b, "OnDisable");
                Mensagens.Chamar(b, "OnDestroy");
            }
            if (this is MonoBehaviour m) m.StopAllCoroutines();
            dono?.componentes.Remove(this);
        }
    }

    public class Behaviour : Component
    {
        bool habilitado = true;
        internal bool acordado, iniciado;
        public bool enabled
        {
            get => habilitado;
            set
            {
                if (habilitado == value) return;
                habilitado = value;
                if (acordado && gameObject != null && gameObject.activeInHierarchy)
                    Mensagens.Chamar(this, value ? "OnEnable" : "OnDisable");
            }
        }
        public bool isActiveAndEnabled => habilitado && gameObject != null && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal readonly List<Coroutine> rotinas = new List<Coroutine>();

        /// <summary>
        /// The coroutine starts at once even on an inactive GameObject; Unity logs an error and
        /// does not start one there.
        /// </summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            var c = new Coroutine(this, routine);
            rotinas.Add(c);
            c.Passo();
            return c;
        }
        public void StopCoroutine(Coroutine routine) { if (routine != null) { routine.terminou = true; rotinas.Remove(routine); } }
        public void StopCoroutine(IEnumerator routine) { foreach (var c in rotinas.Where(c => c.raiz == routine).ToList()) StopCoroutine(c); }
        public void StopAllCoroutines() { foreach (var c in rotinas.ToList()) c.terminou = true; rotinas.Clear(); }
        public static void print(object message) => Debug.Log(message);
    }

    /// <summary>Finds and calls the engine's message methods (Awake, Update, OnClick…) by name.</summary>
    internal static class Mensagens
    {
        static readonly Dictionary<(Type, string), MethodInfo> cache = new Dictionary<(Type, string), MethodInfo>();

        internal static MethodInfo Metodo(Type tipo, string nome)
        {
            lock (cache)
            {
                if (cache.TryGetValue((tipo, nome), out var m)) return m;
                for (Type t = tipo; t != null && m == null; t = t.BaseType)
                    m = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                        .FirstOrDefault(x => x.Name == nome && x.GetParameters().Length <= 1 && !x.IsGenericMethodDefinition);
                return cache[(tipo, nome)] = m;
            }
        }

        /// <summary>Calls the method if the object has it; false when it has none.</summary>
        internal static bool Chamar(object alvo, string nome, object valor = null)
        {
            var m = Metodo(alvo.GetType(), nome);
            if (m == null) return false;
            var ps = m.GetParameters();
            try
            {
                object r = m.Invoke(alvo, ps.Length == 0 ? null : new[] { valor ?? (ps[0].ParameterType.IsValueType ? Activator.CreateInstance(ps[0].ParameterType) : null) });
                if (r is IEnumerator e && alvo is MonoBehaviour mb) mb.StartCoroutine(e);
            }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
            return true;
        }

        internal static void Ativar(Behaviour b)
        {
            if (!b.acordado) { b.acordado = true; Chamar(b, "Awake"); }
            if (b.enabled && b.gameObject != null && b.gameObject.activeInHierarchy) Chamar(b, "OnEnable");
        }

        internal static void Desativar(Behaviour b)
        {
            if (b.acordado && b.enabled) Chamar(b, "OnDisable");
            if (b is MonoBehaviour m) m.StopAllCoroutines();
        }
    }
}
