/*
 * Reads and writes scheduling tables as comma-separated text: tasks, task progress, resources,
 * weekly resource calendars, calendar exceptions and work packages. It also reads the same tables
 * from a zipped spreadsheet workbook. Exports write a header constant and then one line per item,
 * with each field passed through Escape. CSV imports go through ReadCsvRecords, then a header
 * check in ValidateHeaderColumns, then SplitCsv and PadColumns on each record, and then a
 * per-table parser; a bad row is rethrown as a FormatException carrying its row number. Workbook
 * import turns every sheet into rows of cell text, picks each table by a list of sheet-name
 * aliases, and reuses the same header check and parsers.
 */
using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Xml.Linq;
using BasicScheduling.Application;
using BasicScheduling.Domain;

namespace BasicScheduling.Infrastructure;

/// <summary>
/// Holds no instance fields, only constants, so every member works from its arguments and one
/// instance can serve any number of calls.
/// </summary>
public sealed class CsvImportExportService : ICsvImportExportService
{
    /// <summary>
    /// The current task layout, with 28 columns, written by ExportTasks and the task template. It
    /// leads every accepted list, so import error messages quote it as the expected header.
    /// </summary>
    private const string TaskHeader = "TaskId,WorkPackageId,OperationNumber,Name,TaskCode,SetupCode,Description,DurationMinutes,ScheduledStart,ScheduledEnd,AssignedResourceId,Status,PlannedQuantity,CompletedQuantity,CompletedMinutes,ActualStart,ActualEnd,ProgressUpdatedAt,ProgressSource,IsPinned,Priority,Color,DueDate,Sequence,PredecessorTaskIds,RequiredCapabilityTags,PreferredResourceIds,Notes";
    /// <summary>
    /// An older 27-column task layout, identical to TaskHeader but without PreferredResourceIds, so
    /// ParseTask takes Notes from the last column.
    /// </summary>
    private const string LegacyProgressTaskHeader = "TaskId,WorkPackageId,OperationNumber,Name,TaskCode,SetupCode,Description,DurationMinutes,ScheduledStart,ScheduledEnd,AssignedResourceId,Status,PlannedQuantity,CompletedQuantity,CompletedMinutes,ActualStart,ActualEnd,ProgressUpdatedAt,ProgressSource,IsPinned,Priority,Color,DueDate,Sequence,PredecessorTaskIds,RequiredCapabilityTags,Notes";
    /// <summary>
    /// An older 20-column task layout with no progress columns and no PreferredResourceIds;
    /// IsPinned sits at zero-based column 12, right after Status.
    /// </summary>
    private const string LegacyTaskHeader = "TaskId,WorkPackageId,OperationNumber,Name,TaskCode,SetupCode,Description,DurationMinutes,ScheduledStart,ScheduledEnd,AssignedResourceId,Status,IsPinned,Priority,Color,DueDate,Sequence,PredecessorTaskIds,RequiredCapabilityTags,Notes";
    /// <summary>
    /// An older 19-column task layout that also lacks IsPinned, so Priority moves into column 12.
    /// It is the smallest task row that ParseTask accepts.
    /// </summary>
    private const string LegacyTaskHeaderWithoutPinned = "TaskId,WorkPackageId,OperationNumber,Name,TaskCode,SetupCode,Description,DurationMinutes,ScheduledStart,ScheduledEnd,AssignedResourceId,Status,Priority,Color,DueDate,Sequence,PredecessorTaskIds,RequiredCapabilityTags,Notes";
    /// <summary>
    /// The columns read by ImportTaskProgress. Unlike task rows, every column after TaskId may be
    /// blank and then parses to null.
    /// </summary>
    private const string TaskProgressHeader = "TaskId,Status,PlannedQuantity,CompletedQuantity,CompletedMinutes,ActualStart,ActualEnd,ProgressUpdatedAt,ProgressSource,Notes";
    /// <summary>
    /// Each header is written by its export or template and is also compared column by column on
    /// import, ignoring case and surrounding spaces. Editing one therefore changes the accepted
    /// layout and the width that short rows are padded to.
    /// </summary>
    private const string ResourceHeader = "ResourceId,Name,Type,TeamId,Color,IsActive,CapabilityTags,Notes";
    /// <summary>
    /// Weekly working hours per resource, one row per day; the template writes all seven days.
    /// </summary>
    private const string ResourceCalendarHeader = "ResourceId,DayOfWeek,IsWorkingDay,StartHour,EndHour";
    /// <summary>
    /// The same columns as the weekly calendar, but keyed by a single Date that
    /// ParseResourceCalendarException reads.
    /// </summary>
    private const string ResourceCalendarExceptionHeader = "ResourceId,Date,IsWorkingDay,StartHour,EndHour";
    /// <summary>
    /// The work package layout with 11 columns, matching ExportWorkPackages and ParseWorkPackage.
    /// </summary>
    private const string WorkPackageHeader = "WorkPackageId,Name,ExternalSourceSystem,ExternalRecordId,ExternalDisplayCode,ReleaseDate,ReadyAfter,DueDate,Priority,Color,Notes";

    /// <summary>
    /// Writes one line per task, in the order the sequence yields them, under TaskHeader, and
    /// overwrites any file at path. Dates use the round-trip "O" form with offset and quantities
    /// use the invariant culture, which are the forms that DateTimeOffset.Parse and the invariant
    /// decimal.Parse in ParseTask read back.
    /// </summary>
    public void ExportTasks(string path, IEnumerable<ScheduledTask> tasks)
    {
        var lines = new List<string> { TaskHeader };
        // The column order must stay in step with TaskHeader and with the indices in ParseTask.
        // List fields are joined with '|', and ParseTask splits on it with items trimmed and
        // blanks dropped, so an item containing '|' comes back as two items. Escape turns null
        // into an empty field, which NullIfEmpty maps back to null.
        lines.AddRange(tasks.Select(task => string.Join(',',
            Escape(task.TaskId),
            Escape(task.WorkPackageId),
            task.OperationNumber,
            Escape(task.Name),
            Escape(task.TaskCode),
            Escape(task.SetupCode),
            Escape(task.Description),
            task.DurationMinutes,
            Escape(task.ScheduledStart?.ToString("O")),
            Escape(task.ScheduledEnd?.ToString("O")),
            Escape(task.AssignedResourceId),
            task.Status,
            Escape(task.PlannedQuantity?.ToString(CultureInfo.InvariantCulture)),
            Escape(task.CompletedQuantity.ToString(CultureInfo.InvariantCulture)),
            task.CompletedMinutes,
            Escape(task.ActualStart?.ToString("O")),
            Escape(task.ActualEnd?.ToString("O")),
            Escape(task.LastProgressUpdate?.ToString("O")),
            Escape(task.ProgressSource),
            task.IsPinned,
            task.Priority,
            Escape(task.Color),
            Escape(task.DueDate?.ToString("O")),
            task.Sequence,
            Escape(string.Join('|', task.PredecessorTaskIds)),
            Escape(string.Join('|', task.RequiredCapabilityTags)),
            Escape(string.Join('|', task.PreferredResourceIds)),
            Escape(task.Notes))));

        // Encoding.UTF8 writes a byte order mark first. File.ReadAllText detects and drops it on
        // import, and NormalizeHeaderColumn strips one if it remains on the first cell.
        File.WriteAllLines(path, lines, Encoding.UTF8);
    }

