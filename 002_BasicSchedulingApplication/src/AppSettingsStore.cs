namespace BasicScheduling.Application;

public enum AppTheme
{
    Light,
    Dark
}

public interface IAppSettingsStore
{
    /// <summary>
    /// Nullable return: callers must handle getting no stored path.
    /// </summary>
    string? LoadLastWorkspacePath();
    void SaveLastWorkspacePath(string path);
    AppTheme LoadAppTheme();
    void SaveAppTheme(AppTheme theme);
    TimelinePalette LoadTimelinePalette();
    void SaveTimelinePalette(TimelinePalette palette);
}
