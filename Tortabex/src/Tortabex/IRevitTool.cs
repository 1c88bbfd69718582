// 定义Revit工具接口，所有动态加载的工具必须实现此接口
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace Tortabex;

public interface IRevitTool
{
    // 工具名称，用于Ribbon按钮显示
    string ToolName { get; }

    // 工具描述，用于Ribbon按钮的ToolTip
    string Description { get; }

    // 工具版本，用于Ribbon按钮的LongDescription
    string Version { get; }

    // 是否已认证
    bool IsLicensed { get; }

    /// <summary>
    /// Called with the active UIDocument and its Document; the emitted command takes both from one
    /// ActiveUIDocument value.
    /// </summary>
    void Execute(UIDocument uidoc, Document doc);
}
