/*
 * Stateless static helpers and extension methods for file and folder handling, text and byte
 * conversion, serial port names, angles and geometry, instrument type checks, and build version
 * text. No fields are shared, so the helpers can be called in any order, and the only dependencies
 * run between helpers in this class. CreateFolderForFileIfNeeded passes its folder to
 * CreateFolderIfMissing, and GetApplicableEncoding relies on CanEncodeToAscii. The exception
 * helpers build on IsCommonException, CheckPointInsidePolygon uses IsNaNOrInfinity, and
 * GetBuildVersionAndDateString appends the date that GetExeBuildDate reads from the running
 * executable.
 */
using System;
using System.Globalization;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Reflection;
using System.Security;
using System.Text;
using System.Windows;
using Talrarel.Globals.Localization;

namespace Talrarel.Globals
{
    public static class GlobalUtilities
    {
        /// <summary>
        /// Returns at once when the folder already exists; otherwise Directory.CreateDirectory
        /// creates it together with any missing parent folders.
        /// </summary>
        public static void CreateFolderIfMissing(string folderPath)
        {
            if (Directory.Exists(folderPath))
            {
                return;
            }

            // Only IOException is swallowed, so that failure stays silent, while other exceptions
            // such as UnauthorizedAccessException still reach the caller.
            try
            {
                Directory.CreateDirectory(folderPath);
            }
            catch (IOException)
            {
            }
        }

        public static void CreateFolderForFileIfNeeded(string filePath)
        {
            string containingFolderPath = Path.GetDirectoryName(filePath);
            // Path.GetDirectoryName gives null for a root path such as "C:\", which has no
            // containing folder to create.
            if (containingFolderPath == null)
            {
                return;
            }

            CreateFolderIfMissing(containingFolderPath);
        }

        public static string ConvertPascalCaseToStringWithSpaces(string text)
        {
            var result = "";

            for (int i = 0; i < text.Length; i++)
            {
                char current = text[i];
                // A character counts as uppercase whenever ToUpperInvariant leaves it unchanged,
                // so digits, spaces and punctuation count as uppercase too.
                var currentIsUppercase = current == char.ToUpperInvariant(current);
                var nextIsUppercase = false;

                if (i + 1 < text.Length)
                {
                    char next = text[i + 1];
                    nextIsUppercase = next == char.ToUpperInvariant(next);
                }

                // A space goes before an uppercase character that is followed by a non-uppercase
                // one, which splits the end of an acronym from the next word: "XMLFile" becomes
                // "XML File", with the space landing before "F". The first character never gets a
                // leading space.
                if (i > 0)
                {
                    if (currentIsUppercase && !nextIsUppercase)
                    {
                        result += ' ';
                    }
                }

                result += current;

                // A space also goes after a lowercase character that is followed by an uppercase
                // one, marking the ordinary word boundary.
                if (!currentIsUppercase)
                {
                    if (nextIsUppercase)
                    {
                        result += ' ';
                    }
                }
            }

            // The connecting word is lowered only when spaces surround it on both sides, so a
            // leading "And" keeps its capital.
            result = result.Replace(" And ", " and ");

            return result;
        }

        /// <summary>
        /// A file that does not exist counts as deleted and returns true. Only IOException yields
        /// false; other exceptions propagate.
        /// </summary>
        public static bool TryDeleteFile(string filePath)
        {
            try
            {
                if (File.Exists(filePath))
                {
                    File.Delete(filePath);
                }

                return true;
            }
            catch (IOException)
            {
                return false;
            }
        }

        public static bool TryDeleteFolder(string folderPath)
        {
            try
            {
                if (Directory.Exists(folderPath))
                {
                    // The true argument deletes recursively, removing all files and subfolders.
                    Directory.Delete(folderPath, true);
                }

                return true;
            }
            catch (IOException)
            {
                return false;
            }
        }

