namespace SixAsm.Core;

/// <summary>
/// Collects and manages assembler diagnostics.
/// </summary>
public sealed class ErrorReporter
{
    public IReadOnlyList<AssemblerError> Errors => _errors;
    /// <summary>
    /// Counts Error and Fatal, since the comparison relies on the enum ordering Info &lt; Warning
    /// &lt; Error &lt; Fatal.
    /// </summary>
    public int ErrorCount => _errors.Count(e => e.Severity >= ErrorSeverity.Error);
    public bool HasErrors => ErrorCount > 0;
    public bool HasFatalError => _errors.Any(e => e.Severity == ErrorSeverity.Fatal);

    private readonly List<AssemblerError> _errors = new();

    public void Add(AssemblerError error) => _errors.Add(error);
    /// <summary>
    /// Clears every diagnostic, warnings and info included, so a new pass reports each one once.
    /// </summary>
    public void ClearErrors() => _errors.Clear();
}
