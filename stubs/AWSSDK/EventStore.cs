// Stand-in for the retired Amazon Mobile Analytics client of the AWS SDK: events are kept in
// memory and never sent.
using System.Collections.Generic;
using Amazon.MobileAnalytics.MobileAnalyticsManager;

namespace Amazon.MobileAnalytics
{
	/// <summary>
	/// Thread-safe in-memory list of the events a manager recorded.
	/// </summary>
	internal sealed class EventStore
	{
		private readonly List<CustomEvent> events = new List<CustomEvent>();

		public void Add(CustomEvent customEvent)
		{
			lock (events)
			{
				events.Add(customEvent);
			}
		}

		public IReadOnlyList<CustomEvent> Snapshot()
		{
			lock (events)
			{
				return events.ToArray();
			}
		}
	}
}
