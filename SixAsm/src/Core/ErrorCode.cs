namespace SixAsm.Core;

/// <summary>
/// Error codes categorized by assembly phase for systematic error handling.
/// Iterative passes allow forward references to resolve in later iterations.
/// </summary>
public enum ErrorCode
{
    // Core (0-99)
    None = 0,
    /// <summary>
    /// Codes keep their explicit values so each hundred marks an assembly phase; a new code belongs
    /// inside its phase's range, and existing values should not be renumbered.
    /// </summary>
    FileNotFound = 1,
    FileReadError = 2,
    FileWriteError = 3,
    IncludeRecursion = 4,

    // Lexical errors (100-199)
    SyntaxError = 100,
    UnexpectedCharacter = 101,
    UnterminatedString = 102,
    UnterminatedComment = 103,
    InvalidNumber = 104,
    UnbalancedParentheses = 105,
    UnbalancedBrackets = 106,
    MissingOperand = 107,
    ExtraOperand = 108,
    InvalidLabel = 109,

    // Expression errors (200-299)
    DivisionByZero = 200,
    /// <summary>
    /// Raised when an expression result exceeds what the evaluator can hold, as distinct from a
    /// value too wide for an operand.
    /// </summary>
    ExpressionOverflow = 201,
    UndefinedSymbol = 202,
    TypeMismatch = 203,
    CircularReference = 204,

    // Instruction errors (300-399)
    UnknownMnemonic = 300,
    IllegalAddressingMode = 301,
    ForcedModeInvalid = 302,
    BranchOutOfRange = 303,
    /// <summary>
    /// Covers operands that do not fit their field, for example an immediate of $1234 where only
    /// one byte is encoded.
    /// </summary>
    ValueOutOfRange = 304,
    AddressMustBeZeroPage = 305,
    AddressMustBe16Bit = 306,

    // Directive errors (400-499)
    UnknownDirective = 400,
    InvalidDirectiveArgument = 401,
    ProcessorRequired = 402,
    ProcessorAlreadySet = 403,
    OriginReversed = 404,
    MacroNotFound = 405,
    MacroRedefined = 406,
    MacroNestingTooDeep = 407,
    MissingEndm = 408,
    UnexpectedEndm = 409,
    MissingEndif = 410,
    UnexpectedEndif = 411,
    UnexpectedElse = 412,
    RepeatNegative = 413,

    // Symbol errors (500-599)
    LabelRedefined = 500,
    ConstantRedefined = 501,
    SymbolValueMismatch = 502,

    // Pass/assembly errors (600-699)
    TooManyPasses = 600,
    /// <summary>
    /// Reported after the final pass for symbols that never received a value, while earlier passes
    /// still treat them as forward references.
    /// </summary>
    UnresolvedSymbols = 601,
    OutputError = 602,

    // Internal errors (900-999)
    InternalError = 900
}

/// <summary>Whether an error should be ignored or will stop the assembly process.</summary>
public enum ErrorSeverity
{
    /// <summary>Informational, not an error.</summary>
    Info,

    /// <summary>Warning, assembly continues.</summary>
    Warning,

    /// <summary>Error, may continue on later passes.</summary>
    Error,

    /// <summary>Fatal, assembly cannot continue.</summary>
    Fatal
}