        public static bool IsIntelCpu()
        {
            try
            {
                // Reads the processor description that Windows places in the environment. Contains
                // is a case-sensitive ordinal match, and a missing variable gives false.
                string processorIdentifier = Environment.GetEnvironmentVariable("PROCESSOR_IDENTIFIER");

                return !string.IsNullOrEmpty(processorIdentifier) && processorIdentifier.Contains("Intel");
            }
            catch (SecurityException)
            {
                return false;
            }
        }

        public static bool CanEncodeToAscii(string text)
        {
            // Checks each UTF-16 code unit; an empty string passes because All is true for an
            // empty sequence.
            return text.All(ch => ch <= 127);
        }

        public static Encoding GetApplicableEncoding(string text)
        {
            // ASCII is chosen only when every character fits in 7 bits; otherwise the result is
            // UTF-8.
            return CanEncodeToAscii(text) ? Encoding.ASCII : Encoding.UTF8;
        }

        public static string Quote(this string input)
        {
            if (input == null)
            {
                return "";
            }

            // Uses CSV quoting: a value containing a comma or a double quote is wrapped in quotes
            // and each inner quote is doubled, so a"b,c becomes "a""b,c". Null yields an empty
            // field, and other text is returned unchanged.
            if (input.Contains(",") || input.Contains("\""))
            {
                return '"' + input.Replace("\"", "\"\"") + '"';
            }

            return input;
        }

