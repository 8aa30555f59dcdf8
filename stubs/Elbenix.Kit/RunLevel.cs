// Replaces the maker's Elbenix.Kit library: only the members AirMount calls.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;

namespace Elbenix.Kit
{
	/// <summary>
	/// Levels from 0 to a maximum, each with an up and a down action. The current level starts at
	/// 0. Level changes are queued and run one at a time on a thread of the RunLevel's own, so the
	/// actions may wait on other threads (such as the UI thread).
	/// </summary>
	public class RunLevel
	{
		readonly uint maxLevel;
		readonly Dictionary<uint, Func<bool>> upActions = new Dictionary<uint, Func<bool>>();
		readonly Dictionary<uint, Func<bool>> downActions = new Dictionary<uint, Func<bool>>();
		readonly Queue<Action> jobs = new Queue<Action>();
		bool working;
		uint current;

		public RunLevel(uint maxLevel)
		{
			this.maxLevel = maxLevel;
		}

		/// <summary>
		/// Sets the actions run when going up to the level and down from it. A level without
		/// actions always succeeds.
		/// </summary>
		public void AddRunLevelWithActions(uint level, Func<bool> up, Func<bool> down)
		{
			if (level == 0 || level > maxLevel)
				throw new ArgumentOutOfRangeException(nameof(level));
			lock (jobs)
			{
				upActions[level] = up;
				downActions[level] = down;
			}
		}

		/// <summary>
		/// Goes up to at least the level, running the up actions of each level above the current
		/// one in turn and stopping at the first that fails. Returns at once; the callback gets the
		/// level reached and whether it is at least the one asked for.
		/// </summary>
		public void SetMinimumRunLevel(uint level, Action<uint, bool> callback)
		{
			Schedule(() =>
			{
				while (current < level && current < maxLevel && Run(upActions, current + 1))
					current++;
				callback?.Invoke(current, current >= level);
			});
		}

		/// <summary>
		/// Goes down to at most the level, running the down actions of the current level and each
		/// one below it in turn down to level + 1, stopping at the first that fails. Returns at
		/// once; the callback gets the level reached and whether it is at most the one asked for.
		/// </summary>
		public void SetMaximumRunLevel(uint level, Action<uint, bool> callback)
		{
			Schedule(() =>
			{
				while (current > level && Run(downActions, current))
					current--;
				callback?.Invoke(current, current <= level);
			});
		}

		bool Run(Dictionary<uint, Func<bool>> actions, uint level)
		{
			Func<bool> action;
			lock (jobs)
			{
				actions.TryGetValue(level, out action);
			}
			try
			{
				return action == null || action();
			}
			catch (Exception e)
			{
				Trace.TraceError("Run level {0} action failed: {1}", level, e);
				return false;
			}
		}

		void Schedule(Action job)
		{
			lock (jobs)
			{
				jobs.Enqueue(job);
				if (working)
					return;
				working = true;
			}
			new Thread(Work) { IsBackground = true, Name = "RunLevel" }.Start();
		}

		void Work()
		{
			while (true)
			{
				Action job;
				lock (jobs)
				{
					if (jobs.Count == 0)
					{
						working = false;
						return;
					}
					job = jobs.Dequeue();
				}

				try
				{
					job();
				}
				catch (Exception e)
				{
					Trace.TraceError("Run level callback failed: {0}", e);
				}
			}
		}
	}
}
