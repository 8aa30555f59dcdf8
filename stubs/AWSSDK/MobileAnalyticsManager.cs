// Stand-in for the retired Amazon Mobile Analytics manager of the AWS SDK: events are kept in
// memory, readable through RecordedEvents, and never sent.
using System;
using System.Collections.Generic;
using Amazon.Runtime;
using Amazon.Runtime.Internal;

namespace Amazon.MobileAnalytics.MobileAnalyticsManager
{
	/// <summary>
	/// Settings of a manager; ClientContextConfiguration is ready to fill after construction.
	/// </summary>
	public class MobileAnalyticsManagerConfig
	{
		public MobileAnalyticsManagerConfig()
		{
			ClientContextConfiguration = new ClientContextConfig();
		}

		public ClientContextConfig ClientContextConfiguration { get; set; }

		public bool AllowUseDataNetwork { get; set; }
	}

	/// <summary>
	/// An event of a given type with string attributes; adding a name again replaces its value.
	/// </summary>
	public class CustomEvent
	{
		private readonly Dictionary<string, string> attributes = new Dictionary<string, string>();

		public CustomEvent(string eventType)
		{
			if (string.IsNullOrEmpty(eventType))
				throw new ArgumentNullException(nameof(eventType));
			EventType = eventType;
		}

		public string EventType { get; }

		public IReadOnlyDictionary<string, string> Attributes
		{
			get
			{
				lock (attributes)
				{
					return new Dictionary<string, string>(attributes);
				}
			}
		}

		public void AddAttribute(string attributeName, string attributeValue)
		{
			if (string.IsNullOrEmpty(attributeName))
				throw new ArgumentNullException(nameof(attributeName));
			lock (attributes)
			{
				attributes[attributeName] = attributeValue;
			}
		}
	}

	/// <summary>
	/// Reports an event the manager could not take.
	/// </summary>
	public class MobileAnalyticsErrorEventArgs : EventArgs
	{
		public MobileAnalyticsErrorEventArgs(string errorMessage, Exception exception)
		{
			ErrorMessage = errorMessage;
			Exception = exception;
		}

		public string ErrorMessage { get; }

		public Exception Exception { get; }
	}

	/// <summary>
	/// One manager per application id. Recorded events stay in memory until the manager is
	/// disposed; an event recorded after that is dropped and reported through
	/// MobileAnalyticsErrorEvent.
	/// </summary>
	public class MobileAnalyticsManager : IDisposable
	{
		private static readonly Dictionary<string, MobileAnalyticsManager> instances = new Dictionary<string, MobileAnalyticsManager>();

		private readonly string appID;
		private readonly EventStore store = new EventStore();
		private volatile bool disposed;

		private MobileAnalyticsManager(string appID)
		{
			this.appID = appID;
		}

		public event EventHandler<MobileAnalyticsErrorEventArgs> MobileAnalyticsErrorEvent;

		/// <summary>
		/// Events recorded so far, oldest first.
		/// </summary>
		public IReadOnlyList<CustomEvent> RecordedEvents
		{
			get { return store.Snapshot(); }
		}

		/// <summary>
		/// Returns the live manager of appID, creating it when there is none.
		/// </summary>
		public static MobileAnalyticsManager GetOrCreateInstance(string appID, AWSCredentials credentials, RegionEndpoint regionEndpoint, MobileAnalyticsManagerConfig maConfig)
		{
			if (string.IsNullOrEmpty(appID))
				throw new ArgumentNullException(nameof(appID));
			if (credentials == null)
				throw new ArgumentNullException(nameof(credentials));
			if (regionEndpoint == null)
				throw new ArgumentNullException(nameof(regionEndpoint));
			if (maConfig == null)
				throw new ArgumentNullException(nameof(maConfig));

			lock (instances)
			{
				MobileAnalyticsManager manager;
				if (!instances.TryGetValue(appID, out manager))
				{
					manager = new MobileAnalyticsManager(appID);
					instances[appID] = manager;
				}
				return manager;
			}
		}

		public void RecordEvent(CustomEvent customEvent)
		{
			if (customEvent == null)
				throw new ArgumentNullException(nameof(customEvent));

			if (disposed)
			{
				MobileAnalyticsErrorEvent?.Invoke(this, new MobileAnalyticsErrorEventArgs(
					string.Format("Event {0} dropped: the manager is disposed", customEvent.EventType),
					new ObjectDisposedException(nameof(MobileAnalyticsManager))));
				return;
			}
			store.Add(customEvent);
		}

		/// <summary>
		/// Ends this manager; the next GetOrCreateInstance for its application id makes a new one.
		/// </summary>
		public void Dispose()
		{
			disposed = true;
			lock (instances)
			{
				MobileAnalyticsManager manager;
				if (instances.TryGetValue(appID, out manager) && manager == this)
					instances.Remove(appID);
			}
		}
	}
}