    /// <summary>
    /// Writes resources under ResourceHeader. Type goes out as its enum name and IsActive as True
    /// or False, which Enum.Parse and the case-insensitive bool.Parse in ParseResource accept.
    /// </summary>
    public void ExportResources(string path, IEnumerable<Resource> resources)
    {
        var lines = new List<string> { ResourceHeader };
        lines.AddRange(resources.Select(resource => string.Join(',',
            Escape(resource.ResourceId),
            Escape(resource.Name),
            resource.Type,
            Escape(resource.TeamId),
            Escape(resource.Color),
            resource.IsActive,
            Escape(string.Join('|', resource.CapabilityTags)),
            Escape(resource.Notes))));

        File.WriteAllLines(path, lines, Encoding.UTF8);
    }

    /// <summary>
    /// Writes work packages with dates in "O" form. The 11 columns line up with ParseWorkPackage,
    /// which reads blank dates as null but requires Priority.
    /// </summary>
    public void ExportWorkPackages(string path, IEnumerable<WorkPackage> workPackages)
    {
        var lines = new List<string> { WorkPackageHeader };
        lines.AddRange(workPackages.Select(workPackage => string.Join(',',
            Escape(workPackage.WorkPackageId),
            Escape(workPackage.Name),
            Escape(workPackage.ExternalSourceSystem),
            Escape(workPackage.ExternalRecordId),
            Escape(workPackage.ExternalDisplayCode),
            Escape(workPackage.ReleaseDate?.ToString("O")),
            Escape(workPackage.ReadyAfter?.ToString("O")),
            Escape(workPackage.DueDate?.ToString("O")),
            workPackage.Priority,
            Escape(workPackage.Color),
            Escape(workPackage.Notes))));

        File.WriteAllLines(path, lines, Encoding.UTF8);
    }

    /// <summary>
    /// Writes TaskHeader and one sample row in the 28-column layout. The sample leaves the
    /// schedule, actual and progress dates blank, so ParseTask reads them as null.
    /// </summary>
    public void ExportTaskTemplate(string path)
    {
        File.WriteAllLines(
            path,
            [
                TaskHeader,
                "task-001,wp-001,10,Cut Parts,CUT-001,,First operation,60,,,,Unscheduled,,0,0,,,,,false,1,#355C7D,2026-05-01T17:00:00.0000000-04:00,1,,cut,"
            ],
            Encoding.UTF8);
    }

    /// <summary>
    /// Writes WorkPackageHeader and one sample row whose 11 fields match ParseWorkPackage;
    /// ReadyAfter is left blank to show an optional date.
    /// </summary>
    public void ExportWorkPackageTemplate(string path)
    {
        File.WriteAllLines(
            path,
            [
                WorkPackageHeader,
                "wp-001,Customer Install,ExternalSystem,external-001,EXT-001,2026-05-01T08:00:00.0000000-04:00,,2026-05-05T17:00:00.0000000-04:00,1,#355C7D,Imported scheduling container"
            ],
            Encoding.UTF8);
    }

    /// <summary>
    /// Writes ResourceHeader and one sample row whose CapabilityTags cell shows the '|' separator
    /// that ParseResource splits on.
    /// </summary>
    public void ExportResourceTemplate(string path)
    {
        File.WriteAllLines(
            path,
            [
                ResourceHeader,
                "res-001,Laser 1,Machine,team-fab,#5C7CFA,true,cut|laser,Primary cutting resource"
            ],
            Encoding.UTF8);
    }

    /// <summary>
    /// Writes one row per weekday for a single resource, with hours of 0 on non-working days. The
    /// day names parse through Enum.Parse&lt;DayOfWeek&gt;, which ignores case.
    /// </summary>
    public void ExportResourceCalendarTemplate(string path)
    {
        File.WriteAllLines(
            path,
            [
                ResourceCalendarHeader,
                "res-001,Monday,true,8,17",
                "res-001,Tuesday,true,8,17",
                "res-001,Wednesday,true,8,17",
                "res-001,Thursday,true,8,17",
                "res-001,Friday,true,8,17",
                "res-001,Saturday,false,0,0",
                "res-001,Sunday,false,0,0"
            ],
            Encoding.UTF8);
    }

    /// <summary>
    /// Writes two sample rows: one marks a day as not working, and one gives a working day its own
    /// hours. Date is a plain day that ParseResourceCalendarException reads with the invariant
    /// culture.
    /// </summary>
    public void ExportResourceCalendarExceptionTemplate(string path)
    {
        File.WriteAllLines(
            path,
            [
                ResourceCalendarExceptionHeader,
                "res-001,2026-05-25,false,0,0",
                "res-001,2026-05-26,true,10,14"
            ],
            Encoding.UTF8);
    }

