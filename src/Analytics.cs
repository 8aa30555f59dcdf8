/*
 * Reports install, uninstall, mount and unmount events through the AWS Mobile Analytics manager,
 * using one lazily created instance for the whole process. Callers fill in a DeviceAnalytic and
 * pass it to a Post method. That method fails on a null device or a missing manager and otherwise
 * hands off to a Record method, which builds a custom event from the device's values. If setup
 * fails in the constructor, or after Terminate runs, the manager is null, so each Post method
 * reports false to its callback. A separate REST path posts the device's whole data dictionary as
 * JSON.
 */
using Amazon;
using Amazon.CognitoIdentity;
using Amazon.MobileAnalytics;
using Amazon.MobileAnalytics.MobileAnalyticsManager;
using Amazon.Runtime;
using Amazon.Util;
using RestSharp;
using System;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Elbenix.Kit;

namespace Elbenix.AirMount
{
    public class Analytics
    {
        /// <summary>
        /// Receives true once an event has been handed to the manager, or, for the REST post, only
        /// when the server answered 200 OK.
        /// </summary>
        public delegate void PostCompleteAction(bool success);

        private static NLog.Logger logger = NLog.LogManager.GetLogger(typeof(Analytics).Name);
        private static Analytics instance = null;
        private static readonly object instanceLock = new object();

        private MobileAnalyticsManager manager = null;

        private const string INSTALL_EVENT = "Install";
        private const string UNINSTALL_EVENT = "Uninstall";
        private const string MOUNT_EVENT = "Mount";
        private const string UNMOUNT_EVENT = "Unmount";

        private const string COMPUTER_NAME_ATTR = "ComputerName";
        private const string OS_VERSION_ATTR = "OsVersion";
        private const string CONNECTION_TYPE_ATTR = "ConnectionType";
        private const string MOUNT_DURATION_ATTR = "MountDuration";
        private const string INSTALL_DURATION_ATTR = "InstallDuration";

        private const string API_URL = "https://analytics-gateway.example/production";
        private const string APP_ID = "YOUR_MOBILE_ANALYTICS_APP_ID";
        private const string COGNITO_IDENTITY_POOL_ID = "YOUR_COGNITO_IDENTITY_POOL_ID";
        private const string API_KEY = "YOUR_API_GATEWAY_KEY";

        private const string DEVICE_RESOURCE = "am-device";

        /// <summary>
        /// Uses double-checked locking. The unlocked null test keeps the common path free of the
        /// lock, and the second test inside the lock stops two threads that both saw null from each
        /// building a manager.
        /// </summary>
        public static Analytics Instance
        {
            get
            {
                if (instance == null)
                {
                    lock (instanceLock)
                    {
                        if (instance == null) instance = new Analytics();
                    }
                }
                return instance;
            }
        }

        private Analytics()
        {
            // Any exception during setup is logged and swallowed, which leaves manager null; the
            // Post methods treat that as the uninitialized case.
            try
            {
                // set configuration
                AWSConfigs.ApplicationName = ApplicationInfo.AppName;

                var logging = AWSConfigs.LoggingConfig;
                // This is static AWS SDK configuration, so logging every response through
                // System.Diagnostics affects every AWS client in the process, not only this one.
                logging.LogResponses = ResponseLoggingOption.Always;
                logging.LogTo = LoggingOptions.SystemDiagnostics;

                // initialize analytics client
                var config = new MobileAnalyticsManagerConfig();
                config.AllowUseDataNetwork = true;
                config.ClientContextConfiguration.AppTitle = ApplicationInfo.AppName;
                config.ClientContextConfiguration.Platform = "windows";
                config.ClientContextConfiguration.PlatformVersion = SystemInfo.OSName;

                // Credentials come from the Cognito identity pool, and both the credentials and
                // the manager use the US East 1 region.
                manager = MobileAnalyticsManager.GetOrCreateInstance(
                    APP_ID,
                    new CognitoAWSCredentials(COGNITO_IDENTITY_POOL_ID, Amazon.RegionEndpoint.USEast1),
                    Amazon.RegionEndpoint.USEast1,
                    config);
                // The manager reports failures that occur after RecordEvent returns through this
                // event, and the handler only logs them, so they never reach the
                // PostCompleteAction callbacks.
                manager.MobileAnalyticsErrorEvent += Manager_MobileAnalyticsErrorEvent;

            }
            catch (Exception e)
            {
                logger.Warn("Problem setting up analytics due to {0}", e.ToString());
            }
        }

