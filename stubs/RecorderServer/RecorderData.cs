// Stand-in for the call recorder's database: reads the stand-in's plain data folder.
// settings.txt holds "key=value" lines; user and package lines repeat, their fields split by '|':
//   user=<name>|<export permission>|<user id>|<hidden field ids, comma separated>
//   package=<id>|<user>|<name>|<type>|<workspace name, empty for none>|<high precision>|<call>_<recorder id>,...
// calldetails.txt holds "call id<TAB>field id<TAB>field name<TAB>field data" lines; calls/<call id>
// holds a uint16 version then the call data records.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace RecorderServer
{
    public class RecorderData
    {
        public class User
        {
            public string Name;
            public uint ExportPermission;
            public int UserId;
            public List<uint> HiddenFieldIds = new List<uint>();
        }

        public class Package
        {
            public int Id;
            public string User;
            public string Name;
            public string Type;
            public string Workspace;
            public int HighPrecision;
            public List<string> Calls;
        }

        public readonly Dictionary<string, string> Settings = new Dictionary<string, string>();
        public readonly Dictionary<string, User> Users = new Dictionary<string, User>(StringComparer.OrdinalIgnoreCase);
        public readonly List<Package> Packages = new List<Package>();
        public readonly string Folder;

        public RecorderData(string folder)
        {
            Folder = folder;
            foreach (string line in File.ReadAllLines(Path.Combine(folder, "settings.txt")))
            {
                int equals = line.IndexOf('=');
                if (line.StartsWith("#") || equals < 0)
                {
                    continue;
                }
                string key = line.Substring(0, equals).Trim();
                string[] fields = line.Substring(equals + 1).Split('|');
                if (key == "user")
                {
                    Users[fields[0]] = new User
                    {
                        Name = fields[0],
                        ExportPermission = uint.Parse(fields[1]),
                        UserId = int.Parse(fields[2]),
                        HiddenFieldIds = fields[3].Split(',', StringSplitOptions.RemoveEmptyEntries).Select(uint.Parse).ToList()
                    };
                }
                else if (key == "package")
                {
                    Packages.Add(new Package
                    {
                        Id = int.Parse(fields[0]),
                        User = fields[1],
                        Name = fields[2],
                        Type = fields[3],
                        Workspace = fields[4],
                        HighPrecision = int.Parse(fields[5]),
                        Calls = fields[6].Split(',', StringSplitOptions.RemoveEmptyEntries).ToList()
                    });
                }
                else
                {
                    Settings[key] = line.Substring(equals + 1);
                }
            }
        }

        public string Setting(string key)
        {
            string value;
            return Settings.TryGetValue(key, out value) ? value : "";
        }

        public uint NumericSetting(string key)
        {
            uint value;
            return uint.TryParse(Setting(key), out value) ? value : 0;
        }

        /// <summary>
        /// The call's file (version and records), or null when the recorder does not hold it.
        /// </summary>
        public byte[] ReadCall(string callId)
        {
            string file = Path.Combine(Folder, "calls", callId);
            return callId.All(char.IsDigit) && File.Exists(file) ? File.ReadAllBytes(file) : null;
        }

        /// <summary>
        /// The call's detail fields in file order: field id, name and data.
        /// </summary>
        public List<Tuple<int, string, string>> ReadCallDetails(string callId)
        {
            return File.ReadAllLines(Path.Combine(Folder, "calldetails.txt"))
                .Select(line => line.Split('\t'))
                .Where(fields => fields.Length == 4 && fields[0] == callId)
                .Select(fields => Tuple.Create(int.Parse(fields[1]), fields[2], fields[3]))
                .ToList();
        }
    }
}
