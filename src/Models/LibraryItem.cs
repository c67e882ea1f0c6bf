namespace RuntimeTool.Models;

/// <summary>
/// One catalogue entry from config.xml, with its detected and install state.
/// </summary>
public sealed class LibraryItem
{
    public string Id { get; init; } = "";
    public string Name { get; init; } = "";
    public string Description { get; init; } = "";
    public string SizeText { get; init; } = "";
    public string Url { get; init; } = "";
    public string Md5 { get; init; } = "";
    public bool Recommend { get; init; }
    public string Depend { get; init; } = "";
    public string SilentArgs { get; init; } = "";
    public string UninstallName { get; init; } = "";
    public string DotNetVersion { get; init; } = "";
    public IReadOnlyList<string> Guids { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> Clsids { get; init; } = Array.Empty<string>();

    public InstallState State { get; set; }
    public string Message { get; set; } = "";
    public double Progress { get; set; }
    public bool IsChecked { get; set; }

    /// <summary>
    /// Last segment of Url's path without the query string, e.g. "vc.exe" for
    /// "http://host/a/vc.exe?x=1". Depend, the package folders and mirrors.txt are keyed on it.
    /// </summary>
    public string FileName
    {
        get
        {
            var path = Url.Split('?', '#')[0];
            return path[(path.LastIndexOf('/') + 1)..];
        }
    }
}
