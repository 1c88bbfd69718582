// Stand-in for the Revit host's API (RevitAPI.dll): only what the add-in calls, written from its calls.
using System;
using System.Security.Cryptography;
using System.Text;

namespace Autodesk.Revit.DB;

/// <summary>Ids an element keeps across exports: a Guid taken from its unique id.</summary>
public static class ExportUtils
{
    public static Guid GetExportId(Document document, ElementId elementId)
    {
        var element = document.GetElement(elementId) ?? throw new Autodesk.Revit.Exceptions.ArgumentException("The element is not in the document.");
        using var md5 = MD5.Create();
        return new Guid(md5.ComputeHash(Encoding.UTF8.GetBytes(element.UniqueId)));
    }
}