        private void Manager_MobileAnalyticsErrorEvent(object sender, MobileAnalyticsErrorEventArgs e)
        {
            // Exception may be null, so its message falls back to an empty string.
            var err = e.Exception != null ? e.Exception.Message : "";
            logger.Warn("Problem posting analytics event due to {0} {1}", e.ErrorMessage, err);
        }

        public void Terminate()
        {
            if (manager != null)
            {
                // Setting manager to null afterwards makes later Post calls log a warning and
                // report false instead of touching a disposed manager.
                manager.Dispose();
                manager.MobileAnalyticsErrorEvent -= Manager_MobileAnalyticsErrorEvent;
                manager = null;
            }
        }

        /// <summary>
        /// A null device fails quietly with false, while a missing manager also logs a warning; the
        /// other three Post methods follow the same pattern.
        /// </summary>
        public void PostInstallEvent(DeviceAnalytic device, PostCompleteAction completeAction = null)
        {
            if (device == null)
            {
                completeAction?.Invoke(false);
            }
            else if (manager == null)
            {
                logger.Warn("Problem posting install event due to uninitialized analytic manager");
                completeAction?.Invoke(false);
            }
            else
            {
                RecordInstallEvent(device, completeAction);
            }
        }

        public void PostUninstallEvent(DeviceAnalytic device, PostCompleteAction completeAction = null)
        {
            if (device == null)
            {
                completeAction?.Invoke(false);
            }
            else if (manager == null)
            {
                logger.Warn("Problem posting uninstall event due to uninitialized analytic manager");
                completeAction?.Invoke(false);
            }
            else
            {
                RecordUninstallEvent(device, completeAction);
            }
        }

        /// <summary>
        /// Unlike the install and uninstall variants, the callback has no default value, though
        /// null is still accepted.
        /// </summary>
        public void PostMountEvent(DeviceAnalytic device, PostCompleteAction completeAction)
        {
            if (device == null)
            {
                completeAction?.Invoke(false);
            }
            else if (manager == null)
            {
                logger.Warn("Problem posting mount event due to uninitialized analytic manager");
                completeAction?.Invoke(false);
            }
            else
            {
                RecordMountEvent(device, completeAction);
            }
        }

        public void PostUnmountEvent(DeviceAnalytic device, PostCompleteAction completeAction)
        {
            if (device == null)
            {
                completeAction?.Invoke(false);
            }
            else if (manager == null)
            {
                logger.Warn("Problem posting unmount event due to uninitialized analytic manager");
                completeAction?.Invoke(false);
            }
            else
            {
                RecordUnmountEvent(device, completeAction);
            }
        }

        /// <summary>
        /// Runs the mount and unmount path on a thread pool thread with a randomly picked
        /// connection type and OS version, sleeping between the two posts so the unmount event
        /// carries a real duration.
        /// </summary>
        public void TestPostDevice()
        {
            Task.Run(() =>
            {
                var device = new DeviceAnalytic();
                device.AppVersion = ApplicationInfo.AppVersion;
                device.ComputerName = SystemInfo.ComputerName;
                device.OsVersion = SystemInfo.OSVersion;
                device.UserName = SystemInfo.UserName;

                var connectionTypes = new string[] { "WiFi", "USB" };
                var versions = new string[] { "6.1", "6.2", "6.3", "10.0", "6.0", "5.1", "5.2", "5.0" };
                var pickConnection = new Random();
                var pickVersion = new Random();
                var sleep = new Random();
                for (int i = 0; i < 1; i++)
                {
                    // The upper bound of Random.Next is exclusive, so Next(0, 2) yields 0 or 1 and
                    // Next(0, 8) covers indexes 0 to 7 of the eight version strings.
                    device.ConnectionType = connectionTypes[pickConnection.Next(0, 2)];
                    device.OsVersion = SystemInfo.OSNameFromVersion(versions[pickVersion.Next(0, 8)]);
                    device.ConnectionTimeBegin = DateTime.Now;
                    PostMountEvent(device, null);
                    // Sleeps 1000 to 5999 ms. For example, about 3400 ms between the two
                    // timestamps gives a MountDuration of "3", because the unmount event truncates
                    // to whole seconds.
                    Thread.Sleep(sleep.Next(1000, 6000));
                    device.ConnectionTimeEnd = DateTime.Now;
                    PostUnmountEvent(device, null);
                    Thread.Sleep(new Random().Next(1000, 4000));
                }
            });
        }

