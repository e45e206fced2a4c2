/*
 * Scores the open workspace against a benchmark definition chosen from a JSON file and returns a
 * status line for the window. The file is picked and deserialized with case-insensitive property
 * names. SchedulingBenchmarkScorer then scores the workspace, reports the objective value and
 * checks it against the known best. An expected schedule in the file adds a count of differences.
 */
using System.Text.Json;
using System.Windows;
using BasicScheduling.Application;

namespace BasicScheduling.Desktop;

public static class DesktopBenchmarkScoreService
{
	private const string BenchmarkFilter = "Benchmark definition (*.json)|*.json|All files (*.*)|*.*";
	/// <summary>
	/// Case-insensitive matching lets the file's property names differ in case from the
	/// definition's.
	/// </summary>
	private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

	/// <summary>
	/// Scores the current workspace against a benchmark definition file and returns the status
	/// text, or null when no file was picked. Expected placements are compared only when the file
	/// lists them.
	/// </summary>
	public static string? ScoreCurrentSchedule(Window owner, SchedulingWorkspaceService workspaceService)
	{
		var path = DesktopFileDialogService.PickFileToOpen(owner, BenchmarkFilter);
		if (path is null)
		{
			return null;
		}

		SchedulingBenchmarkDefinition definition;
		try
		{
			// A file holding the JSON literal null deserializes to null and is turned into a
			// JsonException, so it gets the same message as malformed JSON.
			definition = JsonSerializer.Deserialize<SchedulingBenchmarkDefinition>(System.IO.File.ReadAllText(path), JsonOptions)
				?? throw new JsonException("The file holds no benchmark definition.");
		}
		catch (Exception exception) when (exception is JsonException or System.IO.IOException)
		{
			return $"Could not read benchmark {System.IO.Path.GetFileName(path)}: {exception.Message}";
		}

		var workspace = workspaceService.CurrentWorkspace;
		// The score depends only on the workspace; the definition decides which objective is
		// reported and what counts as the known best.
		var score = SchedulingBenchmarkScorer.Score(workspace);
		// A blank Name falls back to the file name.
		var name = string.IsNullOrWhiteSpace(definition.Name) ? System.IO.Path.GetFileName(path) : definition.Name;
		var status =
			$"Benchmark {name}: {definition.Objective} {SchedulingBenchmarkScorer.GetObjectiveValue(definition, score)} " +
			$"({(SchedulingBenchmarkScorer.MeetsKnownBest(definition, score) ? "meets" : "misses")} known best {definition.KnownBestScore}); " +
			$"{score.LateTaskCount} late, {score.UnscheduledTaskCount} unscheduled, {score.OverlapCount} overlaps, " +
			$"{score.PrecedenceViolationCount} precedence violations{(score.FeasibleData ? string.Empty : ", not feasible")}.";
		if (definition.ExpectedSchedule.Count == 0)
		{
			return status;
		}

		var differences = SchedulingBenchmarkScorer.CompareExpectedSchedule(workspace, definition.ExpectedSchedule);
		return differences.Count == 0
			? $"{status} Matches the expected schedule."
			: $"{status} {differences.Count} difference{(differences.Count == 1 ? string.Empty : "s")} from the expected schedule, first: {differences[0]}";
	}
}
