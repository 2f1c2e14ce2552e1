/*
 * Tracks one driver's startup as a single phase that moves forward by numeric value. MoveTo
 * ignores backward and repeated moves, and Failed blocks every later move until ResetForNewAttempt
 * returns to RootConfigured. The Can* properties let callers gate work on the phase reached. The
 * history list and phase changes are guarded by _phaseLock.
 */
using System;
using System.Collections.Generic;

namespace VELLERA
{
	public sealed class StartupCoordinator
	{
		private static void LogDebug(string message)
		{
			MyLogger.LogDebug("Startup", message);
		}

		// Normal startup phases only.
		public enum StartupPhase
		{
			Created = 0,
			SettingsLoaded = 10,
			RootConfigured = 20,

			TransportStarted = 30,
			PlatformRunning = 35,
			JsonFetched = 40,
			DevicesBuilt = 50,

			NormalSubcontrollersFlushed = 60,
			CallbackIdle = 105,
			AttributesInitialized = 80,
			WebhookMonitorStarted = 85,

			ContainersBuilt = 90,
			ContainerSubcontrollersFlushed = 100,

			ManagedDevicesRefreshed = 110,

			Ready = 120,
			Failed = 999
		}

		public string DriverId { get; private set; }
		public StartupPhase CurrentPhase
		{
			get { return _currentPhase; }
			private set { _currentPhase = value; }
		}

		/// <summary>
		/// volatile lets the getters read the phase without taking _phaseLock.
		/// </summary>
		private volatile StartupPhase _currentPhase;

		private readonly object _phaseLock = new object();

		// Diagnostic record of phase progression for this driver instance.
		private readonly List<string> _phaseHistory = new List<string>();

		public StartupCoordinator(string driverId)
		{
			DriverId = driverId ?? string.Empty;
			CurrentPhase = StartupPhase.Created;
			AddHistory("Created", "Startup coordinator created.");
		}

		public bool IsReady
		{
			get { return CurrentPhase == StartupPhase.Ready; }
		}

		public bool HasFailed
		{
			get { return CurrentPhase == StartupPhase.Failed; }
		}

		public bool HasReached(StartupPhase phase)
		{
			// Failed (999) exceeds every phase numerically, so it must be excluded; once failed,
			// HasReached(Ready) is false.
			return CurrentPhase >= phase && CurrentPhase != StartupPhase.Failed;
		}

		public bool CanProcessCallbacks
		{
			get
			{
				return HasReached(StartupPhase.NormalSubcontrollersFlushed);
			}
		}

		public bool CanInitializeAttributes
		{
			get
			{
				return HasReached(StartupPhase.NormalSubcontrollersFlushed);
			}
		}

		public bool CanBuildContainers
		{
			get
			{
				return HasReached(StartupPhase.AttributesInitialized);
			}
		}

		public bool CanMarkReady
		{
			get
			{
				return HasReached(StartupPhase.ManagedDevicesRefreshed)
					&& CurrentPhase != StartupPhase.Failed;
			}
		}

		/// <summary>
		/// The checks run in order: an existing failure blocks everything, then an explicit Failed
		/// is accepted from any phase, then rollbacks and repeats are ignored. Forward jumps are
		/// allowed, such as Created straight to Ready.
		/// </summary>
		public void MoveTo(StartupPhase nextPhase, string reason)
		{
			lock (_phaseLock)
			{
				if (CurrentPhase == StartupPhase.Failed)
				{
					LogDebug(
						"[SKIP] " + DriverId +
						" Cannot move to " + nextPhase +
						". Startup already failed. Reason=" + reason
					);
					return;
				}

				if (nextPhase == StartupPhase.Failed)
				{
					CurrentPhase = StartupPhase.Failed;
					AddHistory(nextPhase.ToString(), reason);

					LogDebug(
						"[ERROR] " + DriverId +
						" Startup moved to FAILED. Reason=" + reason
					);
					return;
				}

				if (nextPhase < CurrentPhase)
				{
					LogDebug(
						"[SKIP] " + DriverId +
						" Ignoring phase rollback " +
						CurrentPhase + " -> " + nextPhase +
						". Reason=" + reason
					);
					return;
				}

				if (nextPhase == CurrentPhase)
				{
					LogDebug(
						"[INFO] " + DriverId +
						" Startup phase already " +
						CurrentPhase +
						". Reason=" + reason
					);
					return;
				}

				StartupPhase previousPhase = CurrentPhase;

				CurrentPhase = nextPhase;
				AddHistory(nextPhase.ToString(), reason);

				LogDebug(
					"[SUCCESS] " + DriverId +
					" Startup phase " + previousPhase +
					" -> " + nextPhase +
					". Reason=" + reason
				);
			}
		}

		/// <summary>
		/// Runs unconditionally, even from Failed or Ready, and keeps the earlier history entries.
		/// </summary>
		public void ResetForNewAttempt(string reason)
		{
			lock (_phaseLock)
			{
				StartupPhase previousPhase = CurrentPhase;

				CurrentPhase = StartupPhase.RootConfigured;

				AddHistory(
					StartupPhase.RootConfigured.ToString(),
					"Startup reset for new attempt. PreviousPhase=[" +
					previousPhase.ToString() +
					"]. Reason=[" + (reason ?? string.Empty) + "]"
				);

				LogDebug(
					"[RESET] " + DriverId +
					" Startup reset for new attempt. PreviousPhase=[" + previousPhase.ToString() +
					"], NewPhase=[" + CurrentPhase.ToString() +
					"], Reason=[" + (reason ?? string.Empty) + "]"
				);
			}
		}

		public void Fail(string reason, Exception ex = null)
		{
			string failureReason = ex == null
				? reason
				: reason + " Exception=" + ex.Message;

			MoveTo(StartupPhase.Failed, failureReason);
		}

		/// <summary>
		/// Returns a copy taken under the lock, so callers can iterate it while phases keep
		/// changing.
		/// </summary>
		public string[] GetPhaseHistory()
		{
			lock (_phaseLock)
			{
				return _phaseHistory.ToArray();
			}
		}

		/// <summary>
		/// The caller must hold _phaseLock; the constructor is the exception because the instance
		/// is not yet shared. Timestamps use local time.
		/// </summary>
		private void AddHistory(string phase, string reason)
		{
			string entry =
				DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") +
				" | " + phase +
				" | " + reason;

			_phaseHistory.Add(entry);
		}
	}
}
