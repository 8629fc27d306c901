/*
 * Builds the service's own device state machine (repository, factory, state manager, event
 * handler, retry policy) in a DI container where every other dependency is a DispatchProxy that
 * returns completed tasks and defaults. The tests then drive the machine by firing triggers.
 * CreateMachine stores the container and the repository in fields, so WaitForAttemptAsync, the
 * failure test and Dispose need it to have run first. Backup outcomes come from FakeExecutor,
 * whose delegate decides success and which progress callbacks fire. The disk-space test builds no
 * machine, only the evaluator and a notification proxy with a hand-written cooldown.
 */
using System.Reflection;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Stateless;
using WeltaVio.Core.Interfaces;
using WeltaVio.Core.Interfaces.Devices;
using WeltaVio.Core.Interfaces.Orchestration;
using WeltaVio.Core.Models;
using WeltaVio.Devices.Contracts.Models;
using WeltaVio.Service.Components;
using WeltaVio.Service.Infrastructure;
using WeltaVio.Service.Interfaces;
using WeltaVio.Service.Interfaces.Orchestration;
using WeltaVio.Service.Orchestration;
using WeltaVio.Service.Orchestration.StateHandlers;

namespace WeltaVio.Service.Tests.Orchestration;

/// <summary>
/// The device state machine as the service builds it (StateMachineFactory, DeviceStateManager, the
/// backup state handler), with the services around it replaced by inert ones. A state whose
/// handler needs services this container lacks is still entered; only its handler does not run.
/// Also the disk-space toasts a backup raises.
/// </summary>
public sealed class StateMachineRuleTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own temporary folder; backup paths resolve under it and Dispose
    /// deletes it.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("weltavio-sm-").FullName;
    private readonly Device _device = Device.FromUdid("00008110-00AABBCCDDEEFF00");

    [Fact]
    public async Task Extraction_StartsFromIdleAndAfterAFinishedBackup_AndATriggerNotPermittedIsRefused()
    {
        var (manager, machine) = CreateMachine(new FakeExecutor(_ => Task.FromResult(new BackupResult { Success = true })));

        // From Idle, BackupComplete has no permitted transition, so the manager throws with a "not
        // permitted" message and the state stays Idle.
        var refused = await Assert.ThrowsAsync<InvalidOperationException>(
            () => manager.FireTriggerAsync(_device, DeviceTrigger.BackupComplete, CancellationToken.None));
        Assert.Contains("not permitted", refused.Message);
        Assert.Equal(DeviceState.Idle, machine.State);

        // Stateless's GetInfo exposes the configured graph, so the BackupComplete to
        // ExtractingContacts edge on TransitionToExtraction is checked without running a backup.
        var fromBackupComplete = machine.GetInfo().States.Single(s => (DeviceState)s.UnderlyingState == DeviceState.BackupComplete);
        Assert.Contains(fromBackupComplete.FixedTransitions, t =>
            (DeviceTrigger)t.Trigger.UnderlyingTrigger == DeviceTrigger.TransitionToExtraction
            && (DeviceState)t.DestinationState.UnderlyingState == DeviceState.ExtractingContacts);

        // /api/extract fires StartExtraction from Idle (its handler cannot be built in this container).
        await Record.ExceptionAsync(() => manager.FireTriggerAsync(_device, DeviceTrigger.StartExtraction, CancellationToken.None));
        // The exception from the handler is recorded and dropped, but the transition has already
        // taken place, so the state reads ExtractingContacts.
        Assert.Equal(DeviceState.ExtractingContacts, machine.State);
    }

    [Fact]
    public async Task ABackupThatNeverAsksThePasscode_MovesThroughEveryBackupStateIntoComplete()
    {
        // The delegate calls the progressing and then the finalizing callback before it reports
        // success; the ! operators rely on the machine having set both on the context.
        var executor = new FakeExecutor(async ctx =>
        {
            await ctx.OnBackupProgressing!();
            await ctx.OnBackupFinalizing!();
            return new BackupResult { Success = true, Message = "done" };
        });
        var (manager, machine) = CreateMachine(executor);
        var entered = new List<DeviceState>();
        // OnTransitioned records every destination, so the test sees the whole path and not just
        // the final state.
        machine.OnTransitioned(t => entered.Add(t.Destination));

        await manager.FireTriggerAsync(_device, DeviceTrigger.StartBackup, CancellationToken.None);
        // StartBackup returns before the attempt finishes, so the test waits on the attempt task
        // held in the device context.
        await WaitForAttemptAsync();

        // BackupWaitingForPasscode is entered even though the executor never asks for a passcode,
        // and all six states must come in exactly this order.
        Assert.Equal(new[]
        {
            DeviceState.BackupInitializing, DeviceState.BackupWaitingForPasscode, DeviceState.BackupPreparing,
            DeviceState.BackupInProgress, DeviceState.BackupFinalizing, DeviceState.BackupComplete,
        }, entered);
        // A single call shows that a successful attempt is not retried.
        Assert.Equal(1, executor.Calls);
    }

    [Fact]
    public async Task AFailedBackupAttempt_EndsInErrorWithItsMessage()
    {
        var (manager, machine) = CreateMachine(new FakeExecutor(_ =>
            Task.FromResult(new BackupResult { Success = false, Message = "The device refused the backup" })));

        await manager.FireTriggerAsync(_device, DeviceTrigger.StartBackup, CancellationToken.None);
        await WaitForAttemptAsync();

        // A result with Success false ends in Error, and its Message becomes the context's
        // LastError.
        Assert.Equal(DeviceState.Error, machine.State);
        Assert.Equal("The device refused the backup", _repository!.GetContext(_device.Udid)!.LastError);
    }

    [Fact]
    public async Task DiskSpaceToasts_ADipBackToAToastedLevelInsideTheCooldownStaysSilent_AWorseLevelIsShown()
    {
        // CheckCooldown returns true only while cooling is false and sets it to true, so a second
        // check returns false until ResetCooldown clears it.
        var cooling = false;
        var toasts = new List<string>();
        var notifications = Inert<INotificationService>(
            ("CheckCooldown", _ => !cooling && (cooling = true)),
            ("ResetCooldown", _ => cooling = false),
            ("SendInfoNotificationAsync", args => { toasts.Add((string)args![0]!); return Task.CompletedTask; }));
        var config = new ServiceConfiguration();
        var evaluator = new DiskSpaceLevelEvaluator(notifications, config, NullLogger<DiskSpaceLevelEvaluator>.Instance);

        var thresholds = config.Backup.DiskSpaceThresholds;
        // Four readings: one byte under the warning level, exactly at it, one byte under it again,
        // then one byte under the critical level.
        foreach (var free in new[] { thresholds.WarningBytes - 1, thresholds.WarningBytes, thresholds.WarningBytes - 1, thresholds.CriticalBytes - 1 })
            await evaluator.EvaluateForFreeBytesAsync(free, "drive", CancellationToken.None);

        // Four readings give two toasts: the first warning dip and the critical reading; the
        // repeated warning dip raises none.
        Assert.Equal(["Backup drive low on space", "Backup drive critically low"], toasts);
    }

    /// <summary>
    /// Set by CreateMachine; WaitForAttemptAsync and the failure test read the device context
    /// through it.
    /// </summary>
    private IStateMachineRepository? _repository;
    /// <summary>
    /// Kept so that Dispose can dispose the container and its singletons.
    /// </summary>
    private ServiceProvider? _services;

    /// <summary>
    /// Registers the orchestration types as real implementations together with the given executor.
    /// Every other dependency is filled with an inert proxy. It then creates the machine for the
    /// test device and returns it with its manager.
    /// </summary>
    private (IDeviceStateManager Manager, StateMachine<DeviceState, DeviceTrigger> Machine) CreateMachine(FakeExecutor executor)
    {
        var services = new ServiceCollection().AddLogging();
        services.AddSingleton<IStateMachineRepository, StateMachineRepository>();
        services.AddSingleton<StateMachineFactory>();
        services.AddSingleton<IDeviceStateManager, DeviceStateManager>();
        services.AddSingleton<IDeviceStatusProvider, DeviceStatusProvider>();
        services.AddSingleton<DeviceEventHandler>();
        services.AddScoped<IDeviceContextAccessor, DeviceContextAccessor>();
        services.AddSingleton<BackupRetryPolicy>();
        services.AddSingleton<IBackupExecutor>(executor);
        // A backup path is a folder, named by the first argument, under this test's temporary
        // root.
        services.AddSingleton(Inert<IDevicePathResolver>(("GetBackupPath", args => Path.Combine(_root, (string)args![0]!))));
        foreach (var type in new[]
                 {
                     typeof(IStatusBroadcaster), typeof(INotificationService), typeof(IExtractionProgressReporter),
                     typeof(IBackupProgressTracker), typeof(ISleepBlocker), typeof(IBackupOrchestrator),
                     typeof(IExtractionDatabaseInitializer), typeof(IBackupHistoryManager), typeof(IConfigurationManager),
                     typeof(INotificationDeviceNameResolver), typeof(IDeviceEventCoordinator),
                 })
        {
            // Each listed interface becomes a singleton proxy with no answers, so all of its
            // methods return completed tasks or defaults.
            services.AddSingleton(type, InertOf(type));
        }

        _services = services.BuildServiceProvider();
        var manager = _services.GetRequiredService<IDeviceStateManager>();
        // Creates the device's machine; GetStateMachine below depends on this, because its result
        // is dereferenced without a check.
        manager.EnsureStateMachineExists(_device);
        _repository = _services.GetRequiredService<IStateMachineRepository>();
        return (manager, _repository.GetStateMachine(_device.Udid)!.Value.stateMachine);
    }

    private async Task WaitForAttemptAsync()
    {
        var context = _repository!.GetContext(_device.Udid)!;
        // Polls every 20 ms for at most 100 rounds, about two seconds, until the attempt task
        // appears, then gives the attempt up to 20 seconds; if the task never appears, the await
        // below throws.
        for (var i = 0; i < 100 && context.BackupAttemptTask is null; i++)
            await Task.Delay(20);
        await context.BackupAttemptTask!.WaitAsync(TimeSpan.FromSeconds(20));
    }

    public void Dispose()
    {
        _services?.Dispose();
        // A folder still in use raises IOException, which is ignored so that disposal always
        // completes.
        try { Directory.Delete(_root, recursive: true); } catch (IOException) { }
    }

    /// <summary>
    /// Counts the calls and passes the attempt context to the test's delegate, which decides the
    /// result.
    /// </summary>
    private sealed class FakeExecutor(Func<WeltaVio.Service.Orchestration.BackupAttemptContext, Task<BackupResult>> run) : IBackupExecutor
    {
        public int Calls;

        public Task<BackupResult> ExecuteBackupAsync(WeltaVio.Service.Orchestration.BackupAttemptContext context, CancellationToken cancellationToken = default)
        {
            // Interlocked keeps the count correct when the attempt runs on another thread than the
            // test.
            Interlocked.Increment(ref Calls);
            return run(context);
        }
    }

    /// <summary>
    /// Typed wrapper over InertOf for the registration sites and the notification proxy.
    /// </summary>
    private static T Inert<T>(params (string Method, Func<object?[]?, object?> Answer)[] answers) where T : class
        => (T)InertOf(typeof(T), answers);

    /// <summary>An implementation that does nothing: void, completed tasks, defaults (new instances for Task&lt;class&gt;).</summary>
    private static object InertOf(Type type, params (string Method, Func<object?[]?, object?> Answer)[] answers)
    {
        // DispatchProxy.Create<T, TProxy> takes its types as generic arguments, so the overload
        // with two type parameters and no parameters is found by reflection and closed over the
        // runtime type.
        var proxy = typeof(DispatchProxy).GetMethod(nameof(DispatchProxy.Create), 2, Type.EmptyTypes)!
            .MakeGenericMethod(type, typeof(InertProxy)).Invoke(null, null)!;
        ((InertProxy)proxy).Answers = answers.ToDictionary(a => a.Method, a => a.Answer);
        return proxy;
    }

    public class InertProxy : DispatchProxy
    {
        /// <summary>
        /// Empty by default, so a proxy built without answers falls through to the default returns.
        /// </summary>
        internal Dictionary<string, Func<object?[]?, object?>> Answers = new();

        protected override object? Invoke(MethodInfo? method, object?[]? args)
        {
            // A named answer takes precedence over the default return and receives the raw
            // argument array.
            if (Answers.TryGetValue(method!.Name, out var answer))
                return answer(args);
            var returns = method.ReturnType;
            if (returns == typeof(Task)) return Task.CompletedTask;
            if (returns.IsGenericType && returns.GetGenericTypeDefinition() == typeof(Task<>))
            {
                var inner = returns.GetGenericArguments()[0];
                // For Task<T>, a class other than string that has a public parameterless
                // constructor gets a new instance, a value type gets its default, and anything
                // else gets null. For example, Task<bool> yields a completed task of false.
                var value = inner.IsClass && inner != typeof(string) && inner.GetConstructor(Type.EmptyTypes) is not null
                    ? Activator.CreateInstance(inner)
                    : inner.IsValueType ? Activator.CreateInstance(inner) : null;
                // Task.FromResult is closed over T by reflection, because T is only known as a
                // Type.
                return typeof(Task).GetMethod(nameof(Task.FromResult))!.MakeGenericMethod(inner).Invoke(null, [value]);
            }
            // Any other value-type return gets its default; void and reference-type returns give
            // null.
            return returns.IsValueType && returns != typeof(void) ? Activator.CreateInstance(returns) : null;
        }
    }
}
