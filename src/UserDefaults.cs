/*
 * Exposes the app's persisted user settings through one shared instance. Each property reads from
 * the generated application Settings object, and each setter saves the settings store right after
 * the change. DeviceIdentifier also creates and stores a new identifier the first time it is read
 * while none is saved, so later reads return that same value.
 */
using System;


namespace Elbenix.AirMount
{
    public sealed class UserDefaults
    {
        /// <summary>
        /// The constructor is private, so the only instance is the one Instance creates.
        /// </summary>
        UserDefaults()
        {

        }

        public static UserDefaults Instance
        {
            get
            {
                // The lock is taken on every access, so concurrent first calls still create a
                // single instance.
                lock (syncLock)
                {
                    if (instance == null)
                    {
                        instance = new UserDefaults();
                    }
                    return instance;
                }
            }
        }

        public string DeviceIdentifier
        {
            get
            {
                var id = Elbenix.AirMount.Properties.Settings.Default.Identifier;
                // Null or empty means no identifier is stored yet; the new one is saved at once so
                // it survives restarts.
                if (string.IsNullOrEmpty(id))
                {
                    id = Core.DeviceInfo.NewBase64UuidString();
                    Elbenix.AirMount.Properties.Settings.Default.Identifier = id;
                    Elbenix.AirMount.Properties.Settings.Default.Save();
                }
               return id;
            }
            set
            {
                // Null or empty values are ignored, so this setter cannot clear a stored
                // identifier.
                if (string.IsNullOrEmpty(value))
                    return;

                Elbenix.AirMount.Properties.Settings.Default.Identifier = value;
                Elbenix.AirMount.Properties.Settings.Default.Save();
            }
        }

        public bool AutoLaunch
        {
            get
            {
                return Elbenix.AirMount.Properties.Settings.Default.AutoLaunch;
            }
            set
            {
                Elbenix.AirMount.Properties.Settings.Default.AutoLaunch = value;
                // Save writes every pending settings change, not only this one; the other setters
                // follow the same pattern.
                Elbenix.AirMount.Properties.Settings.Default.Save();
            }
        }

        public bool ShowiTunesAlert
        {
            get
            {
                return Elbenix.AirMount.Properties.Settings.Default.ShowiTunesAlert;
            }
            set
            {
                Elbenix.AirMount.Properties.Settings.Default.ShowiTunesAlert = value;
                Elbenix.AirMount.Properties.Settings.Default.Save();
            }
        }

        public bool ShowAppleServiceAlert
        {
            get
            {
                return Elbenix.AirMount.Properties.Settings.Default.ShowAppleServiceAlert;
            }
            set
            {
                Elbenix.AirMount.Properties.Settings.Default.ShowAppleServiceAlert = value;
                Elbenix.AirMount.Properties.Settings.Default.Save();
            }
        }

        public bool ShowBonjourServiceAlert
        {
            get
            {
                return Elbenix.AirMount.Properties.Settings.Default.ShowBonjourServiceAlert;
            }
            set
            {
                Elbenix.AirMount.Properties.Settings.Default.ShowBonjourServiceAlert = value;
                Elbenix.AirMount.Properties.Settings.Default.Save();
            }
        }

        /// <summary>
        /// InstallTime is stored and returned as given; nothing in this class assigns it on its
        /// own.
        /// </summary>
        public DateTime InstallTime
        {
            get
            {
                return Elbenix.AirMount.Properties.Settings.Default.InstallTime;
            }
            set
            {
                Elbenix.AirMount.Properties.Settings.Default.InstallTime = value;
                Elbenix.AirMount.Properties.Settings.Default.Save();
            }
        }

        /// <summary>
        /// Created lazily by Instance while holding syncLock.
        /// </summary>
        private static UserDefaults instance = null;
        private static readonly object syncLock = new object();

    }
}
