/*
 * Runs callbacks one at a time, in enqueue order, by chaining each one onto the previous tail task
 * on the default scheduler. A pending counter and a last-completion timestamp, both guarded by
 * _sync, let WaitForIdleAsync poll for a quiet queue.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;

namespace VELLERA
{
	/// <summary>
	/// Serializes callback processing.
	/// </summary>
	internal sealed class SerialCallbackQueue
	{
		private readonly object _sync = new object();
		private Task _tail = Task.CompletedTask;
		private int _pending;
		private long _lastCompleted = Stopwatch.GetTimestamp();

		internal int PendingCount { get { lock (_sync) return _pending; } }

		internal Task Enqueue(Func<Task> process)
		{
			if (process == null) throw new ArgumentNullException("process");
			lock (_sync)
			{
				_pending++;
				// ContinueWith with an async lambda yields Task<Task>. Unwrap makes the tail
				// finish only when process's own task does, so the next callback waits for the
				// full async work.
				_tail = _tail.ContinueWith(
					async previous =>
					{
						// Reading Exception marks a faulted predecessor as observed; one
						// callback's failure does not stop the next.
						if (previous.IsFaulted) { AggregateException ignored = previous.Exception; }
						try { await process().ConfigureAwait(false); }
						finally
						{
							lock (_sync)
							{
								_pending--;
								_lastCompleted = Stopwatch.GetTimestamp();
							}
						}
					},
					System.Threading.CancellationToken.None,
					TaskContinuationOptions.None,
					TaskScheduler.Default
				).Unwrap();
				return _tail;
			}
		}

		internal async Task<bool> WaitForIdleAsync(TimeSpan quietPeriod, TimeSpan maxWait)
		{
			if (quietPeriod < TimeSpan.Zero || maxWait <= TimeSpan.Zero)
				throw new ArgumentOutOfRangeException("maxWait");
			long started = Stopwatch.GetTimestamp();
			System.Diagnostics.Stopwatch elapsed = System.Diagnostics.Stopwatch.StartNew();
			while (elapsed.Elapsed < maxWait)
			{
				lock (_sync)
				{
					// Quiet time runs from the later of the call start and the last completion.
					// With a 200 ms quietPeriod and an idle queue, this returns true after about
					// 200 ms, polled every 50 ms.
					double quietSeconds = (Stopwatch.GetTimestamp() - Math.Max(started,
						_lastCompleted)) / (double)Stopwatch.Frequency;
					if (_pending == 0 && quietSeconds >= quietPeriod.TotalSeconds)
						return true;
				}
				await Task.Delay(50).ConfigureAwait(false);
			}
			lock (_sync)
			{
				// When time runs out, pending work throws; an empty queue that was not quiet long
				// enough returns false.
				if (_pending != 0) throw new TimeoutException(
					"Callback processing did not drain. Pending=[" + _pending + "]");
				return false;
			}
		}
	}
}
