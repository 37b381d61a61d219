/*
 * What one action did. A skipped action neither succeeded nor failed; OutputPath names the file or
 * folder an action produced, where it produced one.
 */
namespace cydetra.guardian.Application.Models;

public sealed class ActionExecutionResult
{
    public bool IsSuccess { get; private init; }
    public bool IsSkipped { get; private init; }
    public string Message { get; private init; } = string.Empty;
    public string? OutputPath { get; private init; }

    public static ActionExecutionResult Succeeded(string message, string? outputPath = null)
        => new() { IsSuccess = true, Message = message, OutputPath = outputPath };

    public static ActionExecutionResult Skipped(string message)
        => new() { IsSkipped = true, Message = message };

    public static ActionExecutionResult Failed(string message)
        => new() { Message = message };
}
