// Stand-in for the ZKTeco zkemkeeper SDK (a Windows COM library that no registry serves) and for
// the clock it talks to over the network. It holds only the members that TemplateBackup calls.
//
// The clock is the text file "<address>_<port>.txt" in the folder named by the environment
// variable ZKEM_CLOCKS (the current folder when it is unset). Its first line is the clock's kind
// ("TFT" for a clock with a colour screen), then one record a line:
//   User|pin|name|password|privilege|enabled
//   Finger|pin|index|template
//   Face|pin|index|template
// Connect_Net reads the file, the calls work on its records, Disconnect writes them back.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace zkemkeeper
{
    public interface IZKEM
    {
        bool IsTFTMachine(int machineNumber);
        bool ClearData(int machineNumber, int dataFlag);
        bool SSR_SetUserInfo(int machineNumber, string pin, string name, string password, int privilege, bool enabled);
        bool SetUserTmpExStr(int machineNumber, string pin, int fingerIndex, int flag, string template);
        bool SetUserFaceStr(int machineNumber, string pin, int faceIndex, string template, int length);
        bool ReadAllUserID(int machineNumber);
        bool SSR_GetAllUserInfo(int machineNumber, out string pin, out string name, out string password, out int privilege, out bool enabled);
        bool ReadAllTemplate(int machineNumber);
        bool SSR_GetUserTmpStr(int machineNumber, string pin, int fingerIndex, out string template, out int length);
        bool GetUserFaceStr(int machineNumber, string pin, int faceIndex, ref string template, ref int length);
        void Disconnect();
    }

    public class CZKEM : IZKEM
    {
        const int UserInformation = 5;

        readonly List<string[]> records = new List<string[]>();
        string path;
        string kind;
        Queue<string[]> usersToRead = new Queue<string[]>();

        public bool Connect_Net(string address, int port)
        {
            this.path = Path.Combine(Environment.GetEnvironmentVariable("ZKEM_CLOCKS") ?? "", address + "_" + port + ".txt");
            if (!File.Exists(this.path))
                return false;

            var lines = File.ReadAllLines(this.path).Select(line => line.Trim()).Where(line => line.Length > 0).ToList();
            this.kind = lines.FirstOrDefault();
            this.records.Clear();
            this.records.AddRange(lines.Skip(1).Select(line => line.Split('|')));
            return true;
        }

        public bool IsTFTMachine(int machineNumber)
        {
            return this.kind == "TFT";
        }

        /// <summary>
        /// Only flag 5 is handled here: it drops every record, templates included, and any other
        /// flag returns false with nothing changed. The SDK also clears other kinds of data for its
        /// other flags.
        /// </summary>
        public bool ClearData(int machineNumber, int dataFlag)
        {
            if (dataFlag != UserInformation)
                return false;

            this.records.Clear();
            return true;
        }

        public bool SSR_SetUserInfo(int machineNumber, string pin, string name, string password, int privilege, bool enabled)
        {
            return Put(2, "User", pin, name, password, privilege.ToString(), enabled.ToString());
        }

        public bool SetUserTmpExStr(int machineNumber, string pin, int fingerIndex, int flag, string template)
        {
            return Put(3, "Finger", pin, fingerIndex.ToString(), template);
        }

        public bool SetUserFaceStr(int machineNumber, string pin, int faceIndex, string template, int length)
        {
            return Put(3, "Face", pin, faceIndex.ToString(), template);
        }

        public bool ReadAllUserID(int machineNumber)
        {
            this.usersToRead = new Queue<string[]>(this.records.Where(record => record[0] == "User"));
            return true;
        }

        public bool SSR_GetAllUserInfo(int machineNumber, out string pin, out string name, out string password, out int privilege, out bool enabled)
        {
            pin = name = password = null;
            privilege = 0;
            enabled = false;
            if (this.usersToRead.Count == 0)
                return false;

            var user = this.usersToRead.Dequeue();
            pin = user[1];
            name = user[2];
            password = user[3];
            int.TryParse(user[4], out privilege);
            bool.TryParse(user[5], out enabled);
            return true;
        }

        /// <summary>
        /// Does nothing here and returns true. The SDK instead loads the clock's templates into
        /// memory for the later template reads, while this stub's reads look straight into the
        /// records.
        /// </summary>
        public bool ReadAllTemplate(int machineNumber)
        {
            return true;
        }

        public bool SSR_GetUserTmpStr(int machineNumber, string pin, int fingerIndex, out string template, out int length)
        {
            return Get(out template, out length, "Finger", pin, fingerIndex.ToString());
        }

        public bool GetUserFaceStr(int machineNumber, string pin, int faceIndex, ref string template, ref int length)
        {
            return Get(out template, out length, "Face", pin, faceIndex.ToString());
        }

        public void Disconnect()
        {
            File.WriteAllLines(this.path, new[] { this.kind }.Concat(this.records.Select(record => string.Join("|", record))));
        }

        int Find(params string[] key)
        {
            return this.records.FindIndex(record => record.Length > key.Length && record.Take(key.Length).SequenceEqual(key));
        }

        bool Put(int keyLength, params string[] record)
        {
            int at = Find(record.Take(keyLength).ToArray());
            if (at < 0)
                this.records.Add(record);
            else
                this.records[at] = record;
            return true;
        }

        bool Get(out string template, out int length, params string[] key)
        {
            int at = Find(key);
            template = at < 0 ? null : this.records[at][3];
            length = at < 0 ? 0 : template.Length;
            return at >= 0;
        }
    }
}
