/*
 * Stores a scheduling workspace in a SQLite file and reads it back. Load and Save each first run
 * EnsureDatabase, which creates any missing tables and adds columns that older files lack, and
 * then open a connection of their own. Load fills a new ScheduleWorkspace through one lazy reader
 * per table, while Save deletes and rewrites every table inside a single transaction. Values
 * round-trip as text: dates use the "O" format and are parsed back with DateTimeOffset.Parse,
 * enums are stored by name, flags as 1 or 0, lists as JSON, and the view-state selections as
 * pipe-joined strings. Older layouts (a Jobs table and the JobId and MaterialReadyDate task
 * columns) are still read through fallbacks.
 */
using System.Text.Json;
using BasicScheduling.Application;
using BasicScheduling.Domain;
using Microsoft.Data.Sqlite;

namespace BasicScheduling.Infrastructure;

/// <summary>
/// Holds no fields, and every helper is static, so each Load or Save call opens its own connections
/// and disposes them before it returns.
/// </summary>
public sealed class SqliteWorkspaceRepository : IWorkspaceRepository
{
    /// <summary>
    /// Because EnsureDatabase runs first, loading a path with no file behind it creates a file with
    /// the full schema and returns a workspace whose lists are empty and whose view state is a new
    /// default ScheduleViewState.
    /// </summary>
    public ScheduleWorkspace Load(string path)
    {
        EnsureDatabase(path);

        using var connection = CreateConnection(path);
        connection.Open();

        var workspace = new ScheduleWorkspace();
        // Each Read method is an iterator, so its query runs only while AddRange enumerates it,
        // and its reader is disposed before the next table is read. Only one reader is open on the
        // connection at any time.
        workspace.WorkPackages.AddRange(ReadWorkPackages(connection));
        workspace.Teams.AddRange(ReadTeams(connection));
        workspace.Resources.AddRange(ReadResources(connection));
        workspace.SharedItems.AddRange(ReadSharedItems(connection));
        workspace.Tasks.AddRange(ReadTasks(connection));
        workspace.ChangeHistory.AddRange(ReadChangeHistory(connection));
        // The stored view state replaces the default wholesale. When the ViewState table has no
        // row, the default object is used.
        workspace.ViewState = ReadViewState(connection);
        return workspace;
    }

