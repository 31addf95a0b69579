// Stand-in for the Unity engine (UnityEngine): the Transform hierarchy. Positions carry scale but
// no rotation, which is all the mod's layout code reads.
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Transform : Component, IEnumerable
    {
        internal Transform pai;
        internal readonly List<Transform> filhos = new List<Transform>();
        public Vector3 localPosition { get; set; }
        public Vector3 localScale { get; set; } = Vector3.one;
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        /// <summary>
        /// rotation and eulerAngles only mirror the local values here, where Unity's world rotation
        /// combines every parent's rotation.
        /// </summary>
        public Quaternion rotation { get => localRotation; set => localRotation = value; }
        public Vector3 localEulerAngles { get; set; }
        public Vector3 eulerAngles { get => localEulerAngles; set => localEulerAngles = value; }

        public Transform parent { get => pai; set => SetParent(value, true); }
        public Transform root { get { var t = this; while (t.pai != null) t = t.pai; return t; } }
        public int childCount => filhos.Count;
        public Transform GetChild(int index) => filhos[index];
        public IEnumerator GetEnumerator() => filhos.ToList().GetEnumerator();

        public Vector3 lossyScale => pai == null ? localScale : Vector3.Scale(pai.lossyScale, localScale);
        public Vector3 position
        {
            get => pai == null ? localPosition : pai.TransformPoint(localPosition);
            set => SetPositionInternal(value);
        }
        internal void SetPositionInternal(Vector3 mundo) => localPosition = pai == null ? mundo : pai.InverseTransformPoint(mundo);

        public Vector3 TransformPoint(Vector3 p) => position + Vector3.Scale(lossyScale, p);
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 e = lossyScale, d = p - position;
            return new Vector3(e.x != 0 ? d.x / e.x : 0, e.y != 0 ? d.y / e.y : 0, e.z != 0 ? d.z / e.z : 0);
        }

        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (p == this) return;
            Vector3 mundo = position;
            Vector3 escala = lossyScale;
            bool ativoAntes = gameObject.activeInHierarchy;
            pai?.filhos.Remove(this);
            pai = p;
            p?.filhos.Add(this);
            if (worldPositionStays)
            {
                SetPositionInternal(mundo);
                Vector3 ep = p == null ? Vector3.one : p.lossyScale;
                localScale = new Vector3(ep.x != 0 ? escala.x / ep.x : 0, ep.y != 0 ? escala.y / ep.y : 0, ep.z != 0 ? escala.z / ep.z : 0);
            }
            bool ativoDepois = gameObject.activeInHierarchy;
            if (ativoAntes != ativoDepois)
                foreach (var b in gameObject.GetComponentsInChildren<Behaviour>(true))
                    if (ativoDepois) { if (b.gameObject.activeInHierarchy) Mensagens.Ativar(b); }
                    else Mensagens.Desativar(b);
        }

        public Transform Find(string n)
        {
            Transform t = this;
            foreach (var parte in n.Split('/'))
            {
                t = t.filhos.FirstOrDefault(f => f.name == parte);
                if (t == null) return null;
            }
            return t;
        }
        public Transform FindChild(string n) => Find(n);
        public bool IsChildOf(Transform p) { for (var t = this; t != null; t = t.pai) if (t == p) return true; return false; }
        public int GetSiblingIndex() => pai == null ? 0 : pai.filhos.IndexOf(this);
        public void SetSiblingIndex(int i)
        {
            if (pai == null) return;
            pai.filhos.Remove(this);
            pai.filhos.Insert(Mathf.Clamp(i, 0, pai.filhos.Count), this);
        }
        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);
        public void SetAsFirstSibling() => SetSiblingIndex(0);
    }
}
