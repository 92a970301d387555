namespace Pelvotra.Auxiliary
{
    /// <summary>
    /// Identifiers enum and constants.
    /// </summary>
    public class Global
    {
        /// <summary>
        /// Identification string used on bin files
        /// </summary>
        public const string EXTENSION_FIRMWARE_1 = ".BIN";
        /// <summary>
        /// Identification string used on fw files
        /// </summary>
        public const string EXTENSION_FIRMWARE_2 = ".FW";
        /// <summary>
        /// Identification string used on enc files
        /// </summary>
        public const string EXTENSION_FIRMWARE_POCKET = ".ENC";

        /// <summary>
        /// Identification string used on ldb files
        /// </summary>
        public const string EXTENSION_LANDMARKS = ".LDB";
        /// <summary>
        /// Identification string used on lf files
        /// </summary>
        public const string EXTENSION_LANGUAGE = ".LF";
        /// <summary>
        /// Identification string used on cf files
        /// </summary>
        public const string EXTENSION_CONFIGURATION = ".CF";
        /// <summary>
        /// Number of possible language files loaded to devices - more than one device, and one of them is "overwritten".
        /// </summary>
        public const int MAX_LANGUAGE_FILE = 3;

        /// <summary>
        /// Enumeration list of all the charset probers used
        /// </summary>
        public enum EncodingCSEnum
        {
            /// <summary>
            /// Enumeration for Ascii
            /// </summary>
            ASCII,
            /// <summary>
            /// Enumeration for UTF8, Unicode 8-bit encoding
            /// </summary>
            UTF8,
            /// <summary>
            /// Enumeration for UTF16, Unicode 16-bit encoding. Since this is frequently represented by negative values, all three negative encodings are using this encoding.
            /// </summary>
            UTF16,
            /// <summary>
            /// Enumeration for ISO-8859-1, ISO-8859-1 is a character encoding designed to work well with English and most West European languages.
            /// </summary>
            ANSI
        }
        /// <summary>
        /// UTF8 Character Set Prober
        /// </summary>
        public const string CHARSET_PROBER_UTF8 = "UTF-8";
        /// <summary>
        /// KOI8-R Character Set Prober
        /// </summary>
        public const string CHARSET_PROBER_KOI8R = "KOI8-R";
        /// <summary>
        /// Windows 1251 Character Set Prober
        /// </summary>
        public const string CHARSET_PROBER_WIN1251 = "windows-1251";
        /// <summary>
        /// Windows 1252 Character Set Prober
        /// </summary>
        public const string CHARSET_PROBER_WIN1252 = "windows-1252";
        /// <summary>
        /// Windows 1255 Character Set Prober
        /// </summary>
        public const string CHARSET_PROBER_WIN1255 = "windows-1255";
        /// <summary>
        /// Latin5 Character Set Prober
        /// </summary>
        public const string CHARSET_PROBER_LATIN5 = "ISO-8859-5";
        /// <summary>
        /// MacCyrillic Character Set Prober
        /// </summary>
        public const string CHARSET_PROBER_MACCYRILLIC = "x-mac-cyrillic";
        /// <summary>
        /// IBM855 Character Set Prober
        /// </summary>
        public const string CHARSET_PROBER_IBM855 = "IBM855";
        /// <summary>
        /// IBM866 Character Set Prober
        /// </summary>
        public const string CHARSET_PROBER_IBM866 = "IBM866";
        /// <summary>
        /// Latin7 Character Set Prober
        /// </summary>
        public const string CHARSET_PROBER_LATIN7 = "ISO-8859-7";
        /// <summary>
        /// Windows 1253 Character Set Prober
        /// </summary>
        public const string CHARSET_PROBER_WIN1253 = "windows-1253";
        /// <summary>
        /// Character Set Prober
        /// </summary>
        public const string CHARSET_PROBER_LATIN5BULGARIAN = "ISO-8859-5";
        /// <summary>
        /// Character Set Prober
        /// </summary>
        public const string CHARSET_PROBER_HEBREW_VISUAL = "ISO-8859-8";
        /// <summary>
        /// Character Set Prober
        /// </summary>
        public const string CHARSET_PROBER_HEBREW_LOGICAL = "windows-1255";
        /// <summary>
        /// The enumeration of the Devices available
        /// </summary>
        public enum DeviceType
        {
            /// <summary>
            /// Enumeration for T23 devices
            /// </summary>
            T23,
            /// <summary>
            /// Enumeration for T23 Premium devices
            /// </summary>
            T23Premium,
            /// <summary>
            /// Enumeration for Pocket
            /// </summary>
            Pocket,
            /// <summary>
            /// Enumeration for the device simulator
            /// </summary>
            Simulator
        }

        /// <summary>
        /// The text values representing the device types.
        /// Alternatively, just use the <see cref="Global.GetDeviceTypeStringName(DeviceType)"/> function.
        /// </summary>
        public static class DeviceTypeName
        {
            /// <summary>
            /// Regular T23 device text value
            /// </summary>
            public const string T23 = "T23";
            /// <summary>
            /// Premium T23 text value
            /// </summary>
            public const string T23PREMIUM = "T23 Premium";
            /// <summary>
            /// Pocket device text value
            /// </summary>
            public const string POCKET = "Pocket";
        }

        /// <summary>
        /// Gets the string name of the given device type 
        /// </summary>
        /// <param name="deviceType">Type of device, check <see cref="DeviceType"/> for available types</param>
        /// <returns>String name of device</returns>
        public static string GetDeviceTypeStringName(DeviceType deviceType)
        {
            // DeviceType counts from 0 (T23 = 0, Pocket = 2), but FWTargetDevice counts from 1
            // (REGULART23 = 1, POCKET = 3). Casting one to the other gives the wrong device. The
            // texts returned here repeat the DeviceTypeName constants as literals, so a change to
            // either must be made in both places.
            switch (deviceType)
            {
                case DeviceType.T23:
                    return "T23";
                case DeviceType.T23Premium:
                    return "T23 Premium";
                case DeviceType.Pocket:
                    return "Pocket";
                // Any value outside the enum, such as an int cast to DeviceType, falls back to
                // "T23" instead of throwing.
                default:
                    return "T23";
            }
        }
    }
}
