/*
 * Draws an astronaut outline as a UI mesh whose limbs shift from white toward red as each body
 * part's damage rises. Two closed polylines, the body silhouette and the visor, are built once
 * from cubic Bézier curves in a 120 by 240 design space, with every point tagged with its body
 * part. Each rebuild first lays diagonal hatch lines inside the outline, then draws a wide dark
 * edge and a narrower tinted stroke along both paths. SetDamage and ClearDamage only change the
 * damage array and mark the vertices dirty, and OnPopulateMesh rebuilds the mesh from it.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace MissionMoon {
    [RequireComponent(typeof(CanvasRenderer))]
    public sealed class AstronautStatusGraphic : Graphic {
        public enum BodyPart { Head, Torso, LeftArm, RightArm, LeftLeg, RightLeg }

        /// <summary>
        /// Holds 257 points: the start plus 16 samples for each of the 16 curves. The last sample
        /// returns to the start, so the outline is closed.
        /// </summary>
        static readonly (Vector2 point, BodyPart part)[] Silhouette = CreateSilhouette();
        static readonly (Vector2 point, BodyPart part)[] Visor = CreateVisor();
        static readonly Color Healthy = new Color32(255, 255, 255, 245);
        static readonly Color Injured = new Color32(255, 99, 85, 220);
        static readonly Color Edge = new Color32(24, 29, 37, 235);
        static readonly Color Hatch = new Color32(255, 255, 255, 118);
        static readonly Color VisorGlint = new Color32(255, 255, 255, 155);
        readonly List<float> hatchIntersections = new(8);

        readonly float[] damage = new float[6];

        /// <summary>
        /// An out-of-range enum cast is ignored. An unchanged value returns without dirtying, so
        /// repeated calls don't force a rebuild. Example: SetDamage(LeftLeg, 1.4) stores 1 at index
        /// 4.
        /// </summary>
        public void SetDamage(BodyPart part, float fraction) {
            int index = (int)part;
            if (index < 0 || index >= damage.Length) return;
            fraction = Mathf.Clamp01(fraction);
            if (damage[index] == fraction) return;
            damage[index] = fraction;
            SetVerticesDirty();
        }

        public void ClearDamage() {
            System.Array.Clear(damage, 0, damage.Length);
            SetVerticesDirty();
        }

        protected override void OnPopulateMesh(VertexHelper mesh) {
            mesh.Clear();
            DrawHatching(mesh);
            // The edge quads are added before the tinted stroke, so the coloured line sits on a
            // wider dark border.
            Stroke(mesh, Silhouette, 5.3f, 3f);
            Stroke(mesh, Visor, 4.3f, 2.1f);
            Line(mesh, new Vector2(44, 207), new Vector2(53, 210), VisorGlint * color, 1.7f);
            Line(mesh, new Vector2(41, 98), new Vector2(79, 98), Tint(BodyPart.Torso), 2f);
        }

        void DrawHatching(VertexHelper mesh) {
            Color line = Hatch * color;
            // Each hatch line follows y = 0.66x + offset. Offsets run -68, -58, … 232, giving 31
            // parallel lines.
            for (float offset = -68; offset < 240; offset += 10f) {
                hatchIntersections.Clear();
                CollectHatchIntersections(Silhouette, 0.66f, offset);
                CollectHatchIntersections(Visor, 0.66f, offset);
                // Sorting merges both paths' crossings along x, and pairing them as enter/leave
                // fills by even-odd, so the visor interior inside the head stays unhatched. An odd
                // leftover crossing is dropped by the i + 1 bound.
                hatchIntersections.Sort();
                for (int i = 0; i + 1 < hatchIntersections.Count; i += 2) {
                    // Each span is trimmed by 0.8 at both ends to keep the hatching off the
                    // outline. Spans shorter than 1.6 vanish.
                    float start = hatchIntersections[i] + 0.8f, end = hatchIntersections[i + 1] - 0.8f;
                    if (end > start)
                        Line(mesh, new Vector2(start, 0.66f * start + offset), new Vector2(end, 0.66f * end + offset), line, 1.65f);
                }
            }
        }

        /// <summary>
        /// Compares each endpoint's intercept y - slope*x with offset to find crossings. The strict
        /// comparison counts a vertex lying exactly on the line for only one of its segments.
        /// Example: intercepts 190 and 200 with offset 192 give t = 0.2, a fifth of the way from
        /// a.x to b.x.
        /// </summary>
        void CollectHatchIntersections((Vector2 point, BodyPart part)[] path, float slope, float offset) {
            for (int i = 1; i < path.Length; i++) {
                var a = path[i - 1].point;
                var b = path[i].point;
                float aOffset = a.y - slope * a.x, bOffset = b.y - slope * b.x;
                if ((aOffset > offset) == (bOffset > offset)) continue;
                float t = (offset - aOffset) / (bOffset - aOffset);
                hatchIntersections.Add(Mathf.Lerp(a.x, b.x, t));
            }
        }

        /// <summary>
        /// Each segment takes the part of its end point, so a curve's first segment already uses
        /// that curve's tint.
        /// </summary>
        void Stroke(VertexHelper mesh, (Vector2 point, BodyPart part)[] path, float edgeWidth, float strokeWidth) {
            var edge = Edge * color;
            for (int i = 1; i < path.Length; i++)
                Line(mesh, path[i - 1].point, path[i].point, edge, edgeWidth);
            for (int i = 1; i < path.Length; i++)
                Line(mesh, path[i - 1].point, path[i].point, Tint(path[i].part), strokeWidth);
        }

        /// <summary>
        /// Damage 0 gives Healthy and 1 gives Injured, with 0.5 halfway between. The result is then
        /// multiplied by the Graphic's color.
        /// </summary>
        Color Tint(BodyPart part) => Color.Lerp(Healthy, Injured, damage[(int)part]) * color;

        static (Vector2 point, BodyPart part)[] CreateSilhouette() {
            var path = new List<(Vector2, BodyPart)> { (new Vector2(60, 231), BodyPart.Head) };
            AddCurve(path, new Vector2(103, 231), new Vector2(106, 185), new Vector2(83, 173), BodyPart.Head);
            AddCurve(path, new Vector2(101, 171), new Vector2(106, 148), new Vector2(111, 127), BodyPart.RightArm);
            AddCurve(path, new Vector2(118, 107), new Vector2(104, 103), new Vector2(98, 118), BodyPart.RightArm);
            AddCurve(path, new Vector2(94, 128), new Vector2(92, 138), new Vector2(87, 144), BodyPart.RightArm);
            AddCurve(path, new Vector2(89, 122), new Vector2(89, 103), new Vector2(84, 86), BodyPart.Torso);
            AddCurve(path, new Vector2(85, 64), new Vector2(85, 43), new Vector2(89, 27), BodyPart.RightLeg);
            AddCurve(path, new Vector2(96, 11), new Vector2(67, 10), new Vector2(67, 26), BodyPart.RightLeg);
            AddCurve(path, new Vector2(66, 43), new Vector2(67, 69), new Vector2(60, 75), BodyPart.RightLeg);
            AddCurve(path, new Vector2(53, 69), new Vector2(54, 43), new Vector2(53, 26), BodyPart.LeftLeg);
            AddCurve(path, new Vector2(53, 10), new Vector2(24, 11), new Vector2(31, 27), BodyPart.LeftLeg);
            AddCurve(path, new Vector2(35, 43), new Vector2(35, 64), new Vector2(36, 86), BodyPart.LeftLeg);
            AddCurve(path, new Vector2(31, 103), new Vector2(31, 122), new Vector2(33, 144), BodyPart.Torso);
            AddCurve(path, new Vector2(28, 138), new Vector2(26, 128), new Vector2(22, 118), BodyPart.LeftArm);
            AddCurve(path, new Vector2(16, 103), new Vector2(2, 107), new Vector2(9, 127), BodyPart.LeftArm);
            AddCurve(path, new Vector2(14, 148), new Vector2(19, 171), new Vector2(37, 173), BodyPart.LeftArm);
            AddCurve(path, new Vector2(14, 185), new Vector2(17, 231), new Vector2(60, 231), BodyPart.Head);
            return path.ToArray();
        }

        static (Vector2 point, BodyPart part)[] CreateVisor() {
            var path = new List<(Vector2, BodyPart)> { (new Vector2(36, 205), BodyPart.Head) };
            AddCurve(path, new Vector2(40, 218), new Vector2(80, 218), new Vector2(84, 205), BodyPart.Head);
            AddCurve(path, new Vector2(85, 185), new Vector2(35, 185), new Vector2(36, 205), BodyPart.Head);
            return path.ToArray();
        }

        /// <summary>
        /// Appends 16 points at t = 1/16 … 1 from the path's current last point. t = 0 is skipped
        /// because that point is already in the list, and t = 1 lands exactly on 'to', where the
        /// next curve starts.
        /// </summary>
        static void AddCurve(List<(Vector2, BodyPart)> path, Vector2 controlA, Vector2 controlB, Vector2 to, BodyPart part) {
            Vector2 from = path[^1].Item1;
            const int steps = 16;
            for (int i = 1; i <= steps; i++) {
                float t = i / (float)steps, s = 1 - t;
                Vector2 point = s * s * s * from + 3 * s * s * t * controlA + 3 * s * t * t * controlB + t * t * t * to;
                path.Add((point, part));
            }
        }

        /// <summary>
        /// The normal is the direction rotated 90 degrees and scaled to half the width, giving four
        /// corners split into two triangles. A zero-length segment normalizes to zero and
        /// collapses.
        /// </summary>
        void Line(VertexHelper mesh, Vector2 from, Vector2 to, Color tint, float width) {
            var direction = (to - from).normalized;
            var normal = new Vector2(-direction.y, direction.x) * (width * 0.5f);
            int first = mesh.currentVertCount;
            Vertex(mesh, from - normal, tint);
            Vertex(mesh, from + normal, tint);
            Vertex(mesh, to + normal, tint);
            Vertex(mesh, to - normal, tint);
            mesh.AddTriangle(first, first + 1, first + 2);
            mesh.AddTriangle(first, first + 2, first + 3);
        }

        void Vertex(VertexHelper mesh, Vector2 point, Color tint) {
            var rect = rectTransform.rect;
            var vertex = UIVertex.simpleVert;
            // Maps design units onto the rect from its lower-left corner. Example: (60, 120) in a
            // 120 by 240 rect centred on its pivot lands at (0, 0).
            vertex.position = new Vector3(rect.xMin + point.x / 120f * rect.width, rect.yMin + point.y / 240f * rect.height);
            vertex.color = tint;
            mesh.AddVert(vertex);
        }
    }
}
