/*
 * Status values from detection through download and installation to result.
 */
namespace RuntimeTool.Models;

public enum InstallState
{
    Unknown,
    NotInstalled,
    Installed,
    Waiting,
    Downloading,
    Downloaded,
    Installing,
    Succeeded,
    Failed
}
