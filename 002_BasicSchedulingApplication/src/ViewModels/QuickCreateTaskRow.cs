/*
 * Observable name and duration for a quick-create row; duration is text, defaulting to "60".
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace BasicScheduling.Application.ViewModels;

public partial class QuickCreateTaskRow : ObservableObject
{
    [ObservableProperty]
    private string name = string.Empty;

    [ObservableProperty]
    private string durationMinutes = "60";
}
