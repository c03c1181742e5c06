using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Serialization;

namespace CommonLib.HelperCode
{
    /// <summary>
    /// File and folder helpers: reads that tolerate files other programs hold open, writes that retry while a
    /// file is locked, unique and valid file names, XML (de)serialisation to strings, drive scans and the
    /// file-access rights (Permissions) of shared files.
    /// </summary>
    public static class FileHelpers
    {
        private const int RETRY_COUNT = 5;
        private const int RETRY_DELAY_MS = 200;
        private const string INVALID_FILE_NAME_CHARS = "\"<>|:*?\\/";

        #region Reading and writing
        private static FileStream openForSharedRead(string filename) =>
            new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);

        public static async Task<string> ReadAllTextAsync(string filename)
        {
            using (var stream = openForSharedRead(filename))
            using (var reader = new StreamReader(stream))
                return await reader.ReadToEndAsync();
        }

        public static byte[] ReadFileBytes(string filename)
        {
            using (var stream = openForSharedRead(filename))
            using (var memory = new MemoryStream())
            {
                stream.CopyTo(memory);
                return memory.ToArray();
            }
        }

        /// <summary> Reads count bytes from offset; fewer when the file ends first. </summary>
        public static byte[] ReadByteArrayFromDisk(string filename, int offset, int count)
        {
            using (var stream = openForSharedRead(filename))
            {
                stream.Seek(offset, SeekOrigin.Begin);
                var buffer = new byte[count];
                int read = 0;
                while (read < count)
                {
                    int n = stream.Read(buffer, read, count - read);
                    if (n == 0)
                        break;
                    read += n;
                }
                return read == count ? buffer : buffer.Take(read).ToArray();
            }
        }

        public static void WriteByteArrayToDisk(byte[] data, string filename)
        {
            File.WriteAllBytes(filename, data);
        }

        public static void WriteMemoryStreamToDisk(string filename, MemoryStream memoryStream)
        {
            using (var file = new FileStream(filename, FileMode.Create, FileAccess.Write))
                memoryStream.WriteTo(file);
        }

        private static T withRetry<T>(Func<T> action)
        {
            for (int attempt = 1; ; attempt++)
            {
                try
                {
                    return action();
                }
                catch (IOException) when (attempt < RETRY_COUNT)
                {
                    // most likely locked by another process (a virus scanner, a backup); try again shortly
                    Thread.Sleep(RETRY_DELAY_MS);
                }
            }
        }

        public static void WriteAllTextWithRetry(string filename, string text)
        {
            withRetry(() => { File.WriteAllText(filename, text); return true; });
        }

        public static string ReadAllTextWithRetry(string filename)
        {
            return withRetry(() => File.ReadAllText(filename));
        }
        #endregion

        #region Names and folders
        /// <summary> Replaces the characters a Windows file name can't hold with '_'. </summary>
        public static string MakeValidFileName(this string name)
        {
            var result = new StringBuilder(name.Length);
            foreach (char c in name)
                result.Append(c < 32 || INVALID_FILE_NAME_CHARS.IndexOf(c) >= 0 ? '_' : c);
            return result.ToString();
        }

        /// <summary> The path itself when it is free, else "name (1).ext", "name (2).ext", ... whichever is free first. </summary>
        public static string GetNextUniqueFilename(string path)
        {
            if (!File.Exists(path) && !Directory.Exists(path))
                return path;

            string folder = Path.GetDirectoryName(path) ?? string.Empty;
            string name = Path.GetFileNameWithoutExtension(path);
            string extension = Path.GetExtension(path);
            for (int i = 1; ; i++)
            {
                string candidate = Path.Combine(folder, $"{name} ({i}){extension}");
                if (!File.Exists(candidate) && !Directory.Exists(candidate))
                    return candidate;
            }
        }

        /// <summary> Creates a new, empty folder under the user's temporary folder. </summary>
        public static string GetTemporaryDirectory()
        {
            string path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(path);
            return path;
        }

