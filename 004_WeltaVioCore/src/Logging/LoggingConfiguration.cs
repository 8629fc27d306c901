using System;
using WeltaVio.Core.Attributes;
using Microsoft.Extensions.Logging;


namespace WeltaVio.Core.Logging;

/// <summary>
/// Configuration for automatic method logging.
/// </summary>
public class LoggingConfiguration
{
    /// <summary>
    /// When true, all exceptions within logged methods are logged automatically.
    /// </summary>
    public bool LogAllExceptions { get; set; } = false;


    /// <summary>
    /// When true, only public methods are logged. Private/internal methods are skipped.
    /// </summary>
    public bool PublicMethodsOnly { get; set; } = false;


    /// <summary>
    /// When true, all parameters (except excluded types) are logged automatically.
    /// </summary>
    public bool IncludeAllParameters { get; set; } = true;


    /// <summary>
    /// Parameter types to exclude from logging.
    /// Default: CommonParameterExclusions.Standard
    /// Use CommonParameterExclusions presets for common scenarios.
    /// </summary>
    public Type[] ExcludeParameterTypes { get; set; } = CommonParameterExclusions.Standard;


    /// <summary>
    /// Parameter type names to exclude from logging.
    /// </summary>
    public string[] ExcludeParameterTypeNames { get; set; } = Array.Empty<string>();


    /// <summary>
    /// Log level for successful method completion messages.
    /// Default: Debug.
    /// </summary>
    public LogLevel DefaultSuccessLogLevel { get; set; } = LogLevel.Debug;


    /// <summary>
    /// Preset: Log all methods with minimal exclusions.
    /// </summary>
    public static LoggingConfiguration LogAll()
    {
        // Matches the property defaults except for LogAllExceptions, so this preset differs from a
        // plain new instance only by logging exceptions.
        return new LoggingConfiguration
        {
            LogAllExceptions = true,
            IncludeAllParameters = true,
            ExcludeParameterTypes = CommonParameterExclusions.Standard
        };
    }


    /// <summary>
    /// Preset: Log all methods with high-frequency type exclusions.
    /// </summary>
    public static LoggingConfiguration LogAllMinimal()
    {
        // Same as LogAll except the exclusion list is the Minimal preset.
        return new LoggingConfiguration
        {
            LogAllExceptions = true,
            IncludeAllParameters = true,
            ExcludeParameterTypes = CommonParameterExclusions.Minimal
        };
    }


    /// <summary>
    /// Preset: Log all ASP.NET Core methods.
    /// </summary>
    public static LoggingConfiguration LogAllAspNetCore()
    {
        // Same as LogAll except the exclusion list is the AspNetCore preset.
        return new LoggingConfiguration
        {
            LogAllExceptions = true,
            IncludeAllParameters = true,
            ExcludeParameterTypes = CommonParameterExclusions.AspNetCore
        };
    }


    /// <summary>
    /// Preset: Log all methods with comprehensive exclusions.
    /// </summary>
    public static LoggingConfiguration LogAllFull()
    {
        // Same as LogAll except the exclusion list is the Full preset; PublicMethodsOnly stays
        // false in every preset, so private and internal methods are not skipped.
        return new LoggingConfiguration
        {
            LogAllExceptions = true,
            IncludeAllParameters = true,
            ExcludeParameterTypes = CommonParameterExclusions.Full
        };
    }


    /// <summary>
    /// Preset: Explicit logging only (no automatic logging).
    /// </summary>
    public static LoggingConfiguration ExplicitOnly()
    {
        // Every other property keeps its default here, so IncludeAllParameters stays true and the
        // Standard exclusions still apply.
        return new LoggingConfiguration
        {
            LogAllExceptions = false
        };
    }
}
