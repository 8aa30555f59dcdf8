// Replaces the maker's Elbenix.Kit library: only the members AirMount calls.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Elbenix.Kit
{
	/// <summary>
	/// A cancellation source that stays cancelled once cancelled.
	/// </summary>
	public class TaskCancellationSource
	{
		readonly CancellationTokenSource source = new CancellationTokenSource();

		public CancellationToken Token
		{
			get { return source.Token; }
		}

		public void Cancel()
		{
			source.Cancel();
		}
	}

	/// <summary>
	/// Runs its tasks on a target scheduler, at most maxConcurrencyLevel at a time. Tasks queued
	/// on the scheduler itself go first, then those of the sub-queues from ActivateNewQueue, lower
	/// priority number first; each queue is first in, first out.
	/// </summary>
	public class QueuedTaskScheduler : TaskScheduler
	{
		readonly TaskScheduler targetScheduler;
		readonly int maxConcurrencyLevel;
		readonly object sync = new object();
		readonly List<Lane> lanes = new List<Lane>();
		readonly Lane ownLane;
		int workers;

		public QueuedTaskScheduler(TaskScheduler targetScheduler, int maxConcurrencyLevel)
		{
			if (targetScheduler == null)
				throw new ArgumentNullException(nameof(targetScheduler));
			if (maxConcurrencyLevel < 1)
				throw new ArgumentOutOfRangeException(nameof(maxConcurrencyLevel));

			this.targetScheduler = targetScheduler;
			this.maxConcurrencyLevel = maxConcurrencyLevel;
			ownLane = new Lane(int.MinValue, TryExecuteTask);
			lanes.Add(ownLane);
		}

		public override int MaximumConcurrencyLevel
		{
			get { return maxConcurrencyLevel; }
		}

		/// <summary>
		/// A scheduler whose tasks run here with the given priority (lower runs first).
		/// </summary>
		public TaskScheduler ActivateNewQueue(int priority)
		{
			var queue = new SubQueue(this, priority);
			lock (sync)
			{
				int index = lanes.FindLastIndex(l => l.Priority <= priority) + 1;
				lanes.Insert(index, queue.Lane);
			}
			return queue;
		}

		protected override void QueueTask(Task task)
		{
			Enqueue(ownLane, task);
		}

		protected override bool TryExecuteTaskInline(Task task, bool taskWasPreviouslyQueued)
		{
			// Inline runs would bypass the order and the concurrency limit.
			return false;
		}

		protected override IEnumerable<Task> GetScheduledTasks()
		{
			lock (sync)
			{
				return ownLane.Tasks.ToList();
			}
		}

		void Enqueue(Lane lane, Task task)
		{
			bool startWorker = false;
			lock (sync)
			{
				lane.Tasks.Enqueue(task);
				if (workers < maxConcurrencyLevel)
				{
					workers++;
					startWorker = true;
				}
			}

			// Tasks may block for long, so each worker asks for a thread of its own.
			if (startWorker)
				Task.Factory.StartNew(Work, CancellationToken.None, TaskCreationOptions.LongRunning, targetScheduler);
		}

		void Work()
		{
			while (true)
			{
				Lane lane = null;
				Task task = null;
				lock (sync)
				{
					foreach (var l in lanes)
					{
						if (l.Tasks.Count > 0)
						{
							lane = l;
							task = l.Tasks.Dequeue();
							break;
						}
					}
					if (task == null)
					{
						workers--;
						return;
					}
				}

				// A cancelled task is completed without running.
				lane.Execute(task);
			}
		}

		IEnumerable<Task> TasksOf(Lane lane)
		{
			lock (sync)
			{
				return lane.Tasks.ToList();
			}
		}

		sealed class Lane
		{
			public Lane(int priority, Func<Task, bool> execute)
			{
				Priority = priority;
				Execute = execute;
			}

			public int Priority { get; }
			public Func<Task, bool> Execute { get; }
			public Queue<Task> Tasks { get; } = new Queue<Task>();
		}

		sealed class SubQueue : TaskScheduler
		{
			readonly QueuedTaskScheduler owner;

			public SubQueue(QueuedTaskScheduler owner, int priority)
			{
				this.owner = owner;
				Lane = new Lane(priority, TryExecuteTask);
			}

			public Lane Lane { get; }

			public override int MaximumConcurrencyLevel
			{
				get { return owner.maxConcurrencyLevel; }
			}

			protected override void QueueTask(Task task)
			{
				owner.Enqueue(Lane, task);
			}

			protected override bool TryExecuteTaskInline(Task task, bool taskWasPreviouslyQueued)
			{
				return false;
			}

			protected override IEnumerable<Task> GetScheduledTasks()
			{
				return owner.TasksOf(Lane);
			}
		}
	}

	/// <summary>
	/// Counts work entered and left; waiters are released when the count is back to 0.
	/// </summary>
	public class DispatchGroup
	{
		readonly object sync = new object();
		int count;
		long emptied;

		public void Enter()
		{
			lock (sync)
			{
				count++;
			}
		}

		/// <summary>
		/// Leaves once; at 0 it does nothing.
		/// </summary>
		public void Leave()
		{
			lock (sync)
			{
				if (count == 0)
					return;
				count--;
				if (count == 0)
					Emptied();
			}
		}

		/// <summary>
		/// Drops the count to 0 and releases every waiter.
		/// </summary>
		public void LeaveAll()
		{
			lock (sync)
			{
				count = 0;
				Emptied();
			}
		}

		/// <summary>
		/// True when the count is, or comes back to, 0 within the timeout.
		/// </summary>
		public bool Wait(TimeSpan timeout)
		{
			return Wait((int)Math.Min(int.MaxValue, Math.Max(-1, (long)timeout.TotalMilliseconds)));
		}

		public bool Wait(int milliseconds)
		{
			var watch = Stopwatch.StartNew();
			lock (sync)
			{
				if (count == 0)
					return true;

				long started = emptied;
				while (emptied == started)
				{
					int left = milliseconds;
					if (milliseconds != Timeout.Infinite)
					{
						left = (int)Math.Max(0, milliseconds - watch.ElapsedMilliseconds);
						if (left == 0)
							return false;
					}
					Monitor.Wait(sync, left);
				}
				return true;
			}
		}

		void Emptied()
		{
			emptied++;
			Monitor.PulseAll(sync);
		}
	}

	/// <summary>
	/// Something waited for: fulfilled, given up, or still pending.
	/// </summary>
	public class Expectation
	{
		enum State { Pending, Fulfilled, GivenUp }

		readonly object sync = new object();
		readonly string description;
		State state;

		public Expectation(string description)
		{
			this.description = description;
		}

		/// <summary>
		/// Blocks until the expectation is fulfilled or given up, or the timeout passes, then calls
		/// completion with null on success or with the error.
		/// </summary>
		public void WaitUntil(TimeSpan timeout, Action<string> completion)
		{
			var watch = Stopwatch.StartNew();
			State result;
			lock (sync)
			{
				while (state == State.Pending)
				{
					var left = timeout - watch.Elapsed;
					if (timeout >= TimeSpan.Zero && left <= TimeSpan.Zero)
						break;
					Monitor.Wait(sync, timeout < TimeSpan.Zero ? Timeout.InfiniteTimeSpan : left);
				}
				result = state;
			}

			string error = null;
			if (result == State.GivenUp)
				error = string.Format("{0} was given up", description);
			else if (result == State.Pending)
				error = string.Format("{0} timed out after {1} ms", description, (long)timeout.TotalMilliseconds);
			completion?.Invoke(error);
		}

		/// <summary>
		/// Fulfils the expectation and releases every waiter.
		/// </summary>
		public void FulfillAll()
		{
			Settle(State.Fulfilled);
		}

		/// <summary>
		/// Ends the expectation with an error for every waiter.
		/// </summary>
		public void Giveup()
		{
			Settle(State.GivenUp);
		}

		/// <summary>
		/// Makes the expectation pending again.
		/// </summary>
		public void Reset()
		{
			lock (sync)
			{
				state = State.Pending;
			}
		}

		void Settle(State settled)
		{
			lock (sync)
			{
				state = settled;
				Monitor.PulseAll(sync);
			}
		}
	}

	/// <summary>
	/// Objects kept under string identifiers.
	/// </summary>
	public class ContextHelper
	{
		readonly Dictionary<string, object> contexts = new Dictionary<string, object>();

		public void AddContext(object context, string identifier)
		{
			lock (contexts)
			{
				contexts[identifier] = context;
			}
		}

		public void ClearContextWithIdentifier(string identifier)
		{
			lock (contexts)
			{
				contexts.Remove(identifier);
			}
		}

		/// <summary>
		/// The context stored under the identifier, or null.
		/// </summary>
		public object ContextWithIdentifier(string identifier)
		{
			object context;
			lock (contexts)
			{
				contexts.TryGetValue(identifier, out context);
			}
			return context;
		}
	}
}
