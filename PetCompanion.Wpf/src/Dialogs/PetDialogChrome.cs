/*
 * Two XAML value converters and a hook for decorating dialog windows. EnumMatchConverter links an
 * enum property to a checked state by comparing names, InverseBooleanConverter flips a bool both
 * ways, and PetDialogChrome runs whatever Apply delegate was assigned to a window.
 */
using System;
using System.Windows;
using System.Windows.Data;

namespace PetCompanion.Wpf.Dialogs;

public sealed class EnumMatchConverter : IValueConverter
{
    /// <summary>
    /// True only when both are non-null and their ToString forms match exactly, case included.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        => value != null && parameter != null
            && string.Equals(value.ToString(), parameter.ToString(), StringComparison.Ordinal);

    public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        // Only a check sets the value; unchecking leaves the source property as it is.
        if (value is not true || parameter is null)
        {
            return Binding.DoNothing;
        }

        // Nullable enum targets are parsed as their underlying enum type.
        var type = Nullable.GetUnderlyingType(targetType) ?? targetType;
        if (!type.IsEnum)
        {
            return Binding.DoNothing;
        }

        try
        {
            // Parsing ignores case, unlike Convert, so "cat" can set a value that Convert later
            // shows as unmatched.
            return Enum.Parse(type, parameter.ToString()!, ignoreCase: true);
        }
        catch (ArgumentException)
        {
            // A malformed XAML parameter must not hijack the preference.
            return DependencyProperty.UnsetValue;
        }
    }
}

public static class PetDialogChrome
{
    /// <summary>
    /// Assigned from outside; while it is null, Decorate does nothing.
    /// </summary>
    public static Action<Window>? Apply { get; set; }

    public static void Decorate(Window window)
    {
        try
        {
            // Every exception from the delegate is swallowed.
            Apply?.Invoke(window);
        }
        catch
        {
            // The dialog remains usable without chrome decoration.
        }
    }
}

public sealed class InverseBooleanConverter : IValueConverter
{
    /// <summary>
    /// Any value other than a boxed true, null included, gives true.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        => value is not true;

    public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        => value is not true;
}
