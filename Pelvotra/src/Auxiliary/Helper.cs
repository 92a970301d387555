using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace Pelvotra.Auxiliary
{
    /// <summary>
    /// Class representing the Pelvotra folders in the My Documents / Documents folder + helper functions
    /// </summary>
    public class Helper
    {
        /// <summary>
        /// The event log filename
        /// </summary>
        public const string EVENT_LOG_FILE = "Log.txt";
        /// <summary>
        /// The Error log filname
        /// </summary>
        public const string ERROR_LOG_FILE = "ErrorEvents.txt";
        /// <summary>
        /// The name of the folder that holds all sessions data.
        /// </summary>
        public const string DEVICE_SESSION_FOLDER = "sessions";
        /// <summary>
        /// The extension of the device sessions file.
        /// </summary>
        public const string DEVICE_SESSION_EXTENSION = ".txt";
        /// <summary>
        /// The Pelvotra base folder name under the "Documents" or "My Documents" folder.
        /// </summary>
        public const string PELVOTRA_FOLDER = "Pelvotra";
        /// <summary>
        /// The Pelvotra Manager Folder name to which data needs to be saved.
        /// </summary>
        public const string PELVOTRA_MANAGER_FOLDER = "Pelvotra Manager";

        /// <summary>
        /// Current location of the executing assembly
        /// </summary>
        /// <returns>Assembly path or null</returns>
        public static string GetDirectoryOfAssembly()
        {
            // This is the assembly that contains Helper, which is not necessarily the program's
            // entry assembly.
            Assembly execAs = Assembly.GetExecutingAssembly();
            string assemblyName = execAs.Location;
            string assemblyPath = Path.GetDirectoryName(assemblyName);
            return assemblyPath;

        }
        /// <summary>
        /// Gets the writable manager folder under the Documents folder, creating it when missing.
        /// </summary>
        /// <returns></returns>
        public static string GetWritablePelvotraManagerFolder()
        {
            // SpecialFolder.Personal is the user's Documents folder.
            string path = Environment.GetFolderPath(System.Environment.SpecialFolder.Personal);
            // Example result: "...\Documents\Pelvotra\Pelvotra Manager".
            path = Path.Combine(path, PELVOTRA_FOLDER, PELVOTRA_MANAGER_FOLDER);
            if (!Directory.Exists(path))
            {
                // CreateDirectory also creates the missing "Pelvotra" parent.
                Directory.CreateDirectory(path);
            }

            return path;
        }

        /// <summary>
        /// Log error events into local My Documents / Documents folder hierarchie
        /// </summary>
        public static void LogErrorEvent(Exception e)
        {
            // Logging must never throw to its caller, so every failure, including an unwritable
            // folder, is dropped.
            try
            {
                string path = Path.Combine(GetWritablePelvotraManagerFolder(), ERROR_LOG_FILE);

                Regex regMeth = new Regex(@"\sin\s.*:line\s\d*");

                if (!File.Exists(path))
                {
                    FileStream fsCreate = new FileStream(path, FileMode.OpenOrCreate, FileAccess.Write);
                    StreamWriter writer = new StreamWriter(fsCreate);
                    writer.Close();
                    fsCreate.Close();
                }
                FileStream fs = new FileStream(path, FileMode.Append, FileAccess.Write);
                StreamWriter logWriter = new StreamWriter(fs);
                logWriter.Write("----------------------------------------------------------------------------" + Environment.NewLine);
                logWriter.Write(String.Format("Date/Time:   {0:G}{1}", DateTime.Now, Environment.NewLine));
                logWriter.Write(String.Format("System Info: {0} {1}{2}", System.Environment.OSVersion.Platform, System.Environment.OSVersion, Environment.NewLine));
                logWriter.Write(String.Format("Message:     {0}{1}{1}", e.Message, Environment.NewLine));
                logWriter.Write(String.Format("Location In Code: {0}", Environment.NewLine));
                logWriter.Write(regMeth.Replace(e.StackTrace, " "));
                logWriter.Write(Environment.NewLine + "----------------------------------------------------------------------------");
                logWriter.Close();
                fs.Close();
                // Inner exceptions are written as separate entries after the outer one, going down
                // the whole chain.
                if (e.InnerException != null)
                {
                    LogErrorEvent(e.InnerException);
                }
            }
            catch (Exception)
            {
                // Ignore all exceptions.
            }
        }

        /// <summary>
        /// Appends content to a given file.
        /// </summary>
        /// <param name="fileInfo">Description of a file</param>
        public static void AppendToFile(object fileInfo)
        {
            try
            {
                FileStream fs;
                StreamWriter writer;
                // The parameter is object to fit ParameterizedThreadStart. Anything other than
                // this FileInfo throws InvalidCastException, which the catch drops.
                FileInfo param = (FileInfo)fileInfo;
                if (!File.Exists(param.File))
                {
                    fs = new FileStream(param.File, FileMode.OpenOrCreate, FileAccess.Write);
                    writer = new StreamWriter(fs);
                    writer.Close();
                    fs.Close();
                }
                // StreamWriter over a stream writes UTF-8 without a byte order mark.
                fs = new FileStream(param.File, FileMode.Append, FileAccess.Write);
                writer = new StreamWriter(fs);
                writer.Write(param.Content);
                writer.Close();
                fs.Close();
            }
            catch (Exception)
            {
                // Ignore all exceptions.
            }
        }

        /// <summary>
        /// Truncates a file and writes new contents to a given file.
        /// </summary>
        /// <param name="fileInfo">Description of a file</param>
        public static void TruncateToFile(object fileInfo)
        {
            try
            {
                FileStream fs;
                StreamWriter writer;
                FileInfo param = (FileInfo)fileInfo;
                if (!File.Exists(param.File))
                {
                    fs = new FileStream(param.File, FileMode.OpenOrCreate, FileAccess.Write);
                    writer = new StreamWriter(fs);
                    writer.Close();
                    fs.Close();
                }
                // FileMode.Truncate requires an existing file, which is why a missing file is
                // created first.
                fs = new FileStream(param.File, FileMode.Truncate, FileAccess.Write);
                writer = new StreamWriter(fs);
                writer.Write(param.Content);
                writer.Close();
                fs.Close();
            }
            catch (Exception)
            {
                // Ignore all exceptions.
            }
        }

        /// <summary>
        /// Appends content of a log session to a log file used to display the device logs.
        /// </summary>
        /// <param name="fileTitle">The (log) file to append the contents to.</param>
        /// <param name="content">The content/input to be appended to the Log file.</param>
        public static void AppendDeviceSession(string fileTitle, string content)
        {
            try
            {
                // Each call writes on its own new thread and returns before the write is done. Two
                // calls for the same file have no set order, and a write that cannot open the file
                // is dropped inside AppendToFile.
                ParameterizedThreadStart ts = new ParameterizedThreadStart(AppendToFile);
                String path = GetWritablePelvotraManagerFolder() + @"\" + DEVICE_SESSION_FOLDER;
                if (!Directory.Exists(path))
                {
                    Directory.CreateDirectory(path);
                }
                // Example: fileTitle "gpslog" gives "...\Pelvotra Manager\sessions\gpslog.txt".
                path = Path.Combine(path, fileTitle + DEVICE_SESSION_EXTENSION);
                FileInfo fileInfo = new FileInfo(path, content);
                Thread thread = new Thread(ts);
                thread.Start(fileInfo);
            }
            catch (Exception ex)
            {
                // Only setup failures reach this catch. Write failures happen on the other thread.
                LogErrorEvent(ex);
            }
        }

        /// <summary>
        /// Path in which to remove last separator 
        /// </summary>
        /// <param name="path">Input path string</param>
        /// <returns>Truncated path (without last separator)</returns>
        public static string PathByRemovingLastSeparator(string path)
        {
            // Only a backslash counts as a separator. "C:\a\b.txt" gives "C:\a", and a path with
            // none gives -1, so Substring throws and null is returned.
            int lastSeparator = path.LastIndexOf(@"\");
            String outputPath = null;
            try
            {
                outputPath = path.Substring(0, lastSeparator);
            }
            catch (System.ArgumentOutOfRangeException)
            {
                return null;
            }

            return outputPath;
        }

        /// <summary>
        /// Generates a path given a file
        /// </summary>
        /// <param name="fileName">File name with extension</param>
        /// <returns>Path based on My Docuents / Documents + Pelvotra Manager + temp + file name without extension and !!DATE!! +fileName</returns>
        public static string GenerateTempFilePath(string fileName)
        {
            // C:\Users\<username>\Documents\Pelvotra Manager\temp\<filename>\<file>
            String tempPath = GetWritablePelvotraManagerFolder();
            String tempFiles = "temp";
            String randomTemp = Path.Combine(tempPath, tempFiles);
            String tempFileName = Path.GetFileNameWithoutExtension(fileName);
            String fileExt = Path.GetExtension(fileName);
            // Example: "fw.bin" gives "temp\fw<timestamp>\fw.bin". The stamp has one-second
            // resolution, so two calls for the same name within a second share a folder.
            String date = DateTime.Now.ToString(@"yyyyMMddhhmmss");
            randomTemp = Path.Combine(randomTemp, tempFileName + date);
            try
            {
                // CreateDirectory does nothing on an existing folder. Failures that are not
                // IOException, such as UnauthorizedAccessException, still propagate.
                Directory.CreateDirectory(randomTemp);
            }
            catch (IOException)
            {
                // Just ignore all exceptions, it's either an error (not likely) or
                // that folder already exists.
            }
            randomTemp = Path.Combine(randomTemp, fileName);
            return randomTemp;
        }

        /// <summary>
        /// Creates a path based on aString and fileName
        /// </summary>
        /// <param name="fileName">File name with extension</param>
        /// <param name="suffix">String/sub-folder name</param>
        /// <returns>Path based on My Docuents / Documents + Pelvotra Manager + temp + file name without extension and aString +fileName</returns>
        public static string GenerateTempFilePath(string fileName, string suffix)
        {
            // C:\Users\<username>\Documents\Pelvotra Manager\temp\<filename>\<file>
            String tempPath = GetWritablePelvotraManagerFolder();
            String tempFiles = "temp";
            String randomTemp = Path.Combine(tempPath, tempFiles);
            String tempFileName = Path.GetFileNameWithoutExtension(fileName);
            String fileExt = Path.GetExtension(fileName);
            // The suffix replaces the timestamp, so the same name and suffix always give the same
            // path.
            randomTemp = Path.Combine(randomTemp, tempFileName + suffix);
            try
            {
                Directory.CreateDirectory(randomTemp);
            }
            catch (IOException)
            {
                // Just ignore all exceptions, it's either an error (not likely) or
                // that folder already exists.
            }
            randomTemp = Path.Combine(randomTemp, fileName);
            return randomTemp;
        }

        /// <summary>
        /// Creates a path based on aString and fileName
        /// </summary>
        /// <param name="fileName">File name with extension</param>
        /// <param name="suffix">String/sub-folder name</param>
        /// <returns>Path based on My Docuents / Documents + Pelvotra Manager + temp + file name without extension and aString +fileName</returns>
        public static string GetTempFilePath(string fileName, string suffix)
        {
            // C:\Users\<username>\Documents\Pelvotra Manager\temp\<filename>\<file>
            String tempPath = GetWritablePelvotraManagerFolder();
            String tempFiles = "temp";
            String randomTemp = Path.Combine(tempPath, tempFiles);
            String tempFileName = Path.GetFileNameWithoutExtension(fileName);
            String fileExt = Path.GetExtension(fileName);
            // This builds the same path as GenerateTempFilePath(fileName, suffix) but creates
            // nothing, so the folder may not exist.
            randomTemp = Path.Combine(randomTemp, tempFileName + suffix);
            randomTemp = Path.Combine(randomTemp, fileName);
            return randomTemp;
        }

        /// <summary>
        /// Creates the temporary language file without comment lines.
        /// </summary>
        /// <param name="srcFile">Original language file</param>
        /// <returns>Path of new temporary file</returns>
        public static string CreateTempLanguageFile(string srcFile)
        {
            string fileName = Path.GetFileName(srcFile);
            string newFile = GenerateTempFilePath(fileName);
            // Encoding.Default is the system ANSI code page. Reading and writing with it keeps the
            // bytes of the kept lines, while line endings become CRLF.
            Encoding enc = Encoding.Default;
            // ReadLines is lazy, so srcFile stays open until WriteAllLines has consumed every
            // line.
            IEnumerable<string> lines = File.ReadLines(srcFile, enc).Where(line => !IsLineComment(line));        
            File.WriteAllLines(newFile, lines, enc);

            return newFile;
        }
        /// <summary>
        /// Creates a temporary firmware file without the FW Tail.
        /// </summary>
        /// <param name="srcFile">The firmware file with the FW Tail.</param>
        /// <returns>The location of the new file.</returns>
        public static string CreateTempFWFile(string srcFile)
        {
            string fileName = Path.GetFileName(srcFile);
            string newFile = GenerateTempFilePath(fileName);

            byte[] tail = FWInfo.GetTailFromFile(srcFile);

            // A file without a valid tail is copied whole instead.
            if (FWInfo.IsValidTail(tail))
            {
                byte[] bytesWithoutTail;

                using (var fsSource = new FileStream(srcFile,
                    FileMode.Open, FileAccess.Read))
                {
                    // The buffer length is the file length minus 14. Example: a 10000-byte file
                    // gives 9986, read as two 4096-byte chunks up to 8192, then 1794 more.
                    int bufLength = (int)fsSource.Length - FWInfo.Constants.LENGTH_FW_TAIL;
                    bytesWithoutTail = new byte[bufLength];
                    int bytesRead = 0;
                    int offset = 0;
                    long fileLength = fsSource.Length;
                    int bytesWantToRead = 4096;
                    /* Normal looping as long as we can read a full buffer */
                    while ((offset + bytesWantToRead) < bufLength)
                    {
                        bytesRead = fsSource.Read(bytesWithoutTail,
                                offset, bytesWantToRead);
                        offset += bytesRead;
                        if (bytesRead == 0)
                            break;
                    }
                    /* The rest of unread file */
                    if (offset < bufLength)
                    {
                        bytesWantToRead = bufLength - offset;
                        bytesRead = fsSource.Read(bytesWithoutTail,
                                offset, bytesWantToRead);
                        offset += bytesRead;
                    }
                   // The last 14 bytes are never read, so the written file is the source without
                   // its tail.
                   File.WriteAllBytes(newFile, bytesWithoutTail);
                }
            }
            else
            {
                // Overwrite is true, so a file already left at that path, for example from a call
                // in the same second, is replaced.
                File.Copy(srcFile, newFile, true);
            }

            return newFile;
        }

        /// <summary>
        /// Returns true if the line contains the comment marker
        /// </summary>
        /// <param name="line">Input string</param>
        /// <returns>Boolean value, true if comment</returns>
        public static bool IsLineComment(string line)
        {
            // "//" anywhere in the trimmed line counts, so a line with text before "//" is also
            // treated as a comment and dropped.
            string pattern = @"//";
            Match match = Regex.Match(line.Trim(), pattern);
            if (!match.Success) return false;

            return true;
        }

        /// <summary>
        /// Reads the tail-end of any file
        /// </summary>
        /// <param name="filePath">Full path to file</param>
        /// <param name="length">Number of bytes to read from the end of the file</param>
        /// <returns>Byte array of file ((?) amount of bytes in file)</returns>
        public static byte[] GetFileTail(string filePath, int length)
        {
            byte[] buffer;

            // FileMode.Open throws FileNotFoundException for a missing file; there is no Exists
            // check here.
            using (FileStream fsFile = new FileStream(filePath,
                FileMode.Open, FileAccess.Read))
            {
                int read;
                int taken = 0;
                int fileLength = (int)fsFile.Length;
                buffer = new byte[length];

                // A file of length bytes or fewer returns length zero bytes.
                if (fileLength > length)
                {
                    fsFile.Seek(fileLength - length, SeekOrigin.Begin);
                    while ((read = fsFile.Read(buffer, taken, length - taken)) > 0)
                    {
                        taken += read;
                    }
                }
            }

            return buffer;
        }

        /// <summary>
        /// Generates a random alpha-numeric string (a-z0-9).
        /// Only lower-case letters are used since Windows does not distinguish letter case
        /// in files and directories, so file contents might otherwise be overwritten.
        /// No checks are made on the length.
        /// </summary>
        /// <param name="length">Length of random filename</param>
        /// <returns>String of a-z0-9</returns>
        public static string GenAlphaNumericChars(int length)
        {
            const string chars = "abcdefghijklmnopqrstuvwxyz0123456789";
            // A new Random is seeded from the clock, so calls made very close together can return
            // the same string. A negative length makes Enumerable.Repeat throw
            // ArgumentOutOfRangeException.
            Random random = new Random();
            string randomChars = new string(Enumerable.Repeat(chars, length)
                .Select(s => s[random.Next(s.Length)]).ToArray());
            return randomChars;
        }
    }
}
