using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Pelvotra.Auxiliary;

/* Storage and helper class for the Firmware downloaded to Device
 * Version Naming: <Major>.<Minor><Extra>
 *                  6.05B = Major:6 Minor:05 Extra:B
 */
namespace Pelvotra.Auxiliary
{
    /// <summary>
    /// A Class representing the firmware.
    /// </summary>
    public class FWInfo
    {

        /// <summary>
        /// The target device types available for the Firmware.
        /// </summary>
        public static class FWTargetDevice
        {
            /// <summary>
            /// The value for the regular t23 device.
            /// </summary>
            public const uint REGULART23 = 0x01;

            /// <summary>
            /// The value for the premium t23 device.
            /// </summary>
            public const uint PREMIUMT23 = 0x02;

            /// <summary>
            /// The value for the pocket device.
            /// </summary>
            public const uint POCKET = 0x03;

            /// <summary>
            /// A string representation of the target device
            /// </summary>
            /// <param name="targetDevice">The value of the target device</param>
            /// <returns></returns>
            public static string ToString(uint targetDevice)
            {
                // Any value other than the three constants gives an empty string rather than an
                // exception.
                if (targetDevice == REGULART23)
                    return "Regular T23";
                else if (targetDevice == PREMIUMT23)
                    return "Premium T23";
                else if (targetDevice == POCKET)
                    return "Pocket";
                else return "";
            }
        }

        /// <summary>
        /// The types of release available for the Firmware.
        /// </summary>
        public static class FWReleaseType
        {
            /// <summary>
            /// The value for the internal firmware release.
            /// </summary>
            public const uint INTERNAL = 0x01;

            /// <summary>
            /// The value for the public firmware release.
            /// </summary>
            public const uint PUBLIC = 0x02;

            /// <summary>
            /// A textual representation of the release type.
            /// </summary>
            /// <param name="releaseType">The value of the release type.</param>
            /// <returns></returns>
            public static string ToString(uint releaseType)
            {
                // Any value other than the two constants gives an empty string rather than an
                // exception.
                if (releaseType == INTERNAL)
                    return "Internal";
                else if (releaseType == PUBLIC)
                    return "Public";
                else return "";
            }
        }

        /// <summary>
        /// A class representing the Firmware Version of a Firmware file
        /// </summary>
        public class FWVersion
        {
            private uint _major;
            private uint _minor;
            private string _extra;

            /// <summary>
            /// Constructor which accepts the String representation of the version
            /// </summary>
            /// <param name="versionString">The String representation of the Firmware Version.</param>
            public FWVersion(string versionString)
            {
                // The pattern takes one major digit and exactly two minor digits, with an optional
                // dot. "6.05B" gives Major 6, Minor 5, Extra "B", and "605B" matches the same way.
                // On no match the fields stay 0, 0 and null.
                Match match = Regex.Match(versionString, Constants.PATTERN_VERSION, RegexOptions.IgnoreCase);
                if (match.Success)
                {
                    _major = Convert.ToUInt32(match.Groups["Major"].Value);
                    _minor = Convert.ToUInt32(match.Groups["Minor"].Value);
                    _extra = match.Groups["Extra"].Value;
                }
            }

            /// <summary>
            /// Checks whether a version string is considered to be valid or not.
            /// </summary>
            /// <param name="versionString">The version string in question.</param>
            /// <returns></returns>
            public static bool IsValidVersionString(string versionString)
            {
                Match match = Regex.Match(versionString, Constants.PATTERN_VERSION, RegexOptions.IgnoreCase);
                if (match.Success)
                {
                    return true;
                }
                else return false;
            }

            /// <summary>
            /// Textual representation of this FWVersion instance.
            /// </summary>
            /// <returns></returns>
            public override string ToString()
            {
                // D2 pads the minor part, so Major 6, Minor 5, Extra "B" prints "6.05B", which
                // matches the pattern again. A null Extra adds nothing.
                return _major + "." + _minor.ToString("D2") + _extra;
            }

            /// <summary>
            /// Gets or sets the major number of the FW Version.
            /// </summary>
            public uint Major { get => _major; set => _major = value; }

            /// <summary>
            /// Gets or sets the minor number of the FW Version.
            /// </summary>
            public uint Minor { get => _minor; set => _minor = value; }

            /// <summary>
            /// Gets or sets the additional string part of the FFW Version.
            /// </summary>
            public string Extra { get => _extra; set => _extra = value; }
        }

