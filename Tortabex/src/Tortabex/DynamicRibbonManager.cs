/*
 * Fills a Revit ribbon panel with one push button per tool in ToolManager.LoadedTools, skipping
 * reserved command names. The panel is held in static state: Initialize and CreateRibbonButtons
 * both store it and then call RefreshRibbon, which returns at once while no panel is set. Each
 * button takes its text and tooltips from the tool and gets a 32x32 icon drawn at runtime.
 * CreateCommandType builds, through IL emission, an IExternalCommand type that forwards Execute to
 * a stored tool.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Windows.Media.Imaging;
using System.Windows.Media;
using Autodesk.Revit.UI;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using System.Windows;

namespace Tortabex;

public static class DynamicRibbonManager
{
    /// <summary>
    /// Null until Initialize or CreateRibbonButtons runs; RefreshRibbon does nothing while it is
    /// null.
    /// </summary>
    private static RibbonPanel? _targetPanel;
    /// <summary>
    /// Names of tools whose buttons were added in the current refresh; emptied at the start of
    /// every refresh.
    /// </summary>
    private static readonly List<string> _createdButtons = [];
    public static void Initialize(RibbonPanel panel)
    {
        _targetPanel = panel;
        CreateRibbonButtons(panel);
    }

    public static void RefreshRibbon()
    {
        if (_targetPanel == null) return;

        // Any failure outside the per-tool block, such as reading LoadedTools, ends the refresh
        // silently.
        try
        {
            // 获取所有已加载的工具
            var tools = ToolManager.LoadedTools;

            // 首先清空已创建按钮的记录
            ClearExistingButtons();

            // 为每个工具创建按钮
            foreach (var tool in tools)
            {
                // Each tool has its own try, so one failing tool is skipped and the loop goes on
                // with the rest.
                try
                {
                    // 跳过保留的工具按钮名称
                    if (IsToolButtonExists(tool.ToolName))
                        continue;

                    // 创建按钮数据
                    var buttonData = new PushButtonData(
                        Constants.ButtonDataPrefix + tool.ToolName.Replace(Constants.InvalidVarChar, Constants.Underscore) + Constants.ButtonDataInfix + Guid.NewGuid().ToString(Constants.GuidFormat).Substring(0, 8),
                        tool.ToolName.Replace(Constants.InvalidVarChar, Constants.EmptyString),
                        typeof(Application).Assembly.Location,
                        typeof(Application).FullName
                    );
                    // The internal name joins the prefix, the tool name with InvalidVarChar turned
                    // into Underscore, the infix and the first 8 characters of a new Guid, so each
                    // refresh gives a new name. The visible text drops InvalidVarChar instead, and
                    // the command named is Application from this assembly.
                    buttonData.ToolTip = tool.Description;
                    buttonData.LongDescription = Constants.LongDescriptionPrefix + tool.Version + Constants.LongDescriptionSeparator + tool.Description;

                    // If the cast to PushButton gives null, no icon is set and the name is not
                    // recorded.
                    var button = _targetPanel.AddItem(buttonData) as PushButton;
                    if (button != null)
                    {
                        button.LargeImage = CreateToolIcon(tool.ToolName);
                        _createdButtons.Add(tool.ToolName);
                    }
                }
                catch (Exception ex)
                {
                }
            }
        }
        catch (Exception ex)
        {
        }
    }

    /// <summary>
    /// Only the in-memory name list is emptied; buttons already placed on the panel stay as they
    /// are.
    /// </summary>
    private static void ClearExistingButtons()
    {
        try
        {
            _createdButtons.Clear();
        }
        catch (Exception ex)
        {
        }
    }

    public static void CreateRibbonButtons(RibbonPanel panel)
    {
        _targetPanel = panel;
        RefreshRibbon();
    }

    /// <summary>
    /// Emits, in a run-only dynamic assembly named after the tool, a public IExternalCommand class
    /// with Manual transaction mode. It has a private IRevitTool field set by a one-argument
    /// constructor, and an Execute that passes the active UIDocument and its Document to that tool.
    /// </summary>
    private static Type CreateCommandType(IRevitTool tool)
    {
        AssemblyBuilder assemblyBuilder = AssemblyBuilder.DefineDynamicAssembly(
            new AssemblyName(Constants.CommandNamespacePrefix + tool.ToolName.Replace(Constants.InvalidVarChar, Constants.Underscore)), AssemblyBuilderAccess.Run);
        var moduleBuilder = assemblyBuilder.DefineDynamicModule(Constants.ModuleName);

        var typeBuilder = moduleBuilder.DefineType(
            Constants.CommandNamespacePrefix + tool.ToolName.Replace(Constants.InvalidVarChar, Constants.Underscore), 
            TypeAttributes.Public, 
            typeof(object), 
            [typeof(IExternalCommand)]
        );

        // 添加Transaction特性
        var transactionAttr = new CustomAttributeBuilder(
            typeof(TransactionAttribute).GetConstructor([typeof(TransactionMode)]),
            [TransactionMode.Manual]
        );
        typeBuilder.SetCustomAttribute(transactionAttr);

        // 保存工具实例的字段
        var toolField = typeBuilder.DefineField(Constants.ToolFieldName, typeof(IRevitTool), FieldAttributes.Private);

        // 生成Execute方法
        var methodBuilder = typeBuilder.DefineMethod(
            "Execute", 
            MethodAttributes.Public | MethodAttributes.Virtual, 
            typeof(Result), 
            [typeof(ExternalCommandData), typeof(string).MakeByRefType(), typeof(ElementSet)]
        );

        var ilGenerator = methodBuilder.GetILGenerator();

        // 实现方法内容
        ilGenerator.Emit(OpCodes.Ldarg_0);
        ilGenerator.Emit(OpCodes.Ldfld, toolField);
        ilGenerator.Emit(OpCodes.Ldarg_1);
        ilGenerator.Emit(OpCodes.Callvirt, typeof(ExternalCommandData).GetProperty(Constants.ApplicationPropertyName).GetGetMethod());
        ilGenerator.Emit(OpCodes.Callvirt, typeof(UIApplication).GetProperty(Constants.ActiveUiDocumentPropertyName).GetGetMethod());
        // Stack trace: the field load gives [tool], and the two getters turn the next value into
        // the UIDocument, giving [tool, uidoc]. Dup gives [tool, uidoc, uidoc], and the Document
        // getter then leaves [tool, uidoc, doc] for IRevitTool.Execute.
        ilGenerator.Emit(OpCodes.Dup);
        ilGenerator.Emit(OpCodes.Callvirt, typeof(UIDocument).GetProperty(Constants.DocumentPropertyName).GetGetMethod());
        ilGenerator.Emit(OpCodes.Callvirt, typeof(IRevitTool).GetMethod("Execute"));

        // IRevitTool.Execute returns void, so the stack is empty here and the command always
        // returns enum value 0; the message and element arguments are never read.
        ilGenerator.Emit(OpCodes.Ldc_I4_0);
        ilGenerator.Emit(OpCodes.Ret);
        // 生成构造函数
        var constructorBuilder = typeBuilder.DefineConstructor(
            MethodAttributes.Public, 
            CallingConventions.Standard, 
            [typeof(IRevitTool)]
        );

        var ctorIL = constructorBuilder.GetILGenerator();
        // The base object constructor runs first; then the tool argument is stored for Execute to
        // read.
        ctorIL.Emit(OpCodes.Ldarg_0);
        ctorIL.Emit(OpCodes.Call, typeof(object).GetConstructor(Type.EmptyTypes));
        ctorIL.Emit(OpCodes.Ldarg_0);
        ctorIL.Emit(OpCodes.Ldarg_1);
        ctorIL.Emit(OpCodes.Stfld, toolField);
        ctorIL.Emit(OpCodes.Ret);

        return typeBuilder.CreateType();
    }

    // 添加按钮存在检查方法
    private static bool IsToolButtonExists(string toolName)
    {
        // 检查是否是保留的工具按钮
        var reservedTools = new[] { Constants.ReloadTools, Constants.UpdateTools, Constants.OpenPluginsFolder, Constants.ToolSettings };
        // This is an ordinal, case-insensitive match against the four reserved names, so a tool
        // whose name differs from one of them only in letter case is still skipped.
        return reservedTools.Contains(toolName, StringComparer.OrdinalIgnoreCase);
    }

    // 添加图标生成的辅助方法
    private static BitmapSource CreateToolIcon(string toolName)
    {
        // 使用DrawingVisual API创建矢量图标
        var drawingVisual = new DrawingVisual();
        using (var drawingContext = drawingVisual.RenderOpen())
        {
            // 背景色
            Brush backgroundColor = Brushes.LightBlue;
            Brush borderColor = Brushes.DarkBlue;

            // The mechanical keyword is tested first, so a name containing both keywords gets
            // green; names with neither keep blue.
            if (toolName.ToLower().Contains(Constants.MechanicalKeyword))
            {
                backgroundColor = Brushes.LightGreen;
                borderColor = Brushes.DarkGreen;
            }
            else if (toolName.ToLower().Contains(Constants.ArchitecturalKeyword))
            {
                backgroundColor = Brushes.LightCoral;
                borderColor = Brushes.DarkRed;
            }

            // 绘制背景矩形
            drawingContext.DrawRectangle(backgroundColor, null,
                new System.Windows.Rect(0, 0, 32, 32));

            // 绘制工具图标
            var pen = new Pen(borderColor, 2);

            // 绘制中心圆
            drawingContext.DrawEllipse(null, pen,
                new System.Windows.Point(16, 16), 8, 8);

            // 绘制工具齿轮效果
            for (int i = 0; i < 6; i++)
            {
                // Six spokes at 60-degree steps run from radius 4 to radius 8 around (16,16). For
                // example, for i = 1 the line runs from about (18, 19.46) to (20, 22.93).
                double angle = (i * Math.PI) / 3;
                double x1 = 16 + 4 * Math.Cos(angle);
                double y1 = 16 + 4 * Math.Sin(angle);
                double x2 = 16 + 8 * Math.Cos(angle);
                double y2 = 16 + 8 * Math.Sin(angle);

                drawingContext.DrawLine(pen,
                    new System.Windows.Point(x1, y1),
                    new System.Windows.Point(x2, y2));
            }
        }

        // 转换为BitmapSource
        var renderTargetBitmap = new RenderTargetBitmap(
            32, 32, 96, 96, PixelFormats.Pbgra32);
        // At 96 DPI each drawing unit maps to one pixel, so the 32-unit drawing fills the 32x32
        // bitmap exactly.
        renderTargetBitmap.Render(drawingVisual);

        return renderTargetBitmap;
    }
}
