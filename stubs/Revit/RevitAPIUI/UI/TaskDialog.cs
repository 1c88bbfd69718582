// Stand-in for the Revit host's UI API (RevitAPIUI.dll): only what the add-in calls, written from its calls.
using System.Collections.Generic;

namespace Autodesk.Revit.UI;

/// <summary>
/// A host message box. There is no user here: each dialog shown is recorded in <see cref="Shown"/>
/// and answered with its default button (or Cancel/Close when it has none).
/// </summary>
public class TaskDialog
{
    public TaskDialog(string title) { Title = title; }

    /// <summary>The dialogs shown so far: title and main text.</summary>
    public static IList<(string Title, string Text)> Shown { get; } = new List<(string, string)>();

    public string Title { get; }
    public string MainInstruction { get; set; }
    public string MainContent { get; set; }
    public string ExpandedContent { get; set; }
    public string FooterText { get; set; }
    public TaskDialogIcon MainIcon { get; set; }
    public TaskDialogCommonButtons CommonButtons { get; set; } = TaskDialogCommonButtons.Close;
    public TaskDialogResult DefaultButton { get; set; } = TaskDialogResult.None;

    public TaskDialogResult Show()
    {
        Shown.Add((Title, MainInstruction + (string.IsNullOrEmpty(MainContent) ? "" : "\n" + MainContent)));
        if (DefaultButton != TaskDialogResult.None) return DefaultButton;
        return Unanswered(CommonButtons);
    }

    public static TaskDialogResult Show(string title, string mainInstruction) =>
        new TaskDialog(title) { MainInstruction = mainInstruction }.Show();

    public static TaskDialogResult Show(string title, string mainInstruction, TaskDialogCommonButtons buttons) =>
        new TaskDialog(title) { MainInstruction = mainInstruction, CommonButtons = buttons }.Show();

    public static TaskDialogResult Show(string title, string mainInstruction, TaskDialogCommonButtons buttons, TaskDialogResult defaultButton) =>
        new TaskDialog(title) { MainInstruction = mainInstruction, CommonButtons = buttons, DefaultButton = defaultButton }.Show();

    private static TaskDialogResult Unanswered(TaskDialogCommonButtons buttons)
    {
        if ((buttons & TaskDialogCommonButtons.Cancel) != 0) return TaskDialogResult.Cancel;
        if ((buttons & TaskDialogCommonButtons.No) != 0) return TaskDialogResult.No;
        if ((buttons & TaskDialogCommonButtons.Close) != 0) return TaskDialogResult.Close;
        return TaskDialogResult.Ok;
    }
}