        /// <summary>
        /// Sends the device's entire data dictionary as a JSON POST to the device resource, with
        /// the key in the x-api-key header. Only status 200 counts as success; any other code,
        /// including other 2xx codes, reports false.
        /// </summary>
        private void PostAwsApiGateway(DeviceAnalytic device, PostCompleteAction completeAction)
        {
            try
            {
                var client = new RestClient(API_URL);
                var request = new RestRequest(DEVICE_RESOURCE, Method.POST);
                request.AddHeader("x-api-key", API_KEY);
                request.AddHeader("Content-Type", "application/json");
                request.AddJsonBody(device.Data);

                var response = client.Execute(request);
                if (response.StatusCode != HttpStatusCode.OK)
                {
                    var error = "";
                    if (response.ErrorException != null) error = response.ErrorException.ToString();
                    // When both are present, ErrorMessage wins over the exception text because it
                    // is assigned second.
                    if (!string.IsNullOrEmpty(response.ErrorMessage)) error = response.ErrorMessage;
                    logger.Warn("Problem posting analytics device data: status={0}:error={1}", response.StatusCode, error);
                }
                completeAction?.Invoke(response.StatusCode == HttpStatusCode.OK);
            }
            catch (Exception e)
            {
                // Exceptions from building or sending the request are logged and reported as false
                // rather than propagated to the caller.
                logger.Warn("Problem posting analytics device data due to {0}", e.ToString());
                completeAction?.Invoke(false);
            }
        }

        /// <summary>
        /// Uses only the computer name and OS version; true is reported as soon as RecordEvent
        /// returns, without waiting for any upload.
        /// </summary>
        private void RecordInstallEvent(DeviceAnalytic device, PostCompleteAction completeAction)
        {
            var evt = new CustomEvent(INSTALL_EVENT);
            evt.AddAttribute(COMPUTER_NAME_ATTR, device.ComputerName);
            evt.AddAttribute(OS_VERSION_ATTR, device.OsVersion);

            logger.Debug("Recording analytics install event {0}", device.ToString());

            manager.RecordEvent(evt);
            completeAction?.Invoke(true);
        }

        private void RecordUninstallEvent(DeviceAnalytic device, PostCompleteAction completeAction)
        {
            var evt = new CustomEvent(UNINSTALL_EVENT);
            evt.AddAttribute(COMPUTER_NAME_ATTR, device.ComputerName);
            evt.AddAttribute(OS_VERSION_ATTR, device.OsVersion);
            try
            {
                // The long cast truncates the duration to whole seconds. For example, installed at
                // 10:00:00 and uninstalled at 10:02:30.9 gives 150.9 s and the attribute "150". An
                // install time never set stays at DateTime.MinValue, so the difference becomes the
                // whole span since year 1.
                var installDuration = device.UninstallTime - device.InstallTime;
                evt.AddAttribute(INSTALL_DURATION_ATTR, string.Format("{0}", (long)installDuration.TotalSeconds));
            }
            catch (Exception e)
            {
                logger.Warn("Problem computing mount duration due to {0}", e.ToString());
            }

            logger.Debug("Recording analytics uninstall event {0}", device.ToString());

            manager.RecordEvent(evt);
            completeAction?.Invoke(true);
        }

        private void RecordMountEvent(DeviceAnalytic device, PostCompleteAction completeAction)
        {
            // Same attributes as the install event plus the connection type, which DeviceAnalytic
            // returns as an empty string when it was never set.
            var evt = new CustomEvent(MOUNT_EVENT);
            evt.AddAttribute(COMPUTER_NAME_ATTR, device.ComputerName);
            evt.AddAttribute(OS_VERSION_ATTR, device.OsVersion);
            evt.AddAttribute(CONNECTION_TYPE_ATTR, device.ConnectionType);

            logger.Debug("Recording analytics mount event {0}", device.ToString());

            manager.RecordEvent(evt);
            completeAction?.Invoke(true);
        }

        private void RecordUnmountEvent(DeviceAnalytic device, PostCompleteAction completeAction)
        {
            var evt = new CustomEvent(UNMOUNT_EVENT);
            evt.AddAttribute(COMPUTER_NAME_ATTR, device.ComputerName);
            evt.AddAttribute(OS_VERSION_ATTR, device.OsVersion);
            evt.AddAttribute(CONNECTION_TYPE_ATTR, device.ConnectionType);
            try
            {
                // The duration is derived in the same way from the two connection timestamps. If
                // the end was never set, it is DateTime.MinValue and the seconds value comes out
                // negative.
                var mountDuration = device.ConnectionTimeEnd - device.ConnectionTimeBegin;
                evt.AddAttribute(MOUNT_DURATION_ATTR, string.Format("{0}", (long)mountDuration.TotalSeconds));
            }
            catch (Exception e)
            {
                logger.Warn("Problem computing mount duration due to {0}", e.ToString());
            }

            logger.Debug("Recording analytics unmount event {0}", device.ToString());

            manager.RecordEvent(evt);
            completeAction?.Invoke(true);
        }
    }
}
