/*
 * Integration tests run a real Core against PhoneDouble, a phone speaking the protocol on the
 * loopback address. Each test finds a free UDP port and puts it in the environment before Core is
 * built, which is why the collection runs without parallelism. CoreRecorder implements
 * ICoreDelegate: it logs every callback under a lock, wakes waiting threads, and answers as the
 * program would, accepting transfers and pairing. Tests usually start with Connect, then drive
 * messages from phone.Protocol and wait for the result either through recorder.WaitFor or through
 * phone.Next, which returns the next message the phone received.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Elbenix;
using Elbenix.AirMount.Core;
using Elbenix.Kit;
using Xunit;

namespace AirMount.Tests
{
	/// <summary>Runs alone: the discovery port travels in a process-wide environment variable.</summary>
	[CollectionDefinition(nameof(CoreTests), DisableParallelization = true)]
	public class CoreTestsCollection
	{
	}

	/// <summary>
	/// Core as the program builds it (new Core(delegate)) against a phone on 127.0.0.1; each test has
	/// a discovery port of its own.
	/// </summary>
	[Collection(nameof(CoreTests))]
	public sealed class CoreTests : IDisposable
	{
		readonly CoreRecorder recorder = new CoreRecorder();
		readonly Core core;
		readonly PhoneDouble phone;

		public CoreTests()
		{
			// Binding to port 0 lets the system choose a free port; the probe is disposed at once
			// so the port is free again for Core.
			using (var probe = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
				Environment.SetEnvironmentVariable("AIRMOUNT_PEER_DISCOVERY_PORT", ((IPEndPoint)probe.Client.LocalEndPoint).Port.ToString());
			// Core must be created after the variable is set, since the port travels in it.
			core = new Core(recorder);
			phone = new PhoneDouble("Test Phone");
		}

		public void Dispose()
		{
			phone.Dispose();
		}

		/// <summary>
		/// Connects and checks both sides: the completion must report true, and the phone must see
		/// the connection within PhoneDouble.Wait.
		/// </summary>
		DeviceInfo Connect()
		{
			var device = phone.Device();
			var done = new TaskResult<bool>();
			core.ConnectToDevice(device, done.Set);
			Assert.True(done.Get());
			Assert.True(phone.Connected.Wait(PhoneDouble.Wait));
			return device;
		}

		[Fact]
		public void ConnectToDeviceCompletesWithSuccess()
		{
			var device = Connect();

			var connected = Assert.Single(core.ConnectedDevices());
			Assert.Equal(device, connected);
			// The device code and the PC's advertised name come from the handshake the connection
			// carried out.
			Assert.Equal("iPhone10,1", connected.DeviceCode);
			Assert.Equal(core.LocalDeviceInfo.AdvertisedName, phone.PcName);
		}

		[Fact]
		public void PairingIsAcceptedWithFeaturesOrRejectedWithReason()
		{
			var device = Connect();
			var accepted = new TaskResult<Tuple<bool, string>>();
			core.InitiatePairingToDevice(device, (ok, info) => accepted.Set(Tuple.Create(ok, info)));

			// Core's pair request names the PC as source, the phone as destination, and carries
			// the app's version.
			var request = phone.Next<MessageRequestToPair>();
			Assert.Equal(ApplicationInfo.AppVersion, request.AppVersion);
			Assert.Equal(phone.PcName, request.SourceId);
			Assert.Equal(phone.Name, request.DestinationId);
			phone.Protocol.SendMessageAcceptPairing(request, "[\"FeatureNoLimit\"]", null);
			Assert.Equal(Tuple.Create(true, "[\"FeatureNoLimit\"]"), accepted.Get());
			// The acknowledgement holds the acked message as JSON; decoding it shows that the
			// accept, not some other message, was acknowledged.
			Assert.NotNull(phone.Next<MessageAck>(a => MessageDecoder.MessageFromJsonString(a.ForMessage, "Message") is MessageAcceptPairing));

			var rejected = new TaskResult<Tuple<bool, string>>();
			core.InitiatePairingToDevice(device, (ok, info) => rejected.Set(Tuple.Create(ok, info)));
			// The predicate skips the first request object so the second pairing attempt's request
			// is taken.
			var second = phone.Next<MessageRequestToPair>(r => r != request);
			phone.Protocol.SendMessageRejectPairing(second, "userreject", null);
			// A rejection reaches the completion as false, with the reason in place of the
			// features.
			Assert.Equal(Tuple.Create(false, "userreject"), rejected.Get());
		}

		[Fact]
		public void FilePushedByThePhoneCompletesTheIncomingSet()
		{
			Connect();
			var setId = Guid.NewGuid().ToString();
			var bytes = Encoding.UTF8.GetBytes("photo bytes");

			// The phone asks to send a set to the PC; the recorder accepts at once, so the phone
			// should receive MessageAcceptTransfer.
			phone.Protocol.SendMessageRequestToTransfer(phone.Name, "Test Phone", DeviceInfo.IdentifierFromAdvertisedName(phone.PcName), setId, false, null, null);
			var request = recorder.WaitFor(nameof(ICoreDelegate.CoreDidReceiveIncomingTransferRequestFromDevice));
			Assert.Equal(phone.Name, ((DeviceInfo)request[0]).AdvertisedName);
			Assert.Equal(setId, request[1]);
			Assert.NotNull(phone.Next<MessageAcceptTransfer>());

			phone.SendFile(bytes, "photo.jpg", "item-1", setId);
			// The received item holds the sent bytes in FileData, and belongs to the requested
			// set.
			var item = (TransferSetItem)recorder.WaitFor(nameof(ICoreDelegate.CoreSavesReceivedTransferSetItem))[0];
			Assert.Equal(bytes, item.FileData);
			Assert.Equal(setId, item.TransferSetIdentifier);
			var set = (TransferSet)recorder.WaitFor(nameof(ICoreDelegate.CoreDidCompleteIncomingTransferSet))[0];
			Assert.Equal(setId, set.Identifier);
			Assert.Null(set.Error);
			// Progress callbacks are recorded as (progress, transferSetId), so index 1 is the set
			// identifier.
			Assert.Equal(setId, recorder.WaitFor(nameof(ICoreDelegate.CoreDidUpdateProgressForTransferSet))[1]);
			// The phone is told the whole set arrived, with no error.
			var complete = phone.Next<MessageReceiveComplete>();
			Assert.Equal(setId, complete.TransferSetId);
			Assert.Null(complete.Error);
		}

		[Fact]
		public void PhoneGoingAwayEndsInDisconnect()
		{
			Connect();
			// Stops the phone's network side without a disconnect message; Core must notice on its
			// own.
			phone.Network.Stop();

			var device = (DeviceInfo)recorder.WaitFor(nameof(ICoreDelegate.CoreDidDisconnectFromDevice))[0];
			Assert.Equal(phone.Name, device.AdvertisedName);
			// The disconnected device has its peer identifier cleared and is no longer listed as
			// connected.
			Assert.Null(device.PeerId);
			Assert.Empty(core.ConnectedDevices());
		}

		[Fact]
		public void PairingRequestFromUnregisteredPhoneIsRejectedWithoutAsking()
		{
			Connect();
			// Volatile because Core reads the flag on its own thread.
			recorder.AcceptPairingRequests = false;
			phone.Protocol.SendMessageRequestToPair(phone.Name, phone.PcName, "2.0", null);
			Assert.NotNull(phone.Next<MessageRejectPairing>());
			Assert.NotNull(recorder.WaitFor(nameof(ICoreDelegate.CoreShouldAcceptPairingRequestFromDevice)));
			// When the delegate declines, Core rejects the request itself and never asks the
			// user-facing delegate method.
			Assert.False(recorder.Called(nameof(ICoreDelegate.CoreDidReceivePairingRequestFromDevice)));

			recorder.AcceptPairingRequests = true;
			phone.Protocol.SendMessageRequestToPair(phone.Name, phone.PcName, "2.0", null);
			// Index 1 of the recorded call is the app version the phone sent.
			Assert.Equal("2.0", recorder.WaitFor(nameof(ICoreDelegate.CoreDidReceivePairingRequestFromDevice))[1]);
			// The recorder's acceptance passes the feature list, which reaches the phone in its
			// accept message.
			Assert.Equal("[\"FeatureNoLimit\"]", phone.Next<MessageAcceptPairing>()?.AvailableFeatures);
		}

		[Fact]
		public void DevicePropertyRequestIsAnsweredWithDeviceProperty()
		{
			Connect();
			phone.Protocol.SendMessageRequestDeviceProperty(phone.Name, phone.PcName, null);
			var device = (DeviceInfo)recorder.WaitFor(nameof(ICoreDelegate.CoreDidReceiveRequestDevicePropertyFromDevice))[0];
			Assert.Equal(phone.Name, device.AdvertisedName);

			// Total and free storage must arrive unchanged, with the PC as source.
			core.SendDevicePropertyToDevice(device, new DeviceProperty(1000, 400));
			var property = phone.Next<MessageDeviceProperty>();
			Assert.Equal(phone.PcName, property.SourceId);
			Assert.Equal(1000, property.TotalStorageInBytes);
			Assert.Equal(400, property.FreeStorageInBytes);
		}

		[Fact]
		public void UnpairRequestsReachTheDelegateAndAreAcked()
		{
			Connect();
			phone.Protocol.SendMessageRequestToUnpair(phone.Name, phone.PcName, null);
			Assert.Equal(phone.Name, ((DeviceInfo)recorder.WaitFor(nameof(ICoreDelegate.CoreDidReceiveUnpairingRequestFromDevice))[0]).AdvertisedName);
			Assert.NotNull(phone.Next<MessageAck>(a => MessageDecoder.MessageFromJsonString(a.ForMessage, "Message") is MessageRequestToUnpair));

			phone.Protocol.SendMessageRequestToUnpairAndSwitch(phone.Name, phone.PcName, true, null);
			// Count 2: both kinds of unpair request end in the same delegate method, so this waits
			// for its second call.
			Assert.NotNull(recorder.WaitFor(nameof(ICoreDelegate.CoreDidReceiveUnpairingRequestFromDevice), 2));
			Assert.NotNull(phone.Next<MessageAck>(a => MessageDecoder.MessageFromJsonString(a.ForMessage, "Message") is MessageRequestToUnpairAndSwitch));
		}

		[Fact]
		public void ConnectToNobodyCompletesWithFailure()
		{
			var nobody = new DeviceInfo();
			// A device built from a fresh identifier that no phone answers to.
			nobody.SetInfoFromAdvertisedName(DeviceInfo.NewBase64UuidString() + "iNobody");
			var done = new TaskResult<bool>();
			core.ConnectToDevice(nobody, done.Set);
			// Bounded by ten seconds rather than the default wait.
			Assert.False(done.Get(TimeSpan.FromSeconds(10)));

			var none = new TaskResult<bool>();
			// A null device also completes, with false.
			core.ConnectToDevice(null, none.Set);
			Assert.False(none.Get());
		}

		/// <summary>A value handed over from another thread, waited for a bounded time.</summary>
		sealed class TaskResult<T>
		{
			readonly ManualResetEventSlim done = new ManualResetEventSlim();
			T value;

			/// <summary>
			/// Stores the value before signalling; ManualResetEventSlim.Set and Wait act as memory
			/// barriers, so the waiting thread sees it.
			/// </summary>
			public void Set(T v)
			{
				value = v;
				done.Set();
			}

			public T Get(TimeSpan? wait = null)
			{
				// Fails the test with "no completion" when no value came within the wait,
				// PhoneDouble.Wait by default.
				Assert.True(done.Wait(wait ?? PhoneDouble.Wait), "no completion");
				return value;
			}
		}

		/// <summary>Records every call with its arguments (Core first left out) and answers as the program would.</summary>
		sealed class CoreRecorder : ICoreDelegate
		{
			/// <summary>
			/// Guarded by locking the list itself, which also serves as the monitor that Record
			/// pulses and WaitFor waits on.
			/// </summary>
			readonly List<Tuple<string, object[]>> calls = new List<Tuple<string, object[]>>();
			public volatile bool AcceptPairingRequests = true;

			/// <summary>The arguments of the count-th call of name, waiting a few seconds; null if it did not come.</summary>
			public object[] WaitFor(string name, int count = 1)
			{
				var deadline = DateTime.UtcNow + PhoneDouble.Wait;
				lock (calls)
				{
					while (true)
					{
						// Skip(count - 1) picks the count-th call of that name: with count 2 and
						// one call logged, nothing is found and the loop waits.
						var found = calls.Where(c => c.Item1 == name).Skip(count - 1).FirstOrDefault();
						var left = deadline - DateTime.UtcNow;
						if (found != null || left <= TimeSpan.Zero)
							return found?.Item2;
						// Monitor.Wait releases the lock while waiting, so Record can add; after
						// each wakeup the search and remaining time are computed again.
						Monitor.Wait(calls, left);
					}
				}
			}

			public bool Called(string name)
			{
				lock (calls)
					return calls.Any(c => c.Item1 == name);
			}

			void Record(string name, params object[] args)
			{
				lock (calls)
				{
					calls.Add(Tuple.Create(name, args));
					// Wakes every waiter, since each waits for a different name or count.
					Monitor.PulseAll(calls);
				}
			}

			public void CoreDidStart(Core core) => Record(nameof(CoreDidStart));
			public void CoreDidStop(Core core) => Record(nameof(CoreDidStop));
			public void CoreDidNotStop(Core core) => Record(nameof(CoreDidNotStop));
			public void CoreDidConnectToDevice(Core core, DeviceInfo device) => Record(nameof(CoreDidConnectToDevice), device);
			public void CoreDidDisconnectFromDevice(Core core, DeviceInfo device) => Record(nameof(CoreDidDisconnectFromDevice), device);
			public void CoreDidEncounterErrorOnDevice(Core core, DeviceInfo device, string error) => Record(nameof(CoreDidEncounterErrorOnDevice), device, error);
			/// <summary>
			/// Always refuses a switch of connection type.
			/// </summary>
			public bool CoreShouldSwitchDeviceConnection(Core core, DeviceInfo device, Core.ConnectionType from, Core.ConnectionType to) { Record(nameof(CoreShouldSwitchDeviceConnection), device, from, to); return false; }
			public void CoreWillSwitchDeviceConnection(Core core, DeviceInfo device, Core.ConnectionType from, Core.ConnectionType to) => Record(nameof(CoreWillSwitchDeviceConnection), device, from, to);
			public void CoreHasUsbDevicesConnected(Core core) => Record(nameof(CoreHasUsbDevicesConnected));
			public void CoreHasNoUsbDevicesConnected(Core core) => Record(nameof(CoreHasNoUsbDevicesConnected));
			public void CoreDidEncounterErrorOnUsbDevice(Core core) => Record(nameof(CoreDidEncounterErrorOnUsbDevice));
			// As the program answers: only a pushed set is written to disk, other files stay in memory.
			public bool CoreShouldWriteIncomingFileDataForTransferSet(Core core, TransferSet set) { Record(nameof(CoreShouldWriteIncomingFileDataForTransferSet), set); return set.Pushed; }
			/// <summary>
			/// Completes the save at once by passing null to the completion action.
			/// </summary>
			public void CoreSavesReceivedTransferSetItem(Core core, TransferSetItem item, SaveReceivedItemCompletionAction completionAction) { Record(nameof(CoreSavesReceivedTransferSetItem), item); completionAction(null); }
			public void CoreDidUpdateProgressForTransferSet(Core core, float progress, string transferSetId) => Record(nameof(CoreDidUpdateProgressForTransferSet), progress, transferSetId);
			/// <summary>
			/// Accepts every incoming transfer request, which is what lets the push test run to
			/// completion.
			/// </summary>
			public void CoreDidReceiveIncomingTransferRequestFromDevice(Core core, DeviceInfo device, string transferSetId, bool mixedUTI, TransferRequestAcceptanceAction acceptanceAction) { Record(nameof(CoreDidReceiveIncomingTransferRequestFromDevice), device, transferSetId, mixedUTI); acceptanceAction(true); }
			public void CoreDidReceiveDisconnectRequestFromDevice(Core core, DeviceInfo device) => Record(nameof(CoreDidReceiveDisconnectRequestFromDevice), device);
			public void CoreDidEndTransferOnDevice(Core core, DeviceInfo device, bool complete) => Record(nameof(CoreDidEndTransferOnDevice), device, complete);
			public void CoreDidCompleteIncomingTransferSet(Core core, TransferSet set) => Record(nameof(CoreDidCompleteIncomingTransferSet), set);
			public bool CoreShouldAcceptPairingRequestFromDevice(Core core, DeviceInfo device) { Record(nameof(CoreShouldAcceptPairingRequestFromDevice), device); return AcceptPairingRequests; }
			/// <summary>
			/// Accepts every pairing request with the feature list the tests compare against.
			/// </summary>
			public void CoreDidReceivePairingRequestFromDevice(Core core, DeviceInfo device, string appVersion, PairingRequestAcceptanceAction acceptanceAction) { Record(nameof(CoreDidReceivePairingRequestFromDevice), device, appVersion); acceptanceAction(true, "[\"FeatureNoLimit\"]", null); }
			public void CoreDidReceivePairingAcceptedAckFromDevice(Core core, DeviceInfo device) => Record(nameof(CoreDidReceivePairingAcceptedAckFromDevice), device);
			public void CoreDidReceiveUnpairingRequestFromDevice(Core core, DeviceInfo device) => Record(nameof(CoreDidReceiveUnpairingRequestFromDevice), device);
			public void CoreDidReceiveReadyToBeMountedFromDevice(Core core, DeviceInfo device) => Record(nameof(CoreDidReceiveReadyToBeMountedFromDevice), device);
			public void CoreDidReceiveReadyToBeUnmountedFromDevice(Core core, DeviceInfo device) => Record(nameof(CoreDidReceiveReadyToBeUnmountedFromDevice), device);
			public void CoreDidFailToProcessAcceptPairingResponse(Core core) => Record(nameof(CoreDidFailToProcessAcceptPairingResponse));
			public void CoreDidReceiveCreateResponseFromDevice(Core core, Url url, string content, DeviceInfo device, Error error) => Record(nameof(CoreDidReceiveCreateResponseFromDevice), url, content, device, error);
			public void CoreDidReceiveReadResponseFromDevice(Core core, Url url, string content, DeviceInfo device, Error error) => Record(nameof(CoreDidReceiveReadResponseFromDevice), url, content, device, error);
			public void CoreDidReceiveUpdateResponseFromDevice(Core core, Url url, string content, DeviceInfo device, Error error) => Record(nameof(CoreDidReceiveUpdateResponseFromDevice), url, content, device, error);
			public void CoreDidReceiveDeleteResponseFromDevice(Core core, Url url, string content, DeviceInfo device, Error error) => Record(nameof(CoreDidReceiveDeleteResponseFromDevice), url, content, device, error);
			public void CoreDidReceiveNotificationFromDevice(Core core, Url url, string content, DeviceInfo device) => Record(nameof(CoreDidReceiveNotificationFromDevice), url, content, device);
			public void CoreDidReceiveRequestDevicePropertyFromDevice(Core core, DeviceInfo device) => Record(nameof(CoreDidReceiveRequestDevicePropertyFromDevice), device);
			public void CoreDidReceiveDevicePropertyFromDevice(Core core, DeviceInfo device, DeviceProperty property) => Record(nameof(CoreDidReceiveDevicePropertyFromDevice), device, property);
			public void CoreDidReceiveFeatureEnableFromDevice(Core core, DeviceInfo device, string content) => Record(nameof(CoreDidReceiveFeatureEnableFromDevice), device, content);
			public void CoreDidReceiveFeatureDisableFromDevice(Core core, DeviceInfo device, string content) => Record(nameof(CoreDidReceiveFeatureDisableFromDevice), device, content);
		}
	}
}