        public static IEnumerable<DriveInfo> GetAllHardDrives()
        {
            return DriveInfo.GetDrives().Where(d => d.DriveType == DriveType.Fixed && d.IsReady);
        }

        /// <summary> Every file below root with one of the extensions (e.g. ".tci"), skipping folders that can't be read. </summary>
        public static IEnumerable<string> FindAllFiles(string root, CancellationToken cancellationToken, params string[] extensions)
        {
            var options = new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = FileAttributes.ReparsePoint };
            foreach (var file in Directory.EnumerateFiles(root, "*", options))
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (extensions.Length == 0 || extensions.Any(e => file.EndsWith(e, StringComparison.OrdinalIgnoreCase)))
                    yield return file;
            }
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct SHFILEOPSTRUCT
        {
            public IntPtr hwnd;
            public uint wFunc;
            public string pFrom;
            public string pTo;
            public ushort fFlags;
            public bool fAnyOperationsAborted;
            public IntPtr hNameMappings;
            public string lpszProgressTitle;
        }

        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        private static extern int SHFileOperation(ref SHFILEOPSTRUCT fileOp);

        private const uint FO_DELETE = 3;
        private const ushort FOF_SILENT = 0x4, FOF_NOCONFIRMATION = 0x10, FOF_ALLOWUNDO = 0x40, FOF_NOERRORUI = 0x400;

        /// <summary> Moves a file or folder to the recycle bin instead of deleting it for good. </summary>
        public static void DeleteUsingRecycleBin(string path)
        {
            var operation = new SHFILEOPSTRUCT
            {
                wFunc = FO_DELETE,
                pFrom = Path.GetFullPath(path) + "\0\0",
                fFlags = FOF_ALLOWUNDO | FOF_NOCONFIRMATION | FOF_SILENT | FOF_NOERRORUI,
            };
            int result = SHFileOperation(ref operation);
            if (result != 0)
                throw new IOException($"Unable to move {path} to the recycle bin (error {result}).");
        }
        #endregion

        #region XML
        public static string SerializeToString<T>(T value, bool indent = true, bool omitXmlDeclaration = false)
        {
            var serializer = new XmlSerializer(value.GetType());
            var settings = new XmlWriterSettings { Indent = indent, OmitXmlDeclaration = omitXmlDeclaration };
            using (var text = new StringWriter())
            {
                using (var writer = XmlWriter.Create(text, settings))
                    serializer.Serialize(writer, value);
                return text.ToString();
            }
        }

        public static T DeserializeFromString<T>(this string xml)
        {
            var serializer = new XmlSerializer(typeof(T));
            var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };
            using (var text = new StringReader(xml))
            using (var reader = XmlReader.Create(text, settings))
                return (T)serializer.Deserialize(reader);
        }
        #endregion

        /// <summary>
        /// Access rights of files and folders the program shares between Windows users (settings, licence,
        /// caches). Other systems have no such access lists; there the file's rights are left as they are.
        /// </summary>
        public static class Permissions
        {
            public static void GrantAccess(string path, WellKnownSidType sidType)
            {
                if (!OperatingSystem.IsWindows())
                    return;

                var identity = new SecurityIdentifier(sidType, null);
                if (Directory.Exists(path))
                {
                    var directory = new DirectoryInfo(path);
                    var security = directory.GetAccessControl();
                    security.AddAccessRule(new FileSystemAccessRule(identity, FileSystemRights.FullControl,
                        InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None, AccessControlType.Allow));
                    directory.SetAccessControl(security);
                }
                else
                {
                    var file = new FileInfo(path);
                    var security = file.GetAccessControl();
                    security.AddAccessRule(new FileSystemAccessRule(identity, FileSystemRights.FullControl, AccessControlType.Allow));
                    file.SetAccessControl(security);
                }
            }

            /// <summary> Creates the folder (if missing) so that every user may change what is in it. </summary>
            public static void CreateDirectoryPermissive(string path)
            {
                Directory.CreateDirectory(path);
                GrantAccess(path, WellKnownSidType.WorldSid);
            }
        }
    }
}
