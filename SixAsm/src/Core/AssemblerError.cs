namespace SixAsm.Core;

/// <summary>
/// Represents a single assembler diagnostic (error, warning, or info).
/// </summary>
public sealed class AssemblerError
{
    private ErrorCode Code { get; }
    public ErrorSeverity Severity { get; }
    public string Message { get; }

    /// <summary>Source file name where the error originated (null if unknown).</summary>
    public string? FileName { get; init; }

    /// <summary>Line number in the source (1-based, 0 if unknown).</summary>
    public int Line { get; init; }

    /// <summary>Column number in the source (1-based, 0 if unknown).</summary>
    public int Column { get; init; }

    public AssemblerError(ErrorCode code, ErrorSeverity severity, string message)
    {
        Code = code;
        Severity = severity;
        Message = message;
    }

    public override string ToString()
    {
        // FileName wins over Line: with a file the form is "file:line:col: ", without one a
        // positive Line gives "Line n: ", otherwise no prefix.
        string location = FileName != null
            ? $"{FileName}:{Line}:{Column}: "
            : Line > 0 ? $"Line {Line}: " : "";
        // Severity values outside the four named ones fall back to "error" rather than throwing.
        string kind = Severity switch
        {
            ErrorSeverity.Info => "info",
            ErrorSeverity.Warning => "warning",
            ErrorSeverity.Error => "error",
            ErrorSeverity.Fatal => "fatal",
            _ => "error"
        };
        return $"{location}{kind}: {Message}";
    }
}
