/*
 * Copies users and their biometric templates between a TFT time clock and in-memory User objects,
 * through the zkemkeeper IZKEM interface. Reading collects every user record first, then fills the
 * fingerprint and faceprint templates of those same objects as BackupOptions allows. Writing
 * optionally clears the device's users, then writes the records and then the templates as
 * RestoreOptions allows. Each phase raises a start event, then one event per user transferred, so
 * a listener can follow progress. The async variants run the synchronous methods on a thread-pool
 * task, so those events are raised off the caller's thread.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace TemplateBackup
{
    /// <summary>
    /// Identifies one user record just read from or written to the device.
    /// </summary>
    public class UserTransferEventArgs : EventArgs
    {
        readonly string pin;
        readonly string name;

        public UserTransferEventArgs(string pin, string name)
        {
            this.pin = pin;
            this.name = name;
        }

        public string Pin => pin;
        public string Name => name;
    }

    public class TftClock
    {
        public event EventHandler ReadingUsers;
        public event EventHandler ReadingFingerprints;
        public event EventHandler ReadingFaceprints;
        public event EventHandler<UserTransferEventArgs> UserRead;

        public event EventHandler<FingerprintsTransferEventArgs> FingerprintsRead;
        public event EventHandler<FaceprintTransferEventArgs> FaceprintRead;

        public event EventHandler ClearingUsers;
        public event EventHandler WritingUsers;
        public event EventHandler WritingFingerprints;
        public event EventHandler WritingFaceprints;

        public event EventHandler<UserTransferEventArgs> UserWritten;
        public event EventHandler<FingerprintsTransferEventArgs> FingerprintsWritten;
        public event EventHandler<FaceprintTransferEventArgs> FaceprintWritten;

        /// <summary>
        /// Device handle that every read and write goes through, always together with deviceNumber.
        /// </summary>
        readonly zkemkeeper.IZKEM keeper;
        /// <summary>
        /// Machine number passed to each device call; the one-argument constructor uses 1.
        /// </summary>
        readonly int deviceNumber;

        /// <summary>
        /// Passed to ClearData as its data-kind argument when users are cleared.
        /// </summary>
        const int ClearAllUsers = 5;

        public TftClock(zkemkeeper.IZKEM keeper)
            : this(keeper, 1)
        {
        }

        /// <summary>
        /// Both checks run before any field is set, so a constructed instance always holds a
        /// non-null keeper whose machine answered true to IsTFTMachine.
        /// </summary>
        public TftClock(zkemkeeper.IZKEM keeper, int deviceNumber)
        {
            if (keeper == null)
                throw new ArgumentNullException(nameof(keeper));

            if (!keeper.IsTFTMachine(deviceNumber))
                throw new ArgumentException("TFT clock is required.");

            this.keeper = keeper;
            this.deviceNumber = deviceNumber;
        }

        /// <summary>
        /// Does nothing unless the flag is set; the event is raised before ClearData runs.
        /// </summary>
        void ClearUsers(RestoreOptions options)
        {
            if (options.ClearUsers)
            {
                ClearingUsers.RaiseEvent(this, EventArgs.Empty);
                keeper.ClearData(deviceNumber, ClearAllUsers);
            }
        }

        /// <summary>
        /// Steps run in a fixed order: clear, records, fingerprints, faceprints. For example, with
        /// only RestoreFingerprints set, no users are cleared, all records and fingerprints are
        /// written, and the faceprint step raises no event.
        /// </summary>
        public void WriteUsers(IList<User> users, RestoreOptions options)
        {
            if (users == null)
                throw new ArgumentNullException(nameof(users));
            if (options == null)
                throw new ArgumentNullException(nameof(options));

            // Clearing comes first so that it cannot wipe the records written next.
            ClearUsers(options);

            WriteUsers(users);
            WriteFingerprints(users, options);
            WriteFaceprints(users, options);
        }

        /// <summary>
        /// Because the method is async, argument exceptions come back through the returned task
        /// rather than being thrown at the call.
        /// </summary>
        public async Task WriteUsersAsync(IList<User> users, RestoreOptions options)
        {
            if (users == null)
                throw new ArgumentNullException(nameof(users));
            if (options == null)
                throw new ArgumentNullException(nameof(options));

            await Task.Run(() => WriteUsers(users, options));
        }

        /// <summary>
        /// Sends each record in list order and raises UserWritten once per user after its
        /// SSR_SetUserInfo call.
        /// </summary>
        void WriteUsers(IEnumerable<User> users)
        {
            WritingUsers.RaiseEvent(this, EventArgs.Empty);

            foreach (var user in users)
            {
                keeper.SSR_SetUserInfo(deviceNumber, user.Pin, user.Name, user.Password, user.Privilege, user.Enabled);
                UserWritten.RaiseEvent(this, new UserTransferEventArgs(user.Pin, user.Name));
            }
        }

        /// <summary>
        /// Each fingerprint is written at its stored Index. A user with two templates causes two
        /// SetUserTmpExStr calls and then one FingerprintsWritten carrying a count of 2. Users
        /// without templates raise no event.
        /// </summary>
        void WriteFingerprints(IEnumerable<User> users, RestoreOptions options)
        {
            if (options.RestoreFingerprints)
            {
                WritingFingerprints.RaiseEvent(this, EventArgs.Empty);

                foreach (var user in users)
                {
                    foreach (var fingerprint in user.Fingerprints)
                    {
                        keeper.SetUserTmpExStr(deviceNumber, user.Pin, fingerprint.Index, 1, fingerprint.Data);
                    }

                    if (user.Fingerprints.Count > 0)
                        FingerprintsWritten.RaiseEvent(this, new FingerprintsTransferEventArgs(user.Pin, user.Fingerprints.Count));
                }
            }
        }

        /// <summary>
        /// Only users whose faceprint has data are written, all at the shared
        /// Faceprint.TemplateIndex, with the data string's length passed as its size. Reading
        /// user.Faceprint never yields null, so no null check is needed.
        /// </summary>
        void WriteFaceprints(IEnumerable<User> users, RestoreOptions options)
        {
            if (options.RestoreFaceprints)
            {
                WritingFaceprints.RaiseEvent(this, EventArgs.Empty);

                foreach (var user in users)
                {
                    if (user.Faceprint.HasData)
                    {
                        keeper.SetUserFaceStr(deviceNumber, user.Pin, Faceprint.TemplateIndex, user.Faceprint.Data, user.Faceprint.Data.Length);
                        FaceprintWritten.RaiseEvent(this, new FaceprintTransferEventArgs(user.Pin));
                    }
                }
            }
        }

        /// <summary>
        /// The records are read first, and the template steps then add to those same User objects.
        /// The list is empty if the device returns no users.
        /// </summary>
        public IList<User> ReadUsers(BackupOptions options)
        {
            if (options == null)
                throw new ArgumentNullException(nameof(options));

            var users = ReadUsers();

            ReadFingerprints(users, options);
            ReadFaceprints(users, options);

            return users;
        }

        public async Task<IList<User>> ReadUsersAsync(BackupOptions options)
        {
            if (options == null)
                throw new ArgumentNullException(nameof(options));

            return await Task.Run(() => ReadUsers(options));
        }

        /// <summary>
        /// SSR_GetAllUserInfo is called only after ReadAllUserID returns true, and it is called
        /// repeatedly until it returns false, each true result adding one user. If ReadAllUserID
        /// fails, an empty list is returned with no exception, though ReadingUsers has already been
        /// raised.
        /// </summary>
        List<User> ReadUsers()
        {
            ReadingUsers.RaiseEvent(this, EventArgs.Empty);

            var users = new List<User>();

            if (keeper.ReadAllUserID(deviceNumber))
            {
                // These out variables are reused on every pass, but a new User is built from them
                // each time.
                string id, name, password;
                int privilege;
                bool enabled;

                while (keeper.SSR_GetAllUserInfo(deviceNumber, out id, out name, out password, out privilege, out enabled))
                {
                    users.Add(new User()
                    {
                        Pin = id,
                        Name = name,
                        Password = password,
                        Privilege = privilege,
                        Enabled = enabled
                    });

                    UserRead.RaiseEvent(this, new UserTransferEventArgs(id, name));
                }
            }

            return users;
        }

        /// <summary>
        /// Lookups by PIN happen only after ReadAllTemplate returns true. If it fails,
        /// ReadingFingerprints has already fired, but no user gets templates.
        /// </summary>
        void ReadFingerprints(IEnumerable<User> users, BackupOptions options)
        {
            if (options.BackupFingerprints)
            {
                ReadingFingerprints.RaiseEvent(this, EventArgs.Empty);

                if (keeper.ReadAllTemplate(deviceNumber))
                {
                    foreach (var user in users)
                    {
                        ReadUserFingerprints(user);
                        NotifyIfUserHasFingerprints(user);
                    }
                }
            }
        }

        /// <summary>
        /// Probes finger indexes 0 through 9 and keeps each hit with its index, so
        /// WriteFingerprints restores it to the same slot. For example, templates at 0 and 6 give
        /// two entries with Index 0 and 6. The reported length is discarded. Entries are appended,
        /// so each call adds to any already present.
        /// </summary>
        void ReadUserFingerprints(User user)
        {
            const int MaxFingerprintIndex = 10;

            for (int index = 0; index < MaxFingerprintIndex; index++)
            {
                string tmpData;
                int tmpLength;

                if (keeper.SSR_GetUserTmpStr(deviceNumber, user.Pin, index, out tmpData, out tmpLength))
                {
                    user.Fingerprints.Add(new Fingerprint()
                    {
                        Data = tmpData,
                        Index = index
                    });
                }
            }
        }

        /// <summary>
        /// The event carries the number of templates now held in the user's list.
        /// </summary>
        void NotifyIfUserHasFingerprints(User user)
        {
            if (user.Fingerprints.Count > 0)
                FingerprintsRead.RaiseEvent(this, new FingerprintsTransferEventArgs(user.Pin, user.Fingerprints.Count));
        }

        void ReadFaceprints(IEnumerable<User> users, BackupOptions options)
        {
            if (options.BackupFaceprints)
            {
                ReadingFaceprints.RaiseEvent(this, EventArgs.Empty);

                foreach (var user in users)
                {
                    // These are reset for each user because they are passed by ref, so the call
                    // receives their current values.
                    string tmpData = null;
                    int tmpLength = 0;

                    // On success only the data string is kept, and the returned length is dropped.
                    if (keeper.GetUserFaceStr(deviceNumber, user.Pin, Faceprint.TemplateIndex, ref tmpData, ref tmpLength))
                    {
                        user.Faceprint.Data = tmpData;
                        FaceprintRead.RaiseEvent(this, new FaceprintTransferEventArgs(user.Pin));
                    }
                }
            }
        }
    }
}