        /// <summary>
        /// Class representing the FW Build Date.
        /// </summary>
        public class FWBuildDate
        {
            private uint _year;
            private uint _month;
            private uint _day;

            /// <summary>
            /// Constructor which accepts year, month and day as uint.
            /// </summary>
            /// <param name="year">The year of compilation / build date of the FW</param>
            /// <param name="month">The month of compilation / build date of the FW</param>
            /// <param name="day">The day of compilation / build date of the FW</param>
            public FWBuildDate(uint year, uint month, uint day)
            {
                _year = year;
                _month = month;
                _day = day;
            }

            /// <summary>
            /// Constructor which accepts a date String.
            /// </summary>
            /// <param name="buildDate"></param>
            public FWBuildDate(string buildDate)
            {
                // The string must be "year-month-day". Fewer than three parts throw
                // IndexOutOfRangeException, and non-numeric parts throw FormatException.
                string[] dateParts = buildDate.Split('-');
                _year = Convert.ToUInt32(dateParts[0]);
                _month = Convert.ToUInt32(dateParts[1]);
                _day = Convert.ToUInt32(dateParts[2]);
            }

            /// <summary>
            /// Textual representation of the FW build date. 
            /// </summary>
            /// <returns></returns>
            public override string ToString()
            {
                // Parts are not zero-padded: year 24, month 3, day 7 prints "24-3-7", which the
                // string constructor parses back.
                return _year + "-" + _month + "-" + _day;
            }

            /// <summary>
            /// Gets or sets the Year of the build date.
            /// </summary>
            public uint Year { get => _year; set => _year = value; }

            /// <summary>
            /// Gets or sets the Month of the build date.
            /// </summary>
            public uint Month { get => _month; set => _month = value; }

            /// <summary>
            /// Gets or sets the day of the build date.
            /// </summary>
            public uint Day { get => _day; set => _day = value; }
        }

        /// <summary>
        /// The constants used in this class.
        /// </summary>
        public static class Constants
        {
            /// <summary>
            /// The Firmware version string pattern/regex expression to extract the major, minor and extra parts of the Firmware Version.
            /// </summary>
            public const string PATTERN_VERSION = @"^(?<Major>\d)\.?(?<Minor>\d\d)(?<Extra>\w{0,2})$";
            /// <summary>
            /// The length of the FW Tail 
            /// </summary>
            public const int LENGTH_FW_TAIL = 14;
        }

        private byte[] _fwTail;

        private uint _targetDevice;
        private uint _releaseType;
        private FWVersion _version;
        private FWBuildDate _buildDate;

        /// <summary>
        /// Constructor of FWInfo, accepts the file path of the firmware file itself.
        /// </summary>
        /// <param name="fwTailPath">The path to the firmware file.</param>
        public FWInfo(string fwTailPath)
        {
            // For a missing file GetTailFromFile returns an empty array. IsValidTail rejects it,
            // so every decoded property keeps its default.
            byte[] tail = GetTailFromFile(fwTailPath);
            _fwTail = tail;

            // Only a valid tail is decoded. Otherwise TargetDevice and ReleaseType stay 0 and
            // Version and BuildDate stay null.
            if (IsValidTail())
            {
                decodeTail();
            }
        }
        /// <summary>
        /// Constructor accepting the Byte[] Content of the firmware / array representing the firmware.
        /// </summary>
        /// <param name="fwTail">The byte array of the FW</param>
        public FWInfo(byte[] fwTail)
        {
            // The array is stored by reference, not copied. A null array makes IsValidTail throw
            // NullReferenceException.
            _fwTail = fwTail;

            if (IsValidTail())
            {
                decodeTail();
            }
        }

