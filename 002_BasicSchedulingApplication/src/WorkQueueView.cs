/*
 * Enumerations for the work queue: filters, item kinds, triage views, sort orders for unscheduled
 * work, and setup sidebar categories.
 */
using BasicScheduling.Domain;

namespace BasicScheduling.Application;

public enum WorkQueueFilter
{
    /// <summary>
    /// All has no matching item kind, and DataIssues differs in name from ValidationIssue; the
    /// other seven filter names also appear in WorkQueueItemKind.
    /// </summary>
    All,
    Unscheduled,
    Late,
    Blocked,
    NoCapableResource,
    InProgress,
    StaleProgress,
    OnHold,
    DataIssues
}

public enum WorkQueueItemKind
{
    Unscheduled,
    Late,
    Blocked,
    NoCapableResource,
    InProgress,
    StaleProgress,
    OnHold,
    ValidationIssue
}

public enum TriageViewMode
{
    Late,       Blocked, Unscheduled, NoCapableResource
}

public enum UnscheduledSortMode
{
    SchedulingPressure,
    Urgency,
    DueDate,
    Priority,
    Duration,
    WorkPackage
}

/// <summary>
/// Sidebar categories.
/// </summary>
public enum SetupCategory
{
    WorkPackages,
    Resources,
    Teams,
    Tasks,
    Capabilities,
    Calendars,
    ImportExport,
    SharedItems,
    RoutesMethods,
    Materials,
    SalesOrders,
    PurchaseOrders,
    Inventory,
}
