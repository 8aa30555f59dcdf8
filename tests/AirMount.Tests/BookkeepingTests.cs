/*
 * Unit tests for the bookkeeping classes: whitelists saved to a file or held for the session, the
 * target manager's table of devices by advertised name and its update events, the transfer-set
 * manager's sets, items, progress and counts, a thumbnail save through the storage manager, and
 * path moves in the shared file-adapter manager. xUnit creates a new instance of each test class
 * for every fact, so the plain managers start empty in each test. The singletons
 * (StorageManager.Instance, SessionBasedAcceptWhitelist.Instance,
 * FileAdapterManager.SharedManager) are shared, so those tests use random names and undo their
 * entries or files in Dispose or finally blocks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Elbenix.AirMount.Core;
using Elbenix.Kit;
using Xunit;

namespace AirMount.Tests
{
	/// <summary>
	/// Factory for test devices; every call draws a new identifier, so two devices with the same
	/// display name still differ.
	/// </summary>
	static class Devices
	{
		public static DeviceInfo Make(string displayName, bool nearby = false)
		{
			return new DeviceInfo { Identifier = DeviceInfo.NewBase64UuidString(), PlatformCode = "i", DisplayName = displayName, Nearby = nearby };
		}
	}

	/// <summary>
	/// Whitelist files live in StorageManager's caches folder, which the class does not let a caller
	/// change, so each test uses a list name of its own and deletes the file afterwards.
	/// </summary>
	public class WhitelistTests : IDisposable
	{
		/// <summary>
		/// The 32 hex digits of a new Guid make the list name unique to this test instance, so
		/// tests running at once never share a whitelist file.
		/// </summary>
		readonly string name = "WhitelistTests-" + Guid.NewGuid().ToString("N");
		readonly string path;

		public WhitelistTests()
		{
			// Points at the file a whitelist named name uses in the caches folder, so tests can
			// check or seed it directly.
			path = Path.Combine(StorageManager.Instance.CachesStoragePath, name);
		}

		public void Dispose()
		{
			// File.Delete does not throw when the file is absent, so tests that never wrote the
			// list still clean up.
			File.Delete(path);
		}

		/// <summary>
		/// Minimal subclass so the tests can create a whitelist by name.
		/// </summary>
		sealed class SavedList : Whitelist
		{
			public SavedList(string name) : base(name)
			{
			}
		}

		[Fact]
		public void PersistentListIsLoadedAgainByANewInstanceOfTheSameName()
		{
			var first = new SavedList(name);
			first.RegisterDevice("uuid-a", Devices.Make("Phone"));
			first.RegisterDevice("uuid-b", Devices.Make("Tablet"));
			// Registering uuid-a again replaces its earlier value rather than adding a second
			// entry.
			first.RegisterDevice("uuid-a", Devices.Make("Phone renamed"));
			first.UnregisterDevice("uuid-b");

			// A fresh instance with the same name can only know the devices by loading the file
			// the first instance saved.
			var second = new SavedList(name);

			Assert.Equal(new[] { "uuid-a" }, second.RegisteredDeviceUuidStrings());
			Assert.Equal("Phone renamed", ((DeviceInfo)second.DeviceWithUuidString("uuid-a")).DisplayName);
		}

		[Fact]
		public void DevicesWithoutIdOrValueAreNotRegistered()
		{
			var list = new SavedList(name);
			// An empty identifier is refused before anything is saved, so the file must not exist
			// yet.
			list.RegisterDevice("", Devices.Make("Tablet"));
			Assert.False(File.Exists(path));

			list.RegisterDevice("uuid-a", Devices.Make("Phone"));
			// A null value for an identifier that is already registered leaves the stored Phone
			// entry in place.
			list.RegisterDevice("uuid-a", null);

			// Checked through a new instance, so this reads the saved file as well as the
			// in-memory count on the next line.
			Assert.Equal("Phone", ((DeviceInfo)new SavedList(name).DeviceWithUuidString("uuid-a")).DisplayName);
			Assert.Equal(1u, list.Count);
		}

		[Fact]
		public void UnreadableFileStartsAnEmptyListThatSavesAgain()
		{
			// Seeds the list's file with text that is not a whitelist.
			File.WriteAllText(path, "not a whitelist");

			var list = new SavedList(name);
			// The unreadable file loads as an empty list rather than failing the constructor.
			Assert.Equal(0u, list.Count);
			list.RegisterDevice("uuid-a", Devices.Make("Phone"));

			// After the next registration the file is written again and loads normally.
			Assert.True(new SavedList(name).DeviceRegistered("uuid-a"));
		}

		[Fact]
		public void SessionListKeepsDevicesInMemoryOnly()
		{
			// The session list's own name; its file bytes, or null when absent, are snapshotted so
			// the test can prove that registering writes nothing.
			var sessionFile = Path.Combine(StorageManager.Instance.CachesStoragePath, "SessionBasedAcceptList");
			var before = File.Exists(sessionFile) ? File.ReadAllBytes(sessionFile) : null;
			// A random identifier, because the singleton list is shared with every other test in
			// the process.
			var id = Guid.NewGuid().ToString();
			var list = SessionBasedAcceptWhitelist.Instance;
			try
			{
				list.RegisterDevice(id, Devices.Make("Phone"));

				Assert.True(list.DeviceRegistered(id));
				Assert.Equal(before, File.Exists(sessionFile) ? File.ReadAllBytes(sessionFile) : null);
			}
			finally
			{
				// Removes the entry again so the shared singleton does not carry it into later
				// tests.
				list.UnregisterDevice(id);
			}
		}

		[Fact]
		public void ListEmptiedByItsLastRemovalStaysEmptyWhenLoadedAgain()
		{
			var list = new SavedList(name);
			list.RegisterDevice("uuid-a", Devices.Make("Phone"));
			// The last removal must still save, or the reload below would find uuid-a in the file.
			list.UnregisterDevice("uuid-a");

			Assert.Empty(new SavedList(name).RegisteredDeviceUuidStrings());
		}
	}

	public class TargetManagerTests
	{
		/// <summary>
		/// A new manager per test; the handler below records every update event in the order
		/// raised.
		/// </summary>
		readonly TargetManager manager = new TargetManager();
		readonly List<TargetManagerUpdatedEventArgs> events = new List<TargetManagerUpdatedEventArgs>();

		public TargetManagerTests()
		{
			manager.TargetManagerUpdated += (sender, e) => events.Add(e);
		}

		[Fact]
		public void TargetsAreAddedUpdatedAndRemovedByAdvertisedName()
		{
			var phone = Devices.Make("Phone");
			var name = phone.AdvertisedName;
			// The clone is a separate object for the same device, so Assert.Same can tell which
			// object the manager holds after the update.
			var seen = phone.Clone();
			seen.Nearby = true;

			manager.AddTargetDevice(phone, name);
			manager.UpdateTargetDevice(seen, name);
			Assert.Same(seen, manager.TargetDeviceForAdvertisedName(name));
			// Removing through the original object still removes the stored clone, and the remove
			// event carries that clone, as checked below.
			manager.RemoveTargetDevice(phone);

			Assert.Null(manager.TargetDeviceForAdvertisedName(name));
			// Action names are compared as strings, in the order the events were raised: one add,
			// one update, one remove.
			Assert.Equal(new[] { "AddAction", "UpdateAction", "RemoveAction" }, events.Select(e => e.Action.ToString()));
			Assert.Same(phone, events[0].Device);
			Assert.Same(seen, events[2].Device);
		}

		[Fact]
		public void NearbyDevicesListsOnlyTargetsSeenNearby()
		{
			var phone = Devices.Make("Phone", nearby: true);
			var tablet = Devices.Make("Tablet", nearby: true);
			var cloudOnly = Devices.Make("Cloud");
			foreach (var device in new[] { phone, tablet, cloudOnly })
				manager.AddTargetDevice(device, device.AdvertisedName);

			// Clearing the returned list must leave the manager's targets untouched, so
			// NearbyDevices hands back a list of its own.
			var nearby = manager.NearbyDevices;
			nearby.Clear();

			// Sorted before comparing because only membership is checked: the two nearby devices,
			// without the cloud-only one.
			Assert.Equal(new[] { "Phone", "Tablet" }, manager.NearbyDevices.Select(d => d.DisplayName).OrderBy(n => n));
		}

		[Fact]
		public void RemovingAllTargetsReportsWithoutADevice()
		{
			var phone = Devices.Make("Phone", nearby: true);
			manager.AddTargetDevice(phone, phone.AdvertisedName);

			// Clears everything with a single event whose Device is null, not one event per
			// device.
			manager.RemoveAllTargetDevices();

			Assert.Empty(manager.NearbyDevices);
			Assert.Null(manager.TargetDeviceForAdvertisedName(phone.AdvertisedName));
			Assert.Equal(TargetManagerUpdatedEventArgs.ActionType.RemoveAllAction, events.Last().Action);
			Assert.Null(events.Last().Device);
		}

		[Fact]
		public void InvalidAddsAndUnknownRemovalsChangeNothingAndStaySilent()
		{
			var phone = Devices.Make("Phone", nearby: true);
			// Empty name, null device, null name and an unknown name each leave the table
			// unchanged and raise no event.
			manager.AddTargetDevice(phone, "");
			manager.AddTargetDevice(null, "someone");
			manager.UpdateTargetDevice(phone, null);
			manager.RemoveTargetDevice("nobody");

			Assert.Empty(manager.NearbyDevices);
			Assert.Empty(events);
		}
	}

	public class TransferSetManagerTests
	{
		readonly TransferSetManager manager = new TransferSetManager();

		[Fact]
		public void CompletingASetRemovesItThenRunsItsCompletionOnce()
		{
			var set = new TransferSet("group-1", Devices.Make("Phone"));
			var calls = new List<string>();
			// Records the success flag, the error and whether the set was already gone when the
			// completion ran.
			set.CompletionAction = (success, error) => calls.Add(string.Format("{0} {1} {2}", success, error, manager.TransferSetWithIdentifier("group-1") == null));
			manager.AddTransferSet(set);
			Assert.Same(set, manager.TransferSetWithIdentifier("group-1"));

			// The last argument asks for the completion to run; the set is removed first, so the
			// callback sees it missing and logs True.
			manager.CompleteTransferSet("group-1", false, "transfer rejected", true);
			// The set is gone by now, so this second completion finds nothing and the callback is
			// not run again.
			manager.CompleteTransferSet("group-1", true, null, true);

			Assert.Equal(new[] { "False transfer rejected True" }, calls);
		}

		[Fact]
		public void CompletionNotToBeExecutedKeepsTheSet()
		{
			var set = new TransferSet("group-1", Devices.Make("Phone"));
			var called = false;
			set.CompletionAction = (success, error) => called = true;
			manager.AddTransferSet(set);

			// With false, the completion action is skipped and the set stays registered.
			manager.CompleteTransferSet("group-1", true, null, false);

			Assert.False(called);
			Assert.Same(set, manager.TransferSetWithIdentifier("group-1"));
		}

		[Fact]
		public void SetsWithoutIdentifierAreNotAdded()
		{
			var updates = 0;
			manager.TransferSetManagerUpdated += (sender, e) => updates++;

			// Both a null set and one with an empty identifier are refused without an update
			// event.
			manager.AddTransferSet(null);
			manager.AddTransferSet(new TransferSet("", Devices.Make("Phone")));

			Assert.Equal(0, updates);
			Assert.Equal(0u, manager.CountCombined());
		}

		[Fact]
		public void ItemsFoundByGroupIdAndResourceNameCompleteTheSetOnlyWhenAllArrived()
		{
			// A fixed set identifier, compared back on every item.
			const string groupId = "a4Zk1bQ9TUmQ8mJ3Qp5lzg==";
			var updates = new SetUpdates();
			// A pushed set whose delegate records the complete flag of each item update.
			manager.AddTransferSet(new TransferSet(groupId, Devices.Make("Phone")) { SetDelegate = updates, Pushed = true });

			foreach (var resourceName in new[] { "amfs://phone/DCIM/a.jpg", "amfs://phone/DCIM/b.jpg" })
			{
				var set = manager.TransferSetWithIdentifier(groupId);
				// Index is the item count before the add, so 0 then 1; Total says two items are
				// expected.
				set.AddItem(new TransferSetItem { Identifier = resourceName, Index = (uint)set.Count, Total = 2 });

				var item = manager.TransferSetWithIdentifier(groupId).ItemForIdentifier(resourceName);
				// Items fetched back from the manager carry their set's identifier and its Pushed
				// flag.
				Assert.Equal(groupId, item.TransferSetIdentifier);
				Assert.True(item.Pushed);
				// Each time Complete is set, the delegate is told once; only when both of the two
				// items are complete is the flag true.
				item.Complete = true;
			}

			Assert.Equal(new[] { false, true }, updates.Completed);
		}

		[Fact]
		public void SetProgressCountsItemsNotYetArrivedAsNotStarted()
		{
			var set = new TransferSet("group-1", Devices.Make("Phone"));
			manager.AddTransferSet(set);
			var first = new TransferSetItem { Identifier = "a.jpg", Total = 4 };
			var second = new TransferSetItem { Identifier = "b.jpg", Total = 4 };
			set.AddItem(first);
			set.AddItem(second);

			// Two of four expected items exist: (1.0 + 0.5 + 0 + 0) / 4 = 0.375.
			first.Progress = 1.0f;
			second.Progress = 0.5f;

			Assert.Equal(0.375f, set.Progress);
			// The only set is incoming, so incoming progress equals its progress and outgoing
			// progress is 0.
			Assert.Equal(0.375f, manager.IncomingProgress());
			Assert.Equal(0.0f, manager.OutgoingProgress());
		}

		[Fact]
		public void ItemsAreCountedPerDeviceAndDirection()
		{
			var phone = Devices.Make("Phone");
			var incoming = new TransferSet("in", phone);
			incoming.AddItem(new TransferSetItem { Identifier = "a.jpg" });
			incoming.AddItem(new TransferSetItem { Identifier = "b.jpg" });
			var outgoing = new TransferSet("out", phone) { Outgoing = true };
			outgoing.AddItem(new TransferSetItem { Identifier = "c.jpg" });
			var other = new TransferSet("other", Devices.Make("Tablet"));
			other.AddItem(new TransferSetItem { Identifier = "d.jpg" });
			foreach (var set in new[] { incoming, outgoing, other })
				manager.AddTransferSet(set);

			// Counting with a clone gives 3 (two incoming items and one outgoing), so the device
			// is matched by value rather than by object.
			Assert.Equal(3u, manager.CountCombinedForDevice(phone.Clone()));
			Assert.Equal(1u, manager.CountOutgoingForDevice(phone));
			// Incoming items of all devices: the phone's 2 plus the tablet's 1.
			Assert.Equal(3u, manager.CountIncoming());
		}

		/// <summary>
		/// Delegate that records only the complete flag of item updates and ignores progress.
		/// </summary>
		sealed class SetUpdates : ITransferSetDelegate
		{
			public readonly List<bool> Completed = new List<bool>();

			public void TransferSetDidUpdateItem(TransferSet set, TransferSetItem item, bool complete) => Completed.Add(complete);
			public void TransferSetDidUpdateProgress(TransferSet set, float progress) { }
		}
	}

	public class StorageManagerTests
	{
		[Fact]
		public void ThumbnailWhoseFolderCannotBeMadeIsNotSaved()
		{
			var device = Guid.NewGuid().ToString();
			// A plain file where the device's storage folder would go, so the folder cannot be
			// created.
			var blocker = Path.Combine(StorageManager.Instance.FilesStoragePath, device);
			var url = new LogicalUrlCoder { Identifier = "item-1", ResourcePath = "/DCIM/a.jpg" }.Url;
			// Computed before the save so the finally block can remove the file should one appear.
			var strayFile = Path.GetFullPath(StorageManager.Instance.FileNameFromLogicalUrl(url));
			File.WriteAllText(blocker, "a file where the device's folder goes");
			// Nullable so that Assert.False also fails when the completion was not called before
			// the save returned.
			bool? saved = null;
			try
			{
				StorageManager.Instance.SaveThumbnailDataFromDevice(device, new byte[] { 1, 2, 3 }, url, (success, fileUri, error) => saved = success);

				Assert.False(saved);
				Assert.False(File.Exists(strayFile));
			}
			finally
			{
				File.Delete(blocker);
				File.Delete(strayFile);
			}
		}
	}

	public class FileAdapterManagerTests : IDisposable
	{
		readonly string device = Guid.NewGuid().ToString();
		readonly string folder = Path.Combine(Path.GetTempPath(), "FileAdapterManagerTests-" + Guid.NewGuid().ToString("N"));

		public void Dispose()
		{
			// Closes this device's adapters before deleting the folder their files live in.
			FileAdapterManager.SharedManager.CloseAdaptersWithDeviceUUID(device);
			try
			{
				Directory.Delete(folder, true);
			}
			catch (IOException)
			{
				// a background save of the block records may still be writing
			}
		}

		[Fact]
		public void MovingAFileStillOpenElsewhereLeavesItsOldPathToANewAdapter()
		{
			var from = Path.Combine(folder, "a.data");
			var to = Path.Combine(folder, "b.data");
			var manager = FileAdapterManager.SharedManager;
			// Opens an adapter and fills three bytes so the moved file is not empty.
			var held = manager.OpenAdapterForPath(from, device);
			held.SaveData(new byte[] { 1, 2, 3 }, 0, 3);

			// Moves the open adapter to the new path; the call reports true.
			Assert.True(manager.UpdateAdapterForPath(from, to, device));
			// Opening the old path again gives a different adapter, since the held one now answers
			// for to.
			var reopened = manager.OpenAdapterForPath(from, device);

			Assert.Equal(to, held.FilePath);
			Assert.Equal(from, reopened.FilePath);
			// The new adapter at the old path starts with no filled bytes, because the data moved
			// along with the held adapter.
			Assert.Equal(0, reopened.FilledLength);
		}
	}
}
