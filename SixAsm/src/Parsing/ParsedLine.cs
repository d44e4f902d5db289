namespace SixAsm.Parsing
{
    /// <summary>
    /// Represents a single line of assembly source code after parsing.
    /// Contains the label (if any), mnemonic/directive (if any), operand,
    /// and comment information.
    /// </summary>
    public sealed class ParsedLine
    {
        /// <summary>
        /// Backing field for Comment.
        /// </summary>
        private string? _comment;

        /// <summary>
        /// The label defined at the start of this line, or <c>null</c> if none.
        /// </summary>
        public string? Label { get; set; }

        /// <summary>
        /// The instruction mnemonic (e.g. "lda") or directive (e.g. ".org"),
        /// or <c>null</c> if this line is a directive with no further content.
        /// </summary>
        public string? Mnemonic { get; set; }

        /// <summary>
        /// The raw operand string exactly as it appeared in the source
        /// (e.g. "#$ff", "($fb),y", "loop").  <c>null</c> if there is no
        /// operand.
        /// </summary>
        public string? RawOperand { get; set; }

        /// <summary>
        /// Optional comment text (without the leading semicolon), or
        /// <c>null</c> if there is no comment.
        /// </summary>
        public string? Comment { get => _comment; set => _comment = value; }

        /// <summary>
        /// True if this line contained an instruction mnemonic.
        /// </summary>
        public bool HasMnemonic { get; set; }

        /// <summary>
        /// True if this line contained a directive starting with '.'.
        /// </summary>
        public bool IsDirective { get; set; }

        /// <summary>
        /// True if this line was empty or contained only a comment.
        /// </summary>
        public bool IsEmpty { get; set; }

        /// <summary>
        /// True if this line defines a label.
        /// </summary>
        public bool HasLabel => !string.IsNullOrEmpty(Label);
    }
}
