/*
 * Writes users and their templates as pipe-separated lines to three text writers: one for users,
 * one for fingerprints and one for faceprints. CreateFileWriter builds these over files in one
 * directory, creating it if needed, and uses TextWriter.Null for any template type the options
 * turn off, so that output is discarded. Each user is written as its user line, then its
 * fingerprint lines, then its faceprint line. The async methods run the same synchronous code on a
 * thread-pool task; StreamWriter is not thread-safe, so calls on one instance must not overlap.
 * Dispose closes all three writers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace TemplateBackup
{
    public sealed class TemplateWriter : IDisposable
    {
        private readonly BackupOptions options;
        private readonly TextWriter userWriter;
        private readonly TextWriter fingerprintWriter;
        private readonly TextWriter faceprintWriter;

        /// <summary>
        /// All four arguments are required, and a null one throws ArgumentNullException before any
        /// field is set. From here on the instance holds the writers and Dispose closes them.
        /// </summary>
        public TemplateWriter(TextWriter userWriter, TextWriter fingerprintWriter, 
                              TextWriter faceprintWriter, BackupOptions options)
        {
            if (userWriter == null)
            {
                throw new ArgumentNullException(nameof(userWriter));
            }
            if (fingerprintWriter == null)
            {
                throw new ArgumentNullException(nameof(fingerprintWriter));
            }
            if (faceprintWriter == null)
            {
                throw new ArgumentNullException(nameof(faceprintWriter));
            }
            if (options == null)
            {
                throw new ArgumentNullException(nameof(options));
            }
            this.userWriter = userWriter;
            this.fingerprintWriter = fingerprintWriter; 
            this.faceprintWriter = faceprintWriter; 
            this.options = options;
        }

        /// <summary>
        /// Each StreamWriter opens with append set to false, so existing backup files in the
        /// directory are overwritten.
        /// </summary>
        public static TemplateWriter CreateFileWriter(string path, BackupOptions options)
        {
            EnsurePathExists(path);

            var userWriter = CreateUserWriter(path);
            var fingerprintWriter = CreateFingerprintWriter(path, options);
            var faceprintWriter = CreateFaceprintWriter(path, options);
            return new TemplateWriter(userWriter, fingerprintWriter, faceprintWriter, options);
        }

        private static TextWriter CreateFaceprintWriter(string path, BackupOptions options)
        {
            // TextWriter.Null accepts and discards writes when faceprints are not backed up.
            TextWriter writer = TextWriter.Null;
            if (options.BackupFaceprints)
            {
                writer = new StreamWriter(Path.Combine(path, BackupFilenames.Faceprints), false);
            }                
            return writer;
        }

        private static TextWriter CreateFingerprintWriter(string path, BackupOptions options)
        {
            TextWriter writer = TextWriter.Null;
            if (options.BackupFingerprints)
            {
                writer = new StreamWriter(Path.Combine(path, BackupFilenames.Fingerprints), false);
            }
            return writer;
        }

        /// <summary>
        /// The user file is created whatever the options say.
        /// </summary>
        private static StreamWriter CreateUserWriter(string path)
        {
            return new StreamWriter(Path.Combine(path, BackupFilenames.Users), false);
        }

        private static void EnsurePathExists(string path)
        {
            // CreateDirectory also creates any missing parent directories.
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }
        }

        /// <summary>
        /// Users are written in list order; an exception from one user stops the loop, and lines
        /// already written stay written.
        /// </summary>
        public void Write(IList<User> users)
        {
            foreach(var user in users)
            {
                Write(user);
            }
        }

        public async Task WriteAsync(IList<User> users)
        {
            // Task.Run moves the blocking writes off the caller's thread, and any exception
            // surfaces when the task is awaited.
            await Task.Run(() => Write(users)); 
        }

        private void Write(User user)
        {
            WriteUser(user);
            WriteFingerprints(user);
            WriteFaceprint(user);
        }

        public async Task WriteAsync(User user)
        {
            await Task.Run(() => Write(user));
        }

        private void WriteUser(User user)
        {
            // Line format is Pin|Name|Password|Privilege|Enabled, with no escaping of a '|' inside
            // a value.
            var userLine = user.Pin + '|' + user.Name + '|' + user.Password + '|' + user.Privilege + '|' + user.Enabled;
            this.userWriter.WriteLine(userLine);
        }

        private void WriteFingerprints(User user)
        {
            // This check matters when the public constructor is given real writers, because
            // disabled templates are then skipped rather than written.
            if (options.BackupFingerprints)
            {
                foreach(var fingerprint in user.Fingerprints)
                {
                    // One line per template, formatted Pin|Index|Data, in the order of
                    // user.Fingerprints.
                    var fingerprintLine = user.Pin + '|' + fingerprint.Index + '|' + fingerprint.Data;
                    this.fingerprintWriter.WriteLine(fingerprintLine);
                }
            }
        }

        private void WriteFaceprint(User user)
        {
            // A user without face data writes no line, so the faceprint file can have fewer lines
            // than the user file. user.Faceprint must be non-null when faceprints are enabled.
            if (options.BackupFaceprints && user.Faceprint.HasData)
            {
                var faceprintLine = user.Pin + '|' + user.Faceprint.Data;
                this.faceprintWriter.WriteLine(faceprintLine);
            }
        }

        public void Dispose()
        {
            // Disposing flushes buffered text to the files, while disposing TextWriter.Null does
            // nothing.
            userWriter.Dispose();
            fingerprintWriter.Dispose();
            faceprintWriter.Dispose();
        }
    }
}
