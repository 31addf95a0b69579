// Stand-in for the Unity engine (UnityEngine): the object model. Every engine object is kept in a
// registry until it is destroyed; a destroyed object compares equal to null, as in Unity.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }

    public enum SendMessageOptions { RequireReceiver, DontRequireReceiver }

    public class Object
    {
        static int proximoId;
        static readonly List<Object> vivos = new List<Object>();
        internal static readonly object trava = new object();

        readonly int id;
        internal bool destruido;
        string nome = "";

        public Object()
        {
            lock (trava) { id = ++proximoId; vivos.Add(this); }
        }

        public virtual string name { get => nome; set => nome = value ?? ""; }
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => id;
        public override string ToString() => name + " (" + GetType().FullName + ")";
        public override bool Equals(object o) => o is Object x ? this == x : o == null && !Vivo(this);
        public override int GetHashCode() => id;

        static bool Vivo(Object o) => !ReferenceEquals(o, null) && !o.destruido;
        public static bool operator ==(Object a, Object b)
        {
            bool va = Vivo(a), vb = Vivo(b);
            if (!va || !vb) return va == vb;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => Vivo(o);

        /// <summary>Every live object of the type, assets and inactive ones included.</summary>
        internal static List<T> Todos<T>() where T : class
        {
            lock (trava) return vivos.Where(o => !o.destruido).OfType<T>().ToList();
        }

        internal virtual void AoDestruir() { }

        /// <summary>
        /// Destroys at once in this stub, whereas Unity defers destruction until after the current
        /// frame's update loop, so the object here reads as null straight after the call.
        /// </summary>
        public static void Destroy(Object o) => DestroyImmediate(o);
        /// <summary>
        /// The delay is ignored and the object goes at once; Unity waits t seconds first.
        /// </summary>
        public static void Destroy(Object o, float t) => DestroyImmediate(o);
        public static void DestroyImmediate(Object o)
        {
            if (!Vivo(o)) return;
            o.AoDestruir();
            o.destruido = true;
            lock (trava) vivos.Remove(o);
        }
        /// <summary>
        /// Empty body: nothing is marked, whereas Unity keeps the object alive across scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object o) { }

        public static T Instantiate<T>(T original) where T : Object => (T)Copia.Instanciar(original, null, false);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Copia.Instanciar(original, parent, false);
        public static T Instantiate<T>(T original, Transform parent, bool instantiateInWorldSpace) where T : Object
            => (T)Copia.Instanciar(original, parent, instantiateInWorldSpace);
        /// <summary>
        /// Only the position is applied to the copy; the rotation argument is ignored, unlike
        /// Unity, which sets both.
        /// </summary>
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            var c = (T)Copia.Instanciar(original, null, false);
            (c as GameObject ?? (c as Component)?.gameObject)?.transform.SetPositionInternal(position);
            return c;
        }

        /// <summary>Active objects of the scene (not assets, not inactive).</summary>
        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsOfType<T>(false);
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object
            => Todos<T>().Where(o => NaCena(o, includeInactive)).ToArray();
        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();

        static bool NaCena(Object o, bool inativos)
        {
            GameObject go = o as GameObject ?? (o as Component)?.gameObject;
            if (go == null) return false;
            if (go.ehAsset) return false;
            if (inativos) return true;
            if (!go.activeInHierarchy) return false;
            return !(o is Behaviour b) || b.enabled;
        }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        public static ScriptableObject CreateInstance(Type tipo)
        {
            var s = (ScriptableObject)Activator.CreateInstance(tipo, true);
            Mensagens.Chamar(s, "Awake");
            Mensagens.Chamar(s, "OnEnable");
            return s;
        }
    }
}

namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }

    public class Font : Object { }
}
