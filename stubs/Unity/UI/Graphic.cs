// Stand-in for Unity's UnityEngine.UI Graphic, MaskableGraphic and CanvasUpdateRegistry: colour and raycast flag kept, and a dirty graphic
// gets OnPopulateMesh at the UI rebuild that follows LateUpdate.
using System;
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    [RequireComponent(typeof(RectTransform))]
    [RequireComponent(typeof(CanvasRenderer))]
    public abstract class Graphic : UIBehaviour
    {
        [SerializeField] private Color m_Color = Color.white;
        [SerializeField] private bool m_RaycastTarget = true;

        VertexHelper built;
        bool dirty;
        Rect builtRect;

        public virtual Color color
        {
            get => m_Color;
            set { if (m_Color == value) return; m_Color = value; SetVerticesDirty(); }
        }

        public virtual bool raycastTarget { get => m_RaycastTarget; set => m_RaycastTarget = value; }

        public RectTransform rectTransform => transform as RectTransform;

        public virtual void SetVerticesDirty() => dirty = true;

        protected override void OnEnable()
        {
            base.OnEnable();
            CanvasUpdateRegistry.Register(this);
            SetVerticesDirty();
        }

        protected override void OnDisable()
        {
            CanvasUpdateRegistry.Unregister(this);
            base.OnDisable();
        }

        protected virtual void OnPopulateMesh(VertexHelper vh)
        {
            Rect r = rectTransform ? rectTransform.rect : default;
            Color32 c = color;
            vh.Clear();
            vh.AddVert(new Vector3(r.xMin, r.yMin), c, Vector4.zero);
            vh.AddVert(new Vector3(r.xMin, r.yMax), c, Vector4.zero);
            vh.AddVert(new Vector3(r.xMax, r.yMax), c, Vector4.zero);
            vh.AddVert(new Vector3(r.xMax, r.yMin), c, Vector4.zero);
            vh.AddTriangle(0, 1, 2);
            vh.AddTriangle(2, 3, 0);
        }

        internal void RebuildIfDirty()
        {
            Rect r = rectTransform ? rectTransform.rect : default;
            if (!dirty && built != null && r.x == builtRect.x && r.y == builtRect.y && r.width == builtRect.width && r.height == builtRect.height) return;
            dirty = false;
            builtRect = r;
            built ??= new VertexHelper();
            built.Clear();
            OnPopulateMesh(built);
        }
    }

    public abstract class MaskableGraphic : Graphic { }

    internal static class CanvasUpdateRegistry
    {
        static readonly List<Graphic> graphics = new List<Graphic>();

        internal static void Register(Graphic graphic) { if (!graphics.Contains(graphic)) graphics.Add(graphic); }
        internal static void Unregister(Graphic graphic) => graphics.Remove(graphic);

        // Called by the frame loop once per frame, after LateUpdate and coroutines.
        internal static void Rebuild()
        {
            graphics.RemoveAll(g => g == null);
            foreach (Graphic graphic in graphics.ToArray())
            {
                if (graphic == null || !graphic.isActiveAndEnabled) continue;
                try { graphic.RebuildIfDirty(); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }
    }
}
