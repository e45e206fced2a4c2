/*
 * Declares the CSV exchange contract. Exporters write tasks, work packages, resources or a whole
 * workspace to a path, template exporters take only a path, and importers read a path back into
 * domain objects or into dedicated import-row types.
 */
using System.Collections.Generic;
using BasicScheduling.Domain;

namespace BasicScheduling.Application;

public interface ICsvImportExportService
{
    void ExportTasks(string path, IEnumerable<ScheduledTask> tasks);
    void ExportWorkPackages(string path, IEnumerable<WorkPackage> workPackages);
    void ExportResources(string path, IEnumerable<Resource> resources);
    void ExportSchedule(string path, ScheduleWorkspace workspace);
    void ExportTaskTemplate(string path);
    void ExportWorkPackageTemplate(string path);
    void ExportResourceTemplate(string path);
    void ExportResourceCalendarTemplate(string path);
    void ExportResourceCalendarExceptionTemplate(string path);
    IReadOnlyList<WorkPackage> ImportWorkPackages(string path);
    IReadOnlyList<ScheduledTask> ImportTasks(string path);
    IReadOnlyList<TaskProgressImportRow> ImportTaskProgress(string path);
    IReadOnlyList<Resource> ImportResources(string path);
    IReadOnlyList<ResourceCalendarImportRow> ImportResourceCalendars(string path);
    IReadOnlyList<ResourceCalendarExceptionImportRow> ImportResourceCalendarExceptions(string path);
    /// <summary>
    /// Unlike the other importers, this returns one combined result object rather than a list.
    /// </summary>
    SequenceWorkbookImportData ImportSequenceWorkbook(string path);
}
