/*
 * Declares what an application settings store must load and save: the last workspace path, a light
 * or dark theme and a timeline palette. It also defines the palette, whose five colour strings
 * raise change notifications through toolkit-generated properties, and which offers preset
 * instances.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace BasicScheduling.Application;

public enum AppTheme
{
    Light,
    Dark
}

public interface IAppSettingsStore
{
    /// <summary>
    /// The result is nullable, so callers must handle the case where no workspace path is returned.
    /// </summary>
    string? LoadLastWorkspacePath();
    void SaveLastWorkspacePath(string path);
    AppTheme LoadAppTheme();
    void SaveAppTheme(AppTheme theme);
    TimelinePalette LoadTimelinePalette();
    void SaveTimelinePalette(TimelinePalette palette);
}

/// <summary>
/// Colours the board draws with; a change to any of them is announced so it can be saved.
/// </summary>
public sealed partial class TimelinePalette : ObservableObject
{
    /// <summary>
    /// The toolkit generates a public ScheduledBarColor property from this field that raises
    /// PropertyChanged on change; the same holds for the four fields below.
    /// </summary>
    [ObservableProperty]
    private string scheduledBarColor = "#7FB3D5";

    [ObservableProperty]
    private string lateBarColor = "#E6A0A0";

    [ObservableProperty]
    private string selectedBarColor = "#F4D03F";

    [ObservableProperty]
    private string gridLineColor = "#D5DBE1";

    [ObservableProperty]
    private string nonWorkingTimeColor = "#F2F4F6";

    /// <summary>
    /// Copies all five colour strings into a new instance, so later edits to the copy leave this
    /// palette and its listeners untouched.
    /// </summary>
    public TimelinePalette Clone() => new()
    {
        ScheduledBarColor = ScheduledBarColor, LateBarColor = LateBarColor, SelectedBarColor = SelectedBarColor, GridLineColor = GridLineColor, NonWorkingTimeColor = NonWorkingTimeColor
    };

    /// <summary>
    /// Soft is simply the field defaults above.
    /// </summary>
    public static TimelinePalette Soft() => new();

    public static TimelinePalette HighContrast() => new()
    {
        ScheduledBarColor = "#0057B8", LateBarColor = "#C00000", SelectedBarColor = "#FFD700", GridLineColor = "#000000", NonWorkingTimeColor = "#BFBFBF"
    };

    public static TimelinePalette Muted() => new()
    {
        ScheduledBarColor = "#8E9AAF", LateBarColor = "#B5838D", SelectedBarColor = "#CBC0D3", GridLineColor = "#DEE2E6", NonWorkingTimeColor = "#F1F3F5"
    };

    public static TimelinePalette ColorblindSafer() => new()
    {
        ScheduledBarColor = "#0072B2", LateBarColor = "#D55E00", SelectedBarColor = "#F0E442", GridLineColor = "#CCCCCC", NonWorkingTimeColor = "#EEEEEE"
    };
}
