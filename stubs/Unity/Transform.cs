/*
 * Stand-in for Unity's Transform and RectTransform: the parent/child tree, local and world positions,
 * rotations and scales, Find by path, and a RectTransform whose rect and corners follow its anchors,
 * pivot and size within its parent's rect.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Unlike Unity, whose lossyScale comes from the world matrix, this stub multiplies the scales
    /// axis by axis and ignores the rotations between them, so the two differ under a rotated
    /// parent that is scaled unevenly.
    /// </summary>
    public class Transform : Component, IEnumerable
    {
        internal Transform parentTransform;
        internal List<Transform> children = new List<Transform>();
        private Vector3 _localPosition;

        public virtual Vector3 localPosition
        {
            get => _localPosition;
            set => _localPosition = value;
        }

        public Quaternion localRotation { get; set; } = Quaternion.identity;

        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent => parentTransform;


        public int childCount => children.Count;

        public Transform GetChild(int index) => children[index];

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            Vector3 position = this.position;
            Quaternion rotation = this.rotation;
            Vector3 scale = lossyScale;
            bool wasActive = gameObject.activeInHierarchy;
            parentTransform?.children.Remove(this);
            parentTransform = parent;
            parent?.children.Add(this);
            if (worldPositionStays)
            {
                this.position = position;
                this.rotation = rotation;
                Vector3 parentScale = parent == null ? Vector3.one : parent.lossyScale;
                localScale = new Vector3(scale.x / parentScale.x, scale.y / parentScale.y, scale.z / parentScale.z);
            }
            if (!wasActive && gameObject.activeInHierarchy)
            {
                gameObject.Wake();
            }
        }

        /// <summary>Finds a descendant by a path of child names such as "a/b".</summary>
        public Transform Find(string path)
        {
            Transform current = this;
            foreach (string part in path.Split('/'))
            {
                current = current.children.Find(child => child.name == part);
                if (current == null)
                {
                    return null;
                }
            }
            return current;
        }

        public Vector3 position
        {
            get => parentTransform == null ? localPosition : parentTransform.TransformPoint(localPosition);
            set => localPosition = parentTransform == null ? value : parentTransform.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => parentTransform == null ? localRotation : parentTransform.rotation * localRotation;
            set => localRotation = parentTransform == null ? value : parentTransform.rotation.inverse * value;
        }

        public Vector3 lossyScale => parentTransform == null ? localScale : Vector3.Scale(parentTransform.lossyScale, localScale);

        public Vector3 forward => rotation * Vector3.forward;

        public Vector3 TransformPoint(Vector3 point)
        {
            Vector3 local = localPosition + localRotation * Vector3.Scale(localScale, point);
            return parentTransform == null ? local : parentTransform.TransformPoint(local);
        }

        public Vector3 InverseTransformPoint(Vector3 point)
        {
            Vector3 inParent = parentTransform == null ? point : parentTransform.InverseTransformPoint(point);
            Vector3 unrotated = localRotation.inverse * (inParent - localPosition);
            return new Vector3(unrotated.x / localScale.x, unrotated.y / localScale.y, unrotated.z / localScale.z);
        }

        /// <summary>
        /// This enumerator walks a copy of the children made when it is created, so children
        /// reparented during a foreach are still visited; Unity's enumerator reads the live
        /// children by index through GetChild.
        /// </summary>
        public IEnumerator GetEnumerator() => children.ToArray().GetEnumerator();
    }

    /// <summary>
    /// Keeps its anchored position, so the local position follows the anchors and the parent's rect
    /// as the engine's layout does.
    /// </summary>
    public sealed class RectTransform : Transform
    {
        private Vector2 _anchoredPosition;
        private float _z;

        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);

        public Vector2 anchoredPosition
        {
            get => _anchoredPosition;
            set => _anchoredPosition = value;
        }

        public override Vector3 localPosition
        {
            get
            {
                Vector2 reference = AnchorReference();
                return new Vector3(reference.x + _anchoredPosition.x, reference.y + _anchoredPosition.y, _z);
            }
            set
            {
                Vector2 reference = AnchorReference();
                _anchoredPosition = new Vector2(value.x - reference.x, value.y - reference.y);
                _z = value.z;
            }
        }

        /// <summary>The rectangle in local space, with the pivot at the origin.</summary>
        public Rect rect
        {
            get
            {
                Vector2 parentSize = parentTransform is RectTransform parentRect ? parentRect.rect.size : Vector2.zero;
                float width = sizeDelta.x + parentSize.x * (anchorMax.x - anchorMin.x);
                float height = sizeDelta.y + parentSize.y * (anchorMax.y - anchorMin.y);
                return new Rect(-pivot.x * width, -pivot.y * height, width, height);
            }
        }

        /// <summary>Fills bottom-left, top-left, top-right, bottom-right, in world space.</summary>
        public void GetWorldCorners(Vector3[] corners)
        {
            Rect local = rect;
            corners[0] = TransformPoint(new Vector3(local.xMin, local.yMin, 0f));
            corners[1] = TransformPoint(new Vector3(local.xMin, local.yMax, 0f));
            corners[2] = TransformPoint(new Vector3(local.xMax, local.yMax, 0f));
            corners[3] = TransformPoint(new Vector3(local.xMax, local.yMin, 0f));
        }

        // The point in the parent's rect that the anchored position counts from: between the anchors,
        // weighted by the pivot.
        private Vector2 AnchorReference()
        {
            if (!(parentTransform is RectTransform parentRect))
            {
                return Vector2.zero;
            }
            Rect area = parentRect.rect;
            float x = area.xMin + area.width * (anchorMin.x + (anchorMax.x - anchorMin.x) * pivot.x);
            float y = area.yMin + area.height * (anchorMin.y + (anchorMax.y - anchorMin.y) * pivot.y);
            return new Vector2(x, y);
        }

        // Takes over a plain Transform's place when a GameObject gains a RectTransform.
        internal void TakePlaceOf(Transform old)
        {
            parentTransform = old.parentTransform;
            if (parentTransform != null)
            {
                parentTransform.children[parentTransform.children.IndexOf(old)] = this;
            }
            children = old.children;
            foreach (Transform child in children)
            {
                child.parentTransform = this;
            }
            localRotation = old.localRotation;
            localScale = old.localScale;
            localPosition = old.localPosition;
        }
    }
}