    /// <summary>
    /// Requires nothing from the caller beyond a usable path. The schema is created or upgraded
    /// first, and then the whole workspace is written inside one transaction that is committed at
    /// the end.
    /// </summary>
    public void Save(string path, ScheduleWorkspace workspace)
    {
        EnsureDatabase(path);

        using var connection = CreateConnection(path);
        connection.Open();
        // The check runs before the transaction starts. A DELETE on a Jobs table that does not
        // exist would throw, and that would roll back the entire save.
        var hasLegacyJobs = TableExists(connection, "Jobs");
        // If an exception escapes before Commit, disposing the transaction rolls it back, and the
        // file keeps whatever it held before the call.
        using var transaction = connection.BeginTransaction();

        // Save is a full replace. All seven tables are cleared and refilled, and a legacy Jobs
        // table is emptied, inside one transaction, so if any insert throws before Commit, the
        // rollback on dispose leaves the previous contents intact. A row removed from the
        // workspace disappears from the file only because of these deletes.
        ExecuteNonQuery(connection, transaction, "DELETE FROM WorkPackages;");
        ExecuteNonQuery(connection, transaction, "DELETE FROM Teams;");
        ExecuteNonQuery(connection, transaction, "DELETE FROM Resources;");
        ExecuteNonQuery(connection, transaction, "DELETE FROM SharedItems;");
        ExecuteNonQuery(connection, transaction, "DELETE FROM Tasks;");
        ExecuteNonQuery(connection, transaction, "DELETE FROM ChangeHistory;");
        ExecuteNonQuery(connection, transaction, "DELETE FROM ViewState;");
        if (hasLegacyJobs)
        {
            ExecuteNonQuery(connection, transaction, "DELETE FROM Jobs;");
        }

        // Each row gets its own command with named parameters. WorkPackageId is the primary key,
        // so two packages that share an id make the second insert throw, and the whole save rolls
        // back.
        foreach (var workPackage in workspace.WorkPackages)
        {
            using var command = connection.CreateCommand();
            // Microsoft.Data.Sqlite refuses to run a command on a connection that has a pending
            // transaction unless that transaction is set on the command, so every command inside
            // Save sets it.
            command.Transaction = transaction;
            command.CommandText =
                """
                INSERT INTO WorkPackages(WorkPackageId, Name, ExternalSourceSystem, ExternalRecordId, ExternalDisplayCode, ReleaseDate, ReadyAfter, DueDate, Priority, Color, Notes)
                VALUES($id, $name, $externalSourceSystem, $externalRecordId, $externalDisplayCode, $releaseDate, $readyAfter, $dueDate, $priority, $color, $notes);
                """;
            command.Parameters.AddWithValue("$id", workPackage.WorkPackageId);
            command.Parameters.AddWithValue("$name", workPackage.Name);
            // The cast to object? lets the ?? operator fall back to DBNull.Value, so a null
            // property is written as SQL NULL and is read back as null.
            command.Parameters.AddWithValue("$externalSourceSystem", (object?)workPackage.ExternalSourceSystem ?? DBNull.Value);
            command.Parameters.AddWithValue("$externalRecordId", (object?)workPackage.ExternalRecordId ?? DBNull.Value);
            command.Parameters.AddWithValue("$externalDisplayCode", (object?)workPackage.ExternalDisplayCode ?? DBNull.Value);
            // The round-trip "O" format keeps the offset and the full fraction of a second, so
            // DateTimeOffset.Parse on Load gives back the same instant and the same offset.
            command.Parameters.AddWithValue("$releaseDate", (object?)workPackage.ReleaseDate?.ToString("O") ?? DBNull.Value);
            command.Parameters.AddWithValue("$readyAfter", (object?)workPackage.ReadyAfter?.ToString("O") ?? DBNull.Value);
            command.Parameters.AddWithValue("$dueDate", (object?)workPackage.DueDate?.ToString("O") ?? DBNull.Value);
            command.Parameters.AddWithValue("$priority", workPackage.Priority);
            command.Parameters.AddWithValue("$color", workPackage.Color);
            command.Parameters.AddWithValue("$notes", workPackage.Notes);
            command.ExecuteNonQuery();
        }

        foreach (var team in workspace.Teams)
        {
            using var command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText =
                """
                INSERT INTO Teams(TeamId, Name, Color, Notes)
                VALUES($id, $name, $color, $notes);
                """;
            command.Parameters.AddWithValue("$id", team.TeamId);
            command.Parameters.AddWithValue("$name", team.Name);
            command.Parameters.AddWithValue("$color", team.Color);
            command.Parameters.AddWithValue("$notes", team.Notes);
            command.ExecuteNonQuery();
        }

        foreach (var resource in workspace.Resources)
        {
            using var command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText =
                """
                INSERT INTO Resources(ResourceId, Name, Type, TeamId, Color, IsActive, WorkdayStartHour, WorkdayEndHour, WeeklyScheduleJson, DateExceptionsJson, CapabilityTagsJson, Notes)
                VALUES($id, $name, $type, $teamId, $color, $isActive, $workdayStartHour, $workdayEndHour, $weeklyScheduleJson, $dateExceptionsJson, $capabilityTagsJson, $notes);
                """;
            command.Parameters.AddWithValue("$id", resource.ResourceId);
            command.Parameters.AddWithValue("$name", resource.Name);
            // Enums are stored by member name and read back with Enum.Parse. Renaming an enum
            // member therefore makes rows written under the old name throw during Load.
            command.Parameters.AddWithValue("$type", resource.Type.ToString());
            command.Parameters.AddWithValue("$teamId", (object?)resource.TeamId ?? DBNull.Value);
            command.Parameters.AddWithValue("$color", resource.Color);
            // Stored as 1 or 0. The readers treat only 1 as true.
            command.Parameters.AddWithValue("$isActive", resource.IsActive ? 1 : 0);
            command.Parameters.AddWithValue("$workdayStartHour", resource.WorkdayStartHour);
            command.Parameters.AddWithValue("$workdayEndHour", resource.WorkdayEndHour);
            // Whatever the two Get... methods return is serialized as JSON text, and ReadResources
            // deserializes it as lists of ResourceDailySchedule and ResourceDateException. The
            // JSON shape must therefore stay compatible with those element types.
            command.Parameters.AddWithValue("$weeklyScheduleJson", JsonSerializer.Serialize(resource.GetOrderedWeeklySchedule()));
            command.Parameters.AddWithValue("$dateExceptionsJson", JsonSerializer.Serialize(resource.GetOrderedDateExceptions()));
            command.Parameters.AddWithValue("$capabilityTagsJson", JsonSerializer.Serialize(resource.CapabilityTags));
            command.Parameters.AddWithValue("$notes", resource.Notes);
            command.ExecuteNonQuery();
        }

        foreach (var sharedItem in workspace.SharedItems)
        {
            using var command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText =
                """
                INSERT INTO SharedItems(SharedItemId, Name, Type, ItemCode, Capacity, Color, IsActive, CapabilityTagsJson, Notes)
                VALUES($id, $name, $type, $itemCode, $capacity, $color, $isActive, $capabilityTagsJson, $notes);
                """;
            command.Parameters.AddWithValue("$id", sharedItem.SharedItemId);
            command.Parameters.AddWithValue("$name", sharedItem.Name);
            command.Parameters.AddWithValue("$type", sharedItem.Type.ToString());
            command.Parameters.AddWithValue("$itemCode", (object?)sharedItem.ItemCode ?? DBNull.Value);
            // Capacity goes into a REAL column, and ReadSharedItems reads it back with GetDecimal.
            command.Parameters.AddWithValue("$capacity", sharedItem.Capacity);
            command.Parameters.AddWithValue("$color", sharedItem.Color);
            command.Parameters.AddWithValue("$isActive", sharedItem.IsActive ? 1 : 0);
            command.Parameters.AddWithValue("$capabilityTagsJson", JsonSerializer.Serialize(sharedItem.CapabilityTags));
            command.Parameters.AddWithValue("$notes", sharedItem.Notes);
            command.ExecuteNonQuery();
        }

        // Thirty columns are bound here by name, so the order of the parameters does not matter.
        // ReadTasks, however, reads by position, so a new column means changing this INSERT, the
        // CREATE TABLE, a TryAddColumn call, and the SELECT list and ordinals in ReadTasks
        // together.
        foreach (var scheduledTask in workspace.Tasks)
        {
            using var command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText =
                """
                INSERT INTO Tasks(TaskId, WorkPackageId, OperationNumber, Name, TaskCode, SetupCode, Description, DurationMinutes, ScheduledStart, ScheduledEnd, AssignedResourceId, ReadyAfter, Status, PlannedQuantity, CompletedQuantity, CompletedMinutes, ActualStart, ActualEnd, LastProgressUpdate, ProgressSource, IsPinned, Priority, Color, DueDate, Sequence, PredecessorTaskIdsJson, RequiredCapabilityTagsJson, PreferredResourceIdsJson, OperationRequirementsJson, Notes)
                VALUES($id, $workPackageId, $operationNumber, $name, $taskCode, $setupCode, $description, $durationMinutes, $scheduledStart, $scheduledEnd, $assignedResourceId, $readyAfter, $status, $plannedQuantity, $completedQuantity, $completedMinutes, $actualStart, $actualEnd, $lastProgressUpdate, $progressSource, $isPinned, $priority, $color, $dueDate, $sequence, $predecessorTaskIdsJson, $requiredCapabilityTagsJson, $preferredResourceIdsJson, $operationRequirementsJson, $notes);
                """;
            command.Parameters.AddWithValue("$id", scheduledTask.TaskId);
            command.Parameters.AddWithValue("$workPackageId", (object?)scheduledTask.WorkPackageId ?? DBNull.Value);
            command.Parameters.AddWithValue("$operationNumber", scheduledTask.OperationNumber);
            command.Parameters.AddWithValue("$name", scheduledTask.Name);
            command.Parameters.AddWithValue("$taskCode", (object?)scheduledTask.TaskCode ?? DBNull.Value);
            command.Parameters.AddWithValue("$setupCode", (object?)scheduledTask.SetupCode ?? DBNull.Value);
            command.Parameters.AddWithValue("$description", scheduledTask.Description);
            command.Parameters.AddWithValue("$durationMinutes", scheduledTask.DurationMinutes);
            command.Parameters.AddWithValue("$scheduledStart", (object?)scheduledTask.ScheduledStart?.ToString("O") ?? DBNull.Value);
            command.Parameters.AddWithValue("$scheduledEnd", (object?)scheduledTask.ScheduledEnd?.ToString("O") ?? DBNull.Value);
            command.Parameters.AddWithValue("$assignedResourceId", (object?)scheduledTask.AssignedResourceId ?? DBNull.Value);
            command.Parameters.AddWithValue("$readyAfter", (object?)scheduledTask.ReadyAfter?.ToString("O") ?? DBNull.Value);
            command.Parameters.AddWithValue("$status", scheduledTask.Status.ToString());
            // The quantities are read back through GetDouble and Convert.ToDecimal, so on the
            // round trip each value passes through a double, and digits beyond double precision
            // are not kept.
            command.Parameters.AddWithValue("$plannedQuantity", (object?)scheduledTask.PlannedQuantity ?? DBNull.Value);
            command.Parameters.AddWithValue("$completedQuantity", scheduledTask.CompletedQuantity);
            command.Parameters.AddWithValue("$completedMinutes", scheduledTask.CompletedMinutes);
            command.Parameters.AddWithValue("$actualStart", (object?)scheduledTask.ActualStart?.ToString("O") ?? DBNull.Value);
            command.Parameters.AddWithValue("$actualEnd", (object?)scheduledTask.ActualEnd?.ToString("O") ?? DBNull.Value);
            command.Parameters.AddWithValue("$lastProgressUpdate", (object?)scheduledTask.LastProgressUpdate?.ToString("O") ?? DBNull.Value);
            command.Parameters.AddWithValue("$progressSource", (object?)scheduledTask.ProgressSource ?? DBNull.Value);
            command.Parameters.AddWithValue("$isPinned", scheduledTask.IsPinned ? 1 : 0);
            command.Parameters.AddWithValue("$priority", scheduledTask.Priority);
            command.Parameters.AddWithValue("$color", scheduledTask.Color);
            command.Parameters.AddWithValue("$dueDate", (object?)scheduledTask.DueDate?.ToString("O") ?? DBNull.Value);
            command.Parameters.AddWithValue("$sequence", scheduledTask.Sequence);
            // JsonSerializer.Serialize always returns a string, so after a save these JSON columns
            // hold text rather than SQL NULL. An empty list is stored as "[]".
            command.Parameters.AddWithValue("$predecessorTaskIdsJson", JsonSerializer.Serialize(scheduledTask.PredecessorTaskIds));
            command.Parameters.AddWithValue("$requiredCapabilityTagsJson", JsonSerializer.Serialize(scheduledTask.RequiredCapabilityTags));
            command.Parameters.AddWithValue("$preferredResourceIdsJson", JsonSerializer.Serialize(scheduledTask.PreferredResourceIds));
            command.Parameters.AddWithValue("$operationRequirementsJson", JsonSerializer.Serialize(scheduledTask.OperationRequirements));
            command.Parameters.AddWithValue("$notes", scheduledTask.Notes);
            command.ExecuteNonQuery();
        }

        // Entries are inserted in list order, but ReadChangeHistory sorts them by Timestamp in
        // descending order. A load therefore always returns the newest entry first, whatever order
        // the list had when it was saved.
        foreach (var entry in workspace.ChangeHistory)
        {
            using var command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText =
                """
                INSERT INTO ChangeHistory(ChangeId, Timestamp, Action, Summary, Source, TaskId, ResourceId, WorkPackageId, Details)
                VALUES($changeId, $timestamp, $action, $summary, $source, $taskId, $resourceId, $workPackageId, $details);
                """;
            command.Parameters.AddWithValue("$changeId", entry.ChangeId);
            // The timestamp is the sort key for that ORDER BY. The sort compares the "O" text,
            // which matches time order only when the entries share the same offset.
            command.Parameters.AddWithValue("$timestamp", entry.Timestamp.ToString("O"));
            command.Parameters.AddWithValue("$action", entry.Action);
            command.Parameters.AddWithValue("$summary", entry.Summary);
            command.Parameters.AddWithValue("$source", entry.Source);
            command.Parameters.AddWithValue("$taskId", (object?)entry.TaskId ?? DBNull.Value);
            command.Parameters.AddWithValue("$resourceId", (object?)entry.ResourceId ?? DBNull.Value);
            command.Parameters.AddWithValue("$workPackageId", (object?)entry.WorkPackageId ?? DBNull.Value);
            command.Parameters.AddWithValue("$details", entry.Details);
            command.ExecuteNonQuery();
        }

        // Exactly one view-state row is written. Id is left out, so SQLite assigns the rowid, and
        // because the DELETE above emptied the table, that rowid is 1, which passes CHECK (Id =
        // 1). A second insert in the same save would fail that check.
        using (var command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            command.CommandText =
                """
                INSERT INTO ViewState(ZoomLevel, VisibleStart, VisibleEnd, FrozenUntil, GroupByTeam, Filters, SelectedTaskIds, SelectedResourceIds)
                VALUES($zoomLevel, $visibleStart, $visibleEnd, $frozenUntil, $groupByTeam, $filters, $selectedTaskIds, $selectedResourceIds);
                """;
            command.Parameters.AddWithValue("$zoomLevel", workspace.ViewState.ZoomLevel.ToString());
            command.Parameters.AddWithValue("$visibleStart", workspace.ViewState.VisibleStart.ToString("O"));
            command.Parameters.AddWithValue("$visibleEnd", workspace.ViewState.VisibleEnd.ToString("O"));
            command.Parameters.AddWithValue("$frozenUntil", (object?)workspace.ViewState.FrozenUntil?.ToString("O") ?? DBNull.Value);
            command.Parameters.AddWithValue("$groupByTeam", workspace.ViewState.GroupByTeam ? 1 : 0);
            // Filters is a NOT NULL column, so a null value is stored as an empty string, and it
            // loads back as an empty string rather than null.
            command.Parameters.AddWithValue("$filters", workspace.ViewState.Filters ?? string.Empty);
            // For example, ["a", "b"] is stored as "a|b", and an empty list as "", which
            // SplitPipeList turns back into an empty list. An id that itself contains '|' would
            // come back as two ids.
            command.Parameters.AddWithValue("$selectedTaskIds", string.Join('|', workspace.ViewState.SelectedTaskIds));
            command.Parameters.AddWithValue("$selectedResourceIds", string.Join('|', workspace.ViewState.SelectedResourceIds));
            command.ExecuteNonQuery();
        }

        // Nothing written above is visible to other connections until this commit succeeds.
        transaction.Commit();
    }

