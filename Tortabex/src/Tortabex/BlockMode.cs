namespace Tortabex;

/// <summary>
/// How Image to Blocks turns the image into blocks; the window's mode combo selects it by index.
/// Exact traces one block per dark region; the others fill a grid of cells.
/// </summary>
public enum BlockMode
{
    Average,
    Squares,
    Exact,
    Circles
}
