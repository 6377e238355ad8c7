/*
 * Flags that choose which steps a restore to a clock performs.
 */
namespace TemplateBackup
{
    public class RestoreOptions
    {
        public bool ClearUsers { get; set; }
        public bool RestoreFingerprints { get; set; }
        public bool RestoreFaceprints { get; set; }
    }
}