    /// <summary>
    /// The builder escapes the path into a valid connection string. The default open mode creates
    /// the file if it does not exist, which is how EnsureDatabase brings a new database into being.
    /// </summary>
    private static SqliteConnection CreateConnection(string path)
    {
        var builder = new SqliteConnectionStringBuilder
        {
            DataSource = path,
        };

        return new SqliteConnection(builder.ToString());
    }

    private static void EnsureDatabase(string path)
    {
        // GetDirectoryName returns an empty string for a bare file name and null for a root path.
        // CreateDirectory throws on an empty string, so both fall back to the application base
        // directory, which already exists.
        Directory.CreateDirectory(Path.GetDirectoryName(path) is { Length: > 0 } directory ? directory : AppContext.BaseDirectory);

        // This connection is separate from the caller's and uses no transaction, so each CREATE or
        // ALTER below takes effect on its own, before Load or Save opens its connection.
        using var connection = CreateConnection(path);
        connection.Open();

        // CREATE TABLE IF NOT EXISTS leaves an existing table untouched, so a file made by an
        // older layout keeps its old column set. The TryAddColumn calls that follow bring such
        // tables up to date. On a new file every column already exists, and each of those calls
        // ends in a swallowed duplicate-column error.
        ExecuteNonQuery(
            connection,
            null,
            """
            CREATE TABLE IF NOT EXISTS WorkPackages(
                WorkPackageId TEXT PRIMARY KEY,
                Name TEXT NOT NULL,
                ExternalSourceSystem TEXT NULL,
                ExternalRecordId TEXT NULL,
                ExternalDisplayCode TEXT NULL,
                ReleaseDate TEXT NULL,
                ReadyAfter TEXT NULL,
                DueDate TEXT NULL,
                Priority INTEGER NOT NULL DEFAULT 0,
                Color TEXT NOT NULL DEFAULT '#355C7D',
                Notes TEXT NOT NULL DEFAULT ''
            );
            """);

        TryAddColumn(connection, "WorkPackages", "ExternalSourceSystem", "TEXT NULL");
        TryAddColumn(connection, "WorkPackages", "ExternalRecordId", "TEXT NULL");
        TryAddColumn(connection, "WorkPackages", "ExternalDisplayCode", "TEXT NULL");
        TryAddColumn(connection, "WorkPackages", "ReadyAfter", "TEXT NULL");

        ExecuteNonQuery(
            connection,
            null,
            """
            CREATE TABLE IF NOT EXISTS Teams(
                TeamId TEXT PRIMARY KEY,
                Name TEXT NOT NULL,
                Color TEXT NOT NULL,
                Notes TEXT NOT NULL
            );
            """);

        ExecuteNonQuery(
            connection,
            null,
            """
            CREATE TABLE IF NOT EXISTS Resources(
                ResourceId TEXT PRIMARY KEY,
                Name TEXT NOT NULL,
                Type TEXT NOT NULL,
                TeamId TEXT NULL,
                Color TEXT NOT NULL,
                IsActive INTEGER NOT NULL,
                WorkdayStartHour INTEGER NOT NULL DEFAULT 8,
                WorkdayEndHour INTEGER NOT NULL DEFAULT 17,
                WeeklyScheduleJson TEXT NULL,
                DateExceptionsJson TEXT NULL,
                CapabilityTagsJson TEXT NULL,
                Notes TEXT NOT NULL
            );
            """);

        // SQLite only lets ADD COLUMN create a NOT NULL column when a non-null default is given.
        // Existing rows take those defaults, for example a start hour of 8 and an end hour of 17.
        TryAddColumn(connection, "Resources", "WorkdayStartHour", "INTEGER NOT NULL DEFAULT 8");
        TryAddColumn(connection, "Resources", "WorkdayEndHour", "INTEGER NOT NULL DEFAULT 17");
        TryAddColumn(connection, "Resources", "WeeklyScheduleJson", "TEXT NULL");
        TryAddColumn(connection, "Resources", "DateExceptionsJson", "TEXT NULL");
        TryAddColumn(connection, "Resources", "CapabilityTagsJson", "TEXT NULL");

        ExecuteNonQuery(
            connection,
            null,
            """
            CREATE TABLE IF NOT EXISTS SharedItems(
                SharedItemId TEXT PRIMARY KEY,
                Name TEXT NOT NULL,
                Type TEXT NOT NULL,
                ItemCode TEXT NULL,
                Capacity REAL NOT NULL DEFAULT 1,
                Color TEXT NOT NULL DEFAULT '#8A6F47',
                IsActive INTEGER NOT NULL DEFAULT 1,
                CapabilityTagsJson TEXT NULL,
                Notes TEXT NOT NULL DEFAULT ''
            );
            """);

        ExecuteNonQuery(
            connection,
            null,
            """
            CREATE TABLE IF NOT EXISTS Tasks(
                TaskId TEXT PRIMARY KEY,
                WorkPackageId TEXT NULL,
                OperationNumber INTEGER NOT NULL DEFAULT 0,
                Name TEXT NOT NULL,
                TaskCode TEXT NULL,
                SetupCode TEXT NULL,
                Description TEXT NOT NULL,
                DurationMinutes INTEGER NOT NULL,
                ScheduledStart TEXT NULL,
                ScheduledEnd TEXT NULL,
                AssignedResourceId TEXT NULL,
                ReadyAfter TEXT NULL,
                Status TEXT NOT NULL,
                PlannedQuantity REAL NULL,
                CompletedQuantity REAL NOT NULL DEFAULT 0,
                CompletedMinutes INTEGER NOT NULL DEFAULT 0,
                ActualStart TEXT NULL,
                ActualEnd TEXT NULL,
                LastProgressUpdate TEXT NULL,
                ProgressSource TEXT NULL,
                IsPinned INTEGER NOT NULL DEFAULT 0,
                Priority INTEGER NOT NULL,
                Color TEXT NOT NULL,
                DueDate TEXT NULL,
                Sequence INTEGER NOT NULL,
                PredecessorTaskIdsJson TEXT NULL,
                RequiredCapabilityTagsJson TEXT NULL,
                PreferredResourceIdsJson TEXT NULL,
                OperationRequirementsJson TEXT NULL,
                Notes TEXT NOT NULL
            );
            """);

        // The older JobId and MaterialReadyDate columns are never dropped. ReadTasks merges them
        // into WorkPackageId and ReadyAfter when they are present.
        TryAddColumn(connection, "Tasks", "WorkPackageId", "TEXT NULL");
        TryAddColumn(connection, "Tasks", "OperationNumber", "INTEGER NOT NULL DEFAULT 0");
        TryAddColumn(connection, "Tasks", "SetupCode", "TEXT NULL");
        TryAddColumn(connection, "Tasks", "ReadyAfter", "TEXT NULL");
        TryAddColumn(connection, "Tasks", "PlannedQuantity", "REAL NULL");
        TryAddColumn(connection, "Tasks", "CompletedQuantity", "REAL NOT NULL DEFAULT 0");
        TryAddColumn(connection, "Tasks", "CompletedMinutes", "INTEGER NOT NULL DEFAULT 0");
        TryAddColumn(connection, "Tasks", "ActualStart", "TEXT NULL");
        TryAddColumn(connection, "Tasks", "ActualEnd", "TEXT NULL");
        TryAddColumn(connection, "Tasks", "LastProgressUpdate", "TEXT NULL");
        TryAddColumn(connection, "Tasks", "ProgressSource", "TEXT NULL");
        TryAddColumn(connection, "Tasks", "IsPinned", "INTEGER NOT NULL DEFAULT 0");
        TryAddColumn(connection, "Tasks", "PredecessorTaskIdsJson", "TEXT NULL");
        TryAddColumn(connection, "Tasks", "RequiredCapabilityTagsJson", "TEXT NULL");
        TryAddColumn(connection, "Tasks", "PreferredResourceIdsJson", "TEXT NULL");
        TryAddColumn(connection, "Tasks", "OperationRequirementsJson", "TEXT NULL");

        ExecuteNonQuery(
            connection,
            null,
            """
            CREATE TABLE IF NOT EXISTS ChangeHistory(
                ChangeId TEXT PRIMARY KEY,
                Timestamp TEXT NOT NULL,
                Action TEXT NOT NULL,
                Summary TEXT NOT NULL,
                Source TEXT NOT NULL,
                TaskId TEXT NULL,
                ResourceId TEXT NULL,
                WorkPackageId TEXT NULL,
                Details TEXT NOT NULL DEFAULT ''
            );
            """);

        // CHECK (Id = 1) on the INTEGER PRIMARY KEY limits this table to a single row.
        ExecuteNonQuery(
            connection,
            null,
            """
            CREATE TABLE IF NOT EXISTS ViewState(
                Id INTEGER PRIMARY KEY CHECK (Id = 1),
                ZoomLevel TEXT NOT NULL,
                VisibleStart TEXT NOT NULL,
                VisibleEnd TEXT NOT NULL,
                FrozenUntil TEXT NULL,
                GroupByTeam INTEGER NOT NULL,
                Filters TEXT NOT NULL,
                SelectedTaskIds TEXT NOT NULL,
                SelectedResourceIds TEXT NOT NULL
            );
            """);

        TryAddColumn(connection, "ViewState", "FrozenUntil", "TEXT NULL");
    }

