/*
 * Defines the integer status codes for drive operations: zero for success and a distinct negative
 * value for each failure.
 */
namespace Elbenix.AirMount {

    public static class DriveOperationsResult {
        public const int Success = 0;

        /// <summary>
        /// Every failure code is negative, so a caller can detect any failure with result &lt; 0
        /// and success with result == Success.
        /// </summary>
        public const int AccessDenied = -1;
        public const int AlreadyExists = -2;
        public const int BufferOverflow = -3;
        public const int BufferTooSmall = -4;
        public const int DirectoryNotEmpty = -5;
        public const int DiskFull = -6;
        public const int Error = -7;
        public const int FileExists = -8;
        public const int FileNotFound = -9;
        public const int InternalError = -10;
        public const int InvalidHandle = -11;
        public const int InvalidName = -12;
        public const int InvalidParameter = -13;
        public const int NotImplemented = -14;
        public const int NotReady = -15;
        public const int PathNotFound = -16;
        public const int PrivilegeNotHeld = -17;
        public const int Unsuccessful = -19;
    }
}
