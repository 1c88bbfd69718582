// Stand-in for the Revit host's API (RevitAPI.dll): only what the add-in calls, written from its calls.
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB;

/// <summary>A view of the model: its settings and graphic overrides, held as set.</summary>
public class View : Element
{
    private readonly Dictionary<ElementId, OverrideGraphicSettings> _categoryOverrides = new Dictionary<ElementId, OverrideGraphicSettings>();
    private readonly Dictionary<ElementId, OverrideGraphicSettings> _elementOverrides = new Dictionary<ElementId, OverrideGraphicSettings>();
    private readonly HashSet<ElementId> _templateParameterIds = new HashSet<ElementId>();
    private readonly HashSet<ElementId> _nonControlledTemplateParameterIds = new HashSet<ElementId>();
    private ViewDisplayBackground _background = ViewDisplayBackground.CreateSkyColors(new Color(255, 255, 255), new Color(255, 255, 255), new Color(255, 255, 255));
    private ViewDisplayModel _displayModel = new ViewDisplayModel();
    private ViewDisplaySketchyLines _sketchyLines = new ViewDisplaySketchyLines();
    private ViewDisplayDepthCueing _depthCueing = new ViewDisplayDepthCueing();
    private HashSet<ElementId> _isolated;

    protected View(Document document) : base(document) { }

    public bool IsTemplate { get; set; }
    public ViewType ViewType { get; protected set; }
    public ElementId ViewTemplateId { get; set; } = ElementId.InvalidElementId;
    public DisplayStyle DisplayStyle { get; set; } = DisplayStyle.HLR;
    public ViewDetailLevel DetailLevel { get; set; } = ViewDetailLevel.Medium;
    public int Scale { get; set; } = 100;
    public int ShadowIntensity { get; set; } = 50;
    public int SunlightIntensity { get; set; } = 80;
    public BoundingBoxXYZ CropBox { get; set; } = new BoundingBoxXYZ();
    public bool CropBoxActive { get; set; }
    public SketchPlane SketchPlane { get; set; }
    public Level GenLevel { get; internal set; }
    public XYZ ViewDirection { get; internal set; } = XYZ.BasisZ.Negate();
    public XYZ UpDirection { get; internal set; } = XYZ.BasisY;
    public XYZ RightDirection { get; internal set; } = XYZ.BasisX;
    public XYZ Origin { get; internal set; } = XYZ.Zero;
    public SunAndShadowSettings SunAndShadowSettings { get; internal set; }
    public bool CanBePrinted => !IsTemplate;

    public bool AreGraphicsOverridesAllowed() => !IsTemplate || ViewType != ViewType.Schedule;
    public bool CanUseDepthCueing() => ViewType == ViewType.Elevation || ViewType == ViewType.Section || ViewType == ViewType.ThreeD;
    public bool CanViewBeDuplicated(ViewDuplicateOption option) => !IsTemplate;
    public bool IsValidViewTemplate(ElementId templateId) => Document.GetElement(templateId) is View template && template.IsTemplate && template.ViewType == ViewType;
    public bool IsCategoryOverridable(ElementId categoryId) => Category.GetCategory(Document, categoryId) != null;

    public OverrideGraphicSettings GetCategoryOverrides(ElementId categoryId) =>
        _categoryOverrides.TryGetValue(categoryId, out var o) ? new OverrideGraphicSettings(o) : new OverrideGraphicSettings();

    public void SetCategoryOverrides(ElementId categoryId, OverrideGraphicSettings overrideGraphicSettings) =>
        _categoryOverrides[categoryId] = new OverrideGraphicSettings(overrideGraphicSettings);

    public OverrideGraphicSettings GetElementOverrides(ElementId elementId) =>
        _elementOverrides.TryGetValue(elementId, out var o) ? new OverrideGraphicSettings(o) : new OverrideGraphicSettings();

    public void SetElementOverrides(ElementId elementId, OverrideGraphicSettings overrideGraphicSettings) =>
        _elementOverrides[elementId] = new OverrideGraphicSettings(overrideGraphicSettings);

    public ICollection<ElementId> GetTemplateParameterIds() => _templateParameterIds.ToList();
    public ICollection<ElementId> GetNonControlledTemplateParameterIds() => _nonControlledTemplateParameterIds.ToList();

    public ViewDisplayBackground GetBackground() => _background;
    public void SetBackground(ViewDisplayBackground background) => _background = background;
    public ViewDisplayModel GetViewDisplayModel() => _displayModel.Copy();
    public void SetViewDisplayModel(ViewDisplayModel model) => _displayModel = model.Copy();
    public ViewDisplaySketchyLines GetSketchyLines() => _sketchyLines.Copy();
    public void SetSketchyLines(ViewDisplaySketchyLines sketchyLines) => _sketchyLines = sketchyLines.Copy();
    public ViewDisplayDepthCueing GetDepthCueing() => _depthCueing.Copy();
    public void SetDepthCueing(ViewDisplayDepthCueing depthCueing) => _depthCueing = depthCueing.Copy();

    public void IsolateElementsTemporary(ICollection<ElementId> elementIds) => _isolated = new HashSet<ElementId>(elementIds);
    public void DisableTemporaryViewMode(TemporaryViewMode mode) => _isolated = null;
    public void ConvertTemporaryHideIsolateToPermanent() => _isolated = null;

    /// <summary>A copy of this view; its overrides and settings go with it.</summary>
    public ElementId Duplicate(ViewDuplicateOption duplicateOption)
    {
        var copy = (View)MemberwiseClone();
        Document.Register(copy);
        copy.Name = Name + " Copy 1";
        return copy.Id;
    }
}
