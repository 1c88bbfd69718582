// Stand-in for the Revit host's UI API (RevitAPIUI.dll): only what the add-in calls, written from its calls.
using System.Collections.Generic;

namespace Autodesk.Revit.UI;

/// <summary>A ribbon panel: holds the buttons added to it.</summary>
public class RibbonPanel
{
    private readonly List<RibbonItem> _items = new List<RibbonItem>();

    internal RibbonPanel(string name)
    {
        Name = name;
        Title = name;
    }

    public string Name { get; set; }
    public string Title { get; set; }
    public bool Visible { get; set; } = true;
    public bool Enabled { get; set; } = true;

    public RibbonItem AddItem(RibbonItemData itemData)
    {
        if (_items.Exists(i => i.Name == itemData.Name))
            throw new Autodesk.Revit.Exceptions.ArgumentException("An item with this name already exists in the panel.");
        RibbonItem item = itemData is PushButtonData push ? new PushButton(push) : new RibbonItem(itemData);
        _items.Add(item);
        return item;
    }

    public IList<RibbonItem> GetItems() => new List<RibbonItem>(_items);
}
