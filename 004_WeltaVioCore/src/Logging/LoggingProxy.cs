using WeltaVio.Core.Attributes;
using Microsoft.Extensions.Logging;
using System.Diagnostics;
using System.Reflection;
using System.Text.RegularExpressions;

namespace WeltaVio.Core.Logging
{
    /// <summary>
    /// Dynamic proxy that wraps service implementations with logging.
    /// </summary>
    /// <typeparam name="T">Service interface type.</typeparam>
    public class LoggingProxy<T> : DispatchProxy where T : class
    {
        /// <summary>
        /// Set once by Create right after DispatchProxy builds the instance; the null! defaults are
        /// never meant to be observed by Invoke.
        /// </summary>
        private T _target = null!;
        private ILogger _logger = null!;

        /// <summary>
        /// Configuration for exception logging behavior.
        /// </summary>
        private LoggingConfiguration? _configuration;

        /// <summary>
        /// Creates a new logging proxy for the specified target service.
        /// </summary>
        /// <param name="target">The service implementation to wrap.</param>
        /// <param name="logger">Logger for capturing exceptions.</param>
        /// <param name="configuration">Optional logging configuration.</param>
        /// <returns>Proxy instance implementing the service interface.</returns>
        public static T Create(T target, ILogger logger, LoggingConfiguration? configuration = null)
        {
            // DispatchProxy.Create emits a type deriving from LoggingProxy<T> that implements T,
            // so both casts succeed for an interface T.
            var proxy = Create<T, LoggingProxy<T>>() as LoggingProxy<T>;
            proxy!._target = target;
            proxy._logger = logger;
            proxy._configuration = configuration;
            return (proxy as T)!;
        }

        /// <summary>
        /// Intercepts method calls and wraps them with logging.
        /// </summary>
        /// <param name="targetMethod">The method being invoked.</param>
        /// <param name="args">Method arguments.</param>
        /// <returns>Method result.</returns>
        protected override object? Invoke(MethodInfo? targetMethod, object?[]? args)
        {
            // A proxy not made through Create has no target or logger; calls then return null
            // instead of throwing.
            if (targetMethod == null || _target == null || _logger == null)
                return null;

            // targetMethod is the interface method invoked on this proxy. [LogException] usually sits
            // on the implementation, so the implementation's method with the same name and parameter
            // types is consulted when the interface method carries no attribute.
            var implementationMethod = _target.GetType().GetMethod(
                targetMethod.Name,
                targetMethod.GetParameters().Select(p => p.ParameterType).ToArray());
            // An attribute on the interface method takes precedence over one on the implementation
            // method.
            var attr = targetMethod.GetCustomAttribute<LogExceptionAttribute>() ??
                       (implementationMethod?.GetCustomAttribute<LogExceptionAttribute>());

            // The fallback attribute is built fresh on each call, so type-level and configuration
            // settings apply only where no method-level attribute exists.
            if (attr == null)
            {
                attr = ResolveFallbackAttribute(targetMethod, implementationMethod);
            }

            // If no logging attribute, still invoke but can't log exceptions
            try
            {
                var result = targetMethod.Invoke(_target, args);

                // Handle async methods
                if (result is Task task)
                {
                    // The declared return type is used rather than the runtime task type, because
                    // the runtime object for a Task<TResult> method may be a subclass that the
                    // generic handler would not match.
                    var taskType = targetMethod.ReturnType;
                    if (taskType.IsGenericType && taskType.GetGenericTypeDefinition() == typeof(Task<>))
                    {
                        var genericTypeDefinition = typeof(LoggingProxy<T>)
                            .GetMethod(nameof(HandleAsyncMethodGeneric), BindingFlags.NonPublic | BindingFlags.Instance)!;
                        var resultType = taskType.GetGenericArguments()[0];
                        var genericMethod = genericTypeDefinition.MakeGenericMethod(resultType);
                        // Reflection is needed because TResult is only known at run time; the
                        // returned Task<TResult> keeps the caller's expected type.
                        return genericMethod.Invoke(this, new object[] { task, targetMethod, args!, attr! });
                    }
                    else
                    {
                        // A non-generic Task, or a ValueTask-free awaitable typed as Task, is
                        // awaited here so faults surface inside the logging wrapper and not at the
                        // caller.
                        return HandleAsyncMethod(task, targetMethod, args!, attr!);
                    }
                }

                // Sync method - success isn't logged here unless configured
                // notrace
                if (attr?.SuccessMessage != null)
                {
                    // Only a synchronous return reaches this point; async methods log success
                    // after their task completes.
                    LogSuccess(targetMethod, args!, attr, result);
                }
                return result;
            }
            catch (TargetInvocationException tie)
            {
                // MethodInfo.Invoke wraps the real exception in TargetInvocationException.
                // Log the inner exception (the actual failure) and rethrow it un-wrapped
                // so callers see the original type/stack rather than the reflection wrapper.
                var inner = tie.InnerException ?? tie;
                // With no attribute the failure still propagates; it is just not logged.
                if (attr != null)
                {
                    LogException(inner, targetMethod, args!, attr);
                }
                // Rethrowing the inner exception resets its stack trace to this frame, but the
                // type is the original one.
                throw inner;
            }
            catch (Exception ex)
            {
                if (attr != null)
                {
                    LogException(ex, targetMethod, args!, attr);
                }
                throw;
            }
        }

