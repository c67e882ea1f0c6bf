/*
 * Holds fixed product identity strings; IsOffline is always false, so Tag, DisplayName and
 * WindowTitle always use the online label.
 */
namespace RuntimeTool.Infrastructure;

public static class Edition
{
    public const string ProductName = "九狸游戏运行库修复工具";

    public const string Version = "2.0.0";

    public static bool IsOffline => false;

    public static string Tag => IsOffline ? "离线版" : "在线版";

    public static string DisplayName => $"{ProductName}（{Tag}）";
    public static string WindowTitle => $"{ProductName} - {Tag}";
}
