/*
 * Settable data holder for a tool's name, description, version and licence flag; the strings start
 * empty, not null.
 */
using System;

namespace Tortabex;

/// <summary>
/// 表示工具的信息模型类
/// 包含工具的基本信息，如名称、描述、版本以及是否已认证
/// </summary>
public class ToolInfo
{
    public string Name { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string Version { get; set; } = string.Empty;
    public bool IsLicensed { get; set; }
}
