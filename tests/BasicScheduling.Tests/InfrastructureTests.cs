/*
 * Integration tests for the infrastructure layer, working on real files in a temporary folder: the
 * SQLite workspace repository, CSV and workbook import and export, the JSON settings store and the
 * license verifier. Round trips are checked by serializing both sides to JSON and comparing the
 * strings, so every public property must survive, not just chosen fields. The sample builders put
 * commas, quotes and line breaks into text fields to exercise CSV quoting.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using BasicScheduling.Application;
using BasicScheduling.Domain;
using BasicScheduling.Infrastructure;
using BasicScheduling.Infrastructure.Licensing;
using Microsoft.Data.Sqlite;

namespace BasicScheduling.Tests;

public sealed class InfrastructureTests : TempDirectoryTest
{
    /// <summary>
    /// The column order the resource import expects. It also builds workbook header rows and
    /// appears in the expected error text.
    /// </summary>
    private const string ResourceHeader = "ResourceId,Name,Type,TeamId,Color,IsActive,CapabilityTags,Notes";
    private const string ProgressHeader = "TaskId,Status,PlannedQuantity,CompletedQuantity,CompletedMinutes,ActualStart,ActualEnd,ProgressUpdatedAt,ProgressSource,Notes";
    private readonly CsvImportExportService _csv = new();

    /// <summary>
    /// A fixed −4 hour offset makes the JSON comparisons fail if a round trip drops or shifts the
    /// offset.
    /// </summary>
    private static DateTimeOffset At(int day, int hour) => new(2026, 3, day, hour, 0, 0, TimeSpan.FromHours(-4));

    /// <summary>
    /// Comparing serialized JSON checks all public properties without needing equality members on
    /// the model classes.
    /// </summary>
    private static string Json(object value) => JsonSerializer.Serialize(value);

    /// <summary>
    /// Writes the given lines as a file in the temporary folder and returns its path, ready for an
    /// import call.
    /// </summary>
    private string Write(string name, params string[] lines)
    {
        var path = Path.Combine(TempDirectory, name);
        File.WriteAllLines(path, lines);
        return path;
    }

    private static WorkPackage SampleWorkPackage() => new()
    {
        WorkPackageId = "WP1", Name = "Order, rush", ExternalSourceSystem = "ERP", ExternalRecordId = "42",
        ReleaseDate = At(2, 8), ReadyAfter = At(2, 10), DueDate = At(6, 17), Priority = 2, Notes = "say \"hi\""
    };

    private static ScheduledTask SampleTask() => new()
    {
        TaskId = "T1", WorkPackageId = "WP1", OperationNumber = 1, Name = "Cut", TaskCode = "C-1", SetupCode = "X",
        Description = "first, then \"second\"", DurationMinutes = 90, ScheduledStart = At(2, 8), ScheduledEnd = At(2, 9),
        AssignedResourceId = "R1", Status = ScheduledTaskStatus.InProgress, PlannedQuantity = 12.5m, CompletedQuantity = 2.5m,
        CompletedMinutes = 15, ActualStart = At(2, 8), LastProgressUpdate = At(2, 9), ProgressSource = "MES", IsPinned = true,
        Priority = 3, DueDate = At(3, 12), Sequence = 4, PredecessorTaskIds = ["T0", "T00"], RequiredCapabilityTags = ["cut"],
        PreferredResourceIds = ["R1"], Notes = "a,b"
    };

    [Fact]
    public void SqliteWorkspaceRepository_SavesAndLoadsTheWorkspace()
    {
        var repository = new SqliteWorkspaceRepository();
        // The path sits in a data subfolder that the test never creates itself.
        var path = Path.Combine(TempDirectory, "data", "plan.db");
        // A brand-new workspace has no Filters text; it must still save.
        repository.Save(path, new ScheduleWorkspace());
        Assert.Empty(repository.Load(path).Tasks);

        var task = SampleTask();
        // ReadyAfter and the operation requirement are set only here, so this round trip also
        // covers those fields.
        task.ReadyAfter = At(2, 7);
        task.OperationRequirements = [new OperationRequirement { RequirementId = "Q1", Kind = RequirementKind.Tool, SharedItemId = "S1", Quantity = 2m }];
        var workspace = new ScheduleWorkspace
        {
            WorkPackages = [SampleWorkPackage()],
            Resources =
            [
                new Resource
                {
                    // Non-default values throughout, so a column that is dropped or defaulted on
                    // load would show up in the comparison.
                    ResourceId = "R1", Name = "Press", Type = ResourceType.Machine, TeamId = "team", IsActive = false,
                    WeeklySchedule = Resource.CreateUniformWeeklySchedule(6, 14), CapabilityTags = ["cut", "press"],
                    DateExceptions = [new ResourceDateException { Date = new DateTime(2026, 3, 3), IsWorkingDay = true, StartHour = 10, EndHour = 12 }]
                }
            ],
            Tasks = [task],
            ViewState = new ScheduleViewState
            {
                ZoomLevel = TimelineZoomLevel.Weekly, VisibleStart = At(2, 0), VisibleEnd = At(9, 0), FrozenUntil = At(2, 12),
                GroupByTeam = true, Filters = "late", SelectedTaskIds = ["T1"], SelectedResourceIds = ["R1", "R2"]
            }
        };

        repository.Save(path, workspace);
        var loaded = repository.Load(path);

        // The anonymous objects select only these four parts of the workspace; other workspace
        // properties are not compared.
        Assert.Equal(
            Json(new { workspace.WorkPackages, workspace.Resources, workspace.Tasks, workspace.ViewState }),
            Json(new { loaded.WorkPackages, loaded.Resources, loaded.Tasks, loaded.ViewState }));

        // A bare file name lands in the current folder.
        var barePath = $"bare-{Guid.NewGuid():N}.db";
        try
        {
            repository.Save(barePath, workspace);
            Assert.Single(repository.Load(barePath).Tasks);
        }
        finally
        {
            // Pooled SQLite connections can keep the file open, so the pools are cleared before
            // the file is deleted.
            SqliteConnection.ClearAllPools();
            File.Delete(barePath);
        }
    }

    [Fact]
    public void SqliteWorkspaceRepository_ReadsLegacyJobsUntilTheWorkPackagesAreSaved()
    {
        var repository = new SqliteWorkspaceRepository();
        var path = Path.Combine(TempDirectory, "legacy.db");
        // Builds an old-format database by hand, with only a Jobs table, to test loading of legacy
        // data.
        using (var connection = new SqliteConnection($"Data Source={path}"))
        {
            connection.Open();
            using var command = connection.CreateCommand();
            command.CommandText = "CREATE TABLE Jobs(JobId TEXT, Name TEXT, JobCode TEXT, ReleaseDate TEXT, MaterialReadyDate TEXT, DueDate TEXT, Priority INTEGER, Color TEXT, Notes TEXT);"
                + "INSERT INTO Jobs VALUES('J1', 'Old job', 'OJ', NULL, NULL, NULL, 2, '#fff', '');";
            command.ExecuteNonQuery();
        }

        var workspace = repository.Load(path);
        // A legacy job comes back as a work package: JobId maps to WorkPackageId and JobCode to
        // ExternalDisplayCode.
        Assert.Equal(("J1", "OJ"), (workspace.WorkPackages.Single().WorkPackageId, workspace.WorkPackages.Single().ExternalDisplayCode));

        // The user deletes every work package and saves; the old jobs must not come back.
        workspace.WorkPackages.Clear();
        // Saving an empty package list must take priority over the legacy Jobs rows on the next
        // load.
        repository.Save(path, workspace);
        Assert.Empty(repository.Load(path).WorkPackages);
    }

    [Fact]
    public void CsvImportExportService_ExportedTasksResourcesAndWorkPackagesImportBack()
    {
        // The second task carries only defaults, so empty cells must also import back to the same
        // values.
        var tasks = new[] { SampleTask(), new ScheduledTask { TaskId = "T2", Name = "Loose" } };
        // Notes holds a comma and a CRLF, which only survive if the field is quoted.
        var resources = new[] { new Resource { ResourceId = "R1", Name = "Press", Type = ResourceType.Team, TeamId = "t", CapabilityTags = ["a", "b"], Notes = "x, y\r\nsecond line" } };
        var workPackages = new[] { SampleWorkPackage() };
        var (taskPath, resourcePath, workPackagePath) = (Path.Combine(TempDirectory, "t.csv"), Path.Combine(TempDirectory, "r.csv"), Path.Combine(TempDirectory, "w.csv"));

        _csv.ExportTasks(taskPath, tasks);
        _csv.ExportResources(resourcePath, resources);
        _csv.ExportWorkPackages(workPackagePath, workPackages);

        Assert.Equal(Json(tasks), Json(_csv.ImportTasks(taskPath)));
        Assert.Equal(Json(resources), Json(_csv.ImportResources(resourcePath)));
        Assert.Equal(Json(workPackages), Json(_csv.ImportWorkPackages(workPackagePath)));
    }

    [Fact]
    public void CsvImportExportService_ImportsCalendarsExceptionsProgressAndTheTaskTemplate()
    {
        // The lowercase "monday" is accepted as a day name, and the empty line between the rows is
        // skipped.
        var calendars = _csv.ImportResourceCalendars(Write("cal.csv", "ResourceId,DayOfWeek,IsWorkingDay,StartHour,EndHour", "R1,monday,true,6,14", "", "R1,Sunday,false,0,0"));
        Assert.Equal([(DayOfWeek.Monday, true, 6, 14), (DayOfWeek.Sunday, false, 0, 0)], calendars.Select(row => (row.DayOfWeek, row.IsWorkingDay, row.StartHour, row.EndHour)));

        var exception = Assert.Single(_csv.ImportResourceCalendarExceptions(Write("exc.csv", "ResourceId,Date,IsWorkingDay,StartHour,EndHour", "R1,2026-05-26,true,10,14")));
        Assert.Equal(("R1", new DateTime(2026, 5, 26), true, 10, 14), (exception.ResourceId, exception.Date, exception.IsWorkingDay, exception.StartHour, exception.EndHour));

        // The status "inprogress" is lowercase, ActualEnd is empty and the Notes column is missing
        // entirely. The empty ActualEnd and the missing Notes both import as null.
        var progress = Assert.Single(_csv.ImportTaskProgress(Write("progress.csv", ProgressHeader, "T1,inprogress,10,4.5,90,2026-03-02T08:00:00-04:00,,2026-03-02T12:00:00-04:00,MES")));
        Assert.Equal(("T1", ScheduledTaskStatus.InProgress, 10m, 4.5m, 90), (progress.TaskId, progress.Status, progress.PlannedQuantity, progress.CompletedQuantity, progress.CompletedMinutes));
        Assert.Equal((At(2, 8), null, At(2, 12), "MES", null), (progress.ActualStart, progress.ActualEnd, progress.ProgressUpdatedAt, progress.ProgressSource, progress.Notes));

        var templatePath = Path.Combine(TempDirectory, "template.csv");
        _csv.ExportTaskTemplate(templatePath);
        // The template holds one sample row, and it must import as a valid task.
        var template = Assert.Single(_csv.ImportTasks(templatePath));
        Assert.Equal(("task-001", "wp-001", 10, "Cut Parts", 60, ScheduledTaskStatus.Unscheduled), (template.TaskId, template.WorkPackageId, template.OperationNumber, template.Name, template.DurationMinutes, template.Status));
        Assert.Equal((false, 1, 1, new DateTimeOffset(2026, 5, 1, 17, 0, 0, TimeSpan.FromHours(-4))), (template.IsPinned, template.Priority, template.Sequence, template.DueDate!.Value));
        Assert.Equal(["cut"], template.RequiredCapabilityTags);
        Assert.Empty(template.PreferredResourceIds);
    }

    [Fact]
    public void CsvImportExportService_ImportsASequenceWorkbook()
    {
        const string Main = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
        // Plain values become inline strings; values starting with '<' are raw cells; null leaves a gap.
        static string Row(params string?[] cells) => "<row>" + string.Concat(cells.Select((value, index) => value is null ? ""
            : value.StartsWith('<') ? value.Replace("<c", $"<c r=\"{(char)('A' + index)}2\"")
            : $"<c r=\"{(char)('A' + index)}2\" t=\"inlineStr\"><is><t>{value}</t></is></c>")) + "</row>";
        static string Sheet(params string[] rows) => $"<worksheet xmlns=\"{Main}\"><sheetData>{string.Concat(rows)}</sheetData></worksheet>";

        var path = Path.Combine(TempDirectory, "plan.xlsx");
        // Builds a minimal workbook package by hand, with only the parts the importer reads.
        using (var zip = ZipFile.Open(path, ZipArchiveMode.Create))
        {
            void Put(string name, string xml)
            {
                using var writer = new StreamWriter(zip.CreateEntry(name).Open());
                writer.Write(xml);
            }

            // Sheets are found by name: "Resources" and "task_progress".
            Put("xl/workbook.xml", $"<workbook xmlns=\"{Main}\" xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\"><sheets>"
                + "<sheet name=\"Resources\" sheetId=\"1\" r:id=\"rId1\"/><sheet name=\"task_progress\" sheetId=\"2\" r:id=\"rId2\"/></sheets></workbook>");
            // One target is relative to the workbook folder and the other is an absolute package
            // path; both must resolve.
            Put("xl/_rels/workbook.xml.rels", "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">"
                + "<Relationship Id=\"rId1\" Target=\"worksheets/sheet1.xml\"/><Relationship Id=\"rId2\" Target=\"/xl/worksheets/sheet2.xml\"/></Relationships>");
            // One shared string is split across two text runs that must be joined into "Laser 1".
            Put("xl/sharedStrings.xml", $"<sst xmlns=\"{Main}\"><si><r><t>Laser </t></r><r><t>1</t></r></si></sst>");
            // The name is shared string index 0, TeamId is a gap, IsActive is a boolean cell and
            // the Notes cell is absent.
            Put("xl/worksheets/sheet1.xml", Sheet(Row(ResourceHeader.Split(',')), Row("R9", "<c t=\"s\"><v>0</v></c>", "Machine", null, "#111111", "<c t=\"b\"><v>1</v></c>", "laser|cut")));
            // An empty row between the header and the data must be skipped. CompletedMinutes is a
            // plain numeric cell.
            Put("xl/worksheets/sheet2.xml", Sheet(Row(ProgressHeader.Split(',')), Row(), Row("T1", "Complete", null, null, "<c><v>30</v></c>")));
        }

        var data = _csv.ImportSequenceWorkbook(path);

        var resource = Assert.Single(data.Resources);
        // The missing TeamId cell becomes null, while the missing Notes cell becomes an empty
        // string.
        Assert.Equal(("R9", "Laser 1", ResourceType.Machine, null, "#111111", true, ""), (resource.ResourceId, resource.Name, resource.Type, resource.TeamId, resource.Color, resource.IsActive, resource.Notes));
        Assert.Equal(["laser", "cut"], resource.CapabilityTags);
        var progress = Assert.Single(data.TaskProgress);
        Assert.Equal(("T1", ScheduledTaskStatus.Complete, null, 30), (progress.TaskId, progress.Status, progress.PlannedQuantity, progress.CompletedMinutes));
        // Sheets that are absent from the workbook give empty lists rather than an error.
        Assert.Empty(data.Tasks);
        Assert.Empty(data.WorkPackages);
    }

    [Fact]
    public void CsvImportExportService_RefusesAMalformedRowWithItsLineNumber()
    {
        // The header counts as row 1. The third row opens a quote that never closes, so the quote
        // swallows the rest of the line.
        var path = Write("bad.csv", ResourceHeader, "R1,Press,Machine,,#fff,true,,", "R2,\"Lathe,Machine,,#fff,true,,");

        var error = Assert.Throws<FormatException>(() => _csv.ImportResources(path));

        // The message names the import kind, the row, the cause and the expected header.
        Assert.Equal($"CSV resources import failed at row 3: A quoted field is missing its closing quote. Expected header: {ResourceHeader}", error.Message);
    }

    [Fact]
    public void JsonAppSettingsStore_RoundTripsPathThemeAndPalette()
    {
        var path = Path.Combine(TempDirectory, "settings", "settings.json");
        var store = new JsonAppSettingsStore(path);
        // With no file on disk, the store returns defaults: no path, the Light theme and the Soft
        // palette.
        Assert.Null(store.LoadLastWorkspacePath());
        Assert.Equal(AppTheme.Light, store.LoadAppTheme());
        Assert.Equal(Json(TimelinePalette.Soft()), Json(store.LoadTimelinePalette()));

        var palette = TimelinePalette.HighContrast();
        palette.GridLineColor = "#123456";
        store.SaveLastWorkspacePath("/plans/a.db");
        store.SaveAppTheme(AppTheme.Dark);
        store.SaveTimelinePalette(palette);

        // A new store on the same path must read the values back from the file, not from memory.
        var reloaded = new JsonAppSettingsStore(path);
        Assert.Equal("/plans/a.db", reloaded.LoadLastWorkspacePath());
        Assert.Equal(AppTheme.Dark, reloaded.LoadAppTheme());
        Assert.Equal(Json(palette), Json(reloaded.LoadTimelinePalette()));
    }

    [Fact]
    public void SignedLicenseVerifier_RefusesForgedOversizedAndMalformedDocuments()
    {
        // A throwaway key: the verifier gets only its public half and nothing is ever signed with it.
        using var rsa = RSA.Create(2048);
        var verifier = new SignedLicenseVerifier(rsa.ExportSubjectPublicKeyInfoPem());
        // The payload is "{}", and the signature is 256 random bytes, the size of a 2048-bit RSA
        // signature, so the check fails on the signature itself.
        var forged = Json(new LicenseEnvelope(Convert.ToBase64String("{}"u8.ToArray()), Convert.ToBase64String(RandomNumberGenerator.GetBytes(256))));
        string Refusal(string document) => Assert.Throws<InvalidDataException>(() => verifier.Verify(document, DateTimeOffset.UtcNow)).Message;

        Assert.Equal("License signature is not valid.", Refusal(forged));
        // One character over 64 KiB is refused by size before any parsing is tried.
        Assert.Equal("License file is too large.", Refusal(new string(' ', 64 * 1024 + 1)));
        // Text that is not JSON is refused with a format message rather than a signature message.
        Assert.Equal("This is not a valid SequenceBoard license file.", Refusal("{not json"));
    }
}
