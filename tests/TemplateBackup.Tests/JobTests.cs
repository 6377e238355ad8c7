/*
 * These tests run backup and restore end to end against file-backed clocks. TftClock reads users
 * and templates from a connected CZKEM, TemplateWriter writes them into the users, fingerprints
 * and faceprints files, and TemplateReader reads such files back into users that TftClock puts
 * onto a clock. Clock contents are checked by reading the clock back and rendering the users
 * through TemplateWriter, so one line format is compared on both sides. Each test has its own
 * port, and each ends its clock work with Disconnect, which saves the clock's records to its file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace TemplateBackup.Tests
{
    public class JobTests
    {
        /// <summary>
        /// Both template kinds are ticked, so Lines and ReadClock cover all three files.
        /// </summary>
        static readonly BackupOptions AllTemplates = new BackupOptions { BackupFingerprints = true, BackupFaceprints = true };

        // The lines that a backup of these users holds, file by file.
        static string[][] Lines(IList<User> users)
        {
            var writers = new[] { new StringWriter(), new StringWriter(), new StringWriter() };
            new TemplateWriter(writers[0], writers[1], writers[2], AllTemplates).Write(users);
            // RemoveEmptyEntries drops the empty piece after the final newline, so a writer that
            // wrote nothing gives an empty array.
            return writers.Select(w => w.ToString().Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries)).ToArray();
        }

        static IList<User> ReadClock(int port)
        {
            var keeper = ClockFiles.Connect(port);
            var users = new TftClock(keeper).ReadUsers(AllTemplates);
            // Disconnect rewrites the clock file from its records, which a read leaves as they
            // were.
            keeper.Disconnect();
            return users;
        }

        [Fact]
        public async Task Backup_WritesTheClocksUsersAndTemplatesIntoTheFolder()
        {
            // Ann's fingerprints 0 and 6 are split by a face record, yet the fingerprints file
            // lists them in order. The face loses its index 50, since faceprint lines are just
            // pin|template. Bob has no templates, so he appears only in the users file.
            ClockFiles.Write(4370, "TFT", "User|1|Ann|1234|0|True", "Finger|1|0|F0", "Face|1|50|FACE1", "Finger|1|6|F6", "User|2|Bob||14|False");
            var folder = ClockFiles.NewFolder();

            var keeper = ClockFiles.Connect(4370);
            var users = await new TftClock(keeper).ReadUsersAsync(AllTemplates);
            // Disposing the writer closes its files before the assertion reads them back.
            using (var writer = TemplateWriter.CreateFileWriter(folder, AllTemplates))
            {
                await writer.WriteAsync(users);
            }
            keeper.Disconnect();

            Assert.Equal(new[]
            {
                new[] { "1|Ann|1234|0|True", "2|Bob||14|False" },
                new[] { "1|0|F0", "1|6|F6" },
                new[] { "1|FACE1" }
            }, ClockFiles.BackupFiles.Select(f => File.ReadAllLines(Path.Combine(folder, f))));
        }

        [Fact]
        public async Task Restore_PutsTheBackupOntoAClearedClock()
        {
            var folder = ClockFiles.WriteBackup(new[] { "1|Ann|1234|0|True", "2|Bob||14|False" }, new[] { "1|6|F6" }, new[] { "1|FACE1" });
            // The clock starts with an unrelated user 9 who has a fingerprint. The expected clock
            // holds only the backup's users, so ClearUsers must remove user 9 and that
            // fingerprint.
            ClockFiles.Write(4371, "TFT", "User|9|Old||0|True", "Finger|9|0|OLD");
            var options = new RestoreOptions { ClearUsers = true, RestoreFingerprints = true, RestoreFaceprints = true };

            IList<User> users;
            using (var reader = TemplateReader.CreateFileReader(folder, options))
            {
                users = await reader.ReadAsync();
            }
            var keeper = ClockFiles.Connect(4371);
            await new TftClock(keeper).WriteUsersAsync(users, options);
            keeper.Disconnect();

            Assert.Equal(new[]
            {
                new[] { "1|Ann|1234|0|True", "2|Bob||14|False" },
                new[] { "1|6|F6" },
                new[] { "1|FACE1" }
            }, Lines(ReadClock(4371)));
        }

        [Fact]
        public void Restore_WithoutClearUsers_KeepsTheClocksOtherUsers()
        {
            // Ann (pin 1) is already on the clock, so her record is overwritten in place with the
            // new name. User 9 and his fingerprint are left alone because ClearUsers is not set.
            ClockFiles.Write(4372, "TFT", "User|9|Old||0|True", "Finger|9|0|OLD", "User|1|Ann||0|True");
            var users = new List<User> { new User { Pin = "1", Name = "Ann Smith", Password = "", Enabled = true } };

            var keeper = ClockFiles.Connect(4372);
            new TftClock(keeper).WriteUsers(users, new RestoreOptions { RestoreFingerprints = true });
            keeper.Disconnect();

            var lines = Lines(ReadClock(4372));
            // The unset privilege shows as 0. User 9 stays first because Ann's record was replaced
            // at its old position rather than appended.
            Assert.Equal(new[] { "9|Old||0|True", "1|Ann Smith||0|True" }, lines[0]);
            Assert.Equal(new[] { "9|0|OLD" }, lines[1]);
        }

        [Fact]
        public void TftClock_RefusesAClockThatIsNotTft()
        {
            // The first line "BW" makes IsTFTMachine false, and the TftClock constructor turns
            // that into an ArgumentException.
            ClockFiles.Write(4373, "BW", "User|1|Ann||0|True");

            Assert.Throws<ArgumentException>(() => new TftClock(ClockFiles.Connect(4373)));
        }

        [Fact]
        public void Read_SkipsMalformedLinesAndTemplatesOfUnknownPins()
        {
            // Every user line but Ann's is skipped: a blank line, too few fields, an empty pin, a
            // privilege "x" and an enabled value "yes". Among the fingerprints, the index "x", the
            // missing template and the unknown pin 7 are dropped. Among the faces, pin 7 and the
            // three-field line are dropped.
            var reader = new TemplateReader(
                new StringReader("1|Ann|1234|0|True\n\n2|Bob\n|NoPin||0|True\n3|Cy||x|True\n4|Di||0|yes\n"),
                new StringReader("1|3|F3\n1|x|BAD\n1|4\n7|0|UNKNOWN\n"),
                new StringReader("7|UNKNOWN\n1|a|b\n1|FACE1\n"),
                new RestoreOptions { RestoreFingerprints = true, RestoreFaceprints = true });

            Assert.Equal(new[]
            {
                new[] { "1|Ann|1234|0|True" },
                new[] { "1|3|F3" },
                new[] { "1|FACE1" }
            }, Lines(reader.Read()));
        }

        [Fact]
        public void UntickedTemplates_AreNeitherWrittenNorRead()
        {
            // User already provides a Fingerprints list and a Faceprint object, which are filled
            // here without being created.
            var user = new User { Pin = "1", Name = "Ann", Password = "", Enabled = true };
            user.Fingerprints.Add(new Fingerprint { Index = 0, Data = "F0" });
            user.Faceprint.Data = "FACE1";
            var folder = ClockFiles.NewFolder();

            using (var writer = TemplateWriter.CreateFileWriter(folder, new BackupOptions()))
            {
                writer.Write(new[] { user });
            }
            // With neither template ticked, only the users file is created.
            Assert.Equal(new[] { BackupFilenames.Users }, Directory.GetFiles(folder).Select(Path.GetFileName));

            // Template files are then added by hand. The empty RestoreOptions must ignore them,
            // which gives the two empty arrays below.
            File.WriteAllLines(Path.Combine(folder, BackupFilenames.Fingerprints), new[] { "1|0|F0" });
            File.WriteAllLines(Path.Combine(folder, BackupFilenames.Faceprints), new[] { "1|FACE1" });
            using (var reader = TemplateReader.CreateFileReader(folder, new RestoreOptions()))
            {
                Assert.Equal(new[] { new[] { "1|Ann||0|True" }, new string[0], new string[0] }, Lines(reader.Read()));
            }
        }
    }
}
