/*
 * Fixed file names for backed-up users, fingerprints and faceprints.
 */
namespace TemplateBackup
{
    public static class BackupFilenames
    {
        public const string Users = "Users.txt";
        public const string Fingerprints = "Fingerprints.txt";
        public const string Faceprints = "Faceprints.txt";
    }
}
