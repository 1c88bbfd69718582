/*
 * Lazily turns one face layout into panel cells. It builds a grid for the panel type, warps each
 * cell by the active cage when there is one, and clips it against the face region. Cells are
 * dropped when the clip is empty, when their center lies in a cage-freed area, or when they are
 * pocketed by seeded noise. Counters on the shared report change only as the caller enumerates,
 * and enumeration stops once either cap is hit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Tortabex.PatternLab;

namespace Tortabex
{
    public static partial class KineticGeneratorEngine
    {
        private struct PlanarBasis
        {
            public Autodesk.Revit.DB.XYZ Origin;
            public Autodesk.Revit.DB.XYZ Normal;
            public Autodesk.Revit.DB.XYZ UAxis;
            public Autodesk.Revit.DB.XYZ VAxis;
        }

        /// <summary>
        /// Slot is the 1-based index among all grid candidates, skipped ones included; Fragments is
        /// assigned here only when clipping returned pieces.
        /// </summary>
        internal struct PanelCell
        {
            public Autodesk.Revit.DB.UV Center;
            public List<Autodesk.Revit.DB.UV[]> Fragments;
            public int Slot;
            public Autodesk.Revit.DB.UV[] Verts;
            public double[] Lift;
        }

        private static IEnumerable<PanelCell> EnumerateFaceCells(KineticGeneratorOptions options, FaceLayout f, double size, KineticGeneratorResult report)
        {
            // The panel type picks a U multiplier of 4, √3 or 1 for OffsetX. For example, size 2
            // with √3 gives about 3.46, so OffsetX 0.5 moves the grid start about 1.73 along U.
            double num = size * ((options.PanelType == bva.epy.aLj()) ? 4.0 : ((options.PanelType == bva.epy.aLY() || options.PanelType == bva.epy.aLJ()) ? Math.Sqrt(3.0) : 1.0));
            // The V multiplier is √3/2, 1.5, 1.4 or 1, and OffsetY is scaled by twice this value;
            // the grid itself is still built with plain size.
            double sizeV = size * ((options.PanelType == bva.epy.aLl()) ? (Math.Sqrt(3.0) / 2.0) : ((options.PanelType == bva.epy.aLY() || options.PanelType == bva.epy.aLJ()) ? 1.5 : ((options.PanelType == bva.epy.aLy()) ? 1.4 : 1.0)));
            IEnumerable<PanelCell> cells = KineticGeneratorEngine.BuildGridForType(options.PanelType, f.U0 + options.OffsetX * num, f.U1, f.V0 + options.OffsetY * (2.0 * sizeV), f.V1, size, size, options);
            var cage = KineticGeneratorEngine.ActiveCage(options);
            List<List<PatternLab.V2>> freedAreas = KineticGeneratorEngine.CageFreedAreas(cage, f);
            int emitted = 0;
            int candidates = 0;
            using (IEnumerator<PanelCell> enumerator = cells.GetEnumerator())
            {
                while (enumerator.MoveNext())
                {
                    PanelCell cell = enumerator.Current;
                    int candidates2 = candidates + 1;
                    candidates = candidates2;
                    cell.Slot = candidates2;
                    // The cap is checked after counting, so the candidate that trips it is not
                    // emitted, and PanelsCapped marks the face as truncated.
                    if (candidates > MaxGridCandidates || emitted >= MaxPanelsPerFace)
                    {
                        report.PanelsCapped = true;
                        break;
                    }
                    // Pocketing is decided from the unwarped center but applied after the region
                    // and freed-area tests. For example, noise 0.15 with PocketPercent 20 gives 15
                    // < 20, so the cell is pocketed.
                    bool pocketed = options.PocketPercent > 0.0 && KineticGeneratorEngine.CellNoise(cell.Center, options.VariationSeed, 99) * 100.0 < options.PocketPercent;
                    if (cage != null)
                    {
                        cell.Verts = Enumerable.ToArray<Autodesk.Revit.DB.UV>(Enumerable.Select<Autodesk.Revit.DB.UV, Autodesk.Revit.DB.UV>(cell.Verts, delegate(Autodesk.Revit.DB.UV p)
                        {
                            return f.Warp(cage, p);
                        }));
                        cell.Center = f.Warp(cage, cell.Center);
                    }
                    List<PatternLab.V2> polygon = Enumerable.ToList<PatternLab.V2>(Enumerable.Select<Autodesk.Revit.DB.UV, PatternLab.V2>(cell.Verts, (Autodesk.Revit.DB.UV p) => new PatternLab.V2(p.U, p.V)));
                    List<List<PatternLab.V2>> pieces = f.Region.Intersect(polygon);
                    // An empty clip skips the cell; a null clip does not skip it and falls through
                    // to the check below.
                    if (pieces?.Count == 0)
                    {
                        continue;
                    }
                    if (freedAreas.Count > 0)
                    {
                        PatternLab.V2 c = f.ToFace(cell.Center);
                        if (Enumerable.Any<List<PatternLab.V2>>(freedAreas, delegate(List<PatternLab.V2> poly)
                        {
                            return PatternLab.Geo.PointInPolygon(c, poly);
                        }))
                        {
                            continue;
                        }
                    }
                    if (pocketed)
                    {
                        continue;
                    }
                    // Counts cells that survive the region, freed-area and pocket filters.
                    report.RequestedModules++;
                    double smallArea = ((options.PanelType != bva.epy.aLl()) ? ((options.PanelType != bva.epy.aLj()) ? 1.0 : Math.Sqrt(1.0625)) : 1.6);
                    // The expression scales the polygon about the center by (1 + smallArea) / 2.
                    // With 1.6 that is 1.3, so the polygon is enlarged. If the enlarged shape
                    // intersects to non-null, the whole unclipped polygon is kept as one piece.
                    if (pieces == null && smallArea > 1.0)
                    {
                        List<PatternLab.V2> shrunk = Enumerable.ToList<PatternLab.V2>(Enumerable.Select<PatternLab.V2, PatternLab.V2>(polygon, delegate(PatternLab.V2 v)
                        {
                            return v + (new PatternLab.V2(cell.Center.U, cell.Center.V) - v) * ((1.0 - smallArea) / 2.0);
                        }));
                        if (f.Region.Intersect(shrunk) != null)
                        {
                            pieces = new List<List<PatternLab.V2>> { polygon };
                        }
                    }
                    if (pieces != null)
                    {
                        // ClippedModules counts every cell with pieces, including those kept whole
                        // above.
                        cell.Fragments = Enumerable.ToList<Autodesk.Revit.DB.UV[]>(Enumerable.Select<List<PatternLab.V2>, Autodesk.Revit.DB.UV[]>(pieces, delegate(List<PatternLab.V2> p)
                        {
                            return Enumerable.ToArray<Autodesk.Revit.DB.UV>(Enumerable.Select<PatternLab.V2, Autodesk.Revit.DB.UV>(p, delegate(PatternLab.V2 q)
                            {
                                return new Autodesk.Revit.DB.UV(q.X, q.Y);
                            }));
                        }));
                        report.ClippedModules++;
                        // Counted at most once per cell, testing the possibly warped polygon
                        // against each opening ring.
                        if (Enumerable.Any<List<PatternLab.V2>>(f.Openings, delegate(List<PatternLab.V2> h)
                        {
                            return KineticGeneratorEngine.RingsOverlap(polygon, h);
                        }))
                        {
                            report.OpeningIntersections++;
                        }
                    }
                    emitted++;
                    yield return cell;
                }
            }
        }
    }
}