    /// <summary>
    /// Writes a readable schedule report that joins each task to its work package name and resource
    /// name. Its header matches none of the import layouts, and its dates omit seconds and offset,
    /// so the file cannot be read back by the import methods.
    /// </summary>
    public void ExportSchedule(string path, ScheduleWorkspace workspace)
    {
        // These lookups ignore case to match the task references. Two resources or two work
        // packages whose ids differ only by case make ToDictionary throw an ArgumentException
        // before anything is written.
        var resourcesById = workspace.Resources.ToDictionary(resource => resource.ResourceId, StringComparer.OrdinalIgnoreCase);
        var workPackagesById = workspace.WorkPackages.ToDictionary(workPackage => workPackage.WorkPackageId, StringComparer.OrdinalIgnoreCase);
        var lines = new List<string>
        {
            "WorkPackageId,WorkPackage,TaskId,Task,TaskCode,ResourceId,Resource,Start,End,DurationMinutes,Status,ProgressPercent,PlannedQuantity,CompletedQuantity,CompletedMinutes,ActualStart,ActualEnd,ProgressUpdatedAt,ProgressSource,Priority,DueDate,Notes"
        };

        // Tasks whose IsScheduled is true come first. Within each group the key is ScheduledStart,
        // else DueDate, else DateTimeOffset.MaxValue; ties fall back to resource id, ignoring
        // case, and then to Sequence. For example, of two unscheduled tasks, the one with a due
        // date comes before the one without.
        lines.AddRange(workspace.Tasks
            .OrderBy(task => task.IsScheduled ? 0 : 1)
            .ThenBy(task => task.ScheduledStart ?? task.DueDate ?? DateTimeOffset.MaxValue)
            .ThenBy(task => task.AssignedResourceId, StringComparer.OrdinalIgnoreCase)
            .ThenBy(task => task.Sequence)
            .Select(task =>
            {
                // A blank or unknown work package id gives an empty name rather than an error.
                var workPackageName = !string.IsNullOrWhiteSpace(task.WorkPackageId) && workPackagesById.TryGetValue(task.WorkPackageId, out var workPackage)
                    ? workPackage.Name
                    : string.Empty;

                // When the resource id is blank or not found, the Resource column repeats the raw
                // id, or stays empty if the id is null, so a dangling assignment remains visible
                // in the report.
                var resourceName = string.IsNullOrWhiteSpace(task.AssignedResourceId) || !resourcesById.TryGetValue(task.AssignedResourceId, out var resource)
                    ? task.AssignedResourceId ?? string.Empty
                    : resource.Name;

                // ProgressPercent is multiplied by 100 and rounded to one decimal with
                // Math.Round's default to-even rule, so 0.4567 gives 45.7, written in the
                // invariant culture. Dates use the "yyyy-MM-dd HH:mm" pattern, which shows the
                // clock time stored in the value but not its offset.
                return string.Join(',',
                    Escape(task.WorkPackageId),
                    Escape(workPackageName),
                    Escape(task.TaskId),
                    Escape(task.Name),
                    Escape(task.TaskCode),
                    Escape(task.AssignedResourceId),
                    Escape(resourceName),
                    Escape(task.ScheduledStart?.ToString("yyyy-MM-dd HH:mm")),
                    Escape(task.ScheduledEnd?.ToString("yyyy-MM-dd HH:mm")),
                    task.DurationMinutes,
                    task.Status,
                    Math.Round(task.ProgressPercent * 100, 1).ToString(CultureInfo.InvariantCulture),
                    Escape(task.PlannedQuantity?.ToString(CultureInfo.InvariantCulture)),
                    Escape(task.CompletedQuantity.ToString(CultureInfo.InvariantCulture)),
                    task.CompletedMinutes,
                    Escape(task.ActualStart?.ToString("yyyy-MM-dd HH:mm")),
                    Escape(task.ActualEnd?.ToString("yyyy-MM-dd HH:mm")),
                    Escape(task.LastProgressUpdate?.ToString("yyyy-MM-dd HH:mm")),
                    Escape(task.ProgressSource),
                    task.Priority,
                    Escape(task.DueDate?.ToString("yyyy-MM-dd HH:mm")),
                    Escape(task.Notes));
            }));

        // Overwrites any existing file and starts it with a UTF-8 byte order mark.
        File.WriteAllLines(path, lines, Encoding.UTF8);
    }

    /// <summary>
    /// Accepts any of the four task layouts. The matched layout sets the padding width for short
    /// rows, while error messages always quote the current layout because it is listed first.
    /// </summary>
    public IReadOnlyList<ScheduledTask> ImportTasks(string path) =>
        ParseCsvRows<ScheduledTask>(path, ParseTask, "tasks", TaskHeader, LegacyProgressTaskHeader, LegacyTaskHeader, LegacyTaskHeaderWithoutPinned);

    /// <summary>
    /// Accepts only TaskProgressHeader. It returns progress rows, not tasks, so applying them to
    /// tasks is left to the caller.
    /// </summary>
    public IReadOnlyList<TaskProgressImportRow> ImportTaskProgress(string path) =>
        ParseCsvRows<TaskProgressImportRow>(path, ParseTaskProgress, "task progress", TaskProgressHeader);

    /// <summary>
    /// Each of the remaining imports accepts a single layout.
    /// </summary>
    public IReadOnlyList<Resource> ImportResources(string path) =>
        ParseCsvRows<Resource>(path, ParseResource, "resources", ResourceHeader);

    public IReadOnlyList<ResourceCalendarImportRow> ImportResourceCalendars(string path) =>
        ParseCsvRows<ResourceCalendarImportRow>(path, ParseResourceCalendar, "resource calendars", ResourceCalendarHeader);

    public IReadOnlyList<ResourceCalendarExceptionImportRow> ImportResourceCalendarExceptions(string path) =>
        ParseCsvRows<ResourceCalendarExceptionImportRow>(path, ParseResourceCalendarException, "resource calendar exceptions", ResourceCalendarExceptionHeader);

    public IReadOnlyList<WorkPackage> ImportWorkPackages(string path) =>
        ParseCsvRows<WorkPackage>(path, ParseWorkPackage, "work packages", WorkPackageHeader);

    /// <summary>
    /// Reads every sheet once, then takes each table from the first alias that names an existing
    /// sheet. A table with no matching sheet comes back as an empty list, while a matching sheet
    /// with a bad header or row throws FormatException.
    /// </summary>
    public SequenceWorkbookImportData ImportSequenceWorkbook(string path)
    {
        var sheets = ReadWorkbookSheets(path);
        return new SequenceWorkbookImportData
        {
            Resources = ParseWorkbookSheet(sheets, ParseResource, "resources", [ResourceHeader], "Resources", "Resource"),
            ResourceCalendars = ParseWorkbookSheet(sheets, ParseResourceCalendar, "resource calendars", [ResourceCalendarHeader],
                "Resource Weekly Calendar", "Resource Weekly Calendars", "Resource Calendar", "Resource Calendars"),
            ResourceCalendarExceptions = ParseWorkbookSheet(sheets, ParseResourceCalendarException, "resource calendar exceptions", [ResourceCalendarExceptionHeader],
                "Resource Calendar Exceptions", "Resource Calendar Exception", "Resource Exceptions"),
            WorkPackages = ParseWorkbookSheet(sheets, ParseWorkPackage, "work packages", [WorkPackageHeader],
                "Work Packages", "Work Package", "WorkPackages"),
            Tasks = ParseWorkbookSheet(sheets, ParseTask, "tasks", new[] { TaskHeader, LegacyProgressTaskHeader, LegacyTaskHeader, LegacyTaskHeaderWithoutPinned }, "Tasks", "Task"),
            TaskProgress = ParseWorkbookSheet(sheets, ParseTaskProgress, "task progress", [TaskProgressHeader],
                "Task Progress", "Progress", "Task Updates")
        };
    }

