namespace Jalronor.Sdk.Desktop.Updates;

/// <summary>The release channel the desktop updates itself on.</summary>
public enum DesktopUpdateChannel
{
    Stable,
    Beta,
}
