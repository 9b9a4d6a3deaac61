/*
 * ServerDebugActivity turns periodic observations of connected players into an Allowed flag that
 * drops once the server has been empty for a grace period. ServerSaveRequests installs Harmony
 * hooks on the native save path. One prefix makes HardSaveBlock report false instead of running
 * when a ready dedicated server has no distribution platform. Timing hooks around the save request
 * and world save record durations and throttle warnings without changing the native outcome. The
 * hooks find their instance through a static field set only after every patch succeeds.
 */
using BepInEx.Logging;
using HarmonyLib;
using HeimKit.Core.Diagnostics;
using HeimKit.Core.Native;
using System.Diagnostics;

namespace HeimKit.Core.Lifecycle;

public sealed class ServerDebugActivity
{
	public const double EmptyGraceSeconds = 300;

	/// <summary>
	/// Starting at 0 rather than null counts the server as empty from time zero, e.g. a first
	/// observation at 400 with no players already gives Allowed false.
	/// </summary>
	private double? _emptySince = 0;
	private double _lastObserved;

	public bool Allowed { get; private set; } = true;

	public void Observe(double now, bool? hasConnectedPlayers)
	{
		if (double.IsNaN(now) || double.IsInfinity(now))
		{
			return;
		}
		// A clock going backwards restarts tracking at the new time, with Allowed true.
		if (now < _lastObserved)
		{
			Reset(now);
		}
		_lastObserved = now;
		if (hasConnectedPlayers == true)
		{
			_emptySince = null;
			Allowed = true;
			return;
		}
		// An unknown player state (null) neither starts nor clears the timer; it only re-evaluates
		// one already running.
		if (hasConnectedPlayers == false && _emptySince == null)
		{
			_emptySince = now;
		}
		if (_emptySince != null)
		{
			// e.g. empty since 100: at 399 still allowed, at 400 not.
			Allowed = now - _emptySince.Value < EmptyGraceSeconds;
		}
	}

	public void Reset(double now = 0)
	{
		_emptySince = now;
		_lastObserved = now;
		Allowed = true;
	}
}

internal sealed class ServerSaveRequests : System.IDisposable
{
	private readonly ManualLogSource _log;
	private static ServerSaveRequests? _current;
	private readonly Harmony _hooks = new("heimkit.server_save_requests");
	private bool _announced;
	private long _nextWarning;

	internal ServerSaveRequests(ManualLogSource log)
	{
		_log = log;
		try
		{
			_hooks.Patch(
				NativeAccess.Target(typeof(ZNet), "HardSaveBlock"),
				new HarmonyMethod(typeof(ServerSaveRequests), nameof(BeforeGuard)));
			// Failure does not prove that the native server did not start the save.
			// Therefore this observer never prevents or masks a native save exception.
			_hooks.Patch(NativeAccess.Target(typeof(ZNet), "RPC_Save", typeof(ZRpc)),
				new HarmonyMethod(typeof(ServerSaveRequests), nameof(Begin)),
				finalizer: new HarmonyMethod(typeof(ServerSaveRequests), nameof(RequestEnded)));
			_hooks.Patch(NativeAccess.Target(typeof(ZNet), "SaveWorld", typeof(bool)),
				new HarmonyMethod(typeof(ServerSaveRequests), nameof(Begin)),
				finalizer: new HarmonyMethod(typeof(ServerSaveRequests), nameof(SaveEnded)));
			_current = this;
		}
		catch
		{
			// If any patch fails, every hook this instance installed is removed before rethrowing,
			// and _current stays unset.
			_hooks.UnpatchSelf();
			throw;
		}
	}

	/// <summary>
	/// True only when all four hold, e.g. a non-dedicated server or one with a distribution
	/// platform never takes the fallback.
	/// </summary>
	internal static bool NeedsFallback(
		bool server,
		bool dedicated,
		bool gameReady,
		bool platformAvailable) =>
		server && dedicated && gameReady && !platformAvailable;

	/// <summary>
	/// Harmony prefix: returning false skips native HardSaveBlock and makes __result its return
	/// value; returning true runs the native method unchanged.
	/// </summary>
	private static bool BeforeGuard(ZNet __instance, ref bool __result)
	{
		var instance = _current;
		if (instance == null || !NeedsFallback(
			__instance.IsServer(),
			__instance.IsDedicated(),
			Game.instance != null,
			Splatform.PlatformManager.DistributionPlatform != null))
		{
			return true;
		}
		__result = false;
		ServerPerformance.SaveGuardFallbacks.Add(0);
		// Announced once per instance; a logging failure is swallowed so the prefix still returns.
		if (!instance._announced)
		{
			instance._announced = true;
			try
			{
				DiagnosticLog.Write(instance._log, "HeimKit",
					"Applied the Windows dedicated-server save guard fallback " +
					"because native platform metadata is unavailable.",
					level: LogLevel.Info);
			}
			catch
			{
			}
		}
		return false;
	}

	/// <summary>
	/// The start timestamp reaches the matching finalizer through Harmony's __state.
	/// </summary>
	private static void Begin(out long __state) =>
		__state = Stopwatch.GetTimestamp();

	private static System.Exception? RequestEnded(
		System.Exception? __exception,
		long __state)
	{
		try
		{
			// A zero state is treated as having no start timestamp, so no duration is recorded.
			if (__state != 0)
			{
				PerformanceStages.Record(
					"HeimKit",
					"native_save_request",
					ServerPerformance.Milliseconds(Stopwatch.GetTimestamp() - __state),
					-1, -1, -1);
			}
			if (__exception != null)
			{
				_current?.Warn(__exception);
			}
		}
		catch
		{
		}
		// Returning the exception passes it on unchanged; null means the native call did not
		// throw.
		return __exception;
	}

	private static System.Exception? SaveEnded(
		System.Exception? __exception,
		long __state)
	{
		try
		{
			if (__state != 0)
			{
				PerformanceStages.Record(
					"HeimKit",
					"native_save_prepare",
					ServerPerformance.Milliseconds(Stopwatch.GetTimestamp() - __state),
					-1, -1, -1);
			}
		}
		catch
		{
		}
		return __exception;
	}

	private void Warn(System.Exception error)
	{
		var now = Stopwatch.GetTimestamp();
		if (now < _nextWarning)
		{
			return;
		}
		// The next warning comes at least 300 seconds later, counted in Stopwatch ticks; failures
		// in between are not logged.
		_nextWarning = now + Stopwatch.Frequency * 300L;
		DiagnosticLog.Write(_log, "HeimKit",
			"Native save request failed with " + error.GetType().Name +
			"; completion is unconfirmed. The native exception remains visible.",
			level: LogLevel.Warning);
	}

	public void Dispose()
	{
		if (ReferenceEquals(_current, this))
		{
			_current = null;
		}
		// Hooks are removed even when another instance holds _current.
		_hooks.UnpatchSelf();
	}
}
