// Stand-in for Unity's transform hierarchy (UnityEngine): parents and children with real local and
// world position, rotation and scale; world values are computed through the parents' matrices.
using System.Collections;
using System.Collections.Generic;
using StandIn;

namespace UnityEngine
{
    public partial class Transform : Component, IEnumerable
    {
        [System.NonSerialized] internal Transform parentField;
        [System.NonSerialized] internal readonly List<Transform> children = new List<Transform>();
        [System.NonSerialized] internal Vector3 localPositionField;
        [System.NonSerialized] internal Quaternion localRotationField = Quaternion.identity;
        [System.NonSerialized] internal Vector3 localScaleField = Vector3.one;

        public Vector3 localPosition
        {
            get => localPositionField;
            set => localPositionField = value;
        }

        public Quaternion localRotation
        {
            get => localRotationField;
            set => localRotationField = Quaternion.Normalize(value);
        }

        public Vector3 localScale
        {
            get => localScaleField;
            set => localScaleField = value;
        }

        public Vector3 position
        {
            get => parentField is null ? localPositionField : parentField.localToWorldMatrix.MultiplyPoint3x4(localPositionField);
            set => localPositionField = parentField is null ? value : parentField.worldToLocalMatrix.MultiplyPoint3x4(value);
        }

        public Quaternion rotation
        {
            get => parentField is null ? localRotationField : parentField.rotation * localRotationField;
            set => localRotation = parentField is null ? value : Quaternion.Inverse(parentField.rotation) * value;
        }

        public Vector3 eulerAngles
        {
            get => rotation.eulerAngles;
            set => rotation = Quaternion.Euler(value);
        }

        /// <summary>The product of the scales up the hierarchy (exact when no parent is rotated against a non-uniform scale).</summary>
        public Vector3 lossyScale =>
            parentField is null ? localScaleField : Vector3.Scale(parentField.lossyScale, localScaleField);

        public Vector3 forward => rotation * Vector3.forward;

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                Matrix4x4 local = Matrix4x4.TRS(localPositionField, localRotationField, localScaleField);
                return parentField is null ? local : parentField.localToWorldMatrix * local;
            }
        }

        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

        public Vector3 TransformPoint(Vector3 position) => localToWorldMatrix.MultiplyPoint3x4(position);

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            this.position = position;
            this.rotation = rotation;
        }

        public Transform parent
        {
            get => parentField;
            set => SetParent(value, true);
        }

        public Transform root
        {
            get
            {
                Transform t = this;
                while (!(t.parentField is null))
                {
                    t = t.parentField;
                }
                return t;
            }
        }

        /// <summary>Moves this under the parent (last child); keeps the world pose when asked, else the local one.</summary>
        public void SetParent(Transform parent, bool worldPositionStays)
        {
            if (parent is null && parentField is null || ReferenceEquals(parent, parentField))
            {
                return;
            }
            if (!(parent is null) && parent.IsChildOf(this))
            {
                Debug.LogError("Cannot make " + name + " a child of its own descendant " + parent.name);
                return;
            }
            bool wasLive = go.Live;
            Vector3 worldPosition = position;
            Quaternion worldRotation = rotation;
            Vector3 worldScale = lossyScale;
            parentField?.children.Remove(this);
            parentField = parent;
            parent?.children.Add(this);
            if (worldPositionStays)
            {
                position = worldPosition;
                rotation = worldRotation;
                Vector3 ps = parent is null ? Vector3.one : parent.lossyScale;
                localScaleField = new Vector3(Divide(worldScale.x, ps.x), Divide(worldScale.y, ps.y), Divide(worldScale.z, ps.z));
            }
            Engine.ApplyLiveChange(go, wasLive);
        }

        private static float Divide(float a, float b) => b != 0f ? a / b : 0f;

        public int childCount => children.Count;

        public Transform GetChild(int index) => children[index];

        /// <summary>The child with this name, or a path of names through the children ("a/b").</summary>
        public Transform Find(string n)
        {
            Transform current = this;
            foreach (string part in n.Split('/'))
            {
                Transform next = null;
                foreach (Transform child in current.children)
                {
                    if (child.name == part)
                    {
                        next = child;
                        break;
                    }
                }
                if (next is null)
                {
                    return null;
                }
                current = next;
            }
            return current;
        }

        /// <summary>
        /// Unity gives a root transform its index among the scene's root objects. Here every root
        /// reports 0.
        /// </summary>
        public int GetSiblingIndex() => parentField is null ? 0 : parentField.children.IndexOf(this);

        public void SetSiblingIndex(int index)
        {
            if (parentField is null)
            {
                // Unity moves a root transform among the scene's root objects. Here a root is left
                // where it is.
                return;
            }
            List<Transform> siblings = parentField.children;
            siblings.Remove(this);
            siblings.Insert(Mathf.Clamp(index, 0, siblings.Count), this);
        }

        /// <summary>True for this transform itself or any descendant of the given one.</summary>
        public bool IsChildOf(Transform parent)
        {
            for (Transform t = this; !(t is null); t = t.parentField)
            {
                if (ReferenceEquals(t, parent))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>Enumerates the children (a snapshot, so the loop may reparent them).</summary>
        public IEnumerator GetEnumerator() => children.ToArray().GetEnumerator();
    }

    /// <summary>A UI transform; its anchored position is the local x and y (anchors at the pivot).</summary>
    public partial class RectTransform : Transform
    {
        public Vector2 anchoredPosition
        {
            get => new Vector2(localPosition.x, localPosition.y);
            set => localPosition = new Vector3(value.x, value.y, localPosition.z);
        }
    }
}
