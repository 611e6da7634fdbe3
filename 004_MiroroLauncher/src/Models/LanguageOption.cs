/*
 * One selectable language. DisplayLabel appends "(missing)" whenever IsInstalled is false, and
 * IsInstalled defaults to true.
 */
namespace Miroro.Launcher.Models;

public sealed class LanguageOption
{
    public string Code { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string BindCode { get; set; } = "";
    public bool IsInstalled { get; set; } = true;
    public string DisplayLabel => IsInstalled ? DisplayName : $"{DisplayName} (missing)";
}