    /// <summary>
    /// The transaction is null for the schema statements and set during Save, where it has to be,
    /// as noted on the inserts.
    /// </summary>
    private static void ExecuteNonQuery(SqliteConnection connection, SqliteTransaction? transaction, string sql)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = sql;
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// ToList runs the query to the end and disposes its reader before TableExists issues another
    /// command on the same connection.
    /// </summary>
    private static IEnumerable<WorkPackage> ReadWorkPackages(SqliteConnection connection)
    {
        var currentWorkPackages = ReadCurrentWorkPackages(connection).ToList();
        // The legacy Jobs table is read only when WorkPackages is empty. Save empties Jobs, so
        // once a workspace is saved its work packages alone count, even when there are none.
        if (currentWorkPackages.Count == 0 && TableExists(connection, "Jobs"))
        {
            // Legacy rows map JobId to WorkPackageId, JobCode to ExternalDisplayCode and
            // MaterialReadyDate to ReadyAfter. ExternalSourceSystem and ExternalRecordId are left
            // unset. Keeping JobId as the id lets task rows loaded from JobId still point at these
            // packages.
            return ReadLegacyJobsAsWorkPackages(connection).ToList();
        }

        return currentWorkPackages;
    }

    private static IEnumerable<WorkPackage> ReadCurrentWorkPackages(SqliteConnection connection)
    {
        // This is an iterator, so the command and reader are created when enumeration begins and
        // disposed when it ends or is abandoned.
        using var command = connection.CreateCommand();
        command.CommandText =
            """
            SELECT WorkPackageId, Name, ExternalSourceSystem, ExternalRecordId, ExternalDisplayCode, ReleaseDate, ReadyAfter, DueDate, Priority, Color, Notes
            FROM WorkPackages;
            """;
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            // The ordinals follow the SELECT list above. Nullable columns are checked with
            // IsDBNull first, while non-null columns are read directly and throw if a NULL
            // appears.
            yield return new WorkPackage
            {
                WorkPackageId = reader.GetString(0),
                Name = reader.GetString(1),
                ExternalSourceSystem = reader.IsDBNull(2) ? null : reader.GetString(2),
                ExternalRecordId = reader.IsDBNull(3) ? null : reader.GetString(3),
                ExternalDisplayCode = reader.IsDBNull(4) ? null : reader.GetString(4),
                ReleaseDate = reader.IsDBNull(5) ? null : DateTimeOffset.Parse(reader.GetString(5)),
                ReadyAfter = reader.IsDBNull(6) ? null : DateTimeOffset.Parse(reader.GetString(6)),
                DueDate = reader.IsDBNull(7) ? null : DateTimeOffset.Parse(reader.GetString(7)),
                Priority = reader.GetInt32(8),
                Color = reader.GetString(9),
                Notes = reader.GetString(10),
            };
        }
    }

    private static IEnumerable<WorkPackage> ReadLegacyJobsAsWorkPackages(SqliteConnection connection)
    {
        using var command = connection.CreateCommand();
        command.CommandText =
            """
            SELECT JobId, Name, JobCode, ReleaseDate, MaterialReadyDate, DueDate, Priority, Color, Notes
            FROM Jobs;
            """;
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            // The ordinals follow the Jobs SELECT list, not the WorkPackages one. For example,
            // ordinal 4 here is MaterialReadyDate, which fills ReadyAfter.
            yield return new WorkPackage
            {
                WorkPackageId = reader.GetString(0),
                Name = reader.GetString(1),
                ExternalDisplayCode = reader.IsDBNull(2) ? null : reader.GetString(2),
                ReleaseDate = reader.IsDBNull(3) ? null : DateTimeOffset.Parse(reader.GetString(3)),
                ReadyAfter = reader.IsDBNull(4) ? null : DateTimeOffset.Parse(reader.GetString(4)),
                DueDate = reader.IsDBNull(5) ? null : DateTimeOffset.Parse(reader.GetString(5)),
                Priority = reader.GetInt32(6),
                Color = reader.GetString(7),
                Notes = reader.GetString(8),
            };
        }
    }

    private static IEnumerable<Team> ReadTeams(SqliteConnection connection)
    {
        using var command = connection.CreateCommand();
        command.CommandText =
            """
            SELECT TeamId, Name, Color, Notes
            FROM Teams;
            """;
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            yield return new Team
            {
                TeamId = reader.GetString(0),
                Name = reader.GetString(1),
                Color = reader.GetString(2),
                Notes = reader.GetString(3),
            };
        }
    }

    private static IEnumerable<Resource> ReadResources(SqliteConnection connection)
    {
        using var command = connection.CreateCommand();
        command.CommandText =
            """
            SELECT ResourceId, Name, Type, TeamId, Color, IsActive, WorkdayStartHour, WorkdayEndHour, WeeklyScheduleJson, DateExceptionsJson, CapabilityTagsJson, Notes
            FROM Resources;
            """;
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            // The hours are read before the JSON because they feed the fallback weekly schedule
            // below.
            var workdayStartHour = reader.GetInt32(6);
            var workdayEndHour = reader.GetInt32(7);
            // A NULL column, as in rows that existed before TryAddColumn added it, or the JSON
            // text "null", both yield a uniform schedule built from the workday hours.
            var weeklySchedule = reader.IsDBNull(8)
                ? Resource.CreateUniformWeeklySchedule(workdayStartHour, workdayEndHour)
                : JsonSerializer.Deserialize<List<ResourceDailySchedule>>(reader.GetString(8))
                  ?? Resource.CreateUniformWeeklySchedule(workdayStartHour, workdayEndHour);
            // A missing or "null" value gives an empty list, so DateExceptions is never null after
            // a load.
            var dateExceptions = reader.IsDBNull(9)
                ? new List<ResourceDateException>()
                : JsonSerializer.Deserialize<List<ResourceDateException>>(reader.GetString(9))
                  ?? new List<ResourceDateException>();
            // Capability tags get the same fallback to an empty list.
            var capabilityTags = reader.IsDBNull(10)
                ? []
                : JsonSerializer.Deserialize<List<string>>(reader.GetString(10))
                  ?? [];
            yield return new Resource
            {
                ResourceId = reader.GetString(0),
                Name = reader.GetString(1),
                Type = Enum.Parse<ResourceType>(reader.GetString(2)),
                TeamId = reader.IsDBNull(3) ? null : reader.GetString(3),
                Color = reader.GetString(4),
                IsActive = reader.GetInt32(5) == 1,
                WorkdayStartHour = workdayStartHour,
                WorkdayEndHour = workdayEndHour,
                WeeklySchedule = weeklySchedule,
                DateExceptions = dateExceptions,
                CapabilityTags = capabilityTags,
                Notes = reader.GetString(11),
            };
        }
    }

    /// <summary>
    /// Mirrors the SharedItems insert. The tags use the same fallback to an empty list as in
    /// ReadResources.
    /// </summary>
    private static IEnumerable<SharedItem> ReadSharedItems(SqliteConnection connection)
    {
        using var command = connection.CreateCommand();
        command.CommandText =
            """
            SELECT SharedItemId, Name, Type, ItemCode, Capacity, Color, IsActive, CapabilityTagsJson, Notes
            FROM SharedItems;
            """;
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            var capabilityTags = reader.IsDBNull(7)
                ? []
                : JsonSerializer.Deserialize<List<string>>(reader.GetString(7))
                  ?? [];
            yield return new SharedItem
            {
                SharedItemId = reader.GetString(0),
                Name = reader.GetString(1),
                Type = Enum.Parse<SharedItemType>(reader.GetString(2)),
                ItemCode = reader.IsDBNull(3) ? null : reader.GetString(3),
                Capacity = reader.GetDecimal(4),
                Color = reader.GetString(5),
                IsActive = reader.GetInt32(6) == 1,
                CapabilityTags = capabilityTags,
                Notes = reader.GetString(8),
            };
        }
    }

    /// <summary>
    /// Reads tasks from both the current layout and older files that still carry JobId or
    /// MaterialReadyDate columns.
    /// </summary>
    private static IEnumerable<ScheduledTask> ReadTasks(SqliteConnection connection)
    {
        // Each HasColumn check runs once, when enumeration starts. COALESCE prefers the new column
        // and falls back to the old one. For example, a row with WorkPackageId NULL and JobId "J1"
        // loads with WorkPackageId "J1".
        var workPackageIdColumn = HasColumn(connection, "Tasks", "JobId") ? "COALESCE(WorkPackageId, JobId)" : "WorkPackageId";
        var readyAfterColumn = HasColumn(connection, "Tasks", "MaterialReadyDate") ? "COALESCE(ReadyAfter, MaterialReadyDate)" : "ReadyAfter";

        using var command = connection.CreateCommand();
        // Only the two fixed expressions chosen above are spliced into the SQL. They sit at
        // ordinals 1 and 11, which the mapping below reads as WorkPackageId and ReadyAfter.
        command.CommandText =
            $"""
            SELECT TaskId, {workPackageIdColumn}, OperationNumber, Name, TaskCode, SetupCode, Description, DurationMinutes, ScheduledStart, ScheduledEnd, AssignedResourceId, {readyAfterColumn}, Status, PlannedQuantity, CompletedQuantity, CompletedMinutes, ActualStart, ActualEnd, LastProgressUpdate, ProgressSource, IsPinned, Priority, Color, DueDate, Sequence, PredecessorTaskIdsJson, RequiredCapabilityTagsJson, PreferredResourceIdsJson, OperationRequirementsJson, Notes
            FROM Tasks;
            """;
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            // CompletedQuantity also checks for NULL and then falls back to 0, as the column's
            // default does. The JSON list columns fall back to empty lists whether they hold NULL
            // or the text "null".
            yield return new ScheduledTask
            {
                TaskId = reader.GetString(0),
                WorkPackageId = reader.IsDBNull(1) ? null : reader.GetString(1),
                OperationNumber = reader.GetInt32(2),
                Name = reader.GetString(3),
                TaskCode = reader.IsDBNull(4) ? null : reader.GetString(4),
                SetupCode = reader.IsDBNull(5) ? null : reader.GetString(5),
                Description = reader.GetString(6),
                DurationMinutes = reader.GetInt32(7),
                ScheduledStart = reader.IsDBNull(8) ? null : DateTimeOffset.Parse(reader.GetString(8)),
                ScheduledEnd = reader.IsDBNull(9) ? null : DateTimeOffset.Parse(reader.GetString(9)),
                AssignedResourceId = reader.IsDBNull(10) ? null : reader.GetString(10),
                ReadyAfter = reader.IsDBNull(11) ? null : DateTimeOffset.Parse(reader.GetString(11)),
                Status = Enum.Parse<ScheduledTaskStatus>(reader.GetString(12)),
                PlannedQuantity = reader.IsDBNull(13) ? null : Convert.ToDecimal(reader.GetDouble(13)),
                CompletedQuantity = reader.IsDBNull(14) ? 0m : Convert.ToDecimal(reader.GetDouble(14)),
                CompletedMinutes = reader.GetInt32(15),
                ActualStart = reader.IsDBNull(16) ? null : DateTimeOffset.Parse(reader.GetString(16)),
                ActualEnd = reader.IsDBNull(17) ? null : DateTimeOffset.Parse(reader.GetString(17)),
                LastProgressUpdate = reader.IsDBNull(18) ? null : DateTimeOffset.Parse(reader.GetString(18)),
                ProgressSource = reader.IsDBNull(19) ? null : reader.GetString(19),
                IsPinned = reader.GetInt32(20) == 1,
                Priority = reader.GetInt32(21),
                Color = reader.GetString(22),
                DueDate = reader.IsDBNull(23) ? null : DateTimeOffset.Parse(reader.GetString(23)),
                Sequence = reader.GetInt32(24),
                PredecessorTaskIds = reader.IsDBNull(25) ? [] : JsonSerializer.Deserialize<List<string>>(reader.GetString(25)) ?? [],
                RequiredCapabilityTags = reader.IsDBNull(26) ? [] : JsonSerializer.Deserialize<List<string>>(reader.GetString(26)) ?? [],
                PreferredResourceIds = reader.IsDBNull(27) ? [] : JsonSerializer.Deserialize<List<string>>(reader.GetString(27)) ?? [],
                OperationRequirements = reader.IsDBNull(28) ? [] : JsonSerializer.Deserialize<List<OperationRequirement>>(reader.GetString(28)) ?? [],
                Notes = reader.GetString(29),
            };
        }
    }

    /// <summary>
    /// The rows come back in Timestamp text order, newest first, which is the order Load places in
    /// ChangeHistory.
    /// </summary>
    private static IEnumerable<ChangeHistoryEntry> ReadChangeHistory(SqliteConnection connection)
    {
        using var command = connection.CreateCommand();
        command.CommandText =
            """
            SELECT ChangeId, Timestamp, Action, Summary, Source, TaskId, ResourceId, WorkPackageId, Details
            FROM ChangeHistory
            ORDER BY Timestamp DESC;
            """;
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            yield return new ChangeHistoryEntry
            {
                ChangeId = reader.GetString(0),
                Timestamp = DateTimeOffset.Parse(reader.GetString(1)),
                Action = reader.GetString(2),
                Summary = reader.GetString(3),
                Source = reader.GetString(4),
                TaskId = reader.IsDBNull(5) ? null : reader.GetString(5),
                ResourceId = reader.IsDBNull(6) ? null : reader.GetString(6),
                WorkPackageId = reader.IsDBNull(7) ? null : reader.GetString(7),
                Details = reader.GetString(8),
            };
        }
    }

    /// <summary>
    /// A new file has no ViewState row, so a default ScheduleViewState is returned. LIMIT 1 reads
    /// only the first row, which the CHECK constraint already makes the only one.
    /// </summary>
    private static ScheduleViewState ReadViewState(SqliteConnection connection)
    {
        using var command = connection.CreateCommand();
        command.CommandText =
            """
            SELECT ZoomLevel, VisibleStart, VisibleEnd, FrozenUntil, GroupByTeam, Filters, SelectedTaskIds, SelectedResourceIds
            FROM ViewState
            LIMIT 1;
            """;
        using var reader = command.ExecuteReader();
        if (!reader.Read())
        {
            return new ScheduleViewState();
        }

        return new ScheduleViewState
        {
            ZoomLevel = Enum.Parse<TimelineZoomLevel>(reader.GetString(0)),
            VisibleStart = DateTimeOffset.Parse(reader.GetString(1)),
            VisibleEnd = DateTimeOffset.Parse(reader.GetString(2)),
            FrozenUntil = reader.IsDBNull(3) ? null : DateTimeOffset.Parse(reader.GetString(3)),
            GroupByTeam = reader.GetInt32(4) == 1,
            Filters = reader.GetString(5),
            SelectedTaskIds = SplitPipeList(reader.GetString(6)),
            SelectedResourceIds = SplitPipeList(reader.GetString(7)),
        };
    }

    /// <summary>
    /// Makes adding a column repeatable. It swallows only SQLite error code 1 when the message
    /// reports a duplicate column name, which means the column already exists. Any other failure,
    /// such as a missing table or a bad definition, still propagates. The table, column and
    /// definition are written into the SQL text, so only the fixed names above are passed in.
    /// </summary>
    private static void TryAddColumn(SqliteConnection connection, string tableName, string columnName, string definition)
    {
        try
        {
            ExecuteNonQuery(connection, null, $"ALTER TABLE {tableName} ADD COLUMN {columnName} {definition};");
        }
        catch (SqliteException ex) when (ex.SqliteErrorCode == 1 && ex.Message.Contains("duplicate column name", StringComparison.OrdinalIgnoreCase))
        {
        }
    }

    /// <summary>
    /// The name is bound as a parameter, and COUNT(*) returns 0 or 1 because table names are unique
    /// in sqlite_master.
    /// </summary>
    private static bool TableExists(SqliteConnection connection, string tableName)
    {
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT COUNT(*) FROM sqlite_master WHERE type = 'table' AND name = $name;";
        command.Parameters.AddWithValue("$name", tableName);
        return Convert.ToInt32(command.ExecuteScalar()) > 0;
    }

    private static bool HasColumn(SqliteConnection connection, string tableName, string columnName)
    {
        using var command = connection.CreateCommand();
        command.CommandText = $"PRAGMA table_info({tableName});";
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            if (string.Equals(reader.GetString(1), columnName, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Reverses the pipe join used in Save. For example, " a | |b " gives ["a", "b"], and an empty
    /// or whitespace-only value gives an empty list, so the result is never null.
    /// </summary>
    private static List<string> SplitPipeList(string value)
    {
        return string.IsNullOrWhiteSpace(value)
            ? []
            : value.Split('|', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
    }
}
