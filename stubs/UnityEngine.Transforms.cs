// Stand-in for the engine's Transform and RectTransform (UnityEngine): the parent/child
// hierarchy, local and world position, rotation and scale composed through the parents, and a
// RectTransform's anchors, pivot, offsets and rect measured from its parent's rect.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Imitates Transform and RectTransform. Each Transform keeps its local position, rotation and
    /// scale and composes them through its parents to get world values. SetParent keeps the child
    /// lists in step and wakes a hierarchy that has become active. A RectTransform derives its rect
    /// and local position from its anchors, pivot and sizeDelta within the parent's rect.
    /// </summary>
    public class Transform : Component
    {
        private Vector3 ownLocalPosition;
        private Quaternion ownLocalRotation = Quaternion.identity;
        private Vector3 ownLocalScale = Vector3.one;
        [NonSerialized] private Transform parentTransform;
        [NonSerialized] private List<Transform> childList = new List<Transform>();

        internal List<Transform> Children => childList;
        public Transform parent { get { return parentTransform; } set { SetParent(value, true); } }
        public Transform root => ReferenceEquals(parentTransform, null) ? this : parentTransform.root;
        public int childCount => childList.Count;
        public Transform GetChild(int index) { return childList[index]; }

        public virtual Vector3 localPosition { get { return ownLocalPosition; } set { ownLocalPosition = value; } }
        public Quaternion localRotation { get { return ownLocalRotation; } set { ownLocalRotation = value; } }
        public Vector3 localScale { get { return ownLocalScale; } set { ownLocalScale = value; } }

        public Vector3 position
        {
            get { return ReferenceEquals(parentTransform, null) ? localPosition : parentTransform.TransformPoint(localPosition); }
            set { localPosition = ReferenceEquals(parentTransform, null) ? value : parentTransform.InverseTransformPoint(value); }
        }

        public Quaternion rotation
        {
            get { return ReferenceEquals(parentTransform, null) ? localRotation : parentTransform.rotation * localRotation; }
            set
            {
                localRotation = ReferenceEquals(parentTransform, null)
                    ? value : Quaternion.Inverse(parentTransform.rotation) * value;
            }
        }

        public Vector3 lossyScale =>
            ReferenceEquals(parentTransform, null) ? localScale : Vector3.Scale(parentTransform.lossyScale, localScale);
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;

        public Vector3 TransformPoint(Vector3 point)
        {
            Vector3 inParent = localPosition + localRotation * Vector3.Scale(localScale, point);
            return ReferenceEquals(parentTransform, null) ? inParent : parentTransform.TransformPoint(inParent);
        }

        public Vector3 InverseTransformPoint(Vector3 point)
        {
            Vector3 inParent = ReferenceEquals(parentTransform, null) ? point : parentTransform.InverseTransformPoint(point);
            Vector3 local = Quaternion.Inverse(localRotation) * (inParent - localPosition);
            return new Vector3(local.x / localScale.x, local.y / localScale.y, local.z / localScale.z);
        }

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            if (ReferenceEquals(newParent, parentTransform)) return;
            Vector3 worldPosition = position;
            Quaternion worldRotation = rotation;
            Vector3 worldScale = lossyScale;
            if (!ReferenceEquals(parentTransform, null)) parentTransform.childList.Remove(this);
            parentTransform = newParent;
            if (!ReferenceEquals(newParent, null)) newParent.childList.Add(this);
            if (worldPositionStays)
            {
                Vector3 parentScale = ReferenceEquals(newParent, null) ? Vector3.one : newParent.lossyScale;
                localScale = new Vector3(worldScale.x / parentScale.x, worldScale.y / parentScale.y, worldScale.z / parentScale.z);
                rotation = worldRotation;
                position = worldPosition;
            }
            if (gameObject != null && !gameObject.IsDestroyed && gameObject.activeInHierarchy)
                EngineLoop.WakeHierarchy(gameObject);
        }

        /// <summary>Finds a child by name, or a descendant by a "a/b" path.</summary>
        public Transform Find(string path)
        {
            Transform current = this;
            foreach (string part in path.Split('/'))
            {
                current = current.childList.FirstOrDefault(child => child.name == part);
                if (ReferenceEquals(current, null)) return null;
            }
            return current;
        }

        public int GetSiblingIndex()
        {
            // Roots report 0 here and SetSiblingIndex ignores them, whereas Unity keeps an order
            // of root objects within their scene.
            return ReferenceEquals(parentTransform, null) ? 0 : parentTransform.childList.IndexOf(this);
        }

        public void SetSiblingIndex(int index)
        {
            if (ReferenceEquals(parentTransform, null)) return;
            List<Transform> siblings = parentTransform.childList;
            siblings.Remove(this);
            siblings.Insert(Math.Max(0, Math.Min(index, siblings.Count)), this);
        }

        public void SetAsFirstSibling() { SetSiblingIndex(0); }

        internal void DestroyTransform() { base.DestroyNow(); }
        /// <summary>
        /// Destroying a Transform directly does nothing here, while Unity refuses with an error;
        /// the Transform goes only with its GameObject, through DestroyTransform.
        /// </summary>
        internal override void DestroyNow() { }
    }

    public sealed class RectTransform : Transform
    {
        private Vector2 ownAnchorMin = new Vector2(0.5f, 0.5f);
        private Vector2 ownAnchorMax = new Vector2(0.5f, 0.5f);
        private Vector2 ownPivot = new Vector2(0.5f, 0.5f);
        private Vector2 ownAnchoredPosition;
        private Vector2 ownSizeDelta = new Vector2(100f, 100f);
        private float ownDepth;

        public enum Axis { Horizontal, Vertical }

        public Vector2 anchorMin { get { return ownAnchorMin; } set { ownAnchorMin = value; } }
        public Vector2 anchorMax { get { return ownAnchorMax; } set { ownAnchorMax = value; } }
        public Vector2 pivot { get { return ownPivot; } set { ownPivot = value; } }
        public Vector2 anchoredPosition { get { return ownAnchoredPosition; } set { ownAnchoredPosition = value; } }
        public Vector2 sizeDelta { get { return ownSizeDelta; } set { ownSizeDelta = value; } }

        public Vector2 offsetMin
        {
            get { return anchoredPosition - Vector2.Scale(sizeDelta, pivot); }
            set
            {
                Vector2 change = value - offsetMin;
                sizeDelta = sizeDelta - change;
                anchoredPosition = anchoredPosition + Vector2.Scale(change, Vector2.one - pivot);
            }
        }

        public Vector2 offsetMax
        {
            get { return anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot); }
            set
            {
                Vector2 change = value - offsetMax;
                sizeDelta = sizeDelta + change;
                anchoredPosition = anchoredPosition + Vector2.Scale(change, pivot);
            }
        }

        /// <summary>A root rect (no RectTransform parent) is as large as its sizeDelta.</summary>
        public Rect rect
        {
            get
            {
                Vector2 parentSize = ParentSize();
                float width = parentSize.x * (anchorMax.x - anchorMin.x) + sizeDelta.x;
                float height = parentSize.y * (anchorMax.y - anchorMin.y) + sizeDelta.y;
                return new Rect(-pivot.x * width, -pivot.y * height, width, height);
            }
        }

        public override Vector3 localPosition
        {
            get
            {
                Vector2 reference = AnchorReference();
                return new Vector3(reference.x + anchoredPosition.x, reference.y + anchoredPosition.y, ownDepth);
            }
            set
            {
                Vector2 reference = AnchorReference();
                anchoredPosition = new Vector2(value.x - reference.x, value.y - reference.y);
                ownDepth = value.z;
            }
        }

        private Vector2 ParentSize()
        {
            RectTransform parentRect = parent as RectTransform;
            return parentRect == null ? Vector2.zero : parentRect.rect.size;
        }

        private Vector2 AnchorReference()
        {
            RectTransform parentRect = parent as RectTransform;
            if (parentRect == null) return Vector2.zero;
            Rect area = parentRect.rect;
            return new Vector2(
                area.x + area.width * (anchorMin.x + (anchorMax.x - anchorMin.x) * pivot.x),
                area.y + area.height * (anchorMin.y + (anchorMax.y - anchorMin.y) * pivot.y));
        }

        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            Vector2 parentSize = ParentSize();
            Vector2 delta = sizeDelta;
            if (axis == Axis.Horizontal) delta.x = size - parentSize.x * (anchorMax.x - anchorMin.x);
            else delta.y = size - parentSize.y * (anchorMax.y - anchorMin.y);
            sizeDelta = delta;
        }

        /// <summary>Bottom-left, top-left, top-right, bottom-right, in world space.</summary>
        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            Rect area = rect;
            fourCornersArray[0] = TransformPoint(new Vector3(area.xMin, area.yMin, 0f));
            fourCornersArray[1] = TransformPoint(new Vector3(area.xMin, area.yMax, 0f));
            fourCornersArray[2] = TransformPoint(new Vector3(area.xMax, area.yMax, 0f));
            fourCornersArray[3] = TransformPoint(new Vector3(area.xMax, area.yMin, 0f));
        }
    }
}
