/*
 * Registers the Drive class factory as a local-server COM class object on Start and revokes it on
 * Stop. Both are guarded by one lock and a started flag, so repeated calls do nothing.
 * Registration is made suspended and then resumed, and a failed resume revokes the registration
 * again. Stop tells Drive the server is stopping before revoking.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace Elbenix.AirMount
{
    class COMServer
    {
        private static COMServer instance = null;
        private static readonly object instanceLock = new object();
        private static NLog.Logger logger = NLog.LogManager.GetLogger("COMServer.COMServer");

        COMServer()
        {
        }

        public static COMServer Instance
        {
            get
            {
                lock (instanceLock)
                {
                    if (instance == null) instance = new COMServer();
                    return instance;
                }
            }
        }

        private object syncRoot = new object();
        private bool started = false;

        /// <summary>
        /// Holds the cookie returned by CoRegisterClassObject, which is needed to revoke the class
        /// object; a value of zero is treated as nothing to revoke.
        /// </summary>
        private uint cookieDriveObject;

        private Timer triggerEventsTimer = null;

        public void Start()
        {
            lock (syncRoot)
            {
                if (started) return;
                try
                {
                    // started becomes true only if registration and resume both succeeded; an
                    // exception leaves it false so that a later Start tries again.
                    started = RegisterCOMClasses();
                }
                catch (Exception e)
                {
                    logger.Error("Failed to start COM server due to {0}", e.Message);
                }
            }
        }

        public void Stop()
        {
            lock (syncRoot)
            {
                if (!started) return;
                try
                {
                    // Drive is notified before the class object is revoked, and started is cleared
                    // even if either call throws.
                    Drive.Instance.NotifyServerStopped();
                    UnregisterCOMClasses();
                }
                catch (Exception e)
                {
                    logger.Error("Failed to stop COM server due to {0}", e.Message);
                }
                started = false;
            }
        }

        void TriggerEvents(Object stateInfo)
        {
            var path = "\\dummy\\path";
            Task.Run(() => { Drive.Instance.NotifyItemUpdated(path);  });
        }

        private bool RegisterCOMClasses()
        {
            Guid guidDrive = new Guid("7D235701-5926-4194-BC4B-ECE6FF7DAC8A");
            // SUSPENDED keeps clients from activating the class until CoResumeClassObjects runs,
            // and MULTIPLEUSE lets one factory serve many activations. Results are HRESULTs,
            // logged in hex, where 0 means success.
            var result = COMNative.CoRegisterClassObject(ref guidDrive, new DriveClassFactory(), CLSCTX.LOCAL_SERVER, REGCLS.MULTIPLEUSE | REGCLS.SUSPENDED, out cookieDriveObject);
            if (result != 0)
            {
                logger.Error("Failed to register Drive COM class object due to error {0}", result.ToString("X"));
            }
            else
            {
                result = COMNative.CoResumeClassObjects();
                if (result != 0)
                {
                    // Revokes the registration made above so that a failed resume leaves no class
                    // object behind.
                    if (cookieDriveObject != 0)
                    {
                        COMNative.CoRevokeClassObject(cookieDriveObject);
                    }
                    logger.Error("Failed to resume Drive COM class object due to error {0}", result.ToString("X"));
                }
            }
            return result == 0;
        }

        private void UnregisterCOMClasses()
        {
            logger.Debug("will revoke COM class object (Drive)");
            if (cookieDriveObject != 0)
            {
                COMNative.CoRevokeClassObject(cookieDriveObject);
            }
            if (triggerEventsTimer != null)
            {
                triggerEventsTimer.Dispose();
            }
        }
    }
}
