/*
 * Holds one user's face template as a string, keyed by PIN.
 */
using System;

namespace TemplateBackup
{
    public class Faceprint
    {
        public const int TemplateIndex = 50;

        public string Pin { get; set; }

        public string Data { get; set; }

        /// <summary>
        /// False for null or empty Data.
        /// </summary>
        public bool HasData
        {
            get { return !String.IsNullOrEmpty(this.Data); }
        }
    }
}
