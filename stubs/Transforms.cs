// Stand-in for Unity's engine, not the engine itself: the transform hierarchy and RectTransform geometry.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        private Transform parentTransform;
        private Vector3 storedLocalPosition;
        private Quaternion rotationLocal = Quaternion.identity;
        private Vector3 scaleLocal = Vector3.one;

        public Transform parent
        {
            get { return parentTransform; }
            set { SetParent(value, true); }
        }
        public int childCount => children.Count;

        public void SetParent(Transform newParent) => SetParent(newParent, true);
        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            Vector3 world = position;
            bool wasActive = gameObject.activeInHierarchy;
            parentTransform?.children.Remove(this);
            parentTransform = newParent;
            newParent?.children.Add(this);
            // Only the world position is kept here; Unity's SetParent with worldPositionStays also
            // keeps world rotation and scale.
            if (worldPositionStays) position = world;
            bool isActive = gameObject.activeInHierarchy;
            if (!wasActive && isActive) Engine.Activate(gameObject);
            else if (wasActive && !isActive) Engine.Deactivate(gameObject);
        }

        /// <summary>True for this transform itself and anything below the given parent.</summary>
        public bool IsChildOf(Transform ancestor)
        {
            for (Transform t = this; t != null; t = t.parent) if (t == ancestor) return true;
            return false;
        }

        public int GetSiblingIndex() => parentTransform != null ? parentTransform.children.IndexOf(this) : 0;
        public void SetSiblingIndex(int index)
        {
            if (parentTransform == null) return;
            List<Transform> siblings = parentTransform.children;
            siblings.Remove(this);
            siblings.Insert(Mathf.Clamp(index, 0, siblings.Count), this);
        }
        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);

        /// <summary>Slash-separated names below this transform, inactive children included.</summary>
        public Transform Find(string path)
        {
            Transform current = this;
            foreach (string part in path.Split('/'))
            {
                Transform next = null;
                foreach (Transform child in current.children)
                    if (child.gameObject.name == part && !child.destroyed) { next = child; break; }
                if (next == null) return null;
                current = next;
            }
            return current;
        }

        public virtual Vector3 localPosition
        {
            get { return storedLocalPosition; }
            set { storedLocalPosition = value; }
        }
        public Quaternion localRotation { get { return rotationLocal; } set { rotationLocal = value; } }
        public Vector3 localScale { get { return scaleLocal; } set { scaleLocal = value; } }

        public Vector3 position
        {
            get { return parentTransform != null ? parentTransform.TransformPoint(localPosition) : localPosition; }
            set { localPosition = parentTransform != null ? parentTransform.InverseTransformPoint(value) : value; }
        }
        public Quaternion rotation
        {
            get { return parentTransform != null ? parentTransform.rotation * rotationLocal : rotationLocal; }
            set { rotationLocal = parentTransform != null ? Quaternion.Inverse(parentTransform.rotation) * value : value; }
        }
        public Vector3 eulerAngles { get { return rotation.eulerAngles; } set { rotation = Quaternion.Euler(value); } }

        /// <summary>Rotates by Euler angles in local space.</summary>
        public void Rotate(Vector3 eulers) { rotationLocal = rotationLocal * Quaternion.Euler(eulers); }

        public Vector3 TransformPoint(Vector3 point)
        {
            Vector3 local = localPosition + rotationLocal * Vector3.Scale(scaleLocal, point);
            return parentTransform != null ? parentTransform.TransformPoint(local) : local;
        }
        public Vector3 InverseTransformPoint(Vector3 point)
        {
            Vector3 inParent = parentTransform != null ? parentTransform.InverseTransformPoint(point) : point;
            return Unscale(Quaternion.Inverse(rotationLocal) * (inParent - localPosition));
        }
        public Vector3 TransformVector(Vector3 vector)
        {
            Vector3 local = rotationLocal * Vector3.Scale(scaleLocal, vector);
            return parentTransform != null ? parentTransform.TransformVector(local) : local;
        }
        public Vector3 InverseTransformVector(Vector3 vector)
        {
            Vector3 inParent = parentTransform != null ? parentTransform.InverseTransformVector(vector) : vector;
            return Unscale(Quaternion.Inverse(rotationLocal) * inParent);
        }
        private Vector3 Unscale(Vector3 v) => new Vector3(Divide(v.x, scaleLocal.x), Divide(v.y, scaleLocal.y), Divide(v.z, scaleLocal.z));
        private static float Divide(float a, float b) => b == 0f ? 0f : a / b;
    }

    public sealed class RectTransform : Transform
    {
        public enum Axis { Horizontal, Vertical }

        private Vector2 anchorMinValue = new Vector2(0.5f, 0.5f), anchorMaxValue = new Vector2(0.5f, 0.5f);
        private Vector2 pivotValue = new Vector2(0.5f, 0.5f), sizeDeltaValue = new Vector2(100f, 100f);
        private float depth;
        public Vector2 anchoredPosition { get; set; }
        public Vector2 anchorMin { get { return anchorMinValue; } set { anchorMinValue = value; DimensionsChanged(); } }
        public Vector2 anchorMax { get { return anchorMaxValue; } set { anchorMaxValue = value; DimensionsChanged(); } }
        public Vector2 pivot { get { return pivotValue; } set { pivotValue = value; DimensionsChanged(); } }
        public Vector2 sizeDelta { get { return sizeDeltaValue; } set { sizeDeltaValue = value; DimensionsChanged(); } }

        private Rect ParentRect => parent is RectTransform rect ? rect.rect : new Rect(0f, 0f, 0f, 0f);

        public Rect rect
        {
            get
            {
                Vector2 size = Vector2.Scale(anchorMaxValue - anchorMinValue, ParentRect.size) + sizeDeltaValue;
                return new Rect(-Vector2.Scale(pivotValue, size), size);
            }
        }

        private Vector2 AnchorReference
        {
            get
            {
                Rect parentRect = ParentRect;
                Vector2 anchor = anchorMinValue + Vector2.Scale(anchorMaxValue - anchorMinValue, pivotValue);
                return parentRect.min + Vector2.Scale(anchor, parentRect.size);
            }
        }

        public override Vector3 localPosition
        {
            get { Vector2 p = AnchorReference + anchoredPosition; return new Vector3(p.x, p.y, depth); }
            set { anchoredPosition = (Vector2)value - AnchorReference; depth = value.z; }
        }

        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            int i = (int)axis;
            Vector2 delta = sizeDeltaValue;
            delta[i] = size - ParentRect.size[i] * (anchorMaxValue[i] - anchorMinValue[i]);
            sizeDelta = delta;
        }

        /// <summary>Bottom-left, top-left, top-right, bottom-right, in world space.</summary>
        public void GetWorldCorners(Vector3[] corners)
        {
            Rect r = rect;
            corners[0] = TransformPoint(new Vector3(r.xMin, r.yMin, 0f));
            corners[1] = TransformPoint(new Vector3(r.xMin, r.yMax, 0f));
            corners[2] = TransformPoint(new Vector3(r.xMax, r.yMax, 0f));
            corners[3] = TransformPoint(new Vector3(r.xMax, r.yMin, 0f));
        }

        private void DimensionsChanged()
        {
            if (gameObject == null) return;
            foreach (Component component in gameObject.components)
                if (component is EventSystems.UIBehaviour behaviour && behaviour.awoken && !behaviour.destroyed)
                    behaviour.DimensionsChanged();
        }
    }
}
