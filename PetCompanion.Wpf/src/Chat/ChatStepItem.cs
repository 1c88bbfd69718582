using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using PetCompanion.Core.Diagnostics;
using PetCompanion.Core.Placement;

namespace PetCompanion.Wpf.Chat;

/// <summary>
/// One step of the pet's chat checklist as the panel shows it: the marker, then the text.
/// </summary>
public sealed record ChatStepItem(string Marker, string Text);