    /// <summary>
    /// The CSV path shared by every single-table import. The whole file is split into records, the
    /// header picks the layout, and each later record is split, padded to that layout's width and
    /// passed to the parser. An empty file throws, but a file holding only a header returns an
    /// empty list.
    /// </summary>
    private static IReadOnlyList<T> ParseCsvRows<T>(
        string path,
        Func<string[], T> parser,
        string importName,
        params string[] expectedHeaders)
    {
        var rows = new List<T>();
        var lines = ReadCsvRecords(path);
        // Messages quote the first accepted header even when another layout matched.
        var expectedHeader = expectedHeaders[0];
        if (lines.Length == 0)
        {
            throw new FormatException($"CSV {importName} import failed because the file is empty. Expected header: {expectedHeader}");
        }

        // ValidateHeaderColumns returns the matching layout string, which is split again to get
        // its width. A header with an unclosed quote throws here from SplitCsv, outside the try
        // block below, so that message carries no row number.
        var expectedColumnCount = SplitCsv(ValidateHeaderColumns(SplitCsv(lines[0]), importName, expectedHeaders, "CSV")).Length;
        for (var index = 1; index < lines.Length; index++)
        {
            // Only the record text is tested, so a record of bare commas is not blank and still
            // goes to the parser.
            if (string.IsNullOrWhiteSpace(lines[index]))
            {
                continue;
            }

            try
            {
                // Padding gives shorter rows empty strings in their missing columns; a row with
                // extra columns keeps them.
                rows.Add(parser(PadColumns(SplitCsv(lines[index]), expectedColumnCount)));
            }
            catch (Exception ex) when (ex is FormatException or IndexOutOfRangeException or ArgumentException)
            {
                // index + 1 is the 1-based record number, because the header is record 1; it is
                // the line number unless a quoted value above holds a line break. Blank lines are
                // skipped but still counted.
                throw new FormatException($"CSV {importName} import failed at row {index + 1}: {ex.Message} Expected header: {expectedHeader}", ex);
            }
        }

        return rows;
    }

    /// <summary>
    /// Tries each alias in order and parses the first sheet that exists. Error messages label the
    /// sheet with the alias as written in the call, not the workbook's own spelling. When no alias
    /// matches, it returns an empty list instead of throwing.
    /// </summary>
    private static IReadOnlyList<T> ParseWorkbookSheet<T>(
        IReadOnlyDictionary<string, List<List<string>>> sheets,
        Func<string[], T> parser,
        string importName,
        IReadOnlyList<string> expectedHeaders,
        params string[] sheetNames)
    {
        foreach (var sheetName in sheetNames)
        {
            if (sheets.TryGetValue(NormalizeSheetName(sheetName), out var rows))
            {
                return ParseDelimitedRows(rows, parser, importName, expectedHeaders, $"Workbook sheet '{sheetName}'");
            }
        }

        return [];
    }

    /// <summary>
    /// The sheet counterpart of ParseCsvRows. The cells are already split, so only the header
    /// check, blank-row skipping and padding remain.
    /// </summary>
    private static IReadOnlyList<T> ParseDelimitedRows<T>(
        IReadOnlyList<IReadOnlyList<string>> sourceRows,
        Func<string[], T> parser,
        string importName,
        IReadOnlyList<string> expectedHeaders,
        string sourceLabel)
    {
        var rows = new List<T>();
        var expectedHeader = expectedHeaders[0];
        // An existing sheet with no row elements throws; a missing sheet never reaches this
        // method.
        if (sourceRows.Count == 0)
        {
            throw new FormatException($"{sourceLabel} {importName} import failed because the sheet/file is empty. Expected header: {expectedHeader}");
        }

        // ReadSheetRows has already trimmed trailing blank cells, so extra empty header cells
        // still match. The width comes from the matched layout, not from the sheet.
        var headerColumns = SplitCsv(ValidateHeaderColumns(sourceRows[0], importName, expectedHeaders, sourceLabel));
        var expectedColumnCount = headerColumns.Length;
        for (var index = 1; index < sourceRows.Count; index++)
        {
            // A row trimmed to nothing by TrimTrailingEmptyCells has no cells, and All returns
            // true for an empty list, so such rows are skipped as well.
            if (sourceRows[index].All(string.IsNullOrWhiteSpace))
            {
                continue;
            }

            try
            {
                rows.Add(parser(PadColumns(sourceRows[index], expectedColumnCount)));
            }
            catch (Exception ex) when (ex is FormatException or IndexOutOfRangeException or ArgumentException)
            {
                // index + 1 counts row elements in the order they were read, not the sheet's own
                // row numbers, so it can differ from the number a spreadsheet shows when row
                // elements are absent.
                throw new FormatException($"{sourceLabel} {importName} import failed at row {index + 1}: {ex.Message} Expected header: {expectedHeader}", ex);
            }
        }

        return rows;
    }

    /// <summary>
    /// Checks a raw CSV header line against the accepted layouts and throws FormatException when
    /// none matches.
    /// </summary>
    private static void ValidateHeader(string actualHeader, string importName, IReadOnlyList<string> expectedHeaders)
    {
        ValidateHeaderColumns(SplitCsv(actualHeader), importName, expectedHeaders, "CSV");
    }

