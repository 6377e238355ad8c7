/*
 * Immutable event data carrying one PIN, which the constructor fixes and never changes.
 */
using System;

namespace TemplateBackup
{
    public class FaceprintTransferEventArgs : EventArgs
    {
        private readonly string pin;

        public FaceprintTransferEventArgs(string pin)
        {
            this.pin = pin;
        }

        public string Pin
        {
            get { return pin; }
        }
    }
}
