using System;
using System.IO;
using Xunit;

namespace TemplateBackup.Tests
{
    // The stand-in clocks of all the tests lie in one folder, named once in ZKEM_CLOCKS;
    // each test keeps to its own port, so that tests running side by side never meet.
    static class ClockFiles
    {
        public static readonly string[] BackupFiles = { BackupFilenames.Users, BackupFilenames.Fingerprints, BackupFilenames.Faceprints };
        static readonly string folder;

        /// <summary>
        /// The static constructor runs before any other member of ClockFiles is used, so
        /// ZKEM_CLOCKS is set before any test connects. The variable is process-wide.
        /// </summary>
        static ClockFiles()
        {
            folder = NewFolder();
            Environment.SetEnvironmentVariable("ZKEM_CLOCKS", folder);
        }

        public static string NewFolder()
        {
            var path = Path.Combine(Path.GetTempPath(), "TemplateBackup.Tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path);
            return path;
        }

        // A backup folder holding these lines, file by file.
        public static string WriteBackup(params string[][] lines)
        {
            var folder = NewFolder();
            // lines[i] goes to BackupFiles[i], in the order users, fingerprints, faceprints.
            // Passing fewer arrays leaves the later files absent.
            for (int i = 0; i < lines.Length; i++)
                File.WriteAllLines(Path.Combine(folder, BackupFiles[i]), lines[i]);
            return folder;
        }

        public static void Write(int port, params string[] lines)
        {
            // The file name must match the address that Connect uses.
            File.WriteAllLines(Path.Combine(folder, "127.0.0.1_" + port + ".txt"), lines);
        }

        public static zkemkeeper.CZKEM Connect(int port)
        {
            var keeper = new zkemkeeper.CZKEM();
            Assert.True(keeper.Connect_Net("127.0.0.1", port));
            return keeper;
        }
    }
}
