/*
 * Holds one device user's record plus the fingerprint templates and faceprint that TftClock
 * collects or writes for it.
 */
using System.Collections.Generic;

namespace TemplateBackup
{
    public class User
    {
        public string Pin { get; set; }
        public string Name { get; set; }
        public string Password { get; set; }
        public int Privilege { get; set; }
        public bool Enabled { get; set; }

        /// <summary>
        /// Exposes a fixed list that callers fill in place; it cannot be replaced.
        /// </summary>
        public IList<Fingerprint> Fingerprints => fingerprints;

        /// <summary>
        /// Creates an empty Faceprint on first read, so this never returns null, even after null
        /// was assigned.
        /// </summary>
        public Faceprint Faceprint
        {
            get
            {
                if (faceprint == null)
                    faceprint = new Faceprint();

                return faceprint;
            }
            set { faceprint = value; }
        }

        readonly List<Fingerprint> fingerprints = new List<Fingerprint>();
        Faceprint faceprint;
    }
}
