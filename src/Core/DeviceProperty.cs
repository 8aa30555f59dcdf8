namespace Elbenix.AirMount.Core
{
    using System;

    /// <summary>
    /// Encapsulates a device's properties
    /// </summary>
    public class DeviceProperty
    {
        /// <summary>
        /// Gets or sets the total storage in bytes.
        /// </summary>
        /// <value>The total storage in bytes.</value>
        public System.Int64 TotalStorageInBytes { get; set; }

        /// <summary>
        /// Gets or sets the free storage in bytes.
        /// </summary>
        /// <value>The free storage in bytes.</value>
        public System.Int64 FreeStorageInBytes { get; set; }

		/// <summary>
		/// Initializes a new instance of the <see cref="DeviceProperty"/> class.
		/// </summary>
		public DeviceProperty()
        {

        }

		/// <summary>
		/// Initializes a new instance of the <see cref="DeviceProperty"/> class.
		/// </summary>
		/// <param name="totalStorageInBytes">Total space available in bytes.</param>
		/// <param name="freeStorageInBytes">Total free space available in bytes.</param>
		public DeviceProperty(Int64 totalStorageInBytes, Int64 freeStorageInBytes)
        {
            // Values are stored as given, with no check that free storage is at most the total.
            this.TotalStorageInBytes = totalStorageInBytes;
            this.FreeStorageInBytes = freeStorageInBytes;
        }
    }
}
