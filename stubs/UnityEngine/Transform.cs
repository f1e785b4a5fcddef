// Stand-in for Unity's Transform: position, rotation and scale of a GameObject relative to its parent.
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// lossyScale is internal in this stub, where Unity makes it public. Here it multiplies the
    /// local scales up the parent chain component by component and leaves rotations out, whereas
    /// Unity's lossyScale reflects rotated parents.
    /// </summary>
    public class Transform : Component
    {
        internal Transform parentT;
        internal readonly List<Transform> children = new List<Transform>();

        public Vector3 localPosition { get; set; } = new Vector3(0f, 0f, 0f);
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = new Vector3(1f, 1f, 1f);

        internal Matrix4x4 LocalToWorld()
        {
            Matrix4x4 local = Matrix4x4.TRS(localPosition, localRotation, localScale);
            return parentT == null ? local : parentT.LocalToWorld() * local;
        }

        public Vector3 position
        {
            get
            {
                Vector3 p = localPosition;
                return parentT == null ? p : (Vector3)(parentT.LocalToWorld() * new Vector4(p.x, p.y, p.z, 1f));
            }
            set
            {
                localPosition = parentT == null ? value : (Vector3)(parentT.LocalToWorld().inverse * new Vector4(value.x, value.y, value.z, 1f));
            }
        }

        public Quaternion rotation
        {
            get { return parentT == null ? localRotation : parentT.rotation * localRotation; }
            set
            {
                if (parentT == null) { localRotation = value; return; }
                Quaternion p = parentT.rotation;
                localRotation = new Quaternion(-p.x, -p.y, -p.z, p.w) * value;
            }
        }

        internal Vector3 lossyScale
        {
            get
            {
                Vector3 s = localScale;
                if (parentT == null) return s;
                Vector3 p = parentT.lossyScale;
                return new Vector3(p.x * s.x, p.y * s.y, p.z * s.z);
            }
        }

        // Setting the parent keeps the world position, rotation and (as far as possible) scale, as in Unity.
        public Transform parent
        {
            get { return parentT; }
            set
            {
                Vector3 pos = position, s = lossyScale;
                Quaternion rot = rotation;
                SetParentKeepLocal(value);
                position = pos;
                rotation = rot;
                if (parentT != null)
                {
                    Vector3 p = parentT.lossyScale, l = localScale;
                    localScale = new Vector3(p.x != 0f ? s.x / p.x : l.x, p.y != 0f ? s.y / p.y : l.y, p.z != 0f ? s.z / p.z : l.z);
                }
                else localScale = s;
                if (!owner.isAsset) Scene.Wake(owner);
            }
        }

        internal void SetParentKeepLocal(Transform value)
        {
            if (!ReferenceEquals(parentT, null)) parentT.children.Remove(this);
            parentT = value;
            if (!ReferenceEquals(value, null)) value.children.Add(this);
        }

        public Transform GetChild(int index) { return children[index]; }

        public int GetChildCount() { return children.Count; }

        public void Rotate(Vector3 eulerAngles)
        {
            localRotation = localRotation * Quaternion.Euler(eulerAngles.x, eulerAngles.y, eulerAngles.z);
        }
    }
}
