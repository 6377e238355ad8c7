/*
 * Immutable event data naming a user's PIN and a fingerprint count, both fixed at construction.
 */
using System;

namespace TemplateBackup
{
    public class FingerprintsTransferEventArgs : EventArgs
    {
        private readonly string userPin;
        private readonly int fingerprintCount;

        /// <summary>
        /// Values are stored as given, so a null PIN or a negative count is not rejected.
        /// </summary>
        public FingerprintsTransferEventArgs(string userPin, int fingerprintCount)
        {
            this.userPin = userPin;
            this.fingerprintCount = fingerprintCount;
        }

        public string UserPin
        {
            get { return userPin; }
        }

        public int FingerprintCount
        {
            get { return fingerprintCount; }
        }
    }
}
