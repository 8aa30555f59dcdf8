using System;

namespace Elbenix.AirMount.Core
{
    /// <summary>
    /// Target manager updated event arguments.
    /// </summary>
    public class TargetManagerUpdatedEventArgs : EventArgs
    {
        /// <summary>
        /// The type of action (which triggered this event)
        /// </summary>
        public readonly TargetManagerUpdatedEventArgs.ActionType Action;

        /// <summary>
        /// The device involved in the target manager updating operation
        /// </summary>
        public readonly DeviceInfo Device;

		/// <summary>
		/// Initializes a new instance of the <see cref="Elbenix.AirMount.Core.TargetManagerUpdatedEventArgs"/> class.
		/// </summary>
		/// <param name="action">The action performed.</param>
		/// <param name="device">The involved device.</param>
		public TargetManagerUpdatedEventArgs(TargetManagerUpdatedEventArgs.ActionType action, DeviceInfo device)
        {
            // Readonly fields, so handlers receive a fixed action, though the DeviceInfo itself is
            // shared and mutable.
            this.Action = action;
            this.Device = device;
        }

        /// <summary>
        /// Different types of action.
        /// </summary>
        public enum ActionType
        {
            /// <summary>
            /// The add action, when a device is added
            /// </summary>
            AddAction,

            /// <summary>
            /// The remove action, when a device is removed
            /// </summary>
            RemoveAction,

            /// <summary>
            /// Remove all action, when all devices are removed.
            /// </summary>
            RemoveAllAction,

            /// <summary>
            /// Update action, when a device is updated.
            /// </summary>
            UpdateAction
        }
    }
}
