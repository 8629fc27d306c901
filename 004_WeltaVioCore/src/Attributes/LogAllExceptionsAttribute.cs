using Microsoft.Extensions.Logging;
using System;

namespace WeltaVio.Core.Attributes;

/// <summary>
/// Automatically logs exceptions for all public methods in a class.
/// Parameters are automatically discovered and logged based on common types.
/// </summary>
[AttributeUsage(AttributeTargets.Class, Inherited = false, AllowMultiple = false)]
public sealed class LogAllExceptionsAttribute : Attribute
{
    /// <summary>
    /// The default log level for success messages if not specified per-method.
    /// </summary>
    public LogLevel DefaultSuccessLogLevel { get; set; } = LogLevel.Debug;

    /// <summary>
    /// Whether to include all detectable parameters in logging context.
    /// </summary>
    public bool IncludeAllParameters { get; set; } = true;

    /// <summary>
    /// Parameter types to exclude from logging (in addition to defaults).
    /// </summary>
    public Type[] ExcludeParameterTypes { get; set; } = CommonParameterExclusions.Standard;

    /// <summary>
    /// Parameter type names (by string) to exclude from logging.
    /// Use this when you don't have compile-time access to a type.
    /// </summary>
    public string[] ExcludeParameterTypeNames { get; set; } = Array.Empty<string>();

    /// <summary>
    /// Whether to only apply to public methods.
    /// </summary>
    public bool PublicMethodsOnly { get; set; }
}
