namespace PetCompanion.Wpf.Companion;

/// <summary>
/// What the companion does when a menu choice is made, by click or by voice.
/// </summary>
public enum PetMenuAction
{
    Help, TakeBreak, ExplainOnHover, Mute,
    Celebrate, Think, PointRight, WalkLeft, WalkRight, WalkHome, Settings, Exit,
}
