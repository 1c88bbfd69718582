using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace Tortabex.Animation
{
    /// <summary>
    /// Splits any fabrication piece whose footprint exceeds a stock sheet into a COLUMNS x ROWS grid of
    /// sub-panels, each sub-panel being up to one sheet in size. Columns and rows are pitched for an equal
    /// split, so every panel lands the same size and no panel exceeds the stock.
    /// </summary>
    /// <remarks>
    /// Pure geometry. No Revit.
    /// </remarks>
    public static class FabricationSheets
    {
        public sealed class Split
        {
            public FabPieceType Type;
            public int Columns;
            public int Rows;
            /// <summary>Each sheet is a list of closed loops (XY); a piece with holes can leave several loops
            /// on one sheet. Row-major.</summary>
            public List<List<List<(double X, double Y)>>> Sheets = new List<List<List<(double X, double Y)>>>();
        }

        /// <summary>Plans the split for one piece on the given stock, or null when the piece fits one sheet as
        /// it stands (or no stock is selected). <paramref name="jointMm"/> is the gap between panels.</summary>
        public static Split For(FabPieceType type, SheetSize size, double jointMm)
        {
            var outline = type.Representative.Outline;
            if (size == null || !size.Splits || outline == null || outline.Count == 0) return null;

            // whole extent - global min/max, NOT the first loop's. A piece may be a MULTI-LOOP outline (a
            // loop with holes), so every loop is taken to get the true bounding rectangle the grid is split from.
            double x0 = outline.Min(l => l.Min(p => p.U));
            double x1 = outline.Max(l => l.Max(p => p.U));
            double y0 = outline.Min(l => l.Min(p => p.V));
            double y1 = outline.Max(l => l.Max(p => p.V));
            double w = x1 - x0, h = y1 - y0;

            // The panel count for one sheet orientation is columns times rows.
            int Count(double sx, double sy) => (int)Math.Ceiling(w / sx) * (int)Math.Ceiling(h / sy);

            // a sheet may be hung SIDEWAYS - choose the orientation that needs the FEWEST panels
            double ux, uy;
            // On a tie, the sheet length runs along x.
            if (Count(size.LengthMm, size.WidthMm) <= Count(size.WidthMm, size.LengthMm)) { ux = size.LengthMm; uy = size.WidthMm; }
            else { ux = size.WidthMm; uy = size.LengthMm; }

            // how many COLUMNS (along x) and ROWS (along y) - never more panels than the piece needs
            int cols = Math.Max(1, (int)Math.Ceiling(w / ux)), rows = Math.Max(1, (int)Math.Ceiling(h / uy));
            // A single cell means the piece already fits one sheet in the chosen orientation.
            if (cols * rows <= 1) return null;

            // Pitch divides the extent equally rather than filling whole sheets, so every panel is
            // the same size and none exceeds the stock. For example, w = 5000 on a 2440 sheet
            // gives 3 columns of 1666.67 each.
            double pitchX = w / cols, pitchY = h / rows;
            // Half the joint is trimmed from each side of an interior seam, so a full joint opens
            // between neighbours while the outer edges stay on the piece outline. A negative joint
            // is treated as zero.
            double half = Math.Max(0.0, jointMm) / 2.0;
            var s = new Split { Type = type, Columns = cols, Rows = rows };
            for (int r = 0; r < rows; r++)
                for (int c = 0; c < cols; c++)
                {
                    double a0 = x0 + c * pitchX  + (c > 0      ? half : 0), a1 = x0 + (c + 1) * pitchX - (c < cols - 1 ? half : 0);
                    double b0 = y0 + r * pitchY  + (r > 0      ? half : 0), b1 = y0 + (r + 1) * pitchY - (r < rows - 1 ? half : 0);
                    // Every loop is clipped to the cell separately. Loops with fewer than 3 points
                    // or an area of 1 square unit or less are dropped as slivers.
                    var cell = outline.Select(l => Clip(l, a0, b0, a1, b1)).Where(l => l.Count >= 3 && Math.Abs(Area(l)) > 1.0).ToList();
                    if (cell.Count > 0) s.Sheets.Add(cell);
                }
            // Even when the grid has several cells, material may land in only one of them. In that
            // case the piece is still cut whole, so null is returned.
            return s.Sheets.Count > 1 ? s : null;
        }

        /// <summary>Writes a cut plan listing every piece that exceeds the sheet, and one DXF per panel.
        /// Returns the paths written.</summary>
        public static List<string> Write(IEnumerable<Split> splits, string folder, SheetSize size, double jointMm)
        {
            var written = new List<string>();
            // For returns null for pieces that need no split, so those entries are skipped here.
            var list = splits.Where(s => s != null).ToList();
            if (list.Count == 0) return written;
            var inv = CultureInfo.InvariantCulture;
            bool hasWorkArea = A.A.aa();

            var plan = new StringBuilder(A.A.aah());
            foreach (var s in list)
                plan.AppendLine(string.Format(inv, A.A.aai(), s.Type.Name, s.Type.Count, s.Sheets.Count, s.Sheets.Count * s.Type.Count, size.Name, jointMm));

            if (hasWorkArea) plan.AppendLine(A.A.aaj());
            string listPath = Path.Combine(folder, A.A.aak());
            // UTF-8 is written without a byte-order mark.
            File.WriteAllText(listPath, plan.ToString(), new UTF8Encoding(false));
            written.Add(listPath);

            string dxfDir = Path.Combine(folder, A.A.aal());
            Directory.CreateDirectory(dxfDir);
            foreach (var s in list)
                for (int i = 0; i < s.Sheets.Count; i++)
                {
                    string p = Path.Combine(dxfDir, string.Format(inv, A.A.aam(), s.Type.Name, i + 1));
                    File.WriteAllText(p, Dxf(s.Sheets[i], $"{s.Type.Name} {A.A.aan()}{i + 1}{A.A.aao()}{s.Sheets.Count}{A.A.aap()}{s.Type.Count}", hasWorkArea), new UTF8Encoding(false));
                    written.Add(p);
                }
            return written;
        }

        /// <summary>One panel as linework - every loop drawn, the loop with the largest area on one layer and
        /// the remaining loops on another.</summary>
        private static string Dxf(List<List<(double X, double Y)>> loops, string label, bool trial)
        {
            var inv = CultureInfo.InvariantCulture;
            // Panel coordinates are shifted so the drawing starts at the panel's own lower-left
            // corner.
            double mx = loops.Min(l => l.Min(p => p.X)), my = loops.Min(l => l.Min(p => p.Y));
            double maxArea = loops.Max(l => Math.Abs(Area(l)));
            var sb = new StringBuilder(A.A.aaq());
            foreach (var l in loops)
            {
                // The comparison uses a tolerance, so loops that tie for the largest area all go
                // on the first layer.
                string layer = Math.Abs(Math.Abs(Area(l)) - maxArea) < 1e-6 ? A.A.aar() : A.A.aas();
                for (int i = 0; i < l.Count; i++)
                {
                    // The modulo wraps the last point back to the first, which draws the closing
                    // edge of the loop.
                    var a = l[i]; var b = l[(i + 1) % l.Count];
                    sb.Append(string.Format(inv, A.A.aat(), layer, a.X - mx, a.Y - my, b.X - mx, b.Y - my));
                }
            }
            sb.Append(string.Format(inv, A.A.aau(), label));
            if (trial) sb.Append(FabricationPack.TrialDxfText(60.0));
            sb.Append(A.A.aav());
            return sb.ToString();
        }

        // ---- Sutherland-Hodgman ----
        private static List<(double X, double Y)> Clip(List<(double X, double Y)> poly, double x0, double y0, double x1, double y1)
        {
            bool Inside(( double X, double Y) p, int edge) => edge switch { 0 => p.X >= x0, 1 => p.X <= x1, 2 => p.Y >= y0, _ => p.Y <= y1 };
            ( double X, double Y) At(( double X, double Y) a, ( double X, double Y) b, int edge)
            {
                // At is only called when prev and cur lie on opposite sides of the edge, so the
                // denominator is never zero.
                double t = edge switch { 0 => (x0 - a.X) / (b.X - a.X), 1 => (x1 - a.X) / (b.X - a.X), 2 => (y0 - a.Y) / (b.Y - a.Y), _ => (y1 - a.Y) / (b.Y - a.Y) };
                return (a.X + (b.X - a.X) * t, a.Y + (b.Y - a.Y) * t);
            }
            var result = poly;
            for (int edge = 0; edge < 4; edge++)
            {
                var input = result; result = new List<(double X, double Y)>();
                // Once the polygon lies wholly outside one edge, the later edges cannot bring it
                // back, so clipping stops with an empty result.
                if (input.Count == 0) break;
                // Starting from the last point makes the closing segment the first one tested.
                var prev = input[input.Count - 1];
                foreach (var cur in input)
                {
                    if (Inside(cur, edge)) { if (!Inside(prev, edge)) result.Add(At(prev, cur, edge)); result.Add(cur); }
                    else if (Inside(prev, edge)) result.Add(At(prev, cur, edge));
                    prev = cur;
                }
            }
            return result;
        }

        private static double Area(List<(double X, double Y)> l)
        {
            double a = 0;
            // This is the shoelace sum. Its sign follows the loop's winding, which is why callers
            // take the absolute value.
            for (int i = 0, j = l.Count - 1; i < l.Count; j = i++) a += (l[j].X + l[i].X) * (l[j].Y - l[i].Y);
            return a / 2.0;
        }
    }
}
