using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace TemplateBackup
{
    /// <summary>
    /// Rebuilds users from three pipe-separated line streams. Lines that fail to parse are skipped
    /// silently, never reported. Takes ownership of the readers.
    /// </summary>
    public class TemplateReader : IDisposable
    {
        private readonly RestoreOptions options;
        private readonly TextReader userReader;
        private readonly TextReader fingerprintReader;
        private readonly TextReader faceprintReader;

        public TemplateReader(TextReader userReader, TextReader fingerprintReader, 
                              TextReader faceprintReader, RestoreOptions options)
        {
            if (userReader == null)
            {
                throw new ArgumentNullException(nameof(userReader));
            }
            if (fingerprintReader == null)
            {
                throw new ArgumentNullException(nameof(fingerprintReader));
            }
            if (faceprintReader == null)
            {
                throw new ArgumentNullException(nameof(faceprintReader));
            }
            if (options == null)
            {
                throw new ArgumentNullException(nameof(options));
            }

            this.userReader = userReader; 
            this.faceprintReader = faceprintReader; 
            this.fingerprintReader = fingerprintReader; 
            this.options = options;
        }

        /// <summary>
        /// Disabled template kinds get TextReader.Null, so their files need not exist and Dispose
        /// can close every reader unconditionally.
        /// </summary>
        public static TemplateReader CreateFileReader(string path, RestoreOptions options)
        {
            TextReader userReader = new StreamReader(Path.Combine(path, BackupFilenames.Users));
            TextReader fingerprintReader = TextReader.Null;
            TextReader faceprintReader = TextReader.Null;
            if (options.RestoreFingerprints)
            {
                fingerprintReader = new StreamReader(Path.Combine(path, BackupFilenames.Fingerprints));
            }
            if (options.RestoreFaceprints)
            {
                faceprintReader = new StreamReader(Path.Combine(path, BackupFilenames.Faceprints)); 
            }

            return new TemplateReader(userReader, fingerprintReader, faceprintReader, options);
        }

        /// <summary>
        /// Users must be read first, because template lines attach only to pins already loaded;
        /// templates for unknown pins are dropped. Two user lines with the same pin make
        /// ToDictionary throw, failing the whole read.
        /// </summary>
        public IList<User> Read()
        {
            var users = ReadUsers();
            var userLookup = users.ToDictionary(u => u.Pin);
            ReadFingerprints(userLookup);
            ReadFaceprints(userLookup);
            return users;
        }

        /// <summary>
        /// Each call consumes the readers to the end, so a second read returns an empty list.
        /// </summary>
        public async Task<IList<User>> ReadAsync()
        {
            return await Task.Run<IList<User>>(() => Read());
        }

        private List<User> ReadUsers()
        {
            var users = new List<User>();
            string userLine = userReader.ReadLine();
            while(userLine != null)
            {
                TryAddUser(users, userLine);

                userLine = userReader.ReadLine();
            }

            return users;
        }

        private static void TryAddUser(List<User> users, string userLine)
        {
            User user;
            if (TryParseUser(userLine, out user))
            {
                users.Add(user);
            }
        }

        private static bool TryParseUser(string s, out User user)
        {
            user = null;
            // Blank lines produce no user.
            if (s.Length > 0)
            {
                // Fields after the fifth are ignored. A '|' inside a name or password shifts later
                // fields, usually making the privilege parse fail.
                var parts = s.Split('|');
                if (parts.Length < 5)
                {
                    return false;
                }
                var pin = parts[0];
                var name = parts[1];
                var password = parts[2];
                int privilege;
                bool enable;
                // Boolean.TryParse accepts "True" and "False" in any case, matching the writer's
                // bool output.
                if (!String.IsNullOrEmpty(pin) && 
                    Int32.TryParse(parts[3], out privilege) &&
                    Boolean.TryParse(parts[4], out enable))
                {
                    user = new User() { Pin = pin, Name = name, Password = password, Privilege = privilege, Enabled = enable};
                    return true;
                }
            }
            
            return false;
        }

        private void ReadFingerprints(IDictionary<string, User> userLookup)
        {
            // With the option off, a caller-supplied fingerprint reader is left unread.
            if (options.RestoreFingerprints)
            {
                string fingerprintLine = fingerprintReader.ReadLine();

                while(fingerprintLine != null)
                {
                    TryLoadFingerprint(userLookup, fingerprintLine);

                    fingerprintLine = fingerprintReader.ReadLine();
                }
            }
        }

        private static void TryLoadFingerprint(IDictionary<string, User> userLookup, string fingerprintLine)
        {
            Fingerprint fingerprint;
            User user;
            if (TryParseFingerprint(fingerprintLine, out fingerprint) && 
                userLookup.TryGetValue(fingerprint.Pin, out user))
            {
                user.Fingerprints.Add(fingerprint);
            }
        }

        /// <summary>
        /// Needs exactly three fields, so a '|' inside the data drops the line. An empty pin
        /// parses, but it never matches a loaded user.
        /// </summary>
        private static bool TryParseFingerprint(string s, out Fingerprint print)
        {
            print = null;
            var parts = s.Split('|');
            if (parts.Length == 3)
            {
                string pin = parts[0];
                string data = parts[2];
                int finger;
                if (Int32.TryParse(parts[1], out finger))
                {
                    print = new Fingerprint() { Pin = pin, Index = finger, Data = data };
                    return true;
                }
            }

            return false;
        }

        private void ReadFaceprints(IDictionary<string, User> userLookup)
        {
            if (options.RestoreFaceprints)
            {
                string faceprintLine = faceprintReader.ReadLine();

                while(faceprintLine != null)
                {
                    TryLoadFaceprint(userLookup, faceprintLine);

                    faceprintLine = faceprintReader.ReadLine();
                }
            }
        }

        private static void TryLoadFaceprint(IDictionary<string, User> userLookup, string faceprintLine)
        {
            Faceprint faceprint;
            User user;

            if (TryParseFaceprint(faceprintLine, out faceprint) &&
                userLookup.TryGetValue(faceprint.Pin, out user))
            {
                // A later line for the same pin replaces the earlier faceprint.
                user.Faceprint = faceprint;
            }
        }

        private static bool TryParseFaceprint(string faceprintLine, out Faceprint print)
        {
            print = null;
            var parts = faceprintLine.Split('|');
            // Empty data is accepted here; such a faceprint reports HasData as false.
            if (parts.Length == 2)
            {
                print = new Faceprint() { Pin = parts[0], Data = parts[1] };
                return true;
            }

            return false;
        }

        /// <summary>
        /// Also disposes readers passed to the constructor.
        /// </summary>
        public void Dispose()
        {
            userReader.Dispose();

            fingerprintReader.Dispose();

            faceprintReader.Dispose();
        }
    }
}
