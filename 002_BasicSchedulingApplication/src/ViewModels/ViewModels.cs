/*
 * Defines which right-hand panel is shown and which kind of item the inspector shows.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using BasicScheduling.Application.ViewModels;
using BasicScheduling.Domain;

namespace BasicScheduling.Application.ViewModels;

public enum RightPanelMode { WorkQueue, Details, Setup }

public enum InspectorKind
{
    None,
    Task,
    Resource,
    WorkPackage
}
