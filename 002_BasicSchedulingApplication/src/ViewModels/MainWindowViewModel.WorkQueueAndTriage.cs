/*
 * Builds the work queue, triage lists, status badges, labels and reasons, and text filters that
 * the main window shows for scheduled tasks. It also walks task dependency graphs up and down and
 * turns free-text validation messages into titled, linked issues. Most builders take a status
 * summary from CreateTaskStatusSummary and a single `now` value. Reusing that one `now` keeps the
 * lateness, staleness and readiness checks for one pass consistent. Task, resource, capability and
 * reference IDs are compared case-insensitively throughout, so IDs that differ only in case are
 * treated as the same entry.
 */
using BasicScheduling.Domain;
using CommunityToolkit.Mvvm.ComponentModel;
using System.Text.RegularExpressions;

namespace BasicScheduling.Application.ViewModels;

public partial class MainWindowViewModel : ObservableObject
{
    /// <summary>
    /// A resource qualifies only if it is active and carries every required tag. A task with no
    /// required tags passes when at least one active resource exists, and fails when none are
    /// active.
    /// </summary>
    private bool HasActiveCapableResource(ScheduledTask task)
    {
        return _workspaceService.CurrentWorkspace.Resources
            .Where(resource => resource.IsActive)
            .Any(resource => task.RequiredCapabilityTags.All(requiredCapabilityTag =>
                resource.CapabilityTags.Contains(requiredCapabilityTag, StringComparer.OrdinalIgnoreCase)));
    }

    /// <summary>
    /// Returns every task reachable through effective predecessor links, in depth-first pre-order.
    /// The start task is excluded even if a cycle leads back to it.
    /// </summary>
    private static IReadOnlyList<string> GetTransitiveUpstreamTaskIds(
        string taskId,
        IReadOnlyDictionary<string, ScheduledTask> tasksById)
    {
        var result = new List<string>();
        // Seeding the set with the start ID stops a cycle from adding the task itself and keeps
        // the recursion from looping forever.
        var visited = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { taskId };
        CollectUpstream(taskId, tasksById, visited, result);
        return result;
    }

    private static void CollectUpstream(
        string taskId,
        IReadOnlyDictionary<string, ScheduledTask> tasksById,
        ISet<string> visited,
        ICollection<string> result)
    {
        // Unknown IDs end the walk quietly. A predecessor ID with no matching task is still listed
        // by the caller's loop but is not expanded further.
        if (!tasksById.TryGetValue(taskId, out var task))
        {
            return;
        }

        foreach (var predecessorTaskId in ScheduleSemantics.GetEffectivePredecessorTaskIds(task, tasksById))
        {
            // visited.Add returns false for an ID already seen, so each task appears once even
            // when diamond-shaped dependencies reach it by several paths.
            if (!visited.Add(predecessorTaskId))
            {
                continue;
            }

            result.Add(predecessorTaskId);
            // Recursion depth grows with the length of the longest dependency chain.
            CollectUpstream(predecessorTaskId, tasksById, visited, result);
        }
    }

    /// <summary>
    /// Mirrors the upstream walk, but predecessor links only point backward, so the successor index
    /// is built first. It is rebuilt from all tasks on every call.
    /// </summary>
    private static IReadOnlyList<string> GetTransitiveDownstreamTaskIds(
        string taskId,
        IReadOnlyDictionary<string, ScheduledTask> tasksById)
    {
        var result = new List<string>();
        var visited = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { taskId };
        var successorsByPredecessor = BuildSuccessorsByPredecessor(tasksById);
        CollectDownstream(taskId, successorsByPredecessor, visited, result);
        return result;
    }

    private static void CollectDownstream(
        string taskId,
        IReadOnlyDictionary<string, IReadOnlyList<string>> successorsByPredecessor,
        ISet<string> visited,
        ICollection<string> result)
    {
        // A task with no successors has no key in the index, so the walk stops here.
        if (!successorsByPredecessor.TryGetValue(taskId, out var successorTaskIds))
        {
            return;
        }

        foreach (var successorTaskId in successorTaskIds)
        {
            if (!visited.Add(successorTaskId))
            {
                continue;
            }

            result.Add(successorTaskId);
            CollectDownstream(successorTaskId, successorsByPredecessor, visited, result);
        }
    }

