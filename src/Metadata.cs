/*
 * Two helpers. CompactMetadata turns an identifier and a timestamp into a pipe-delimited string
 * and back. FileExplorerMonitor is a process-wide poller that keeps the list returned by
 * Utils.GetAllOpenWindowsPathFromExplorer. The monitor refreshes once on Start, then every three
 * seconds on a one-shot timer that each refresh re-arms while started, and Stop disarms it. Its
 * instance accessor, OpenPaths and the started state all share one static lock.
 */
using System;
using System.Linq;
using System.Collections.Generic;

using NLog;
using Elbenix.Kit;

namespace Elbenix.AirMount
{
    public class CompactMetadata
    {
        private static Logger logger = LogManager.GetLogger("CompactMetadata");
        private const char DELIMITER = '|';

        public String Identifier { get; }
        public DateTime Timestamp { get; }

        public CompactMetadata(String identifier, DateTime timestamp)
        {
            Identifier = identifier;
            Timestamp = timestamp;
        }

        public static CompactMetadata InitWithMetadataString(String metadataString)
        {
            if (String.IsNullOrEmpty(metadataString))
                return null;

            // Only the first and last tokens are used, so an identifier containing the delimiter
            // does not round-trip: "a|b|1.5" yields identifier "a" and drops "b".
            string[] tokens = metadataString.Split(new[] {DELIMITER});
            if (tokens.Count() < 2)
                return null;

            String identifier = tokens.FirstOrDefault();
            String timestampString = tokens.LastOrDefault();

            double secondsSinceEpoch = 0;
            // TryParse uses the current culture, as does the F6 formatting in MetadataString.
            if (!double.TryParse(timestampString, out secondsSinceEpoch))
            {
                logger.Error("Failed to parse timestamp: {0}", timestampString);
                return null;
            }
            DateTime timestamp = Utils.DateTimeFromUnixTimestamp(secondsSinceEpoch);
            return new CompactMetadata(identifier: identifier, timestamp: timestamp);
        }

        public String MetadataString()
        {
            // Six fixed decimals: if the Unix conversion gives 1.5, Identifier "abc" becomes
            // "abc|1.500000".
            String timestampString = String.Format("{0:F6}",Utils.UnixTimestampFromDateTime(Timestamp));
            return string.Format("{0}{1}{2}", Identifier, DELIMITER.ToString(), timestampString);
        }

        public override string ToString()
        {
            return String.Format("ID:{0}, mDate:{1}, mTimestamp:{2}", Identifier, Timestamp, Utils.UnixTimestampFromDateTime(Timestamp));
        }
    }

    internal class FileExplorerMonitor
    {
        private static Logger logger = LogManager.GetLogger("FileExplorerMonitor");
        private List<string> openPaths = null;

        public List<string> OpenPaths
        {
            get
            {
                // The getter creates the list lazily and returns the live instance, not a copy.
                // Monitor re-entry lets UpdatePathsInView call the setter while already holding
                // syncLock.
                lock (syncLock)
                {
                    if (openPaths == null)
                    {
                        openPaths = new List<string>();
                    }
                    return openPaths;
                }
            }

            set
            {
                lock (syncLock)
                {
                    openPaths = value;
                }
            }
        }


        #region Singleton
        private static FileExplorerMonitor sharedInstance = null;
        private static readonly object syncLock  = new object();

        public static FileExplorerMonitor SharedInstance
        {
            get
            {
                lock (syncLock)
                {
                    if (sharedInstance == null)
                    {
                        sharedInstance = new FileExplorerMonitor();
                    }
                    return sharedInstance;
                }
            }
        }
        #endregion Singleton

        private const double POLLING_INTERVAL_MS = 3000;
        private System.Timers.Timer pollingTimer;
        private bool started;

        private FileExplorerMonitor()
        {
            this.pollingTimer = new System.Timers.Timer(POLLING_INTERVAL_MS);
            // One-shot timer: UpdatePathsInView restarts it after each refresh, so the next poll
            // starts three seconds after the previous one ends and polls never overlap.
            pollingTimer.AutoReset = false;
        }

        public void Start()
        {
            lock (syncLock)
            {
                if (started)
                {
                    logger.Debug("({0}) is already started", this.GetHashCode());
                    return;
                }
                OpenPaths.Clear();
                // This first refresh runs synchronously under the lock; started is still false, so
                // it does not start the timer itself.
                UpdatePathsInView();
                this.pollingTimer.Elapsed += PollingTimer_Elapsed;
                this.pollingTimer.Start();
                started = true;
           }
        }

        public void Stop()
        {
            lock (syncLock)
            {
                if (!started)
                {
                    logger.Debug("({0}) is already stopped", this.GetHashCode());
                    return;
                }
                this.pollingTimer.Stop();
                // A new delegate for the same target and method removes the handler Start added.
                this.pollingTimer.Elapsed -= new System.Timers.ElapsedEventHandler(this.PollingTimer_Elapsed);
                started = false;
            }
        }


        #region Event Handler: Polling Timer
        private void PollingTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            this.UpdatePathsInView();
        }
        #endregion

        private void UpdatePathsInView()
        {
            // The path query runs outside the lock, so readers of OpenPaths are not blocked while
            // it runs. A tick that lands after Stop still replaces the list but does not re-arm
            // the timer.
            var openPaths = Utils.GetAllOpenWindowsPathFromExplorer();
            lock (syncLock)
            {
                this.OpenPaths = openPaths;
                if (started)
                {
                    this.pollingTimer.Start();
                }
            }
        }
    }
}
