/*
 * Bundles an evaluated expression's integer and floating values with a resolved flag and the
 * optional symbol that blocked resolution. The static factories are the intended way to build one.
 */
using System;
using SixAsm.Symbols;

namespace SixAsm.Parsing;

/// <summary>Result of evaluating an expression.</summary>
public readonly struct ExpressionResult
{
    private readonly double _floatValue;

    public long Value { get; init; }
    public bool IsResolved { get; init; }
    public string? UnresolvedSymbol { get; init; }
    
    /// <summary>Float value (for floating point operations).</summary>
    public double FloatValue { get => _floatValue; init => _floatValue = value; }
    
    public static ExpressionResult Resolved(long value) => new() { Value = value, FloatValue = value, IsResolved = true };
    /// <summary>
    /// Math.Round defaults to banker's rounding, so 2.5 gives Value 2 and 3.5 gives 4, while
    /// FloatValue keeps the exact input.
    /// </summary>
    public static ExpressionResult Resolved(double value) => new() { Value = (long)Math.Round(value), FloatValue = value, IsResolved = true };
    /// <summary>
    /// Value and FloatValue stay 0 here.
    /// </summary>
    public static ExpressionResult Unresolved(string? symbol = null) => new() { IsResolved = false, UnresolvedSymbol = symbol };
}
