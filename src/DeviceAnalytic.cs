/*
 * Collects per-device analytics values and mirrors each value set through a property into a
 * string-keyed dictionary, which Analytics posts as JSON and ToString prints. Computer and user
 * names are not kept as given: their UTF-8 bytes go through SHA1Data().HexDigest(), and only the
 * resulting string is stored. String setters ignore null and keep any earlier value. DateTime
 * properties keep a private copy alongside the dictionary entry for duration arithmetic.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Elbenix.Kit;

namespace Elbenix.AirMount
{
    public class DeviceAnalytic
    {
        private static NLog.Logger logger = NLog.LogManager.GetLogger(typeof(DeviceAnalytic).Name);

        private const string AppVersionKey = "AppVersion";
        private const string ComputerNameKey = "ComputerName";
        private const string ConnectionRemoteDeviceKey = "ConnectionRemoteDevice";    
	    private const string ConnectionRemoteDeviceOsVersionKey = "ConnectionRemoteDeviceOsVersion";
	    private const string ConnectionTimeBeginKey = "ConnectionTimeBegin";
	    private const string ConnectionTimeEndKey = "ConnectionTimeEnd";
	    private const string ConnectionTypeKey = "ConnectionType";
	    private const string OsVersionKey = "OsVersion";
	    private const string UserNameKey = "UserName";
        private const string InstallTimeKey = "InstallTime";
        private const string UninstallTimeKey = "UninstallTime";

        /// <summary>
        /// Only keys whose setter has run with a non-null value are present.
        /// </summary>
        private Dictionary<string, object> data;

        private string computerName = null;
        private string userName = null;
        /// <summary>
        /// DateTime.MinValue marks a time that was never set; Analytics subtracts these fields
        /// directly, so an unset one skews the computed duration.
        /// </summary>
        private DateTime connectionTimeBegin = DateTime.MinValue;
        private DateTime connectionTimeEnd = DateTime.MinValue;
        private DateTime installTime = DateTime.MinValue;
        private DateTime uninstallTime = DateTime.MinValue;

        public string AppVersion
        {
            set
            {
                if (value != null) data.Set(AppVersionKey, value);
            }
        }

        public string ComputerName
        {
            // Returns the stored hash string, or an empty string when the name was never set or
            // hashing failed.
            get { return string.IsNullOrEmpty(computerName) ? "" : computerName; }
            set
            {
                if (value != null)
                {
                    try
                    {
                        // The result is stored in the field for the getter and in the dictionary;
                        // the raw name is not kept. If hashing throws, any earlier value stays.
                        var bytes = Encoding.UTF8.GetBytes(value);
                        if (bytes != null)
                        {
                            computerName = bytes.SHA1Data().HexDigest();
                            data.Set(ComputerNameKey, computerName);
                        }
                    }
                    catch (Exception e)
                    {
                        logger.Warn("Problem hashing computer name {0} due to {1}", value, e.ToString());
                    }
                }
            }
        }

        public string ConnectionRemoteDevice
        {
            set
            {
                if (value != null) data.Set(ConnectionRemoteDeviceKey, value);
            }
        }

        public string ConnectionRemoteDeviceOsVersion
        {
            set
            {
                if (value != null) data.Set(ConnectionRemoteDeviceOsVersionKey, value);
            }
        }

        public DateTime ConnectionTimeBegin
        {
            get { return connectionTimeBegin; }
            set
            {
                connectionTimeBegin = value;
                data.Set(ConnectionTimeBeginKey, value);
            }
        }

        public DateTime ConnectionTimeEnd
        {
            get { return connectionTimeEnd; }
            set
            {
                connectionTimeEnd = value;
                data.Set(ConnectionTimeEndKey, value);
            }
        }

        public string ConnectionType
        {
            get
            {
                object value;
                // Reads back from the dictionary rather than a field; the cast holds because only
                // the setter writes this key, and always with a non-null string.
                if (data.TryGetValue(ConnectionTypeKey, out value)) return (string)value;
                return "";
            }
            set
            {
                if (value != null) data.Set(ConnectionTypeKey, value);
            }
        }

        public string OsVersion
        {
            get
            {
                object value;
                if (data.TryGetValue(OsVersionKey, out value)) return (string)value;
                return "";
            }
            set
            {
                if (value != null) data.Set(OsVersionKey, value);
            }
        }

        public string UserName
        {
            // There is no getter, so the hashed user name can be reached only through Data and
            // ToString.
            set
            {
                if (value != null)
                {
                    try
                    {
                        var bytes = Encoding.UTF8.GetBytes(value);
                        if (bytes != null)
                        {
                            userName = bytes.SHA1Data().HexDigest();
                            data.Set(UserNameKey, userName);
                        }
                    }
                    catch (Exception e)
                    {
                        logger.Warn("Problem hashing user name {0} due to {1}", value, e.ToString());
                    }
                }
            }
        }

        public DateTime InstallTime
        {
            get { return installTime; }
            set
            {
                installTime = value;
                data.Set(InstallTimeKey, value);
            }
        }

        public DateTime UninstallTime
        {
            get { return uninstallTime; }
            set
            {
                uninstallTime = value;
                data.Set(UninstallTimeKey, value);
            }
        }

        /// <summary>
        /// Returns the live dictionary rather than a copy, so changes made through it are seen by
        /// the getters that read from it.
        /// </summary>
        public Dictionary<string, object> Data { get { return data; } }

        public DeviceAnalytic()
        {
            data = new Dictionary<string, object>();
        }

        public override string ToString()
        {
            return data.PrettyPrint();
        }
    }
}
