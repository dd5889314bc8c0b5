using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace TimeStudioUpdater
{
    class FileManager
    {
        /// <summary>
        /// Also true for a missing file, since FileNotFoundException is an IOException.
        /// UnauthorizedAccessException is not one and propagates.
        /// </summary>
        public static bool IsFileLocked(string path) {
            FileInfo file = new FileInfo(path);
            FileStream stream = null;

            try {
                // FileShare.None fails if any other handle is open. The stream is closed at once,
                // so the check holds no lock afterwards.
                stream = file.Open(FileMode.Open, FileAccess.ReadWrite, FileShare.None);
            }
            catch (IOException) {
                //the file is unavailable because it is:
                //still being written to
                //or being processed by another thread
                //or does not exist (has already been processed)
                return true;
            }
            finally {
                if (stream != null)
                    stream.Close();
            }

            //file is not locked
            return false;
        }

      

        /// <summary>
        /// Deletes folders recursively
        /// </summary>
        /// <returns>True if the folder and everything inside it was deleted</returns>
        public static bool TryDeleteFolder(string dir) {
            // Depth-first. A failed child keeps its ancestors, but its siblings and the files are
            // still attempted. A missing dir throws from GetDirectories.
            bool fullCompletion = true;

            //leaf nodes first
            foreach (string subFolder in Directory.GetDirectories(dir)) {
                bool success = TryDeleteFolder(subFolder);
                if (!success)
                    fullCompletion = false;
            }


            //delete files in current directory
            foreach (string file in Directory.GetFiles(dir)) {
               bool success = TryDeleteSingleFile(file);
                if (!success)
                    fullCompletion = false;
            }

            // Directory.Delete without the recursive flag fails on a non-empty folder, so it is
            // only tried once everything inside is gone.
            if (fullCompletion) {
                //delete the directory only if everything inside was deleted
                bool success = TryDeleteSingleDirectory(dir);
                if (!success)
                    fullCompletion = false;
            }
            return fullCompletion;
        }

        private static bool TryDeleteSingleDirectory(string dir) {
            try {
                Directory.Delete(dir);
                return true;
            }
            catch (Exception) {
            }
            return false;
        }

        private static bool TryDeleteSingleFile(string file) {
            try {
                System.IO.File.Delete(file);
                return true;
            }
            catch (Exception) {
            }
            return false;
        }

        /// <summary>
        /// Returns 32 lowercase hex characters, or "" on any error, which callers must treat as
        /// failure.
        /// </summary>
        public static string MD5FromFile(string file) {
            try {
                using (var md5 = MD5.Create()) {
                    using (var stream = File.OpenRead(file)) {
                        return ToHex(md5.ComputeHash(stream), false);
                    }
                }

            }
            catch (Exception) {
                return "";
            }
        }

        public static string ToHex(byte[] bytes, bool upperCase) {
            // Two characters per byte, e.g. {0x0A, 0xFF} gives "0aff", or "0AFF" in upper case.
            StringBuilder result = new StringBuilder(bytes.Length * 2);

            for (int i = 0; i < bytes.Length; i++)
                result.Append(bytes[i].ToString(upperCase ? "X2" : "x2"));

            return result.ToString();
        }
    }
}
