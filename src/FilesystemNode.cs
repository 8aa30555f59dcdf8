/*
 * Holds what is known about one node: its id, device, offered features, owning app and filesystem
 * object, plus a remount flag and a DeviceAnalytic that can be set later.
 */
using System;
using Elbenix.AirMount.Core;


namespace Elbenix.AirMount
{
    /// <summary>
    /// An object-oriented wrapper of Filesystem for easier handling on Node lists
    /// </summary>
    public class FilesystemNode
    {

        public readonly String NodeId;
        public readonly DeviceInfo Device;
        public readonly FilesystemApp FilesystemApp;
        public String[] AvailableFeatures;
        /// <summary>
        /// Typed as Object though the constructor takes a FuseFilesystem, so users must cast it
        /// back.
        /// </summary>
        public readonly Object Filesystem;

        public bool ShallRemount { get; set; }
        public DeviceAnalytic AnalyticDevice { get; set; }

        public FilesystemNode(String nodeId, DeviceInfo device, String[] availableFeatures, FuseFilesystem filesystem, FilesystemApp filesystemApp)
        {
            NodeId = nodeId;
            Device = device;
            AvailableFeatures = availableFeatures;
            this.FilesystemApp = filesystemApp;
            Filesystem = filesystem;
        }


    }

}