    /// <summary>
    /// Inverts the predecessor links into predecessor → successors. For example, if B and C both
    /// list A, then A maps to [B, C]. Predecessor IDs that are not in tasksById still become keys,
    /// and Distinct removes repeated links from the same task.
    /// </summary>
    private static IReadOnlyDictionary<string, IReadOnlyList<string>> BuildSuccessorsByPredecessor(
        IReadOnlyDictionary<string, ScheduledTask> tasksById)
    {
        return tasksById.Values
            .SelectMany(task => ScheduleSemantics.GetEffectivePredecessorTaskIds(task, tasksById)
                .Select(predecessorTaskId => (PredecessorTaskId: predecessorTaskId, TaskId: task.TaskId)))
            .GroupBy(item => item.PredecessorTaskId, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(
                group => group.Key,
                group => (IReadOnlyList<string>)group.Select(item => item.TaskId).Distinct(StringComparer.OrdinalIgnoreCase).ToList(),
                StringComparer.OrdinalIgnoreCase);
    }

    private static string FormatDependencySummary(
        string label,
        IReadOnlyCollection<string> taskIds,
        IReadOnlyDictionary<string, ScheduledTask> tasksById)
    {
        // An ID that is missing from tasksById counts toward the total but toward neither bucket.
        // In that case scheduled plus unscheduled can come out below the total.
        var scheduledCount = taskIds.Count(taskId => tasksById.TryGetValue(taskId, out var task) && task.IsScheduled);
        var unscheduledCount = taskIds.Count(taskId => tasksById.TryGetValue(taskId, out var task) && !task.IsScheduled);

        return $"{label}: {taskIds.Count} total, {scheduledCount} scheduled, {unscheduledCount} unscheduled";
    }

    /// <summary>
    /// A null result means no related-work filtering. When the view is active, the filter holds the
    /// matching task IDs plus every resource that either hosts one of them or could run one.
    /// </summary>
    private RelatedWorkViewFilter? BuildRelatedWorkViewFilter(
        IReadOnlyList<ScheduledTask> displayTasks,
        IEnumerable<ScheduleRowModel> resourceRows)
    {
        if (!IsRelatedWorkViewActive)
        {
            return null;
        }

        // A work package ID takes precedence over a task ID, which matches the check in
        // IsTaskInRelatedWorkView.
        var relatedTasks = !string.IsNullOrWhiteSpace(RelatedWorkViewWorkPackageId)
            ? displayTasks.Where(task => string.Equals(task.WorkPackageId, RelatedWorkViewWorkPackageId, StringComparison.OrdinalIgnoreCase)).ToList()
            : displayTasks.Where(task => string.Equals(task.TaskId, RelatedWorkViewTaskId, StringComparison.OrdinalIgnoreCase)).ToList();

        // If the target no longer matches any displayed task, the view switches itself off as a
        // side effect. Later calls then return null at the first check.
        if (relatedTasks.Count == 0)
        {
            DeactivateRelatedWorkView();
            return null;
        }

        var taskIds = relatedTasks.Select(task => task.TaskId).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Only scheduled tasks with an assigned resource contribute their assigned resource here.
        // Unscheduled tasks reach resources only through the capability pass below.
        var resourceIds = relatedTasks
            .Where(task => task.IsScheduled && !string.IsNullOrWhiteSpace(task.AssignedResourceId))
            .Select(task => task.AssignedResourceId!)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        foreach (var row in resourceRows.Where(row => row.IsActive))
        {
            // A task that requires no tags passes CanResourceRowRunTask for every row, so every
            // active row is then included.
            if (relatedTasks.Any(task => CanResourceRowRunTask(row, task)))
            {
                resourceIds.Add(row.ResourceId);
            }
        }

        return new RelatedWorkViewFilter(taskIds, resourceIds);
    }

    private static bool CanResourceRowRunTask(ScheduleRowModel row, ScheduledTask task)
    {
        // All over an empty tag list is true, so tasks with no requirements fit any row.
        return task.RequiredCapabilityTags.All(requiredCapabilityTag =>
            row.CapabilityTags.Contains(requiredCapabilityTag, StringComparer.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Clears every related-view field together, so a stale ID cannot reactivate filtering.
    /// </summary>
    private void DeactivateRelatedWorkView()
    {
        IsRelatedWorkViewActive = false;
        RelatedWorkViewWorkPackageId = null;
        RelatedWorkViewTaskId = null;
        RelatedWorkViewTitle = string.Empty;
    }

    /// <summary>
    /// With the view off, every task passes.
    /// </summary>
    private bool IsTaskInRelatedWorkView(ScheduledTask task)
    {
        if (!IsRelatedWorkViewActive)
        {
            return true;
        }

        return string.IsNullOrWhiteSpace(RelatedWorkViewWorkPackageId)
            ? string.Equals(task.TaskId, RelatedWorkViewTaskId, StringComparison.OrdinalIgnoreCase)
            : string.Equals(task.WorkPackageId, RelatedWorkViewWorkPackageId, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// This is a lazy iterator, so nothing runs until it is enumerated. One task can yield several
    /// items: an unscheduled, blocked, in-progress task with no capable resource produces four. All
    /// validation issues come after every task item.
    /// </summary>
    private IEnumerable<WorkQueueItem> BuildWorkQueueItems(
        IReadOnlyList<ScheduledTask> displayTasks,
        IReadOnlyDictionary<string, ScheduledTask> tasksById,
        IReadOnlyDictionary<string, WorkPackage> workPackagesById,
        IEnumerable<ValidationIssueItem> validationIssues,
        DateTimeOffset now)
    {
        foreach (var task in displayTasks)
        {
            var summary = CreateTaskStatusSummary(task, tasksById, workPackagesById, now);

            if (!task.IsScheduled)
            {
                yield return CreateTaskWorkQueueItem(task, summary, WorkQueueItemKind.Unscheduled, "Unscheduled", "Warning");
            }

            if (summary.IsLate)
            {
                yield return CreateTaskWorkQueueItem(task, summary, WorkQueueItemKind.Late, "Late", "Error");
            }

            if (summary.IsBlocked)
            {
                yield return CreateTaskWorkQueueItem(task, summary, WorkQueueItemKind.Blocked, "Blocked", "Warning");
            }

            if (!summary.HasCapableResource)
            {
                yield return CreateTaskWorkQueueItem(task, summary, WorkQueueItemKind.NoCapableResource, "No capable resource", "Error");
            }

            // In-progress tasks always get an Info item. A second Warning item is added when the
            // last update is missing or older than StaleProgressThreshold.
            if (task.Status == ScheduledTaskStatus.InProgress)
            {
                yield return CreateProgressWorkQueueItem(task, WorkQueueItemKind.InProgress, "In Progress", "Info", $"In progress, {task.ProgressPercent:P0} complete");

                if (IsStaleProgressTask(task, now))
                {
                    yield return CreateProgressWorkQueueItem(
                        task,
                        WorkQueueItemKind.StaleProgress,
                        "Stale Update",
                        "Warning",
                        task.LastProgressUpdate.HasValue
                            ? $"No progress update since {task.LastProgressUpdate.Value:MM/dd HH:mm}"
                            : "No progress update has been recorded");
                }
            }

            if (task.Status == ScheduledTaskStatus.OnHold)
            {
                yield return CreateProgressWorkQueueItem(task, WorkQueueItemKind.OnHold, "On Hold", "Warning", "Task is on hold");
            }
        }

        // Validation issues are not filtered by displayTasks, so they appear even when their task
        // is hidden.
        foreach (var issue in validationIssues)
        {
            yield return CreateValidationWorkQueueItem(issue);
        }
    }

    private static WorkQueueItem CreateTaskWorkQueueItem(
        ScheduledTask task,
        SchedulingTaskStatusSummary summary,
        WorkQueueItemKind kind,
        string label,
        string severity)
    {
        // The kind label is put first, ahead of the summary's own badges, so the card's leading
        // badge names why it is in the queue.
        return new WorkQueueItem
        {
            Kind = kind,
            Title = task.Name,
            Subtitle = task.WorkPackageDisplayName,
            Reason = summary.PrimaryReason,
            RelatedTaskId = task.TaskId,
            RelatedWorkPackageId = string.IsNullOrWhiteSpace(task.WorkPackageId) ? null : task.WorkPackageId,
            Severity = severity,
            Badges = new[] { label }.Concat(summary.Badges).ToList()
        };
    }

    private static WorkQueueItem CreateProgressWorkQueueItem(
        ScheduledTask task,
        WorkQueueItemKind kind,
        string label,
        string severity,
        string reason)
    {
        return new WorkQueueItem
        {
            Kind = kind,
            Title = task.Name,
            Subtitle = task.WorkPackageDisplayName,
            Reason = reason,
            RelatedTaskId = task.TaskId,
            RelatedWorkPackageId = string.IsNullOrWhiteSpace(task.WorkPackageId) ? null : task.WorkPackageId,
            Severity = severity,
            Badges = BuildProgressBadges(task, label)
        };
    }

    /// <summary>
    /// Badges are added only when data exists. For a task at 0% with no source and no update time,
    /// the list is just the label.
    /// </summary>
    private static IReadOnlyList<string> BuildProgressBadges(ScheduledTask task, string label)
    {
        var badges = new List<string> { label };

        if (task.ProgressPercent > 0)
        {
            badges.Add($"{task.ProgressPercent:P0}");
        }

        if (!string.IsNullOrWhiteSpace(task.ProgressSource))
        {
            badges.Add(task.ProgressSource!);
        }

        if (task.LastProgressUpdate.HasValue)
        {
            badges.Add($"Updated {task.LastProgressUpdate.Value:MM/dd HH:mm}");
        }

        return badges;
    }

    /// <summary>
    /// The status is checked again here, so the method also gives false when called for a task that
    /// is not in progress.
    /// </summary>
    private static bool IsStaleProgressTask(ScheduledTask task, DateTimeOffset now)
    {
        if (task.Status != ScheduledTaskStatus.InProgress)
        {
            return false;
        }

        return task.LastProgressUpdate is null || now - task.LastProgressUpdate.Value > StaleProgressThreshold;
    }

    private static WorkQueueItem CreateValidationWorkQueueItem(ValidationIssueItem issue)
    {
        // RelatedReference comes from ExtractValidationReference, for example "Task T1". At most
        // one of the three ID extractions below yields a value, and an "Operation 3" reference
        // yields none.
        var relatedReference = issue.RelatedReference;

        return new WorkQueueItem
        {
            Kind = WorkQueueItemKind.ValidationIssue,
            Title = issue.Title,
            Subtitle = relatedReference ?? "Schedule data",
            Reason = issue.Description,
            RelatedTaskId = ExtractRelatedId(relatedReference, "Task"),
            RelatedResourceId = ExtractRelatedId(relatedReference, "Resource"),
            RelatedWorkPackageId = ExtractRelatedId(relatedReference, "Work Package"),
            Severity = issue.Severity,
            Badges = new[] { issue.Severity, "Data Issue" }
        };
    }

    /// <summary>
    /// This is a plain prefix strip with trimming. For example, "Work Package WP-7" with prefix
    /// "Work Package" gives "WP-7", and null or a non-matching prefix gives null.
    /// </summary>
    private static string? ExtractRelatedId(string? relatedReference, string prefix)
    {
        if (string.IsNullOrWhiteSpace(relatedReference) ||
            !relatedReference.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        return relatedReference[prefix.Length..].Trim();
    }

    /// <summary>
    /// The item matches if any listed field contains the filter, case-insensitively.
    /// </summary>
    private static bool WorkQueueItemMatchesFilter(WorkQueueItem item, string filter)
    {
        return Contains(item.Title, filter) ||
            Contains(item.Subtitle, filter) ||
            Contains(item.Reason, filter) ||
            Contains(item.RelatedTaskId, filter) ||
            Contains(item.RelatedResourceId, filter) ||
            Contains(item.RelatedWorkPackageId, filter) ||
            item.Badges.Any(badge => Contains(badge, filter));
    }

    private static bool OperationGridRowMatchesFilter(OperationGridRow row, string filter)
    {
        return Contains(row.TaskId, filter) ||
            Contains(row.WorkPackageId, filter) ||
            Contains(row.WorkPackage, filter) ||
            Contains(row.TaskCode, filter) ||
            Contains(row.Name, filter) ||
            Contains(row.Status, filter) ||
            Contains(row.ResourceId, filter) ||
            Contains(row.Resource, filter) ||
            Contains(row.PreferredResources, filter) ||
            Contains(row.Reason, filter);
    }

    /// <summary>
    /// Priority sets the base, at ten points per level, and due-date urgency adds the most.
    /// Example: priority 3, due in 50 hours, ready, unblocked and capable gives 30 + 350 + 80 + 80
    /// + 50 = 590. A blocked task loses the +80 and takes −120, which is a 200-point swing.
    /// </summary>
    private static int CalculatePressureScore(
        ScheduledTask task,
        bool isPastDue,
        bool isReady,
        bool isBlocked,
        bool hasCapableResource,
        DateTimeOffset? dueDate,
        DateTimeOffset now)
    {
        var score = task.Priority * 10;

        if (isPastDue)
        {
            // Past due outranks every time bucket, and past-due tasks skip the hours computation.
            score += 1000;
        }
        else if (dueDate.HasValue)
        {
            var hours = (dueDate.Value - now).TotalHours;
            // Buckets are checked top-down. For example, 30 hours falls into the ≤72 bucket for
            // 350, and anything beyond 168 hours (one week) gets 60.
            score += hours switch
            {
                <= 24 => 600,
                <= 72 => 350,
                <= 168 => 175,
                _ => 60
            };
        }

        if (isReady)
        {
            score += 80;
        }

        if (!isBlocked)
        {
            score += 80;
        }

        if (hasCapableResource)
        {
            score += 50;
        }
        else
        {
            score -= 250;
        }

        if (isBlocked)
        {
            score -= 120;
        }

        return score;
    }

    private static IReadOnlyList<string> BuildStatusBadges(
        ScheduledTask task,
        DateTimeOffset? readyAfter,
        bool isReady,
        string? blockerName,
        bool hasCapableResource,
        bool isLate,
        bool isPastDue)
    {
        // The first three badges are always present. Optional badges follow in a fixed order: due
        // date, lateness, readiness time, block state, and resource.
        var badges = new List<string>
        {
            $"P{task.Priority}",
            task.OperationNumber > 0 ? $"Step {task.OperationNumber}" : "Standalone",
            $"{task.DurationMinutes} min"
        };

        if (task.DueDate.HasValue)
        {
            badges.Add($"Due {task.DueDate:MM/dd HH:mm}");
        }

        // "Late" takes precedence over "Past Due", so a task gets only one of the two.
        if (isLate)
        {
            badges.Add("Late");
        }
        else if (isPastDue)
        {
            badges.Add("Past Due");
        }

        if (!isReady && readyAfter.HasValue)
        {
            badges.Add($"Ready {readyAfter:MM/dd HH:mm}");
        }

        // Blocked and Ready exclude each other here. A non-blocked task that is not ready gets
        // neither badge.
        if (blockerName is not null)
        {
            badges.Add("Blocked");
        }
        else if (isReady)
        {
            badges.Add("Ready");
        }

        if (!hasCapableResource)
        {
            badges.Add("No Resource");
        }

        return badges;
    }

    /// <summary>
    /// Checks run in priority order and the first true one wins. Late beats Scheduled, so a
    /// scheduled task past its due date reads "Late", and Scheduled hides every later condition.
    /// </summary>
    private static string BuildStatusLabel(
        bool isScheduled,
        bool isLate,
        bool isPastDue,
        bool isBlocked,
        bool isReady,
        bool hasCapableResource)
    {
        if (isLate)
        {
            return "Late";
        }

        if (isScheduled)
        {
            return "Scheduled";
        }

        if (isPastDue)
        {
            return "Past Due";
        }

        if (isBlocked)
        {
            return "Blocked";
        }

        if (!isReady)
        {
            return "Not Ready";
        }

        if (!hasCapableResource)
        {
            return "No Resource";
        }

        return "Ready";
    }

    /// <summary>
    /// The precedence follows BuildStatusLabel's. Here, though, a blocker name beats a readiness
    /// time, and the due-date presence only changes the final wording for tasks that are ready.
    /// </summary>
    private static string BuildPrimaryReason(
        bool isScheduled,
        bool isLate,
        bool isPastDue,
        bool isReady,
        DateTimeOffset? readyAfter,
        string? blockerName,
        bool hasCapableResource,
        DateTimeOffset? dueDate)
    {
        if (isLate)
        {
            return "Scheduled after due date";
        }

        if (isScheduled)
        {
            return "Scheduled";
        }

        if (isPastDue)
        {
            return "Past due";
        }

        if (blockerName is not null)
        {
            return $"Blocked by {blockerName}";
        }

        if (!isReady && readyAfter.HasValue)
        {
            return $"Not ready until {readyAfter:MM/dd HH:mm}";
        }

        if (!hasCapableResource)
        {
            return "No active capable resource";
        }

        if (dueDate.HasValue)
        {
            return "Ready to schedule";
        }

        return "Ready, no due date";
    }

    /// <summary>
    /// A task matches on name, codes, ID, work package display name or any required capability tag.
    /// </summary>
    private static bool TaskMatchesFilter(ScheduledTask task, string filter)
    {
        return Contains(task.Name, filter) ||
            Contains(task.TaskCode, filter) ||
            Contains(task.SetupCode, filter) ||
            Contains(task.TaskId, filter) ||
            Contains(task.WorkPackageDisplayName, filter) ||
            task.RequiredCapabilityTags.Any(tag => Contains(tag, filter));
    }

    private static bool RowMatchesFilter(ScheduleRowModel row, string filter)
    {
        return Contains(row.ResourceName, filter) ||
            Contains(row.TeamName, filter) ||
            Contains(row.ResourceId, filter) ||
            row.CapabilityTags.Any(tag => Contains(tag, filter));
    }

    /// <summary>
    /// Null or blank values never match. An empty filter matches any non-blank value, because
    /// Contains with an empty string is true.
    /// </summary>
    private static bool Contains(string? value, string filter)
    {
        return !string.IsNullOrWhiteSpace(value) && value.Contains(filter, StringComparison.OrdinalIgnoreCase);
    }

    private static ValidationIssueItem CreateValidationIssueItem(ValidationMessage message)
    {
        // A blank severity falls back to "Warning", and that value feeds both the item and the
        // title fallback.
        var severity = string.IsNullOrWhiteSpace(message.Severity) ? "Warning" : message.Severity;
        var relatedReference = ExtractValidationReference(message.Message);

        return new ValidationIssueItem
        {
            Severity = severity,
            Title = InferValidationTitle(message.Message, severity),
            Description = message.Message,
            RelatedReference = relatedReference
        };
    }

    /// <summary>
    /// Keywords are tested as case-insensitive substrings, and the first hit wins. For example,
    /// "Task 'A' overlaps resource 'R'" becomes "Scheduling overlap", not a task or resource issue.
    /// Reordering these checks changes the titles.
    /// </summary>
    private static string InferValidationTitle(string message, string severity)
    {
        if (Contains(message, "overlap"))
        {
            return "Scheduling overlap";
        }

        if (Contains(message, "unknown"))
        {
            return "Missing reference";
        }

        if (Contains(message, "outside resource") || Contains(message, "working hours"))
        {
            return "Outside working time";
        }

        if (Contains(message, "blocked"))
        {
            return "Blocked operation";
        }

        if (Contains(message, "late"))
        {
            return "Late operation";
        }

        if (Contains(message, "frozen zone"))
        {
            return "Frozen zone constraint";
        }

        if (Contains(message, "capable resource") || Contains(message, "capability"))
        {
            return "Capability mismatch";
        }

        if (Contains(message, "predecessor"))
        {
            return "Dependency issue";
        }

        if (Contains(message, "due date"))
        {
            return "Due date issue";
        }

        if (Contains(message, "resource"))
        {
            return "Resource issue";
        }

        if (Contains(message, "WorkPackage"))
        {
            return "Work Package issue";
        }

        if (Contains(message, "task"))
        {
            return "Task issue";
        }

        // This is reached only when no keyword matched. Severity values other than "Error" and
        // "Info" become "Warning".
        return severity switch
        {
            "Error" => "Critical issue",
            "Info" => "Scheduling note",
            _ => "Warning"
        };
    }

    /// <summary>
    /// Patterns are tried in this order, and the first match wins, with case ignored. For example,
    /// "Task 'T1' on resource 'R2'" gives "Task T1". The output prefixes are the ones
    /// ExtractRelatedId later strips.
    /// </summary>
    private static string? ExtractValidationReference(string message)
    {
        var workPackageMatch = Regex.Match(message, @"WorkPackage '([^']+)'", RegexOptions.IgnoreCase);
        if (workPackageMatch.Success)
        {
            return $"Work Package {workPackageMatch.Groups[1].Value}";
        }

        var taskMatch = Regex.Match(message, @"Task '([^']+)'", RegexOptions.IgnoreCase);
        if (taskMatch.Success)
        {
            return $"Task {taskMatch.Groups[1].Value}";
        }

        var resourceMatch = Regex.Match(message, @"resource '([^']+)'", RegexOptions.IgnoreCase);
        if (resourceMatch.Success)
        {
            return $"Resource {resourceMatch.Groups[1].Value}";
        }

        // The step pattern needs digits only, so "Operation 12" gives "Operation 12". No link ID
        // is extracted from this reference.
        var stepMatch = Regex.Match(message, @"Operation\s+(\d+)", RegexOptions.IgnoreCase);
        if (stepMatch.Success)
        {
            return $"Operation {stepMatch.Groups[1].Value}";
        }

        return null;
    }

    /// <summary>
    /// tasksById comes from all workspace tasks, not only the displayed ones, so predecessors
    /// hidden by filters still affect each summary. The time is taken once when enumeration starts.
    /// </summary>
    private IEnumerable<TaskTriageItem> BuildTriageItems(
        IReadOnlyList<ScheduledTask> displayTasks,
        IReadOnlyDictionary<string, WorkPackage> workPackagesById)
    {
        var activeResources = _workspaceService.CurrentWorkspace.Resources.Where(resource => resource.IsActive).ToList();
        var tasksById = ScheduleSemantics.BuildTasksById(_workspaceService.CurrentWorkspace.Tasks);
        var now = DateTimeOffset.Now;

        foreach (var task in displayTasks)
        {
            var summary = CreateTaskStatusSummary(task, tasksById, workPackagesById, now);

            // Only one triage view is built per pass. Any other mode value yields no items.
            TaskTriageItem? item = SelectedTriageView switch
            {
                TriageViewMode.Late => BuildLateTriageItem(task, summary),
                TriageViewMode.Blocked => BuildBlockedTriageItem(task, summary),
                TriageViewMode.Unscheduled => BuildUnscheduledTriageItem(task, summary),
                TriageViewMode.NoCapableResource => BuildNoCapableResourceTriageItem(task, summary, activeResources),
                _ => null
            };

            if (item is not null)
            {
                yield return item;
            }
        }
    }

    private static TaskTriageItem? BuildLateTriageItem(
        ScheduledTask task,
        SchedulingTaskStatusSummary summary)
    {
        if (!summary.IsLate)
        {
            return null;
        }

        // Lateness is rounded up to whole minutes and clamped at zero. For example, ending at
        // 10:30:20 against a 10:00 due time gives 30.33, which rounds up to "Late by 31 min". The
        // value is 0 if either date is missing.
        var lateMinutes = task.DueDate.HasValue && task.ScheduledEnd.HasValue
            ? Math.Max(0, (int)Math.Ceiling((task.ScheduledEnd.Value - task.DueDate.Value).TotalMinutes))
            : 0;

        return CreateTriageItem(task, $"Late by {lateMinutes} min");
    }

    private static TaskTriageItem? BuildBlockedTriageItem(
        ScheduledTask task,
        SchedulingTaskStatusSummary summary)
    {
        return summary.IsBlocked ? CreateTriageItem(task, summary.PrimaryReason) : null;
    }

    private static TaskTriageItem? BuildUnscheduledTriageItem(
        ScheduledTask task,
        SchedulingTaskStatusSummary summary)
    {
        if (task.IsScheduled)
        {
            return null;
        }

        return CreateTriageItem(task, summary.PrimaryReason);
    }

    private static TaskTriageItem? BuildNoCapableResourceTriageItem(
        ScheduledTask task,
        SchedulingTaskStatusSummary summary,
        IReadOnlyList<Resource> activeResources)
    {
        // A task counts as capable only if the summary says so and the active resources read here
        // also include one holding every required tag. Either check failing is enough to list the
        // task.
        var hasAnyCapableResource = summary.HasCapableResource && activeResources.Any(resource =>
            task.RequiredCapabilityTags.All(requiredCapabilityTag =>
                resource.CapabilityTags.Contains(requiredCapabilityTag, StringComparer.OrdinalIgnoreCase)));

        return hasAnyCapableResource ? null : CreateTriageItem(task, "No active capable resource");
    }
}
