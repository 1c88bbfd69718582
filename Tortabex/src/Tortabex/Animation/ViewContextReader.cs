/*
 * Captures the surroundings of the given 3D view as one static triangle soup with a colour
 * palette. Capture collects the view's non-type elements, drops excluded ids and non-model
 * categories, picks a triangulation detail from the element count and, if a section box is active,
 * builds a point-in-box test. Each element's geometry is fed into a private Builder, which stores
 * nine floats and one palette slot byte per triangle and stops at the triangle budget. ToSnapshot
 * then fills a FrameBuffer with positions, slots, flat normals and bounds. Builder.ElementFallback
 * must be set before an element's geometry is appended, because slot lookups read it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using DbMesh = Autodesk.Revit.DB.Mesh;

namespace Tortabex.Animation
{
    /// <summary>
    /// "Selected elements + surroundings": the active 3D view's other visible model geometry
    /// (walls, floors, structure ...) baked once into world space as a capped soup of static
    /// Context units. Bounded triangle budget, decimated for dense interiors, section-box
    /// filtered; non-geometry model categories are excluded.
    /// </summary>
    public static class ViewContextReader
    {
        /// <summary>Default triangle budget for the context soup.</summary>
        public const int DefaultTriangleBudget = 2500000;

        /// <summary>Soup merged from all surrounding visible model elements. Read API/doc work on the calling thread.</summary>
        public static ViewContextSnapshot Capture(
            Document doc, ElementId viewId, ICollection<long> exclude,
            int triangleBudget = DefaultTriangleBudget)
        {
            // A missing or invalid document is an error here, not an empty result.
            if (doc == null || !doc.IsValidObject)
                throw new InvalidOperationException("No active document.");
            // Anything other than a valid View3D, including an id that resolves to no element,
            // throws.
            if (!(doc.GetElement(viewId) is View3D view3d) || !view3d.IsValidObject)
                throw new InvalidOperationException("The active view has no 3D context.");

            // A null exclude list is treated as empty.
            var skip = new HashSet<long>(exclude ?? Array.Empty<long>());

            // Model geometry only, minus the excluded elements.
            var elements = new FilteredElementCollector(doc, view3d.Id)
                .WhereElementIsNotElementType()
                .Where(e => !skip.Contains(e.Id.Value) && IsModelGeometry(e))
                .ToList();

            // Coarser triangulation for dense interiors (the budget catches stragglers).
            double detail = elements.Count > 4000 ? 0.0 : elements.Count > 800 ? 0.15 : 0.3;

            // Section-box filter: a triangle is kept when any of its vertices lies inside the box.
            Func<XYZ, bool> inside = null;
            // Without a section box, inside stays null and AppendMesh keeps every triangle.
            if (view3d.IsSectionBoxActive)
            {
                BoundingBoxXYZ box = view3d.GetSectionBox();
                // Min and Max are in the box's own coordinates, so points are mapped into box
                // space before the comparison; the 0.01 margin keeps geometry lying on a box face.
                Transform toBox = box.Transform.Inverse;
                inside = p =>
                {
                    XYZ q = toBox.OfPoint(p);
                    return q.X >= box.Min.X - 0.01 && q.X <= box.Max.X + 0.01
                        && q.Y >= box.Min.Y - 0.01 && q.Y <= box.Max.Y + 0.01
                        && q.Z >= box.Min.Z - 0.01 && q.Z <= box.Max.Z + 0.01;
                };
            }

            // The Builder raises any budget below 1000 to 1000.
            var builder = new Builder(doc, triangleBudget, inside);
            // Passing the view makes Revit return geometry as that view shows it.
            var options = new Options { View = view3d, ComputeReferences = false, IncludeNonVisibleObjects = false };
            int sourceElements = 0;
            foreach (Element element in elements)
            {
                // Once the budget is reached, the remaining elements are not read at all.
                if (builder.Full) break;
                GeometryElement g;
                // Elements whose geometry throws or is null are skipped and not counted in
                // sourceElements; counted elements may still contribute no triangles after
                // clipping.
                try { g = element.get_Geometry(options); } catch { continue; }
                if (g == null) continue;

                // Category fallback for faces whose material has no usable colour — so a
                // floor keeps its floor colour instead of a uniform grey cast.
                builder.ElementFallback = CategoryColor(element);
                // The fallback set just above applies to every face of this element.
                foreach (GeometryObject go in g)
                    builder.Append(go, detail);
                sourceElements++;
            }
            return builder.ToSnapshot(sourceElements);
        }

        /// <summary>True for model categories only, excluding cameras, model lines,
        /// section boxes and viewers.</summary>
        private static bool IsModelGeometry(Element e)
        {
            // Elements with no category, or with a non-model category, are excluded.
            Category category = e.Category;
            if (category == null || category.CategoryType != CategoryType.Model) return false;
            var category1 = (BuiltInCategory)category.Id.Value;
            return category1 != BuiltInCategory.OST_Cameras
                && category1 != BuiltInCategory.OST_Lines
                && category1 != BuiltInCategory.OST_SectionBox
                && category1 != BuiltInCategory.OST_Viewers;
        }

        /// <summary>Fallback palette entry from the category's material colour, else its linework
        /// colour. Dark linework colours are rejected.</summary>
        private static (byte, byte, byte)? CategoryColor(Element e)
        {
            try
            {
                // The category's material colour wins; linework colour is only the second choice.
                var material = (e.Category?.Material);
                if (material?.Color != null && material.Color.IsValid)
                    return (material.Color.Red, material.Color.Green, material.Color.Blue);
                var cat = e.Category;
                if (cat?.LineColor != null && cat.LineColor.IsValid)
                {
                    var c = cat.LineColor;
                    // The channel sum must exceed 120: black (0, 0, 0) sums to 0 and is rejected,
                    // while (50, 50, 50) sums to 150 and is used.
                    if (c.Red + c.Green + c.Blue > 120) return (c.Red, c.Green, c.Blue);
                }
            }
            catch { }
            // Any exception, or no usable colour, yields null, so SlotFor falls back to the grey
            // Fallback.
            return null;
        }

        /// <summary>
        /// Accumulates triangles and palette for one capture; it is not shared across captures.
        /// </summary>
        private sealed class Builder
        {
            private readonly Document _doc;
            private readonly int _budget;
            private readonly Func<XYZ, bool> _inside;
            /// <summary>
            /// Nine floats per triangle (three vertices of X, Y, Z), paired index-for-index with
            /// one byte in _slots, which is why Triangles counts _slots.
            /// </summary>
            private readonly List<float> _pos = new();
            private readonly List<byte> _slots = new();
            private readonly List<(byte r, byte g, byte b)> _palette = new();
            /// <summary>
            /// Material id to slot; the first element that meets a colourless material fixes that
            /// material's slot for all later elements.
            /// </summary>
            private readonly Dictionary<long, byte> _materialSlot = new();
            /// <summary>
            /// RGB to slot, including colours merged into a neighbour once the palette is full.
            /// </summary>
            private readonly Dictionary<(byte, byte, byte), byte> _colorSlot = new();
            public (byte, byte, byte)? ElementFallback;
            public bool Full { get; private set; }
            private int Triangles => _slots.Count;

            public Builder(Document doc, int budget, Func<XYZ, bool> inside)
            {
                _doc = doc;
                // Clamp so a tiny or negative budget still yields a usable soup.
                _budget = Math.Max(1000, budget);
                _inside = inside;
            }

            public void Append(GeometryObject go, double detail)
            {
                if (Full) return;
                switch (go)
                {
                    // Solids without faces or with negative volume are skipped.
                    case Solid solid when solid.Faces.Size > 0 && solid.Volume >= 0:
                        foreach (Face face in solid.Faces)
                        {
                            // Checked per face so a large solid can stop part-way once the budget
                            // fills.
                            if (Full) return;
                            DbMesh mesh;
                            try { mesh = face.Triangulate(detail); } catch { continue; }
                            AppendMesh(mesh, SlotFor(face.MaterialElementId));
                        }
                        break;
                    case DbMesh mesh:
                        AppendMesh(mesh, SlotFor(mesh.MaterialElementId));
                        break;
                    case GeometryInstance gi:
                        GeometryElement inst;
                        try { inst = gi.GetInstanceGeometry(); } catch { inst = null; }
                        // Instance geometry is read transformed by the instance, so recursion
                        // needs no transform of its own.
                        if (inst != null) foreach (GeometryObject c in inst) Append(c, detail);
                        break;
                    case GeometryElement ge:
                        foreach (GeometryObject c in ge) Append(c, detail);
                        break;
                }
            }

            private void AppendMesh(DbMesh mesh, byte slot)
            {
                if (mesh == null) return;
                for (int i = 0; i < mesh.NumTriangles; i++)
                {
                    // Full is set only when a further triangle arrives at the limit, so at most
                    // _budget triangles are stored; clipped triangles do not use up the budget.
                    if (Triangles >= _budget) { Full = true; return; }
                    MeshTriangle tri = mesh.get_Triangle(i);
                    XYZ a = tri.get_Vertex(0), b = tri.get_Vertex(1), c = tri.get_Vertex(2);
                    // A triangle straddling the box boundary is kept whole.
                    if (_inside != null && !(_inside(a) || _inside(b) || _inside(c))) continue;
                    _pos.Add((float)a.X); _pos.Add((float)a.Y); _pos.Add((float)a.Z);
                    _pos.Add((float)b.X); _pos.Add((float)b.Y); _pos.Add((float)b.Z);
                    _pos.Add((float)c.X); _pos.Add((float)c.Y); _pos.Add((float)c.Z);
                    _slots.Add(slot);
                }
            }

            private byte SlotFor(ElementId materialId)
            {
                // A null id becomes -1; ids of zero or below are not cached, since the element
                // fallback differs per element.
                long id = materialId?.Value ?? -1;
                if (id > 0)
                {
                    if (_materialSlot.TryGetValue(id, out byte cached)) return cached;
                    // Missing material colour: category colour beats uniform grey.
                    var color = MaterialColor(materialId) ?? ElementFallback ?? Fallback;
                    byte slotNew = SlotForColor(color);
                    _materialSlot[id] = slotNew;
                    return slotNew;
                }
                return SlotForColor(ElementFallback ?? Fallback);
            }
            private static readonly (byte, byte, byte) Fallback = (205, 207, 212);

            private (byte r, byte g, byte b)? MaterialColor(ElementId id)
            {
                try
                {
                    var material = _doc.GetElement(id) as Autodesk.Revit.DB.Material;
                    Color c = material?.Color;
                    // An id that is not a material, or an invalid colour, yields null.
                    if (c == null || !c.IsValid) return null;
                    return (c.Red, c.Green, c.Blue);
                }
                catch { return null; }
            }

            private byte SlotForColor((byte r, byte g, byte b) color)
            {
                if (_colorSlot.TryGetValue(color, out byte cached)) return cached;
                // At most 255 entries, so every slot index fits in a byte.
                if (_palette.Count < 255)
                {
                    byte slotNew = (byte)_palette.Count;
                    _palette.Add(color);
                    _colorSlot[color] = slotNew;
                    return slotNew;
                }
                // Palette full (255 distinct colours): merge into the nearest existing colour.
                int best = 0;
                int bestDist = int.MaxValue;
                for (int i = 0; i < _palette.Count; i++)
                {
                    var p = _palette[i];
                    int dr = p.r - color.r, dg = p.g - color.g, db = p.b - color.b;
                    int dist = dr * dr + dg * dg + db * db;
                    if (dist < bestDist) { bestDist = dist; best = i; }
                }
                // Cached so later requests for the same colour skip the search.
                _colorSlot[color] = (byte)best;
                return (byte)best;
            }

            public ViewContextSnapshot ToSnapshot(int elements)
            {
                // The buffer is sized from the triangle count before the lists are copied into it.
                var buffer = new FrameBuffer(Triangles);
                _pos.CopyTo(buffer.Positions);
                _slots.CopyTo(buffer.TriangleSlots);
                for (int t = 0; t < Triangles; t++)
                    AnimationScene.WriteFlatNormal(buffer.Positions, buffer.Normals, t * 9);
                buffer.TriangleCount = Triangles;
                buffer.ComputeBounds();

                var palette = _palette.Select(p => (p.r, p.g, p.b)).ToArray();
                // Full tells the caller that the soup was cut at the budget.
                return new ViewContextSnapshot(buffer, palette, elements, Full);
            }
        }
    }
}
