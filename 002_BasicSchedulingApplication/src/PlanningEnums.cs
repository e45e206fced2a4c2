/*
 * Enumerations for planning views: data-table tabs and row filters, the two directions a chain
 * move can run, and the demo workspace kinds.
 */
namespace BasicScheduling.Application;

public enum DataTableTab
{
    Operations,
    Dispatch,
    WorkPackages,
    Resources,
    Capacity,
    Scenarios,
    Optimization,
    Progress,
    Issues,
    History
}

public enum DataTableFilter
{
    All,
    Unscheduled,
    Late,
    InProgress,
    StaleProgress,
    OnHold,
    NoCapableResource
}

public enum ChainMoveMode
{
    ForwardFromStart,
    BackwardFromFinish
}

public enum DemoWorkspaceKind
{
    ProductionScheduling,
    TeamScheduling,
    ProjectScheduling,
    ServiceInstall,
    ReadinessConstraints,
    SharedResources
}
