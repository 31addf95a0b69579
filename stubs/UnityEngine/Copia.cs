// Stand-in for the Unity engine (UnityEngine): what Object.Instantiate does. A GameObject is copied
// with its children and components; references into the copied hierarchy point at the copies,
// plain serializable data ([Serializable] classes, arrays, lists) is copied deep, and other engine
// objects and non-serializable objects are shared.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    internal static class Copia
    {
        internal static Object Instanciar(Object original, Transform pai, bool mundo)
        {
            if (original == null) throw new ArgumentException("The Object you want to instantiate is null.");
            var mapa = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            if (original is GameObject go) return CopiarGameObject(go, pai, mundo, mapa);
            if (original is Component c) return ((GameObject)CopiarGameObject(c.gameObject, pai, mundo, mapa)).GetComponent(c.GetType());
            var copia = (Object)Activator.CreateInstance(original.GetType(), true);
            mapa[original] = copia;
            CopiarCampos(original, copia, mapa);
            copia.name = original.name + "(Clone)";
            return copia;
        }

        static Object CopiarGameObject(GameObject original, Transform pai, bool mundo, Dictionary<object, object> mapa)
        {
            var raiz = Estrutura(original, mapa);
            foreach (var par in mapa.ToList())
                if (par.Key is Component co && !(co is Transform)) CopiarCampos(co, par.Value, mapa);
            raiz.name = original.name + "(Clone)";
            raiz.MarcarAsset(false);
            if (pai != null) raiz.transform.SetParent(pai, mundo);
            foreach (var b in raiz.GetComponentsInChildren<Behaviour>(true))
                if (b.gameObject.activeInHierarchy) Mensagens.Ativar(b);
            return raiz;
        }

        static GameObject Estrutura(GameObject o, Dictionary<object, object> mapa)
        {
            var c = new GameObject(o.name) { layer = o.layer, tag = o.tag };
            c.ativoProprio = o.ativoProprio;
            mapa[o] = c;
            mapa[o.transform] = c.transform;
            c.transform.localPosition = o.transform.localPosition;
            c.transform.localScale = o.transform.localScale;
            c.transform.localRotation = o.transform.localRotation;
            foreach (var comp in o.componentes)
            {
                if (comp == null || comp is Transform) continue;
                var nova = (Component)Activator.CreateInstance(comp.GetType(), true);
                nova.dono = c;
                c.componentes.Add(nova);
                mapa[comp] = nova;
            }
            foreach (Transform f in o.transform)
            {
                var fc = Estrutura(f.gameObject, mapa);
                fc.transform.pai = c.transform;
                c.transform.filhos.Add(fc.transform);
            }
            return c;
        }

        static readonly Dictionary<Type, FieldInfo[]> camposCache = new Dictionary<Type, FieldInfo[]>();

        static FieldInfo[] Campos(Type t)
        {
            lock (camposCache)
            {
                if (camposCache.TryGetValue(t, out var r)) return r;
                var l = new List<FieldInfo>();
                // Every instance field that is not [NonSerialized] or readonly is copied, private
                // ones included, while Unity's Instantiate copies only public fields and those
                // marked [SerializeField].
                for (Type b = t; b != null && b != typeof(Object) && b != typeof(Component) && b != typeof(Behaviour)
                     && b != typeof(MonoBehaviour) && b != typeof(object); b = b.BaseType)
                    l.AddRange(b.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                        .Where(f => !f.IsNotSerialized && !f.IsInitOnly));
                return camposCache[t] = l.ToArray();
            }
        }

        static void CopiarCampos(object de, object para, Dictionary<object, object> mapa)
        {
            foreach (var f in Campos(de.GetType())) f.SetValue(para, Valor(f.GetValue(de), mapa));
            if (de is Behaviour b && para is Behaviour nb) nb.enabled = b.enabled;
            if (de is Collider cl && para is Collider nc) nc.enabled = cl.enabled;
            if (de is Renderer r && para is Renderer nr) { nr.enabled = r.enabled; nr.sharedMaterial = r.sharedMaterial; }
            if (de is MeshFilter mf && para is MeshFilter nm) nm.sharedMesh = mf.sharedMesh;
        }

        static object Valor(object v, Dictionary<object, object> mapa)
        {
            if (v == null) return null;
            var t = v.GetType();
            if (t.IsPrimitive || t.IsEnum || v is string || v is Delegate || v is Type) return v;
            if (v is Object uo) return mapa.TryGetValue(uo, out var m) ? m : v;
            if (t.IsValueType)
            {
                if (Campos(t).All(f => f.FieldType.IsPrimitive || f.FieldType.IsEnum)) return v;
                object caixa = RuntimeHelpers.GetUninitializedObject(t);
                foreach (var f in Campos(t)) f.SetValue(caixa, Valor(f.GetValue(v), mapa));
                return caixa;
            }
            if (mapa.TryGetValue(v, out var ja)) return ja;
            if (v is Array arr)
            {
                var na = Array.CreateInstance(t.GetElementType(), arr.Length);
                mapa[v] = na;
                for (int i = 0; i < arr.Length; i++) na.SetValue(Valor(arr.GetValue(i), mapa), i);
                return na;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                var nl = (IList)Activator.CreateInstance(t);
                mapa[v] = nl;
                foreach (var item in (IList)v) nl.Add(Valor(item, mapa));
                return nl;
            }
            // An object whose type is not marked [Serializable] is shared by the original and the
            // copy here; Unity does not serialize such a field, so its clone keeps what its own
            // construction gave it.
            if (!t.IsSerializable) return v;
            object novo = RuntimeHelpers.GetUninitializedObject(t);
            mapa[v] = novo;
            foreach (var f in Campos(t)) f.SetValue(novo, Valor(f.GetValue(v), mapa));
            return novo;
        }
    }
}
