// Stand-in for the call recorder's "quantify" HTTP service, which cannot be had here. It answers
// the requests Bulk Export sends from a plain data folder (see RecorderData), keeping sessions and
// package states in memory. Sign-in is a stand-in too: the password arrives encrypted with a key
// the stand-in cannot read, so any non-empty password of a listed user is taken.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;

namespace RecorderServer
{
    public sealed class RecorderServer : IDisposable
    {
        private const uint CHUNK_ID_CALLSTATUS = 1;
        private const uint CHUNK_ID_CALLDATA = 2;
        private const uint CHUNK_ID_LOGINEXPIRED = 6;
        private const uint CHUNK_ID_CALLEXPORT = 7;
        private const uint CHUNK_ID_CALLDETAILS = 8;
        private const uint CHUNK_ID_MAXCALLLENGTH = 9;
        private const uint CHUNK_ID_LOGIN_SESSION_ID = 14;
        private const uint CHUNK_ID_AVAILABLE_LIST = 15;
        private const uint CHUNK_ID_LOGIN_INVALID = 16;
        private const uint CHUNK_ID_NO_LISTS_AVAILABLE = 17;
        private const uint CHUNK_ID_CALLAUTHENTICATION_LICENSED = 18;
        private const uint CHUNK_ID_BULKEXPORT_VERSION = 19;
        private const uint CHUNK_ID_WORKSPACE_STATUS = 22;
        private const uint CHUNK_ID_LANGUAGE_ID = 24;
        private const uint CHUNK_ID_PARTIAL_BRANDED_SYSTEM = 26;
        private const uint CHUNK_ID_QUANTIFY_DIRECTORY = 29;
        private const uint CHUNK_ID_HIDDEN_DB_FIELD_IDS = 32;
        private const uint CHUNK_ID_GET_RECORDER_DETAILS = 36;
        private const uint CHUNK_ID_AUDIO_DURATION_MODIFIER_PERCENT = 37;
        private const ushort RS_IN_PROGRESS = 0;
        private const ushort RS_REPLAY_COMPLETE = 1;
        private const ushort RS_CALL_NOT_AVAILABLE = 2;
        private const int PACKAGE_COMPLETE = 3;
        private const int SIZE_SESSION_ID = 23;
        private const int MAX_CALLDATA_CHUNK = 32768;

        private readonly RecorderData m_data;
        private readonly HttpListener m_listener = new HttpListener();
        private readonly Dictionary<string, RecorderData.User> m_sessions = new Dictionary<string, RecorderData.User>();
        private readonly HashSet<int> m_completedPackages = new HashSet<int>();
        private readonly object m_lock = new object();

        public RecorderServer(string dataFolder)
        {
            m_data = new RecorderData(dataFolder);
        }

        public void Start(int port)
        {
            m_listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            m_listener.Start();
            Task.Run(Listen);
        }

        public void Dispose()
        {
            m_listener.Close();
        }

        private async Task Listen()
        {
            while (m_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await m_listener.GetContextAsync();
                }
                catch (Exception)
                {
                    return;
                }
                _ = Task.Run(() => Answer(context));
            }
        }

        private void Answer(HttpListenerContext context)
        {
            var reply = new MemoryStream();
            try
            {
                if (context.Request.Url.AbsolutePath.TrimEnd('/') != "/quantify")
                {
                    context.Response.StatusCode = 404;
                }
                else
                {
                    lock (m_lock)
                    {
                        Dispatch(context.Request.QueryString, reply);
                    }
                }
                context.Response.ContentLength64 = reply.Length;
                context.Response.OutputStream.Write(reply.GetBuffer(), 0, (int)reply.Length);
                context.Response.Close();
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("Stand-in recorder: " + e.Message);
                context.Response.Abort();
            }
        }

