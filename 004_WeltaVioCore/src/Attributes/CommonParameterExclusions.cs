using System;
using System.Linq;
using System.Threading;
using Microsoft.Extensions.Logging;

namespace WeltaVio.Core.Attributes;

/// <summary>
/// Pre-configured sets of parameter types to exclude from logging.
/// </summary>
public static class CommonParameterExclusions
{
    /// <summary>
    /// Minimal exclusions: CancellationToken only.
    /// </summary>
    public static readonly Type[] Minimal = new[]
    {
        typeof(CancellationToken)
    };

    /// <summary>
    /// Standard exclusions: CancellationToken and logging infrastructure.
    /// </summary>
    public static readonly Type[] Standard = new[]
    {
        typeof(CancellationToken),
        typeof(ILogger),
        typeof(IServiceProvider)
    };

    /// <summary>
    /// Type names are kept as assembly-qualified strings, so this assembly needs no reference to
    /// ASP.NET Core; Type.GetType resolves them only when the named assembly can be loaded.
    /// </summary>
    private static readonly string[] AspNetCoreTypeNames = new[]
    {
        "Microsoft.AspNetCore.Http.HttpContext, Microsoft.AspNetCore.Http.Abstractions",
        "Microsoft.AspNetCore.Http.HttpRequest, Microsoft.AspNetCore.Http.Abstractions",
        "Microsoft.AspNetCore.Http.HttpResponse, Microsoft.AspNetCore.Http.Abstractions",
        "System.Security.Claims.ClaimsPrincipal, System.Security.Claims"
    };

    private static readonly string[] EntityFrameworkTypeNames = new[]
    {
        "Microsoft.EntityFrameworkCore.DbContext, Microsoft.EntityFrameworkCore"
    };

    /// <summary>
    /// ASP.NET Core exclusions: standard set + HTTP context types.
    /// </summary>
    public static Type[] AspNetCore => _aspNetCoreCache ??= BuildWithOptionalTypes(Standard, AspNetCoreTypeNames);

    /// <summary>
    /// Data access exclusions: standard set + DbContext.
    /// </summary>
    public static Type[] DataAccess => _dataAccessCache ??= BuildWithOptionalTypes(Standard, EntityFrameworkTypeNames);

    /// <summary>
    /// Full exclusions: standard set + ASP.NET Core + EF Core.
    /// </summary>
    public static Type[] Full => _fullCache ??= BuildWithOptionalTypes(
        Standard, AspNetCoreTypeNames.Concat(EntityFrameworkTypeNames).ToArray());

    /// <summary>
    /// Lazily filled caches. Concurrent first reads may build the array twice, but each build gives
    /// an equal result, so the last write wins harmlessly.
    /// </summary>
    private static Type[]? _aspNetCoreCache;
    private static Type[]? _dataAccessCache;
    private static Type[]? _fullCache;

    /// <summary>
    /// Returns a new array each call, so callers never share or mutate Standard. A name that fails
    /// to resolve is skipped rather than throwing, so on a host without EF Core the DataAccess set
    /// equals Standard.
    /// </summary>
    private static Type[] BuildWithOptionalTypes(Type[] baseTypes, string[] optionalTypeNames)
    {
        var result = new System.Collections.Generic.List<Type>(baseTypes);
        foreach (var typeName in optionalTypeNames)
        {
            // throwOnError false returns null for unloadable assemblies instead of raising
            // TypeLoadException.
            var type = Type.GetType(typeName, throwOnError: false);
            if (type != null) result.Add(type);
        }
        return result.ToArray();
    }
}
