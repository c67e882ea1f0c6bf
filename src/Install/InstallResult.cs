namespace RuntimeTool.Install;

/// <summary>
/// 单个运行库安装命令的执行结果，不覆盖最终安装检测结果。
/// </summary>
/// <param name="Success">是否应视为安装命令成功，包含 3010/1641 重启成功码并交由检测复核</param>
/// <param name="ExitCode">原始退出码</param>
/// <param name="Message">面向用户的说明，含安装程序退出码</param>
public sealed record InstallResult(bool Success, int ExitCode, string Message);
