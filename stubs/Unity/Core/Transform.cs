// Stand-in for Unity's Transform and RectTransform: hierarchy, local and world space, rect layout on a 1920x1080 screen.
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Transform : Component, IEnumerable
    {
        internal Transform parentField;
        internal readonly List<Transform> children = new List<Transform>();
        Vector3 localPositionField;
        Quaternion localRotationField = Quaternion.identity;
        Vector3 localScaleField = Vector3.one;
        // World values are cached until this transform or one above it changes.
        static int lastVersion;
        int version = ++lastVersion, cachedVersion = -1, cachedParentVersion = -1, worldVersion;
        Vector3 worldX, worldY, worldZ, worldPosition, worldScale, inverseX, inverseY, inverseZ;
        Quaternion worldRotation;
        bool invertible;

        public Transform parent { get => parentField; set => SetParent(value, true); }
        public Transform root { get { Transform t = this; while (t.parentField != null) t = t.parentField; return t; } }
        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();

        public Vector3 localPosition { get => localPositionField; set { localPositionField = value; version = ++lastVersion; } }
        public Quaternion localRotation { get => localRotationField; set { localRotationField = value; version = ++lastVersion; } }
        public Vector3 localScale { get => localScaleField; set { localScaleField = value; version = ++lastVersion; } }

        public Vector3 position
        {
            get { Refresh(); return worldPosition; }
            set => localPosition = parentField == null ? value : parentField.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get { Refresh(); return worldRotation; }
            set => localRotation = parentField == null ? value : Quaternion.Inverse(parentField.rotation) * value;
        }
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 lossyScale { get { Refresh(); return worldScale; } }

        internal int WorldVersion => Refresh();

        // Brings the cached world values up to date and returns a number that changes whenever they may have.
        int Refresh()
        {
            int parentVersion = parentField == null ? 0 : parentField.Refresh();
            if (cachedVersion == version && cachedParentVersion == parentVersion) return worldVersion;
            Vector3 x = localRotationField * new Vector3(localScaleField.x, 0, 0), y = localRotationField * new Vector3(0, localScaleField.y, 0), z = localRotationField * new Vector3(0, 0, localScaleField.z);
            if (parentField == null)
            {
                worldX = x; worldY = y; worldZ = z; worldPosition = localPositionField; worldRotation = localRotationField; worldScale = localScaleField;
            }
            else
            {
                Transform p = parentField;
                worldX = p.Linear(x); worldY = p.Linear(y); worldZ = p.Linear(z);
                worldPosition = p.Linear(localPositionField) + p.worldPosition;
                worldRotation = p.worldRotation * localRotationField;
                worldScale = Vector3.Scale(p.worldScale, localScaleField);
            }
            float det = Vector3.Dot(worldX, Vector3.Cross(worldY, worldZ));
            invertible = Mathf.Abs(det) > 1e-12f;
            if (invertible)
            {
                inverseX = Vector3.Cross(worldY, worldZ) / det; inverseY = Vector3.Cross(worldZ, worldX) / det; inverseZ = Vector3.Cross(worldX, worldY) / det;
            }
            cachedVersion = version; cachedParentVersion = parentVersion;
            return worldVersion = ++lastVersion;
        }
        Vector3 Linear(Vector3 v) => worldX * v.x + worldY * v.y + worldZ * v.z;
        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
        public Vector3 up { get => rotation * Vector3.up; set => rotation = Quaternion.FromToRotation(Vector3.up, value); }
        public Vector3 right { get => rotation * Vector3.right; set => rotation = Quaternion.FromToRotation(Vector3.right, value); }

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation) { this.rotation = rotation; this.position = position; }
        public void Rotate(float xAngle, float yAngle, float zAngle) => localRotation = localRotationField * Quaternion.Euler(xAngle, yAngle, zAngle);

        public Vector3 TransformPoint(Vector3 position) { Refresh(); return Linear(position) + worldPosition; }
        public Vector3 InverseTransformPoint(Vector3 position)
        {
            Refresh();
            if (invertible) { Vector3 d = position - worldPosition; return new Vector3(Vector3.Dot(inverseX, d), Vector3.Dot(inverseY, d), Vector3.Dot(inverseZ, d)); }
            Vector3 p = parentField == null ? position : parentField.InverseTransformPoint(position);
            return Divide(Quaternion.Inverse(localRotationField) * (p - localPositionField), localScaleField);
        }
        public Vector3 TransformDirection(Vector3 direction) => rotation * direction;
        public Vector3 InverseTransformDirection(Vector3 direction) => Quaternion.Inverse(rotation) * direction;
        public Vector3 InverseTransformVector(Vector3 vector) => InverseTransformPoint(vector) - InverseTransformPoint(Vector3.zero);
        internal static Vector3 Divide(Vector3 v, Vector3 s) => new Vector3(s.x == 0 ? 0 : v.x / s.x, s.y == 0 ? 0 : v.y / s.y, s.z == 0 ? 0 : v.z / s.z);

        public void SetParent(Transform parent) => SetParent(parent, true);
        public void SetParent(Transform parent, bool worldPositionStays)
        {
            if (parent == parentField) return;
            Vector3 p = position, s = lossyScale; Quaternion r = rotation;
            bool wasActive = gameObject.activeInHierarchy;
            SetParentRaw(parent);
            if (worldPositionStays)
            {
                rotation = r; position = p;
                localScale = parent == null ? s : Divide(s, parent.lossyScale);
            }
            gameObject.SetScene(parent == null ? gameObject.sceneField : parent.gameObject.scene);
            bool nowActive = gameObject.activeInHierarchy;
            if (wasActive && !nowActive) Engine.Deactivate(gameObject);
            else if (!wasActive && nowActive) Engine.Activate(gameObject);
        }
        internal void Touch() => version = ++lastVersion;
        internal void SetParentRaw(Transform parent)
        {
            version = ++lastVersion; GameObject.activeEpoch++;
            parentField?.children.Remove(this);
            parentField = parent;
            parent?.children.Add(this);
        }

        public Transform Find(string n)
        {
            Transform at = this;
            foreach (string part in n.Split('/'))
            {
                at = at.children.FirstOrDefault(c => c.name == part && !c.gameObject.destroyed);
                if (at == null) return null;
            }
            return at;
        }
        public bool IsChildOf(Transform parent) { for (Transform t = this; t != null; t = t.parentField) if (t == parent) return true; return false; }
        // A root object's index is its place among its scene's roots.
        public int GetSiblingIndex() => parentField != null ? parentField.children.IndexOf(this)
            : GameObject.live.Where(g => g.transform.parentField == null && g.scene == gameObject.scene).TakeWhile(g => g != gameObject).Count();
        public void SetSiblingIndex(int index)
        {
            // A root object is left where it is in this stub, whereas Unity also reorders root
            // objects among their scene's roots.
            if (parentField == null) return;
            parentField.children.Remove(this);
            parentField.children.Insert(Mathf.Clamp(index, 0, parentField.children.Count), this);
        }
        public void SetAsFirstSibling() => SetSiblingIndex(0);
        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);

        internal virtual void CopyLocalTo(Transform other)
        {
            other.localPositionField = localPositionField; other.localRotationField = localRotationField; other.localScaleField = localScaleField;
            other.version = ++lastVersion;
        }

        internal IEnumerable<Transform> SelfAndDescendants(bool includeInactive)
        {
            if (!includeInactive && !gameObject.activeInHierarchy) yield break;
            yield return this;
            foreach (Transform child in children.ToArray())
                if (!child.gameObject.destroyed)
                    foreach (Transform t in child.SelfAndDescendants(includeInactive)) yield return t;
        }
        internal new T GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        internal new T[] GetComponentsInChildren<T>(bool includeInactive) =>
            SelfAndDescendants(includeInactive).SelectMany(t => t.gameObject.components.Where(c => !c.destroyed).OfType<T>()).ToArray();
        internal new T GetComponentInParent<T>(bool includeInactive)
        {
            for (Transform t = this; t != null; t = t.parentField)
                if (includeInactive || t.gameObject.activeInHierarchy)
                {
                    T found = t.gameObject.components.Where(c => !c.destroyed).OfType<T>().FirstOrDefault();
                    if (found != null) return found;
                }
            return default;
        }
    }

    public sealed class RectTransform : Transform
    {
        public enum Axis { Horizontal, Vertical }
        public Vector2 anchorMin = new Vector2(0.5f, 0.5f), anchorMax = new Vector2(0.5f, 0.5f), pivot = new Vector2(0.5f, 0.5f);
        public Vector2 sizeDelta = new Vector2(100, 100), anchoredPosition;

        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
            set { Vector2 d = value - offsetMin; sizeDelta -= d; anchoredPosition += Vector2.Scale(d, Vector2.one - pivot); }
        }
        public Vector2 offsetMax
        {
            get => offsetMin + sizeDelta;
            set { Vector2 d = value - offsetMax; sizeDelta += d; anchoredPosition += Vector2.Scale(d, pivot); }
        }

        Vector2 ParentSize
        {
            get
            {
                if (parentField is RectTransform p) return p.rect.size;
                Canvas canvas = GetComponent<Canvas>();
                return canvas != null && canvas.renderMode != RenderMode.WorldSpace ? new Vector2(Camera.ScreenWidth, Camera.ScreenHeight) : Vector2.zero;
            }
        }

        public Rect rect
        {
            get
            {
                Canvas canvas = parentField is RectTransform ? null : GetComponent<Canvas>();
                Vector2 size = canvas != null && canvas.renderMode != RenderMode.WorldSpace
                    ? new Vector2(Camera.ScreenWidth, Camera.ScreenHeight)
                    : Vector2.Scale(anchorMax - anchorMin, ParentSize) + sizeDelta;
                return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
            }
        }

        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            int i = (int)axis;
            Vector2 s = sizeDelta;
            s[i] = size - ParentSize[i] * (anchorMax[i] - anchorMin[i]);
            sizeDelta = s;
        }

        internal override void CopyLocalTo(Transform other)
        {
            base.CopyLocalTo(other);
            if (other is RectTransform r) { r.anchorMin = anchorMin; r.anchorMax = anchorMax; r.pivot = pivot; r.sizeDelta = sizeDelta; r.anchoredPosition = anchoredPosition; }
        }
    }

    public static class RectTransformUtility
    {
        // The ray from the camera through the screen point meets the rect's plane inside the rect.
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam)
        {
            // A null cam throws here, unlike Unity, which takes null for a Screen Space Overlay
            // canvas. The ray always comes from a perspective projection, so an orthographic
            // camera is treated as perspective.
            Transform eye = cam.transform;
            float halfHeight = Mathf.Tan(cam.fieldOfView * Mathf.Deg2Rad * 0.5f);
            float u = ((screenPoint.x - cam.rect.x * Camera.ScreenWidth) / cam.pixelWidth * 2f - 1f) * halfHeight * cam.aspect;
            float v = ((screenPoint.y - cam.rect.y * Camera.ScreenHeight) / cam.pixelHeight * 2f - 1f) * halfHeight;
            Vector3 a = InRect(rect, eye.position), b = InRect(rect, eye.position + eye.rotation * new Vector3(u, v, 1f));
            if (Mathf.Abs(a.z - b.z) < 1e-6f) return false;
            float distance = a.z / (a.z - b.z);
            return distance > 0f && rect.rect.Contains((Vector2)(a + (b - a) * distance));
        }

        // A world point in the rect's own space, with each rect placed in its parent's by its anchors and anchoredPosition.
        static Vector3 InRect(RectTransform rect, Vector3 world)
        {
            if (rect.parentField is not RectTransform parent) return rect.InverseTransformPoint(world);
            Rect area = parent.rect;
            Vector2 anchor = rect.anchorMin + Vector2.Scale(rect.anchorMax - rect.anchorMin, rect.pivot);
            Vector3 offset = rect.localPosition + (Vector3)(new Vector2(area.xMin, area.yMin) + Vector2.Scale(anchor, area.size) + rect.anchoredPosition);
            return Transform.Divide(Quaternion.Inverse(rect.localRotation) * (InRect(parent, world) - offset), rect.localScale);
        }
    }
}