        /// <summary>
        /// Retrieves a Byte[] Tail from FW File.
        /// </summary>
        /// <param name="inputFile">The FW File in question.</param>
        /// <returns></returns>
        public static byte[] GetTailFromFile(string inputFile)
        {
            // A missing file gives an empty array. A file shorter than 14 bytes gives 14 zero
            // bytes.
            byte[] tail = new byte[0];
            if (File.Exists(inputFile))
            {
                using (FileStream fsFile = new FileStream(inputFile, FileMode.Open, FileAccess.Read))
                {
                    int read;
                    int taken = 0;
                    int length = (int)fsFile.Length;
                    tail = new byte[Constants.LENGTH_FW_TAIL];

                    if (length >= Constants.LENGTH_FW_TAIL)
                    {
                        // This seeks to the last 14 bytes. The loop repeats because Read may
                        // return fewer bytes than asked, and it ends once all 14 are taken.
                        fsFile.Seek(length - Constants.LENGTH_FW_TAIL, SeekOrigin.Begin);
                        while ((read = fsFile.Read(tail, taken, Constants.LENGTH_FW_TAIL - taken)) > 0)
                        {
                            taken += read;
                        }
                    }
                }
            }
            return tail;
        }
        /// <summary>
        /// Determines based on the supplied byteArray representing the FWTail, indicates whether it contains valid information or not.
        /// </summary>
        /// <param name="tail">The array representing the Tail of the Firmware</param>
        /// <returns></returns>
        public static bool IsValidTail(byte[] tail)
        {
            // Tail layout: byte 2 holds the device (high nibble) and release type (low nibble).
            // Bytes 5-8 hold the version and bytes 11-13 hold year, month and day. Bytes 0, 1, 3,
            // 4, 9 and 10 must be zero.
            if (tail.Length != Constants.LENGTH_FW_TAIL) return false;
            // Example: byte 2 = 0x32 gives device 3 (Pocket) and release type 2 (Public).
            uint targetDevice = (uint)(tail[2] & 0xF0) >> 4;
            // A nibble of 0 names no device or release type, so an all-zero tail is rejected.
            if (targetDevice == 0 || targetDevice > FWTargetDevice.POCKET) return false;
            uint releaseType = (uint)(tail[2] & 0x0F);
            if (releaseType == 0 || releaseType > FWReleaseType.PUBLIC) return false;
            uint buildMonth = tail[12];
            uint buildDay = tail[13];
            // Month 0..12 and day 0..31 pass. The day is not checked against the month.
            if (buildMonth > 12 || buildDay > 31) return false;
            // The OR of the reserved bytes is non-zero if any one of them is non-zero.
            int resBytes = tail[0] | tail[1] | tail[3] | tail[4] | tail[9] | tail[10];
            if (resBytes != 0) return false;
            return true;
        }

        /// <summary>
        /// Determines based on this Tail of this FWInfo instance, whether it contains valid information or not.
        /// </summary>
        /// <returns></returns>
        public bool IsValidTail()
        {
            return IsValidTail(_fwTail);
        }

        private bool decodeTail()
        {
            // Validity is checked again here, so decodeTail leaves the fields untouched on an
            // invalid tail.
            if (IsValidTail())
            {
                decodeTargetDevice();
                decodeReleaseType();
                decodeVersion();
                decodeBuildDate();
                return true;
            }
            else return false;
        }

        private void decodeTargetDevice()
        {
            _targetDevice = (uint)(_fwTail[2] & 0xF0) >> 4;
        }

        private void decodeReleaseType()
        {
            _releaseType = (uint)(_fwTail[2] & 0x0F);
        }

        private void decodeVersion()
        {
            // Example: bytes 5-8 = 6, 5, 'B', 0 give "6.05B". A zero extra byte becomes a space,
            // which Trim removes.
            uint major = _fwTail[5];
            uint minor = _fwTail[6];
            char[] extra = new char[2];
            if (_fwTail[7] != 0)
                extra[0] = (char)(_fwTail[7]);
            else extra[0] = ' ';
            if (_fwTail[8] != 0)
                extra[1] = (char)(_fwTail[8]);
            else extra[1] = ' ';

            // The version goes through its string form and PATTERN_VERSION, so the same parsing
            // rules apply as for typed version strings.
            _version = new FWVersion(major + "." + minor.ToString("D2") + new String(extra).Trim());
        }

        private void decodeBuildDate()
        {
            // The year is one byte (0..255) and is stored as read, with no century added.
            uint year = _fwTail[11];
            uint month = _fwTail[12];
            uint day = _fwTail[13];
            _buildDate = new FWBuildDate(year, month, day);
        }

        /// <summary>
        /// The complete 14 byte array of the FW Tail.
        /// </summary>
        public byte[] FWTail
        {
            // This returns the stored array itself. Changing it alters IsValidTail results but not
            // the fields already decoded.
            get => _fwTail;
        }
        /// <summary>
        /// The target device  read from the FW Tail.
        /// </summary>
        public uint TargetDevice { get => _targetDevice; }
        /// <summary>
        /// The release type read from the FW Tail.
        /// </summary>
        public uint ReleaseType { get => _releaseType; }
        /// <summary>
        /// The firmware version read from the FW Tail.
        /// </summary>
        public FWVersion Version { get => _version; }
        /// <summary>
        /// The firmware build date from the FW Tail.
        /// </summary>
        public FWBuildDate BuildDate { get => _buildDate; }
    }
}