    /// <summary>
    /// Compares the header cell by cell after NormalizeHeaderColumn, ignoring case, and returns the
    /// first accepted layout that matches exactly in count and order. For example, " taskid "
    /// matches TaskId, but a header with an extra or reordered column matches no layout and throws,
    /// listing every accepted header joined by " or ".
    /// </summary>
    private static string ValidateHeaderColumns(IReadOnlyList<string> actualHeaderColumns, string importName, IReadOnlyList<string> expectedHeaders, string sourceLabel)
    {
        var actualColumns = actualHeaderColumns
            .Select(NormalizeHeaderColumn)
            .ToArray();

        foreach (var expectedHeader in expectedHeaders)
        {
            var expectedColumns = SplitCsv(expectedHeader)
                .Select(NormalizeHeaderColumn)
                .ToArray();

            if (actualColumns.SequenceEqual(expectedColumns, StringComparer.OrdinalIgnoreCase))
            {
                return expectedHeader;
            }
        }

        var expectedText = string.Join(" or ", expectedHeaders);
        throw new FormatException($"{sourceLabel} {importName} import failed because the header does not match the expected columns. Expected header: {expectedText}");
    }

    /// <summary>
    /// Trim does not remove U+FEFF, so a byte order mark left on the first cell is stripped
    /// separately after trimming.
    /// </summary>
    private static string NormalizeHeaderColumn(string column)
    {
        return column.Trim().TrimStart('\uFEFF');
    }

    private static string Escape(string? value)
    {
        // Null and empty both become an empty field, so the two cannot be told apart on import.
        // Parsers either map blanks to null through NullIfEmpty or keep an empty string.
        if (string.IsNullOrEmpty(value))
        {
            return string.Empty;
        }

        // Values without a comma, quote or line break are written bare. The rest are wrapped in
        // quotes with inner quotes doubled, e.g. a"b becomes "a""b", which SplitCsv reads back.
        if (!value.Contains(',') && !value.Contains('"') && !value.Contains('\n') && !value.Contains('\r'))
        {
            return value;
        }

        return "\"" + value.Replace("\"", "\"\"") + "\"";
    }

    /// <summary>
    /// Splits the file into records at line breaks outside quotes, so a quoted value that holds a
    /// line break stays in its record.
    /// </summary>
    private static string[] ReadCsvRecords(string path)
    {
        // Reads the whole file into memory; File.ReadAllText detects the encoding from a byte
        // order mark and removes the mark.
        var text = File.ReadAllText(path);
        var records = new List<string>();
        var start = 0;
        var inQuotes = false;
        for (var i = 0; i < text.Length; i++)
        {
            if (text[i] == '"')
            {
                // Every quote flips the state, so an escaped pair "" flips it twice and leaves it
                // unchanged. The quotes stay in the record for SplitCsv to interpret.
                inQuotes = !inQuotes;
            }
            else if (!inQuotes && (text[i] == '\r' || text[i] == '\n'))
            {
                // A line break outside quotes ends the record. A CRLF pair counts as one break,
                // and a lone CR or LF also ends a record, so an empty line yields an empty record
                // that the importer later skips.
                records.Add(text[start..i]);
                if (text[i] == '\r' && i + 1 < text.Length && text[i + 1] == '\n')
                {
                    i++;
                }

                start = i + 1;
            }
        }

        // Text after the last break becomes the final record, and a trailing break adds no empty
        // record. For example, a record holding a quoted line break, then CRLF, then b yields two
        // records: the quoted one intact, and b.
        if (start < text.Length)
        {
            records.Add(text[start..]);
        }

        return records.ToArray();
    }

    /// <summary>
    /// Splits one record into fields. Inside a quoted field, two quotes in a row give one literal
    /// quote; any other quote toggles quoting wherever it appears, so ab"c,d"e reads as the single
    /// field abc,de. The last field is always added, so an empty string gives one empty field and
    /// a,b, gives three fields.
    /// </summary>
    private static string[] SplitCsv(string line)
    {
        var values = new List<string>();
        var current = new StringBuilder();
        var inQuotes = false;

        for (var i = 0; i < line.Length; i++)
        {
            var character = line[i];
            if (character == '"')
            {
                if (inQuotes && i + 1 < line.Length && line[i + 1] == '"')
                {
                    current.Append('"');
                    i++;
                    continue;
                }

                inQuotes = !inQuotes;
                continue;
            }

            if (character == ',' && !inQuotes)
            {
                values.Add(current.ToString());
                current.Clear();
                continue;
            }

            current.Append(character);
        }

        values.Add(current.ToString());
        // An unclosed quote is an error rather than a field that runs to the end. Inside the row
        // loops it becomes a FormatException carrying a row number.
        if (inQuotes)
        {
            throw new FormatException("A quoted field is missing its closing quote.");
        }

        return values.ToArray();
    }

    /// <summary>
    /// Returns a new array at least expectedColumnCount long. For example, three values with a
    /// width of five give the three values followed by two empty strings, and a longer row keeps
    /// all its values.
    /// </summary>
    private static string[] PadColumns(IReadOnlyList<string> row, int expectedColumnCount)
    {
        var values = new string[Math.Max(row.Count, expectedColumnCount)];
        for (var index = 0; index < row.Count; index++)
        {
            values[index] = row[index];
        }

        for (var index = row.Count; index < values.Length; index++)
        {
            values[index] = string.Empty;
        }

        return values;
    }

    /// <summary>
    /// Reads a zipped spreadsheet package into rows of cell text for each sheet, keyed by
    /// normalized sheet name. Sheets are located through the workbook's relationship list, and cell
    /// text is resolved against the shared string table. All reading finishes before the archive is
    /// disposed, so the returned rows do not depend on the archive.
    /// </summary>
    private static Dictionary<string, List<List<string>>> ReadWorkbookSheets(string path)
    {
        if (!File.Exists(path))
        {
            throw new FileNotFoundException("Workbook file was not found.", path);
        }

        using var archive = ZipFile.OpenRead(path);
        var sharedStrings = ReadSharedStrings(archive);
        var relationships = ReadWorkbookRelationships(archive);
        var sheets = new Dictionary<string, List<List<string>>>(StringComparer.OrdinalIgnoreCase);
        // A package without the workbook part fails with a FormatException.
        var workbookEntry = archive.GetEntry("xl/workbook.xml") ?? throw new FormatException("Workbook is missing xl/workbook.xml.");
        var workbook = XDocument.Load(workbookEntry.Open());
        // The namespace is taken from the root element, so sheet elements are found whatever main
        // namespace the file declares.
        XNamespace ns = workbook.Root!.Name.Namespace;
        // The relationship id on a sheet element lives in this separate namespace, so the
        // attribute lookup must use it.
        XNamespace relNs = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";

        foreach (var sheetElement in workbook.Descendants(ns + "sheet"))
        {
            var sheetName = (string?)sheetElement.Attribute("name");
            var relationshipId = (string?)sheetElement.Attribute(relNs + "id");
            // A sheet lacking a name or relationship id, or whose id has no relationship entry, is
            // skipped without error.
            if (string.IsNullOrWhiteSpace(sheetName) || string.IsNullOrWhiteSpace(relationshipId) || !relationships.TryGetValue(relationshipId, out var target))
            {
                continue;
            }

            // Relationship targets are usually relative to the xl folder; normalizing turns them
            // into archive entry names.
            var targetPath = NormalizeWorkbookTargetPath(target);
            var sheetEntry = archive.GetEntry(targetPath);
            // A relationship that points to a missing entry is skipped the same way.
            if (sheetEntry is null)
            {
                continue;
            }

            // Two sheets whose names normalize alike, such as "Work Packages" and "Work_Packages",
            // share one key, and the later sheet in workbook order replaces the earlier.
            sheets[NormalizeSheetName(sheetName)] = ReadSheetRows(sheetEntry, sharedStrings);
        }

        return sheets;
    }

