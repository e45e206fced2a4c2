/*
 * Collects validation messages, each tagged with a severity string, in the order they are added.
 * AddError and AddWarning are the only ways to add one. ErrorCount and WarningCount rescan the
 * whole list on every read by matching the exact strings "Error" and "Warning", so nothing is
 * cached.
 */
namespace BasicScheduling.Domain;

public sealed record ValidationMessage(string Severity, string Message);

public sealed record OverlapInfo(string ResourceId, string FirstTaskId, string SecondTaskId, DateTimeOffset Start, DateTimeOffset End);

public sealed class ValidationResult
{
    private readonly List<ValidationMessage> _messages = [];

    public IReadOnlyList<ValidationMessage> Messages => _messages;
    public int ErrorCount => _messages.Count(message => message.Severity == "Error");
    public int WarningCount => _messages.Count(message => message.Severity == "Warning");

    public void AddError(string message) => _messages.Add(new ValidationMessage("Error", message));

    public void AddWarning(string message) => _messages.Add(new ValidationMessage("Warning", message));
}