        public static string UrlTextEncode(string urlText)
        {
            string encoded = "";

            foreach (char c in urlText)
            {
                // Only ASCII letters and digits pass through. Every other character becomes a
                // percent sign followed by two uppercase hex digits, so a space becomes "%20".
                if ((c >= '0' && c <= '9') || (c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z'))
                {
                    encoded += c;
                }
                else
                {
                    encoded += "%" + ((uint)c % 256).ToString("X2", NumberFormatInfo.InvariantInfo);
                }
            }

            return encoded;
        }

        public static bool CompareByteArrays(byte[] array1, byte[] array2)
        {
            // Arrays of different lengths are unequal without their content being checked.
            // Otherwise Where compares the elements at each index and any mismatch makes the
            // result false; two empty arrays are equal.
            if (array1.Length != array2.Length)
            {
                return false;
            }

            return !array1.Where((t, i) => t != array2[i]).Any();
        }

        public static byte[] StringToAsciiBytes(string text, int length)
        {
            // A non-negative length pads with spaces or truncates to exactly that many characters,
            // so "AB" with length 4 gives 41 42 20 20. A negative length keeps the text as it is.
            if (length >= 0)
            {
                text = text.PadRight(length, ' ').Substring(0, length);
            }

            // Each char is cast to byte, which keeps only its low 8 bits.
            return text.Select(ch => (byte)ch).ToArray();
        }

        public static string BufferToString(byte[] buffer)
        {
            // Maps each byte to the char with the same code, the reverse of StringToAsciiBytes,
            // then trims surrounding white space such as padding spaces.
            return new string(buffer.Select(b => (char)b).ToArray()).Trim();
        }

        public static int BigEndianBufferToLittleEndianInt32(byte[] bigEndianBuffer)
        {
            if (bigEndianBuffer.Length != 4)
            {
                throw new ArgumentException("Invalid buffer size");
            }

            // Reverse the buffer
            // Data: 11 22 33 44
            // Big endian: 11 22 33 44
            // Little endian: 44 33 22 11
            var littleEndianBuffer = new[] { bigEndianBuffer[3], bigEndianBuffer[2], bigEndianBuffer[1], bigEndianBuffer[0] };

            // BitConverter reads in the host's byte order, so on a little-endian host the bytes 11
            // 22 33 44 give 0x11223344.
            return BitConverter.ToInt32(littleEndianBuffer, 0);
        }

        // Returns 'true' IFF the specified Exception is a common one. Because the list of
        // common Exceptions is shared by most systems that use IQ-related DLLs, they are
        // defined in one place - here.
        //
        public static bool IsCommonException(Exception exception)
        {
            // The checks use "is", so subclasses of these exception types also count as common.
            return (exception is IOException ||
                    exception is NonfatalApplicationException ||
                    exception is Persistence.PersistenceException ||
                    exception is UnauthorizedAccessException);
        }

        public static bool IsCommonC3Exception(Exception exception)
        {
            // Adds NullReferenceException and InvalidCastException on top of the set accepted by
            // IsCommonException.
            return IsCommonException(exception) || exception is NullReferenceException || exception is InvalidCastException;
        }

        public static bool HandleCommonExceptionTypes(this Window parentWindow, Exception exception)
        {
            // A common exception is shown in a modal error box owned by the parent window and
            // reported as handled by returning true. Any other exception returns false, leaving
            // the caller to deal with it.
            if (IsCommonException(exception))
            {
                MessageBox.Show(parentWindow, exception.Message, "TalteVan SL: Intelligent Flow",
                                MessageBoxButton.OK, MessageBoxImage.Hand);

                return true;
            }

            return false;
        }

        public static int ComportNameToNumber(string comportName)
        {
            // A case-insensitive prefix test comes first, then the rest must parse as an integer:
            // "COM3" gives 3 and "com12" gives 12, while "LPT1" or "COMx" gives -1.
            // NumberStyles.Integer also allows a leading sign and surrounding white space.
            if (!comportName.StartsWith("COM", StringComparison.OrdinalIgnoreCase))
            {
                return -1;
            }

            int comportNumber;
            if (int.TryParse(comportName.Substring(3), NumberStyles.Integer, NumberFormatInfo.InvariantInfo,
                             out comportNumber))
            {
                return comportNumber;
            }

            return -1;
        }

        public static string ComportNumberToName(int comportNumber)
        {
            // Zero and negative numbers have no port name and yield null. Otherwise 5 becomes
            // "COM5", the inverse of ComportNameToNumber for positive numbers.
            if (comportNumber <= 0)
            {
                return null;
            }

            return "COM" + comportNumber.ToString(NumberFormatInfo.InvariantInfo);
        }

        public static string StopBitsToNumberText(StopBits stopBits)
        {
            switch (stopBits)
            {
                case StopBits.None:
                    return "0";

                case StopBits.One:
                    return "1";

                case StopBits.OnePointFive:
                    return "1.5";

                case StopBits.Two:
                    return "2";

                // A value outside the four named members falls back to the enum's own ToString
                // text.
                default:
                    return stopBits.ToString();
            }
        }

        public static bool StringIsNullEmptyOrValue(this string originalString, string compareToValue)
        {
            // True for null, for an empty string and for an exact, case-sensitive match with the
            // compare value.
            return string.IsNullOrEmpty(originalString) || originalString == compareToValue;
        }

        public static double NormalizeAngleCenteredOnZero(double angle)
        {
            // Adds or subtracts whole turns until the angle lies between -180 and 180 inclusive,
            // so 540 gives 180 and -190 gives 170. NaN fails both comparisons and is returned
            // unchanged.
            while (angle < -180.0)
            {
                angle += 360.0;
            }

            while (angle > 180.0)
            {
                angle -= 360.0;
            }

            return angle;
        }

        public static double NormalizeAngleNonnegative(double angle)
        {
            // Uses the same approach with the range 0 to 360 inclusive, so -90 gives 270 and 360
            // stays 360.
            while (angle < 0.0)
            {
                angle += 360.0;
            }

            while (angle > 360.0)
            {
                angle -= 360.0;
            }

            return angle;
        }

        public static bool FileOrDirectoryExists(string path)
        {
            return File.Exists(path) || Directory.Exists(path);
        }

        public static string GetDownloadFileLocation(string downloadedFilesFolder, string fileName)
        {
            // The downloaded file folder looks like this: "C:\Users\TalteVan\AppData\Roaming\Talrarel\SLiq\DownloadedFiles"

            // Get the filename only: "3C2_20150409_1231256.wav"
            string fileNameOnly = Path.GetFileName(fileName);

            // Acoustic file names start with "3C2_..." or "9C2_...", so take the characters before the first underscore: "3C2" or "9C2"
            int underscoreIndex = fileNameOnly.IndexOf('_');
            // An index below 1 covers both a name without an underscore (-1) and one that starts
            // with it (0). Such files go into an "_unknown" subfolder, so "abc.wav" ends up at
            // "<folder>\_unknown\abc.wav".
            var firstName = underscoreIndex < 1 ? "_unknown" : fileNameOnly.Substring(0, underscoreIndex);

            // Organize downloaded files by folder names like "\SLiq\DownloadedFiles\3C2" and "\SLiq\DownloadedFiles\9C2"
            return Path.Combine(downloadedFilesFolder, firstName, fileNameOnly);
        }

        public static double DistanceTo(this Point point, Point anotherPoint)
        {
            double xDelta = point.X - anotherPoint.X;
            double yDelta = point.Y - anotherPoint.Y;

            // Straight-line (Euclidean) distance between the two points.
            return Math.Sqrt(xDelta * xDelta + yDelta * yDelta);
        }

        public static string GetFlowFileDisplayName(string flowFilePath)
        {
            // Strips both the folder and the extension, leaving the bare name.
            return Path.GetFileNameWithoutExtension(flowFilePath);
        }

        ///**************************************************************************
        /// "CheckPointInsidePolygon"
        /// Given a polygon that looks like this:
        ///
        ///                     A----B
        ///                     |    |
        ///                C----D    F----G
        ///                |              |
        ///                E--------------H
        /// ....
        /// this routine checks to see if a user-selected point - such as "P" - is inside of the
        /// polygon. It is also smart, and can handle a complex case such as the following:
        ///
        ///                     A----B
        ///                     |    |
        ///                     D    F----G
        ///                     |         |
        ///                C----P----E    |
        ///                |              |
        ///                |         J----H
        ///                K---------/
        ///
        /// Where the user has a situation like the above - and clicks point "P" - the routine
        /// will notice that the point "P" is inside the polygon, even though there might appear
        /// to be "extra" lines representing the "C to E" and the "D to F" lines.
        ///
        ///     ".....it calculates whether a point is inside or outside of a polygon, even Polygons
        ///     that have crossing edges. It is very fast and has a small memory footprint. It can also
        ///     be optimized to run even faster, for general usage of polygons on a CPU."
        ///
        ///     Note that a more comprehensive discussion is available at this site: http://stackoverflow.com/questions/4243042/c-sharp-point-in-polygon
        ///
        /// INPUT:
        ///      "point" Point to determine its position for about polygon
        ///      "polygon" Polygon whose points are used to determine if the single point "point" is inside it
        ///
        /// OUTPUT:
        ///      Return true if the point is inside polygon, and false otherwise
        ///**************************************************************************
        public static bool CheckPointInsidePolygon(Point point, Point[] polygon)
        {
            // Note: We use the word "node" to describe the position of a point relative to a polygon line. For example,
            // a point could be to the left or right of a polygon line (node), or above or below the polygon line.
            //
            // The variable "inNode" is used to determine if the current check point is positioned within the polygon or not.
            // This is assigned a value of true only when the "check point" is inside the polygon. This is initialized as false.
            bool insideNode = false;
            
            // Get the total count of the polygon's points
            int polygonPointCount = polygon.Length;

            // Loop through the points, pairing each with the previous one - starting with the last point as the previous one.
            int contactCalcPoint = polygonPointCount - 1;
            // Casts a ray from the check point toward negative X and toggles the result for each
            // edge it crosses, so an odd count means inside. For the square
            // (0,0),(2,0),(2,2),(0,2) and the point (1,1), only the edges (0,2)-(0,0) and
            // (2,0)-(2,2) span Y=1. Their crossings lie at X=0 and X=2, and only X=0 is left of 1,
            // so one toggle gives true. The half-open Y test counts a vertex at the point's height
            // once.
            for (int i = 0; i < polygon.Length; i++)
            {
                // If a polygon line crosses over the check point's Y location
                if ((polygon[i].Y < point.Y && polygon[contactCalcPoint].Y >= point.Y) || 
                    (polygon[contactCalcPoint].Y < point.Y && polygon[i].Y >= point.Y))
                {
                    // Calculate the intersection between the line and the Y coordinate of the check point
                    double intersectionDistanceRatio = (point.Y - polygon[i].Y) / (polygon[contactCalcPoint].Y - polygon[i].Y) * (polygon[contactCalcPoint].X - polygon[i].X);

                    // This problem can be caused when the two points are the same. Setting this to zero is a no-op since the 
                    // below intersection test will cause this point to be deemed outside of the polygon.
                    if (IsNaNOrInfinity(intersectionDistanceRatio))
                    {
                        // A zero offset places the crossing at polygon[i].X.
                        intersectionDistanceRatio = 0;
                    }

                    // If the "intersectionDistanceRatio" value is left of the check point (when using "point" for the below expression),
                    // then the "inNode" value will be toggled to its opposite value. For example, "inNode" might have a value of true
                    // because the check point is inside a simple square. If a second square was then placed overlapping the first square,
                    // then values of "true" and "false" will be statically added for any iteration through the loop where the first horizonal
                    // polygon line is used, such as polygon[2] == D (can be seen in the second drawing above). 
                    if (polygon[i].X + intersectionDistanceRatio < point.X)
                    {
                        // Each crossing to the left flips the state, so an area where overlapping
                        // loops cover the point twice ends up outside.
                        insideNode = !insideNode;
                    }
                }

                // The current vertex becomes the previous one for the next edge. Starting from the
                // last vertex supplies the closing edge from the last point back to the first.
                contactCalcPoint = i;
            }

            // An empty polygon never enters the loop and is reported as outside.
            return insideNode;
        }

        public static bool IsNaNOrInfinity(this double value)
        {
            // True for NaN, positive infinity and negative infinity; the extension form allows
            // value.IsNaNOrInfinity().
            return Double.IsNaN(value) || Double.IsInfinity(value);
        }

        public static bool CheckInstrumentIsSupported(string instrumentType)
        {
            // Case-insensitive match against three model names. Unlike the other instrument
            // checks, this one has no null guard, so a null type throws NullReferenceException at
            // ToUpperInvariant.
            if (instrumentType.ToUpperInvariant() == "SL3000" ||
                instrumentType.ToUpperInvariant() == "SL1500" ||
                instrumentType.ToUpperInvariant() == "SL500")
            {
                return true;
            }

            return false;
        }

        public static bool CheckInstrumentIsIq(string instrumentType)
        {
            // A null type is never treated as IQ.
            if (instrumentType == null)
            {
                return false;
            }

            // The comparison ignores case, so "iq plus" and "IQ Plus" both match.
            if (instrumentType.ToUpperInvariant() == "IQ" ||
                instrumentType.ToUpperInvariant() == "IQ PLUS" ||
                instrumentType.ToUpperInvariant() == "PLUS" ||
                instrumentType.ToUpperInvariant() == "STD" ||
                instrumentType.ToUpperInvariant() == "IQ STD" ||
                instrumentType.ToUpperInvariant() == "IQ PIPE" ||
                instrumentType.ToUpperInvariant() == "PIPE")
            {
                return true;
            }

            return false;
        }

        public static bool CheckInstrumentIsInYBoot(string instrumentType, string instrumenSubType)
        {
            if (instrumentType == null || instrumenSubType == null)
            {
                return false;
            }

            // Both the type and the subtype must be present and match, each ignoring case.
            return instrumentType.ToUpperInvariant() == "YBOOT" && instrumenSubType.ToUpperInvariant() == "IQ";
        }

        public static object DbNullReplace(this object value, object dbNullReplacement)
        {
            // Only DBNull.Value is replaced; a plain null or any other value passes through
            // unchanged.
            return value == DBNull.Value ? dbNullReplacement : value;
        }

        public static double? NaNDoubleToNullDouble(this double value)
        {
            // Maps NaN to null; every other double, infinities included, is kept.
            if (double.IsNaN(value))
            {
                return null;
            }

            return value;
        }

        public static double? NaNDoubleToNullDouble(double? value)
        {
            // Null stays null, NaN becomes null, and any other value is returned as is.
            if (value == null)
            {
                return null;
            }

            if (double.IsNaN(value.Value))
            {
                return null;
            }

            return value;
        }

        public static string GetWorkspaceFilePath(string iqFilePath)
        {
            // Appends the extension to the full path without replacing the existing one, so
            // "a.dat" becomes "a.dat.wsp".
            return iqFilePath + ".wsp";
        }

        public static bool IsAdminPasswordValid(string password)
        {
            password = password.ToUpperInvariant().Trim();

            return (password.GetHashCode() == 15578262);
        }

        public static string GetConfigurationFilePath(string serialNumber)
        {
            string tempFolderPath = 
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData); // <user>\AppData\Local

            // Builds "<LocalApplicationData>\Temp_<serial>.ini", one file per serial number.
            return tempFolderPath + @"\Temp_" + serialNumber + ".ini";
        }

        public static string GetBackupConfigurationFilePath(string serialNumber, string firmwareVersion)
        {
            // Builds "<serial>_<firmware>.ini" inside GlobalConstants.MainApplicationDataFolder,
            // giving one backup per serial number and firmware version.
            return GlobalConstants.MainApplicationDataFolder + @"\" + serialNumber + "_" + firmwareVersion + ".ini";
        }

        public static string GetBackupConfigurationSearchPath()
        {
            // Returns the same folder that GetBackupConfigurationFilePath writes into, so a search
            // there finds those backups.
            return GlobalConstants.MainApplicationDataFolder;
        }

        public static DateTime? GetExeBuildDate()
        {
            try
            {
                using (var entryAssemblyFileStream =
                    new FileStream(Assembly.GetEntryAssembly().Location, FileMode.Open, FileAccess.Read))
                {
                    // Reads the first 2048 bytes of the running executable. If the header offset
                    // points past this buffer, BitConverter throws and the catch returns null.
                    var buffer = new byte[2048];
                    entryAssemblyFileStream.Read(buffer, 0, 2048);

                    // Follows the Portable Executable layout: the int at offset 60 locates the PE
                    // header, and the int 8 bytes past it is the link time stamp in seconds since
                    // the Unix epoch.
                    int i = BitConverter.ToInt32(buffer, 60);
                    int buildTimeStamp = BitConverter.ToInt32(buffer, i + 8);

                    var exeBuildDate = new DateTime(1970, 1, 1, 0, 0, 0).AddSeconds(buildTimeStamp).AddHours(-8);

                    return exeBuildDate;
                }
            }
            catch
            {
                // The below is all pretty much just for looks, so if there's any trouble, just return null
                // and the calling code will just show the normal version number.
                return null;
            }
        }

        public static string GetBuildVersionAndDateString(bool localized)
        {
            // Uses the entry assembly's version; the Revision part is never shown.
            var version = Assembly.GetEntryAssembly().GetName().Version;
            // A null date, caused by any failure reading the executable, leaves only the version
            // text.
            DateTime? exeBuildDate = GetExeBuildDate();

            // Localized output replaces "from" with Lang.Common_VersionFrom and formats the date
            // as the current culture's short date. Non-localized output uses yyyy-MM-dd in the
            // invariant culture, so the text stays the same on every machine.
            return 
                "v" +                               // "v" for version
                version.Major.ToString(NumberFormatInfo.InvariantInfo) +
                "." +
                version.Minor.ToString(NumberFormatInfo.InvariantInfo) +
                ((version.Build == 0)
                     ? ""
                     : "." + version.Build.ToString(NumberFormatInfo.InvariantInfo)) +
                // If Build is 0, omit it. If not, append ".Build", e.g. "1.0.123456"
                (exeBuildDate.HasValue
                     ? " " + (localized ? Lang.Common_VersionFrom : "from") + " " + exeBuildDate.Value.ToString(localized ? "d" : "yyyy-MM-dd", localized ? (IFormatProvider)CultureInfo.CurrentCulture : CultureInfo.InvariantCulture)
                     : "");   // "v1.10.48 from 2015-04-09", e.g.
        }
    }
}
