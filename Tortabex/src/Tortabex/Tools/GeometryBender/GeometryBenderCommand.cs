/*
 * Opens the Geometry Bender as a single modeless window: a repeat run brings the open window back,
 * otherwise a new window and controller are built, parented to Revit and shown, and closing
 * disposes the controller.
 */
#nullable disable

using System;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;


namespace Tortabex.Tools.GeometryBender;

[Transaction(TransactionMode.Manual)]
public sealed class GeometryBenderCommand : IExternalCommand
{
	/// <summary>
	/// Shared across runs and cleared on close, so only one window exists at a time.
	/// </summary>
	static BenderWindow _window;
	public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
	{
		var uiDoc = data.Application.ActiveUIDocument;
		if ( uiDoc is null )
		{
			message = $"- no active Revit document -";
			return Result.Failed;
		}

		ToolManager.PrepareModelessDispatch();

		if (!ToolManager.ExecuteTool("Geometry Bender", uiDoc, uiDoc.Document,
		(ui, doc) =>
		{
			if (ModelessToolHost.TryResurface(_window)) return;
			var window = new BenderWindow();
			var controller = new BenderController(ui.Application, doc, window);
			_window = window;
			window.Closed += (_, _) =>
			{
				controller.Dispose();
				_window = null;
			};
			ModelessToolHost.OwnByRevit(window);
			window.Show();
			controller.Action("ActivateDocument");
		}))
			return Result.Failed;
		return Result.Succeeded;
	}
}
