namespace Tortabex.PatternLab;

/// <summary>What drives a Lab pattern's density field; the value indexes PatternLabCatalog.DriverNames.</summary>
public enum LabDriver { None, Point, Line, WaveBand, Noise, Image, Text, OpeningsAndFloors, Shadows }
