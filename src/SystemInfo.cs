/*
 * Reports facts about the local Windows machine: its version, a readable OS name, the computer and
 * user names, whether it is a server install and whether BLE is supported. Version numbers come
 * from the HKLM CurrentVersion registry key through TryGetRegistryKey. OSMajorVersion and
 * OSMinorVersion read them once and cache them in static fields, then join them into a
 * "major.minor" string that OSName and OSNameFromVersion look up in the osNames table. Registry
 * and lookup failures do not throw to callers; they fall back to 0, an empty string or the raw
 * version string.
 */
using Microsoft.Win32;
using NLog;
using System;
using System.Collections.Generic;

namespace Elbenix.AirMount
{
    public static class SystemInfo 
    {
        /// <summary>
        /// Fills osNames before any member is used. Dictionary.Add throws on a repeated key, which
        /// would fail type initialization, so each version string may appear only once, while
        /// several keys may share a name as 5.1 and 5.2 do.
        /// </summary>
        static SystemInfo()
        {
            osNames.Add("10.0", "Windows_10");
            osNames.Add("6.3", "Windows_8.1");
            osNames.Add("6.2", "Windows_8");
            osNames.Add("6.1", "Windows_7");
            osNames.Add("6.0", "Windows_Vista");
            osNames.Add("5.2", "Windows_XP");
            osNames.Add("5.1", "Windows_XP");
            osNames.Add("5.0", "Windows_2000");
        }

        public static string OSName
        {
            get
            {
                if (string.IsNullOrEmpty(OSVersion))
                    return "Unknown";

                string name;
                // For example, major 6 and minor 1 give "6.1", which maps to "Windows_7"; a
                // version with no entry, such as "6.4", is returned unchanged.
                if (osNames.TryGetValue(OSVersion, out name))
                    return name;

                return OSVersion;
            }
        }

        public static string ComputerName
        {
            get
            {
                try
                {
                    return System.Environment.MachineName;
                }
                catch (Exception ex)
                {
                    // The failure is logged and swallowed, so callers get an empty string rather
                    // than an exception.
                    logger.Warn("Problem getting machine name due to {0}", ex.ToString());
                }
                return "";
            }
        }

        public static string UserName
        {
            get
            {
                return System.Environment.UserName;
            }
        }

        public static string OSVersion
        {
            get
            {
                return string.Format("{0}.{1}", OSMajorVersion, OSMinorVersion);
            }
        }

        public static string DeviceCode
        {
            get
            {
                return string.Empty;
            }
        }

        public static bool SupportBLE
        {
            get
            {
                // A failed registry read caches major version 0, so this is false whenever the
                // version is unknown.
                return OSMajorVersion >= BLE_MINIMUM_OS_VERSION;
            }
        }

        public static int OSMajorVersion
        {
            get
            {
                // -1 marks "not read yet", so the registry is read on the first access only, and
                // even a result of 0 is kept.
                if (osMajorVersion == -1)
                    osMajorVersion = (int)MajorVersion;
                return osMajorVersion;
            }
        }

        public static int OSMinorVersion
        {
            get
            {
                if (osMinorVersion == -1)
                    osMinorVersion = (int)MinorVersion;
                return osMinorVersion;
            }
        }

        public static string OSNameFromVersion(string version)
        {
            string name;
            if (osNames.TryGetValue(version, out name))
                return name;

            return version;
        }

        /// <summary>
        /// Retrieves the operating system's Major Version
        /// </summary>
        private static uint MajorVersion
        {
            get
            {
                // Windows 10 and later store the major version number directly
                dynamic value;
                // This value is tried first because newer systems hold the major number on its
                // own; when it is absent, the code falls back to parsing CurrentVersion.
                if (TryGetRegistryKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion",
                                      "CurrentMajorVersionNumber", out value))
                {
                    return (uint)value;
                }

                // For prior versions, major.minor is in CurrentVersion
                dynamic currentVersion;
                if (!TryGetRegistryKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion",
                                       "CurrentVersion", out currentVersion))
                {
                    return 0;
                }
                
                // For example, "6.3" splits into "6" and "3" and yields 6; a value that is not
                // exactly two dot-separated parts, or whose first part does not parse, yields 0.
                var curVer = ((string)currentVersion).Split('.');
                if (curVer.Length != 2) return 0;
                uint v;
                return uint.TryParse(curVer[0], out v) ? v : 0;                              
            }
        }

        /// <summary>
        /// Retrieves the operating system's Minor Version
        /// </summary>
        private static uint MinorVersion
        {
            get
            {
                dynamic value;
                if (TryGetRegistryKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion",
                                      "CurrentMinorVersionNumber", out value))
                {
                    return (uint)value;
                }

                // For prior versions, major.minor is in CurrentVersion
                dynamic currentVersion;
                if (!TryGetRegistryKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion",
                                       "CurrentVersion", out currentVersion))
                {
                    return 0;
                }

                var curVer = ((string)currentVersion).Split('.');
                if (curVer.Length != 2) return 0;
                uint v;
                // Same parsing as MajorVersion, but it takes the second part, so "6.3" yields 3.
                return uint.TryParse(curVer[1], out v) ? v : 0;
            }
        }

        /// <summary>
        /// Returns a flag rather than a bool: 0 when InstallationType is "Client" or cannot be
        /// read, and 1 for any other stored value.
        /// </summary>
        public static uint IsServer
        {
            get
            {
                dynamic value;
                if (TryGetRegistryKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion",
                                      "InstallationType", out value))
                {
                    if (value.Equals("Client")){
                        return 0;
                    }
                    return 1;
                }
                return 0;
            }
        }
     
        /// <summary>
        /// Retrieves the specified key from the registry
        /// </summary>
        private static bool TryGetRegistryKey(string path, string key, out dynamic value)
        {
            value = null;
            try
            {
                // OpenSubKey with only a path opens the key read-only; a missing key gives null,
                // which returns false.
                using (var rk = Registry.LocalMachine.OpenSubKey(path))
                {
                    if (rk == null) return false;
                    value = rk.GetValue(key);
                    return value != null;
                }
            }
            catch
            {
                // Any exception while opening or reading is treated as "not found", with value
                // left null.
                return false;
            }
        }

        private static NLog.Logger logger = NLog.LogManager.GetLogger(typeof(SystemInfo).Name);

        /// <summary>
        /// Dictionary to map OS versions to code names (e.g. Windows 7, Vista, etc.) 
        /// </summary>
        static Dictionary<string, string> osNames = new Dictionary<string, string>();

        /// <summary>
        /// Minimum Windows version for which BLE will work
        /// </summary>
        const int BLE_MINIMUM_OS_VERSION = 10;

        static int osMajorVersion = -1;
        static int osMinorVersion = -1;
    }
}
