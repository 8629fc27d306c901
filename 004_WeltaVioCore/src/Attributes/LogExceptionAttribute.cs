using Microsoft.Extensions.Logging;
using System;

namespace WeltaVio.Core.Attributes;

/// <summary>
/// Automatically logs exceptions with contextual parameters before rethrowing.
/// </summary>
[AttributeUsage(AttributeTargets.Method, Inherited = false, AllowMultiple = false)]
public sealed class LogExceptionAttribute : Attribute
{
    /// <summary>
    /// Parameter names to include in the exception log context.
    /// </summary>
    public string[] ParameterNames { get; }

    /// <summary>
    /// Custom operation name used in exception logs.
    /// </summary>
    public string? CustomOperationName { get; set; }

    /// <summary>
    /// Custom success message template with {MethodName}, {OperationName} placeholders.
    /// </summary>
    public string? SuccessMessage { get; set; }

    /// <summary>
    /// Log level for success messages (default: Debug).
    /// </summary>
    public LogLevel SuccessLogLevel { get; set; } = LogLevel.Debug;

    /// <summary>
    /// Each name given here selects a method parameter for the exception log context.
    /// </summary>
    public LogExceptionAttribute(params string[] parameterNames)
    {
        // A caller can pass an explicit null array to the params parameter; this keeps
        // ParameterNames non-null and empty in that case.
        ParameterNames = parameterNames ?? Array.Empty<string>();
    }
}

/// <summary>
/// The same as <see cref="LogExceptionAttribute"/>, naming <typeparamref name="T"/> as the logging category.
/// </summary>
[AttributeUsage(AttributeTargets.Method, Inherited = false, AllowMultiple = false)]
public sealed class LogExceptionAttribute<T> : Attribute
{
    public string[] ParameterNames { get; }

    public string? SuccessMessage { get; set; }

    public LogExceptionAttribute(params string[] parameterNames)
    {
        ParameterNames = parameterNames ?? Array.Empty<string>();
    }
}
