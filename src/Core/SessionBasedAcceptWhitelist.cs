/*
 * Provides one process-wide whitelist, created lazily under a lock. It is named
 * SessionBasedAcceptList and built with persistence off, so its entries live only in memory.
 */
using NLog;

using System.ServiceProcess;
using Elbenix.Kit;

namespace Elbenix.AirMount.Core
{
    public class SessionBasedAcceptWhitelist : Whitelist
    {
        private const string NAME = "SessionBasedAcceptList";

        private static SessionBasedAcceptWhitelist instance = null;
        private static readonly object syncLock = new object();

        public static SessionBasedAcceptWhitelist Instance
        {
            get
            {
                lock (syncLock)
                {
                    if (instance == null)
                        instance = new SessionBasedAcceptWhitelist();

                    return instance;
                }
            }
        }

        /// <summary>
        /// Private, so Instance is the only way to get the list.
        /// </summary>
        private SessionBasedAcceptWhitelist() : base(NAME, false)
        {           
        }
    }
}
