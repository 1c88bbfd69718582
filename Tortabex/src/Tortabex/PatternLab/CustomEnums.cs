namespace Tortabex.PatternLab;

/// <summary>How a custom pattern repeats: a tile lattice, or one authored area.</summary>
public enum CustomMode { Tile, Freeform }

/// <summary>How an authored area is sized into the target window.</summary>
public enum CustomPlacement { ActualSize, Contain, Stretch }

/// <summary>Tile lattice layout.</summary>
public enum CustomDistribution { Grid, Staggered, Hexagonal, AlternatingMirror }

/// <summary>The lattice axis that staggered and hexagonal layouts stack along.</summary>
public enum CustomRepeatDirection { Columns, Rows }

/// <summary>Whether a closed shape is cut out of the panel or stays solid.</summary>
public enum CustomRole { Opening, Solid }

public enum CustomShapeKind { Line, Polygon, Rectangle, Circle, Arc, Freehand, Spline }

public enum CustomBoolean { Union, Subtract, Intersect }

/// <summary>How drawn line profiles are read: nested rings alternate solid/opening, or every ring is an opening.</summary>
public enum ProfileInterpretation { Nested, Openings }

/// <summary>How the tile size is set: by hand, from the drawn geometry's extent, or from the traced tile boundary.</summary>
public enum TileSizing { Manual, Geometry, Boundary }
