// Replaces the maker's Elbenix.Kit library: only the members AirMount calls.
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Elbenix.Kit
{
	/// <summary>
	/// A one-shot timer: once kicked, it calls its action on a background thread unless it is
	/// kicked again or stopped before the time runs out.
	/// </summary>
	public class Watchdog
	{
		// Armed watchdogs are kept alive here so that their timers are not collected.
		static readonly HashSet<Watchdog> armed = new HashSet<Watchdog>();

		readonly object sync = new object();
		readonly double milliseconds;
		readonly Action<Watchdog> onTimeout;
		Timer timer;
		long generation;

		public Watchdog(double ms, Action onTimeout)
			: this(ms, onTimeout == null ? (Action<Watchdog>)null : _ => onTimeout())
		{
		}

		public Watchdog(double ms, Action<Watchdog> onTimeout)
		{
			milliseconds = ms;
			this.onTimeout = onTimeout;
		}

		public Dictionary<string, object> UserInfo { get; set; }

		/// <summary>
		/// Starts the full time again.
		/// </summary>
		public void Kick()
		{
			lock (sync)
			{
				Disarm();
				long current = generation;
				var due = (long)Math.Min(uint.MaxValue - 1L, Math.Max(0, milliseconds));
				timer = new Timer(_ => Fire(current), null, due, Timeout.Infinite);
				lock (armed)
				{
					armed.Add(this);
				}
			}
		}

		/// <summary>
		/// Same as Kick.
		/// </summary>
		public void Start()
		{
			Kick();
		}

		/// <summary>
		/// Cancels a pending timeout; harmless when none is pending.
		/// </summary>
		public void Stop()
		{
			lock (sync)
			{
				Disarm();
			}
		}

		void Fire(long kicked)
		{
			lock (sync)
			{
				if (kicked != generation)
					return;
				Disarm();
			}
			onTimeout?.Invoke(this);
		}

		void Disarm()
		{
			generation++;
			if (timer != null)
			{
				timer.Dispose();
				timer = null;
			}
			lock (armed)
			{
				armed.Remove(this);
			}
		}
	}

	/// <summary>
	/// Receives the refresh requests of a Refresher.
	/// </summary>
	public interface IRefresher
	{
		void RefresherNeedsRefresh(Refresher refresher, string path);
	}

	/// <summary>
	/// Passes refresh requests on to its delegate on a background thread, after a short delay
	/// during which repeated requests for the same path are merged into one.
	/// </summary>
	public class Refresher
	{
		const int DelayMs = 200;

		readonly HashSet<string> pending = new HashSet<string>();

		public IRefresher RefresherDelegate { get; set; }

		public void RefreshDirectoryAtPath(string path)
		{
			lock (pending)
			{
				if (!pending.Add(path ?? string.Empty))
					return;
			}

			Task.Delay(DelayMs).ContinueWith(_ =>
			{
				lock (pending)
				{
					pending.Remove(path ?? string.Empty);
				}
				RefresherDelegate?.RefresherNeedsRefresh(this, path);
			}, TaskScheduler.Default);
		}
	}
}
