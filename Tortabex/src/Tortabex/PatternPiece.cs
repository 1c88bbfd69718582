using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace Tortabex;

/// One piece a generation step wants to write: its geometry, role and slot,
/// its material, an optional depth and an optional solid for family placement.
internal sealed record PatternPiece(
  IList<GeometryObject> Geometry,
  string Role,
  string Slot,
  ElementId Material,
  double? Depth = null,
  Solid FamilySolid = null);
