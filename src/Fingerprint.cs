/*
 * One fingerprint template: the owning PIN, an index and a data string.
 */
namespace TemplateBackup
{
    public class Fingerprint
    {
        public string Pin { get; set; }

        public int Index { get; set; }

        public string Data { get; set; }
    }
}