        private void Dispatch(System.Collections.Specialized.NameValueCollection query, Stream reply)
        {
            string id = query["id"];
            string action = query["action"];
            if (id == "bulkexport" && action == "login")
            {
                Login(query["username"], query["password"], reply);
                return;
            }

            RecorderData.User user;
            if (!m_sessions.TryGetValue(query["SessionID"] ?? "", out user))
            {
                WriteChunk(reply, CHUNK_ID_LOGINEXPIRED, new byte[0]);
                return;
            }

            switch (id + "/" + action)
            {
                case "bulkexport/logout":
                    m_sessions.Remove(query["SessionID"]);
                    break;
                case "bulkexport/getsessionlistavailable":
                    WritePackageList(user, reply);
                    break;
                case "bulkexport/sessionstatus":
                    if (query["status"] == PACKAGE_COMPLETE.ToString())
                    {
                        m_completedPackages.Add(int.Parse(query["exportsessionid"]));
                    }
                    break;
                case "bulkexport/currentexportcall":
                    break;
                case "audiodata/getaudiodurationmodifier":
                    WriteChunk(reply, CHUNK_ID_AUDIO_DURATION_MODIFIER_PERCENT, BitConverter.GetBytes(int.Parse("0" + m_data.Setting("durationmodifier"))));
                    break;
                case "audiodata/getquantifydirectory":
                    WriteChunk(reply, CHUNK_ID_QUANTIFY_DIRECTORY, Encoding.UTF8.GetBytes(m_data.Setting("quantifydirectory")));
                    break;
                case "audiodata/getrecorderdetails":
                    WriteChunk(reply, CHUNK_ID_GET_RECORDER_DETAILS, Encoding.UTF8.GetBytes(m_data.Setting("recorderdetails")));
                    break;
                case "audiodata/getcalldataexport":
                    WriteCallData(user, query["itemid"], reply);
                    break;
                case "audiodata/getcalldetails":
                    WriteCallDetails(query["itemid"], reply);
                    break;
                case "workspace/status":
                    WriteChunk(reply, CHUNK_ID_WORKSPACE_STATUS, BitConverter.GetBytes(IsWorkspaceBusy(user, query["Workspace"]) ? 1 : 0));
                    break;
                case "workspace/gethiddendbfieldids":
                    WriteChunk(reply, CHUNK_ID_HIDDEN_DB_FIELD_IDS, Concat(new[] { BitConverter.GetBytes((uint)user.HiddenFieldIds.Count) }.Concat(user.HiddenFieldIds.Select(BitConverter.GetBytes))));
                    break;
            }
        }

        private void Login(string username, string password, Stream reply)
        {
            RecorderData.User user;
            if (string.IsNullOrEmpty(password) || !m_data.Users.TryGetValue(username ?? "", out user))
            {
                WriteChunk(reply, CHUNK_ID_LOGIN_INVALID, new byte[0]);
                return;
            }
            string sessionId = Guid.NewGuid().ToString("N").Substring(0, SIZE_SESSION_ID - 1);
            m_sessions[sessionId] = user;
            WriteChunk(reply, CHUNK_ID_BULKEXPORT_VERSION, Encoding.ASCII.GetBytes(m_data.Setting("version")));
            WriteChunk(reply, CHUNK_ID_LANGUAGE_ID, Encoding.ASCII.GetBytes(m_data.Setting("language")));
            WriteChunk(reply, CHUNK_ID_PARTIAL_BRANDED_SYSTEM, BitConverter.GetBytes(m_data.NumericSetting("branding")));
            WriteChunk(reply, CHUNK_ID_CALLEXPORT, BitConverter.GetBytes(user.ExportPermission));
            WriteChunk(reply, CHUNK_ID_LOGIN_SESSION_ID, Encoding.ASCII.GetBytes(sessionId + "\0"));
        }

        /// <summary>
        /// The user's first pending package, in the layout the program's package list request reads.
        /// </summary>
        private void WritePackageList(RecorderData.User user, Stream reply)
        {
            RecorderData.Package package = m_data.Packages.FirstOrDefault(p => string.Equals(p.User, user.Name, StringComparison.OrdinalIgnoreCase) && !m_completedPackages.Contains(p.Id));
            if (package == null)
            {
                WriteChunk(reply, CHUNK_ID_NO_LISTS_AVAILABLE, new byte[0]);
                return;
            }
            var parts = new List<byte[]>
            {
                BitConverter.GetBytes(package.Workspace != "" ? 1 : 0),
                BitConverter.GetBytes((int)m_data.NumericSetting("databaseid")),
                BitConverter.GetBytes(package.Id),
                BitConverter.GetBytes(package.Calls.Count)
            };
            parts.AddRange(package.Calls.Select(LengthPrefixed));
            parts.Add(LengthPrefixed(package.Name));
            parts.Add(LengthPrefixed(package.Type));
            parts.Add(LengthPrefixed(package.Workspace));
            parts.Add(BitConverter.GetBytes((int)m_data.NumericSetting("recorderid")));
            parts.Add(BitConverter.GetBytes(user.UserId));
            parts.Add(BitConverter.GetBytes(package.HighPrecision));
            WriteChunk(reply, CHUNK_ID_AVAILABLE_LIST, Concat(parts));
        }

