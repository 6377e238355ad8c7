/*
 * Two flags choosing whether fingerprint and faceprint templates are written.
 */
namespace TemplateBackup
{
    public class BackupOptions
    {
        public bool BackupFingerprints { get; set; }

        public bool BackupFaceprints { get; set; }
    }
}
