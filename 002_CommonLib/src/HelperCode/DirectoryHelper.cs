using System;
using System.IO;

namespace CommonLib.HelperCode
{
    public class DirectoryHelper
    {
        /// <summary>
        /// Copies content from one folder to another
        /// </summary>
        /// <param name="sourceDirName">Directory to be copied</param>
        /// <param name="destDirName">The folder new directory will be located</param>
        public static void DirectoryCopy(string sourceDirName, string destDirName, bool copySubDirs = true, bool overwriteExisting = true)
        {
            DirectoryInfo dir = new DirectoryInfo(sourceDirName);

            if (!dir.Exists)
            {
                throw new DirectoryNotFoundException("Source directory does not exist or could not be found: " + sourceDirName);
            }

            DirectoryInfo[] dirs = dir.GetDirectories();

            // If the destination directory doesn't exist, create it.
            if (!Directory.Exists(destDirName))
            {
                Directory.CreateDirectory(destDirName);
            }

            // Get the files in the directory and copy them to the new location.
            FileInfo[] files = dir.GetFiles();
            foreach (FileInfo file in files)
            {
                string destinationFile = Path.Combine(destDirName, file.Name);
                file.CopyTo(destinationFile, overwriteExisting);
            }

            // If copying subdirectories, copy them and their contents to new location.
            if (copySubDirs)
            {
                foreach (DirectoryInfo subdir in dirs)
                {
                    string temppath = Path.Combine(destDirName, subdir.Name);
                    DirectoryCopy(subdir.FullName, temppath, copySubDirs, overwriteExisting);
                }
            }
        }

        public static string CreateFolder(string path)
        {
            string errorMessage = string.Empty;
            try
            {
                if (!Directory.Exists(path))
                    Directory.CreateDirectory(path);
            }
            catch (Exception e)
            {
                Telemetry.TrackException(e);
                errorMessage = "Folder creation failed: " + e.Message;
            }
            return errorMessage;
        }
    }
}