        private void WriteCallData(RecorderData.User user, string callId, Stream reply)
        {
            byte[] call = m_data.ReadCall(callId ?? "");
            WriteChunk(reply, CHUNK_ID_CALLEXPORT, BitConverter.GetBytes(user.ExportPermission));
            WriteChunk(reply, CHUNK_ID_MAXCALLLENGTH, BitConverter.GetBytes(m_data.NumericSetting("maxcalllength")));
            WriteChunk(reply, CHUNK_ID_CALLAUTHENTICATION_LICENSED, BitConverter.GetBytes(m_data.NumericSetting("callauthlicensed")));
            if (call == null || call.Length < 2)
            {
                WriteChunk(reply, CHUNK_ID_CALLSTATUS, CallStatus(RS_CALL_NOT_AVAILABLE, 0));
                return;
            }
            ushort version = BitConverter.ToUInt16(call, 0);
            WriteChunk(reply, CHUNK_ID_CALLSTATUS, CallStatus(RS_IN_PROGRESS, version));
            for (int offset = 2; offset < call.Length; offset += MAX_CALLDATA_CHUNK)
            {
                WriteChunk(reply, CHUNK_ID_CALLDATA, call.Skip(offset).Take(MAX_CALLDATA_CHUNK).ToArray());
            }
            WriteChunk(reply, CHUNK_ID_CALLSTATUS, CallStatus(RS_REPLAY_COMPLETE, version));
        }

        private void WriteCallDetails(string callId, Stream reply)
        {
            var fields = m_data.ReadCallDetails(callId ?? "");
            var parts = new List<byte[]>
            {
                BitConverter.GetBytes((uint)(fields.Count > 0 ? RS_REPLAY_COMPLETE : RS_CALL_NOT_AVAILABLE)),
                BitConverter.GetBytes((uint)fields.Count)
            };
            foreach (var field in fields)
            {
                parts.Add(BitConverter.GetBytes(field.Item1));
                parts.Add(LengthPrefixed(field.Item2, Encoding.UTF8));
                parts.Add(LengthPrefixed(field.Item3, Encoding.UTF8));
            }
            WriteChunk(reply, CHUNK_ID_CALLDETAILS, Concat(parts));
        }

        /// <summary>
        /// Busy while a call file of the workspace still ends in '_' (the recorder still writes it).
        /// </summary>
        private bool IsWorkspaceBusy(RecorderData.User user, string workspace)
        {
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Quantify", "Workspaces",
                m_data.NumericSetting("recorderid").ToString(), user.UserId.ToString(), workspace ?? "");
            // Call files are named folder + "\\" + call id: a file of the folder on Windows, a file
            // beside it with a backslash in its name elsewhere.
            string parent = Path.GetDirectoryName(folder);
            return Directory.Exists(parent) && Directory.EnumerateFiles(parent, "*", SearchOption.AllDirectories)
                .Any(f => (f.StartsWith(folder + "\\") || f.StartsWith(folder + Path.DirectorySeparatorChar)) && f.EndsWith("_"));
        }

        private static byte[] CallStatus(ushort status, ushort version)
        {
            return Concat(new[] { BitConverter.GetBytes(status), BitConverter.GetBytes(version) });
        }

        private static byte[] LengthPrefixed(string text)
        {
            return LengthPrefixed(text, Encoding.ASCII);
        }

        private static byte[] LengthPrefixed(string text, Encoding encoding)
        {
            byte[] bytes = encoding.GetBytes(text);
            return Concat(new[] { BitConverter.GetBytes(bytes.Length), bytes });
        }

        private static byte[] Concat(IEnumerable<byte[]> parts)
        {
            return parts.SelectMany(p => p).ToArray();
        }

        private static void WriteChunk(Stream reply, uint chunkId, byte[] data)
        {
            reply.Write(BitConverter.GetBytes(chunkId), 0, 4);
            reply.Write(BitConverter.GetBytes((uint)data.Length), 0, 4);
            reply.Write(data, 0, data.Length);
        }
    }
}