    /// <summary>
    /// Builds the shared string table in order, so a cell's stored index selects its text. Each
    /// entry joins all of its t elements, which keeps rich text split into formatted runs as one
    /// string. A workbook without this part gets an empty table, and shared-string cells then fall
    /// back to their raw index text in ReadCellValue.
    /// </summary>
    private static List<string> ReadSharedStrings(ZipArchive archive)
    {
        var entry = archive.GetEntry("xl/sharedStrings.xml");
        if (entry is null)
        {
            return [];
        }

        var document = XDocument.Load(entry.Open());
        XNamespace ns = document.Root!.Name.Namespace;
        return document.Descendants(ns + "si")
            .Select(item => string.Concat(item.Descendants(ns + "t").Select(text => text.Value)))
            .ToList();
    }

    /// <summary>
    /// Maps each relationship Id to its Target, ignoring case in the Id. Entries missing either
    /// attribute are dropped, and a duplicate Id makes ToDictionary throw an ArgumentException.
    /// </summary>
    private static Dictionary<string, string> ReadWorkbookRelationships(ZipArchive archive)
    {
        var entry = archive.GetEntry("xl/_rels/workbook.xml.rels") ?? throw new FormatException("Workbook is missing xl/_rels/workbook.xml.rels.");
        var document = XDocument.Load(entry.Open());
        XNamespace packageNs = document.Root!.Name.Namespace;
        return document.Descendants(packageNs + "Relationship")
            .Where(element => (string?)element.Attribute("Id") is not null && (string?)element.Attribute("Target") is not null)
            .ToDictionary(
                element => (string?)element.Attribute("Id")!,
                element => (string?)element.Attribute("Target")!,
                StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Turns one worksheet part into rows of cell text placed by column position.
    /// </summary>
    private static List<List<string>> ReadSheetRows(ZipArchiveEntry entry, IReadOnlyList<string> sharedStrings)
    {
        var document = XDocument.Load(entry.Open());
        XNamespace ns = document.Root!.Name.Namespace;
        var rows = new List<List<string>>();
        // Only row elements are read, in document order, and their own row numbers are ignored, so
        // a row the file omits produces no blank row here.
        foreach (var rowElement in document.Descendants(ns + "sheetData").Elements(ns + "row"))
        {
            var values = new List<string>();
            foreach (var cell in rowElement.Elements(ns + "c"))
            {
                var reference = (string?)cell.Attribute("r");
                // Cells may be sparse. Gaps are filled with empty strings so every value lands at
                // its column position, e.g. a row with cells A1 and C1 gives three values. A cell
                // without a reference follows the one before it.
                var index = reference is null ? values.Count : GetColumnIndex(reference);
                while (values.Count <= index)
                {
                    values.Add(string.Empty);
                }

                // A later cell with the same position overwrites the earlier value.
                values[index] = ReadCellValue(cell, sharedStrings, ns);
            }

            // Trailing blank cells are dropped, so a row ends at its last non-blank cell and an
            // all-blank row becomes empty.
            TrimTrailingEmptyCells(values);
            rows.Add(values);
        }

        return rows;
    }

    /// <summary>
    /// Returns cell text according to the t type. Inline strings join their t elements; shared
    /// strings are looked up by the stored index; booleans give true for 1 and false otherwise.
    /// Every other type, including numbers and cached formula results, returns the stored v text
    /// unchanged with no number format applied, and a cell without a v element gives an empty
    /// string.
    /// </summary>
    private static string ReadCellValue(XElement cell, IReadOnlyList<string> sharedStrings, XNamespace ns)
    {
        var type = (string?)cell.Attribute("t");
        if (string.Equals(type, "inlineStr", StringComparison.OrdinalIgnoreCase))
        {
            return string.Concat(cell.Descendants(ns + "t").Select(text => text.Value));
        }

        var valueText = cell.Element(ns + "v")?.Value ?? string.Empty;
        // An index that does not parse or falls outside the table falls through, and the raw text
        // is returned instead of failing.
        if (string.Equals(type, "s", StringComparison.OrdinalIgnoreCase)
            && int.TryParse(valueText, NumberStyles.Integer, CultureInfo.InvariantCulture, out var sharedStringIndex)
            && sharedStringIndex >= 0
            && sharedStringIndex < sharedStrings.Count)
        {
            return sharedStrings[sharedStringIndex];
        }

        return string.Equals(type, "b", StringComparison.OrdinalIgnoreCase)
            ? valueText == "1" ? "true" : "false"
            : valueText;
    }

    /// <summary>
    /// Converts the column letters of a reference to a zero-based index, reading them as base 26
    /// with A as 1. For AB12, A gives 1, then B gives 1 * 26 + 2 = 28, and subtracting 1 yields 27.
    /// Lowercase letters count the same, and a blank reference or one with no leading letters gives
    /// 0.
    /// </summary>
    private static int GetColumnIndex(string? cellReference)
    {
        if (string.IsNullOrWhiteSpace(cellReference))
        {
            return 0;
        }

        var letters = cellReference.TakeWhile(char.IsLetter).ToArray();
        var index = 0;
        foreach (var letter in letters)
        {
            index = (index * 26) + (char.ToUpperInvariant(letter) - 'A' + 1);
        }

        return Math.Max(0, index - 1);
    }

    /// <summary>
    /// Walks back from the end and stops at the first cell with visible text, so blanks between
    /// values stay in place.
    /// </summary>
    private static void TrimTrailingEmptyCells(List<string> values)
    {
        for (var index = values.Count - 1; index >= 0; index--)
        {
            if (!string.IsNullOrWhiteSpace(values[index]))
            {
                break;
            }

            values.RemoveAt(index);
        }
    }

    /// <summary>
    /// Turns a relationship target into an archive entry name: backslashes become slashes, leading
    /// slashes are removed, and xl/ is prefixed when absent. For example, worksheets/sheet1.xml and
    /// /xl/worksheets/sheet1.xml both become xl/worksheets/sheet1.xml.
    /// </summary>
    private static string NormalizeWorkbookTargetPath(string target)
    {
        var normalized = target.Replace('\\', '/').TrimStart('/');
        if (!normalized.StartsWith("xl/", StringComparison.OrdinalIgnoreCase))
        {
            normalized = "xl/" + normalized;
        }

        return normalized;
    }

    /// <summary>
    /// Removes spaces, hyphens and underscores and upper-cases the rest, so "Work Packages",
    /// "work-packages" and "WorkPackages" all become WORKPACKAGES. Both the stored sheet names and
    /// the alias lists pass through this method.
    /// </summary>
    private static string NormalizeSheetName(string value)
    {
        return value.Replace(" ", string.Empty, StringComparison.Ordinal)
            .Replace("-", string.Empty, StringComparison.Ordinal)
            .Replace("_", string.Empty, StringComparison.Ordinal)
            .Trim()
            .ToUpperInvariant();
    }

    /// <summary>
    /// Parses one task row in any of the four layouts. A row of at least 27 columns uses the
    /// progress positions; shorter rows use the legacy positions, which are shifted from column 12
    /// on. IsPinned is detected by whether column 12 holds a boolean, because in the 19-column
    /// layout that cell holds Priority instead.
    /// </summary>
    private static ScheduledTask ParseTask(string[] parts)
    {
        RequireColumnCount(parts, 19, "tasks");

        // Rows are padded to the matched header width, so a 28-column file gives 28 parts and a
        // 27-column file gives 27; both use the progress positions.
        var usesExportedProgress = parts.Length >= 27;
        var hasPreferredResourceColumn = usesExportedProgress ? parts.Length >= 28 : parts.Length >= 21;
        var pinnedIndex = usesExportedProgress ? 19 : 12;
        // For example, in a 20-column row ending in ...,Unscheduled,true,1,... column 12 is true,
        // so Priority is read from 13. In a 19-column row ending in ...,Unscheduled,1,... column
        // 12 is 1, TryParse fails, and Priority is read from 12.
        var hasPinnedColumn = parts.Length > pinnedIndex && bool.TryParse(parts[pinnedIndex], out _);
        var priorityIndex = usesExportedProgress ? 20 : hasPinnedColumn ? 13 : 12;
        var colorIndex = usesExportedProgress ? 21 : hasPinnedColumn ? 14 : 13;
        var dueDateIndex = usesExportedProgress ? 22 : hasPinnedColumn ? 15 : 14;
        var sequenceIndex = usesExportedProgress ? 23 : hasPinnedColumn ? 16 : 15;
        var predecessorIndex = usesExportedProgress ? 24 : hasPinnedColumn ? 17 : 16;
        var requiredIndex = usesExportedProgress ? 25 : hasPinnedColumn ? 18 : 17;
        var preferredIndex = usesExportedProgress ? 26 : hasPinnedColumn ? 19 : 18;
        // In the 28-column layout Notes is column 27. Otherwise Notes is the last column: 26, 19
        // and 18 for the 27-, 20- and 19-column layouts when the row has no extra columns.
        var notesIndex = hasPreferredResourceColumn ? preferredIndex + 1 : parts.Length - 1;
        // Progress fields are read only in the progress layouts and otherwise default to null or
        // 0. Status is matched with case, unlike in the progress import. A blank required integer
        // throws, and the row loop reports that with a row number; Description, Color and Notes
        // stay empty strings rather than null.
        return new ScheduledTask
        {
            TaskId = parts[0],
            WorkPackageId = NullIfEmpty(parts[1]),
            OperationNumber = int.Parse(parts[2]),
            Name = parts[3],
            TaskCode = NullIfEmpty(parts[4]),
            SetupCode = NullIfEmpty(parts[5]),
            Description = parts[6],
            DurationMinutes = int.Parse(parts[7]),
            ScheduledStart = string.IsNullOrWhiteSpace(parts[8]) ? null : DateTimeOffset.Parse(parts[8]),
            ScheduledEnd = string.IsNullOrWhiteSpace(parts[9]) ? null : DateTimeOffset.Parse(parts[9]),
            AssignedResourceId = NullIfEmpty(parts[10]),
            Status = Enum.Parse<ScheduledTaskStatus>(parts[11]),
            PlannedQuantity = usesExportedProgress && !string.IsNullOrWhiteSpace(parts[12]) ? decimal.Parse(parts[12], CultureInfo.InvariantCulture) : null,
            CompletedQuantity = usesExportedProgress && !string.IsNullOrWhiteSpace(parts[13]) ? decimal.Parse(parts[13], CultureInfo.InvariantCulture) : 0,
            CompletedMinutes = usesExportedProgress && !string.IsNullOrWhiteSpace(parts[14]) ? int.Parse(parts[14], CultureInfo.InvariantCulture) : 0,
            ActualStart = usesExportedProgress && !string.IsNullOrWhiteSpace(parts[15]) ? DateTimeOffset.Parse(parts[15]) : null,
            ActualEnd = usesExportedProgress && !string.IsNullOrWhiteSpace(parts[16]) ? DateTimeOffset.Parse(parts[16]) : null,
            LastProgressUpdate = usesExportedProgress && !string.IsNullOrWhiteSpace(parts[17]) ? DateTimeOffset.Parse(parts[17]) : null,
            ProgressSource = usesExportedProgress ? NullIfEmpty(parts[18]) : null,
            IsPinned = hasPinnedColumn && bool.Parse(parts[pinnedIndex]),
            Priority = int.Parse(parts[priorityIndex]),
            Color = parts[colorIndex],
            DueDate = string.IsNullOrWhiteSpace(parts[dueDateIndex]) ? null : DateTimeOffset.Parse(parts[dueDateIndex]),
            Sequence = int.Parse(parts[sequenceIndex]),
            PredecessorTaskIds = parts.Length > predecessorIndex && !string.IsNullOrWhiteSpace(parts[predecessorIndex])
                ? parts[predecessorIndex].Split('|', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries).ToList()
                : [],
            RequiredCapabilityTags = parts.Length > requiredIndex && !string.IsNullOrWhiteSpace(parts[requiredIndex])
                ? parts[requiredIndex].Split('|', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries).ToList()
                : [],
            PreferredResourceIds = hasPreferredResourceColumn && parts.Length > preferredIndex && !string.IsNullOrWhiteSpace(parts[preferredIndex])
                ? parts[preferredIndex].Split('|', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries).ToList()
                : [],
            Notes = parts[notesIndex]
        };
    }

    /// <summary>
    /// Parses one progress row. Every column after TaskId is optional, and a blank cell becomes
    /// null, which keeps an absent value distinct from zero. Status names are matched ignoring
    /// case.
    /// </summary>
    private static TaskProgressImportRow ParseTaskProgress(string[] parts)
    {
        RequireColumnCount(parts, 10, "task progress");

        return new TaskProgressImportRow
        {
            TaskId = parts[0],
            Status = string.IsNullOrWhiteSpace(parts[1]) ? null : Enum.Parse<ScheduledTaskStatus>(parts[1], true),
            PlannedQuantity = string.IsNullOrWhiteSpace(parts[2]) ? null : decimal.Parse(parts[2], CultureInfo.InvariantCulture),
            CompletedQuantity = string.IsNullOrWhiteSpace(parts[3]) ? null : decimal.Parse(parts[3], CultureInfo.InvariantCulture),
            CompletedMinutes = string.IsNullOrWhiteSpace(parts[4]) ? null : int.Parse(parts[4], CultureInfo.InvariantCulture),
            ActualStart = string.IsNullOrWhiteSpace(parts[5]) ? null : DateTimeOffset.Parse(parts[5]),
            ActualEnd = string.IsNullOrWhiteSpace(parts[6]) ? null : DateTimeOffset.Parse(parts[6]),
            ProgressUpdatedAt = string.IsNullOrWhiteSpace(parts[7]) ? null : DateTimeOffset.Parse(parts[7]),
            ProgressSource = NullIfEmpty(parts[8]),
            Notes = NullIfEmpty(parts[9])
        };
    }

    /// <summary>
    /// Parses one resource row. Type is matched with case, IsActive must read as true or false, and
    /// a blank in either throws, which the row loop reports with a row number. CapabilityTags
    /// splits on '|' with items trimmed and blanks dropped, so "cut| |laser" gives cut and laser.
    /// </summary>
    private static Resource ParseResource(string[] parts)
    {
        RequireColumnCount(parts, 8, "resources");

        return new Resource
        {
            ResourceId = parts[0],
            Name = parts[1],
            Type = Enum.Parse<ResourceType>(parts[2]),
            TeamId = NullIfEmpty(parts[3]),
            Color = parts[4],
            IsActive = bool.Parse(parts[5]),
            CapabilityTags = string.IsNullOrWhiteSpace(parts[6])
                ? []
                : parts[6].Split('|', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries).ToList(),
            Notes = parts[7]
        };
    }

    /// <summary>
    /// Parses one weekly calendar row; day names match DayOfWeek ignoring case, and hours are read
    /// as whole integers as written.
    /// </summary>
    private static ResourceCalendarImportRow ParseResourceCalendar(string[] parts)
    {
        RequireColumnCount(parts, 5, "resource calendars");

        return new ResourceCalendarImportRow
        {
            ResourceId = parts[0],
            DayOfWeek = Enum.Parse<DayOfWeek>(parts[1], true),
            IsWorkingDay = bool.Parse(parts[2]),
            StartHour = int.Parse(parts[3]),
            EndHour = int.Parse(parts[4])
        };
    }

    /// <summary>
    /// Parses one exception row. Date is read with the invariant culture and cut to its day, so a
    /// value carrying a time of day keeps only the date part.
    /// </summary>
    private static ResourceCalendarExceptionImportRow ParseResourceCalendarException(string[] parts)
    {
        RequireColumnCount(parts, 5, "resource calendar exceptions");

        return new ResourceCalendarExceptionImportRow
        {
            ResourceId = parts[0],
            Date = DateTime.Parse(parts[1], CultureInfo.InvariantCulture).Date,
            IsWorkingDay = bool.Parse(parts[2]),
            StartHour = int.Parse(parts[3]),
            EndHour = int.Parse(parts[4])
        };
    }

    /// <summary>
    /// Parses one work package row. Blank dates become null, but Priority is required and a blank
    /// one throws, which the row loop reports with its row number.
    /// </summary>
    private static WorkPackage ParseWorkPackage(string[] parts)
    {
        RequireColumnCount(parts, 11, "work packages");

        return new WorkPackage
        {
            WorkPackageId = parts[0],
            Name = parts[1],
            ExternalSourceSystem = NullIfEmpty(parts[2]),
            ExternalRecordId = NullIfEmpty(parts[3]),
            ExternalDisplayCode = NullIfEmpty(parts[4]),
            ReleaseDate = string.IsNullOrWhiteSpace(parts[5]) ? null : DateTimeOffset.Parse(parts[5]),
            ReadyAfter = string.IsNullOrWhiteSpace(parts[6]) ? null : DateTimeOffset.Parse(parts[6]),
            DueDate = string.IsNullOrWhiteSpace(parts[7]) ? null : DateTimeOffset.Parse(parts[7]),
            Priority = int.Parse(parts[8]),
            Color = parts[9],
            Notes = parts[10]
        };
    }

    /// <summary>
    /// Throws a FormatException naming the count found; the row loops catch that type and rethrow
    /// it with the row number.
    /// </summary>
    private static void RequireColumnCount(string[] parts, int count, string importName)
    {
        if (parts.Length < count)
        {
            throw new FormatException($"Expected at least {count} columns for {importName}, but found {parts.Length}.");
        }
    }

    /// <summary>
    /// Blank or whitespace-only text becomes null; any other text is returned unchanged, including
    /// its surrounding spaces.
    /// </summary>
    private static string? NullIfEmpty(string value) => string.IsNullOrWhiteSpace(value) ? null : value;
}