        /// <summary>
        /// Returns null when neither configuration nor the type's attribute enables blanket
        /// logging, or when the method fails the public-only rule.
        /// </summary>
        private LogExceptionAttribute? ResolveFallbackAttribute(MethodInfo targetMethod, MethodInfo? implementationMethod)
        {
            LogAllExceptionsAttribute? targetTypeAttribute = null;
            // The type-level attribute is consulted only when no configuration was supplied; any
            // supplied configuration, even one with LogAllExceptions off, overrides it.
            if (_configuration == null)
            {
                targetTypeAttribute = (_target?.GetType().GetCustomAttribute<LogAllExceptionsAttribute>());
            }

            var configurationEnabled = _configuration?.LogAllExceptions == true;
            var typeAttributeEnabled = targetTypeAttribute != null;

            if (!configurationEnabled && !typeAttributeEnabled)
            {
                return null;
            }

            // Every setting comes from the same source that enabled logging, never mixed between
            // configuration and attribute.
            var publicMethodsOnly = configurationEnabled ? _configuration!.PublicMethodsOnly : targetTypeAttribute!.PublicMethodsOnly;
            var includeParameters = configurationEnabled ? _configuration!.IncludeAllParameters : targetTypeAttribute!.IncludeAllParameters;
            var excludedTypes = configurationEnabled ? _configuration!.ExcludeParameterTypes : targetTypeAttribute!.ExcludeParameterTypes;
            var excludedTypeNames = configurationEnabled ? _configuration!.ExcludeParameterTypeNames : targetTypeAttribute!.ExcludeParameterTypeNames;
            var successLevel = configurationEnabled ? _configuration!.DefaultSuccessLogLevel : targetTypeAttribute!.DefaultSuccessLogLevel;

            // With publicMethodsOnly off, only methods declared on an interface qualify.
            if (!publicMethodsOnly && targetMethod.DeclaringType?.IsInterface != true)
            {
                return null;
            }
            else if (publicMethodsOnly && implementationMethod?.IsPublic != true)
            {
                return null;
            }

            var parameterNames = Array.Empty<string>();
            if (includeParameters)
            {
                var excludedTypeSet = new HashSet<Type>(excludedTypes ?? Array.Empty<Type>());
                foreach (var typeName in excludedTypeNames ?? Array.Empty<string>())
                {
                    // Names that do not resolve are ignored instead of failing the call.
                    var resolvedType = Type.GetType(typeName, throwOnError: false);
                    if (resolvedType != null)
                    {
                        excludedTypeSet.Add(resolvedType);
                    }
                }

                parameterNames = targetMethod.GetParameters()
                    .Where(p => !IsExcludedType(p.ParameterType, excludedTypeSet))
                    .Select(p => p.Name!)
                    .ToArray();
            }

            // The attribute carries no SuccessMessage, so blanket logging never records successes.
            return new LogExceptionAttribute(parameterNames)
            {
                SuccessLogLevel = successLevel
            };
        }

        /// <summary>
        /// Handles async methods with logging.
        /// </summary>
        private async Task HandleAsyncMethod(Task task, MethodInfo method, object?[] args, LogExceptionAttribute attr)
        {
            try
            {
                // ConfigureAwait(false) keeps the continuation off the caller's synchronization
                // context, so logging cannot deadlock a UI thread blocked on the task.
                await task.ConfigureAwait(false);
                // notrace
                if (attr?.SuccessMessage != null)
                {
                    LogSuccess(method, args, attr, null);
                }
            }
            catch (Exception ex)
            {
                if (attr != null)
                {
                    LogException(ex, method, args, attr);
                }
                // throw preserves the original stack; await already unwrapped any
                // AggregateException.
                throw;
            }
        }

        /// <summary>
        /// Handles async methods with return values.
        /// </summary>
        private async Task<TResult> HandleAsyncMethodGeneric<TResult>(Task<TResult> task, MethodInfo method, object?[] args, LogExceptionAttribute attr)
        {
            try
            {
                var result = await task.ConfigureAwait(false);
                // notrace
                if (attr?.SuccessMessage != null)
                {
                    LogSuccess(method, args, attr, result);
                }
                return result;
            }
            catch (Exception ex)
            {
                if (attr != null)
                {
                    LogException(ex, method, args, attr);
                }
                throw;
            }
        }

        /// <summary>
        /// Logs an exception with context.
        /// </summary>
        private void LogException(Exception ex, MethodInfo method, object?[] args, LogExceptionAttribute? attr)
        {
            // Example: "GetDocumentAsync" with no CustomOperationName logs "Failed to get
            // document".
            var operationName = attr?.CustomOperationName ?? ConvertMethodNameToOperationName(method.Name);

            if (attr?.ParameterNames?.Length > 0)
            {
                // Only named parameters appear; names that do not exist on the method are skipped.
                var context = BuildContextParameters(method, args, attr.ParameterNames);
                _logger.LogError(ex, "Failed to {OperationName}: {Context}", operationName, context);
            }
            else
            {
                _logger.LogError(ex, "Failed to {OperationName}", operationName);
            }
        }

