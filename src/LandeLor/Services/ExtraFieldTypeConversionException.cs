/*
 * Exception raised when some metadata values cannot be converted to a requested type, recording
 * how many failed.
 */
using System;

namespace LandeLor.Services;

public sealed class ExtraFieldTypeConversionException : Exception
{
    public ExtraFieldTypeConversionException(int incompatibleValueCount)
        : base("Some metadata values cannot be converted to the requested type.")
    {
        // Stored exactly as passed; zero or negative counts are not rejected.
        IncompatibleValueCount = incompatibleValueCount;
    }

    public int IncompatibleValueCount { get; }
}
