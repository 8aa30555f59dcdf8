/*
 * Answers whether a named Windows service exists and whether it is running, through one shared
 * instance. Both checks return false for an empty name or on any error, and they log a warning for
 * errors instead of throwing.
 */
using NLog;
using System;
using System.Linq;
using System.ServiceProcess;

namespace Elbenix.AirMount
{
    public class WindowsServiceBrowser
    {
        private static WindowsServiceBrowser instance;
        public static WindowsServiceBrowser Instance
        {
            get
            {
                // Double-checked locking: the lock is taken only while no instance exists, and the
                // second test inside it stops two threads from creating separate instances.
                if (instance == null)
                {
                    lock (instanceLock)
                    {
                        if (instance == null) instance = new WindowsServiceBrowser();
                    }
                }
                return instance;
            }
        }

        WindowsServiceBrowser()
        {
       
        }

        public bool IsServiceInstalled(string name)
        {
            if (string.IsNullOrEmpty(name))
                return false;

            try
            {
                // Matches the service name, not the display name, ignoring case as Windows does.
                var service = ServiceController.GetServices().FirstOrDefault(s => s.ServiceName.Equals(name, StringComparison.OrdinalIgnoreCase));
                return service != null;
            }
            catch (Exception ex)
            {               
                // A failure to enumerate services is reported as "not installed".
                logger.Warn("Failed to determine service installation for {0} due to {1}", name, ex.Message);
            }
            return false;
        }

        public bool IsServiceRunning(string name)
        {
            if (string.IsNullOrEmpty(name))
                return false;

            try
            {
                // A name with no installed service makes reading Status throw, which lands in the
                // catch and returns false; any status other than Running, such as a pending start,
                // also gives false.
                using (var service = new ServiceController(name))
                    return service.Status == ServiceControllerStatus.Running;
            }
            catch (Exception ex)
            {
                logger.Warn("Failed to determine service status for {0} due to {1}", name, ex.Message);
            }
            return false;
        }

        /// <summary>
        /// Used for synchronizing thread access.
        /// </summary>
        private static readonly Object instanceLock = new Object();

        private static NLog.Logger logger = NLog.LogManager.GetLogger(typeof(WindowsServiceBrowser).Name);

    }
}