        /// <summary>
        /// Logs successful method execution.
        /// </summary>
        private void LogSuccess(MethodInfo method, object?[]? args, LogExceptionAttribute attr, object? result)
        {
            if (string.IsNullOrEmpty(attr.SuccessMessage))
            {
                return;
            }

            // Build message with {paramName} substitution
            var message = attr.SuccessMessage;
            // Arguments are added in parameter order, then result, then count, so placeholders in
            // the message must appear in that same order to line up with the logger's positional
            // binding.
            var successArgs = new List<object?>();

            // Add parameters that appear in the message
            var parameters = method.GetParameters();
            foreach (var param in parameters)
            {
                var placeholder = $"{{{param.Name}}}";
                if (message.Contains(placeholder))
                {
                    var index = Array.IndexOf(parameters, param);
                    // args is null for a parameterless call, yielding a null argument.
                    successArgs.Add(args != null ? args[index] : null);
                }
            }

            // Add result if message contains {result}
            if (message.Contains("{result}"))
            {
                // A null result is still added, so later arguments keep their positions.
                successArgs.Add(result);
            }

            // Add count if message contains {count}
            if (result != null)
            {
                // Count is read by reflection from any result type that exposes a Count property,
                // such as a list.
                var countProperty = result.GetType().GetProperty("Count");
                if (countProperty != null && message.Contains("{count}"))
                {
                    successArgs.Add(countProperty.GetValue(result));
                }
            }

            // Log at configured level
            switch (attr.SuccessLogLevel)
            {
                // Levels other than Trace through Warning, such as Error, log nothing.
                case LogLevel.Trace:
                    _logger.LogTrace(message, successArgs.ToArray());
                    break;
                case LogLevel.Debug:
                    _logger.LogDebug(message, successArgs.ToArray());
                    break;
                case LogLevel.Information:
                    _logger.LogInformation(message, successArgs.ToArray());
                    break;
                case LogLevel.Warning:
                    _logger.LogWarning(message, successArgs.ToArray());
                    break;
            }
        }

        /// <summary>
        /// Builds context parameter string from method arguments.
        /// </summary>
        private string BuildContextParameters(MethodInfo method, object?[]? args, string[] parameterNames)
        {
            var parameters = method.GetParameters();
            var contextParts = new List<string>();

            foreach (var paramName in parameterNames)
            {
                var param = Array.Find(parameters, p => p.Name == paramName);
                if (param != null)
                {
                    var index = Array.IndexOf(parameters, param);
                    var value = args != null ? args[index] : null;
                    // Example: "documentId" with value 42 becomes "DocumentId=42". An empty name
                    // would throw here.
                    var capitalizedName = char.ToUpper(paramName[0]) + paramName.Substring(1);
                    contextParts.Add($"{capitalizedName}={value}");
                }
            }

            return string.Join(", ", contextParts);
        }

        /// <summary>
        /// Converts a C# method name to a human-readable operation name.
        /// </summary>
        /// <param name="methodName">Method name (e.g., "GetDocumentAsync").</param>
        /// <returns>Operation name (e.g., "get document").</returns>
        private static string ConvertMethodNameToOperationName(string methodName)
        {
            // Remove Async suffix
            if (methodName.EndsWith("Async"))
            {
                // Five is the length of "Async".
                methodName = methodName.Substring(0, methodName.Length - 5);
            }

            // Convert PascalCase to lowercase with spaces
            // "GetDocument" -> "get document"
            var result = Regex.Replace(methodName, "([A-Z])", " $1");
            // Consecutive capitals are split too, so "GetURL" becomes "get u r l".
            return result.Trim().ToLowerInvariant();
        }

        /// <summary>
        /// Determines whether a parameter type should be excluded from logging.
        /// </summary>
        /// <param name="parameterType">Parameter type to evaluate.</param>
        /// <param name="excludedTypes">Resolved excluded types.</param>
        /// <returns>True if the parameter should be excluded from logging.</returns>
        private static bool IsExcludedType(Type parameterType, HashSet<Type> excludedTypes)
        {
            // Exact type match
            if (excludedTypes.Contains(parameterType))
            {
                return true;
            }

            // Check if parameter type is assignable to any excluded type (handles inheritance)
            if (excludedTypes.Any(excluded => excluded.IsAssignableFrom(parameterType)))
            {
                // IsAssignableFrom also covers interfaces, so excluding an interface excludes
                // every implementing parameter type.
                return true;
            }

            // Check generic type definitions (e.g., List<int> -> List<>)
            if (parameterType.IsGenericType)
            {
                // Exact and assignable checks miss constructed generics against an open
                // definition, so List<int> is matched against List<> here.
                var genericTypeDef = parameterType.GetGenericTypeDefinition();
                if (excludedTypes.Contains(genericTypeDef))
                {
                    return true;
                }
            }

            return false;
        }
    }
}
