/*
 * Exports calls to WAV and text and checks the output. Helpers build call records, call files with
 * a version header, and a workspace folder with details and licence settings. SignedIn logs in to
 * the RecorderStandIn that the class fixture runs on port 80 and returns a WorkspaceCall. Export
 * then drives CCallContainer.StartExport, polls until it finishes, and reads channels, rate and
 * samples from the WAV header. The cases cover workspace calls, CTI calls exported per audio call,
 * calls that are not available, the maximum call length, and records split across AddData calls.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using ReplayClasses;
using Xunit;

namespace BulkExport.Tests
{
    /// <summary>
    /// WorkspaceCall asks the recorder on its default port (80), so the stand-in listens there.
    /// </summary>
    public sealed class RecorderOnDefaultPort : IDisposable
    {
        /// <summary>
        /// Passing null serves SampleData; xUnit creates this fixture once for the class and
        /// disposes it after the last test.
        /// </summary>
        public readonly RecorderStandIn Recorder = new RecorderStandIn(null, 80);

        public void Dispose()
        {
            Recorder.Dispose();
        }
    }

    /// <summary>
    /// No test touches the fixture directly, but it keeps a recorder listening on port 80 while
    /// WorkspaceCall and SignedIn run.
    /// </summary>
    public class CallExportTests : IClassFixture<RecorderOnDefaultPort>
    {
        static readonly CultureInfo EnGb = CultureInfo.GetCultureInfo("en-GB");

        /// <summary>
        /// Layout: 4-byte audio call id, party byte, type byte, 2-byte payload length, then the
        /// payload, with BitConverter's machine byte order. Record(7, 0, 2, three bytes) gives
        /// 4+1+1+2+3 = 11 bytes.
        /// </summary>
        internal static byte[] Record(uint audioCallId, byte party, byte type, params byte[] payload)
        {
            return BitConverter.GetBytes(audioCallId).Concat(new[] { party, type }).Concat(BitConverter.GetBytes((ushort)payload.Length)).Concat(payload).ToArray();
        }

        /// <summary>
        /// Only the version, maximum call length and duration modifier vary between tests; every
        /// other constructor argument stays fixed, including WAV output and the en-GB culture.
        /// </summary>
        internal static CCallContainer Container(ushort version, uint maximumCallLength = 0, int durationModifierPercent = 0)
        {
            return new CCallContainer(version, false, true, false, false, 100d, 100d, false, false, false, maximumCallLength, 100f, 100d,
                false, false, false, null, 0, "WAV", "127.0.0.1", 1, EnGb, null, true, durationModifierPercent);
        }

        /// <summary>
        /// Exports and reads the WAV back: its channels, sample rate and samples.
        /// </summary>
        internal static Tuple<int, int, short[]> Export(CCallContainer container, CCallContainer.sCallDetails[] details, CallDataBuffer buffer, out string file)
        {
            // The export writes file + ".wav" and, when details are given, file + ".txt"; a new
            // GUID per call keeps runs apart.
            file = Path.Combine(Path.GetTempPath(), "export-" + Guid.NewGuid().ToString("N"));
            Assert.True(container.StartExport(file, true, true, ref details, buffer, true));
            // Status 1 means the export is still running; it is polled every 10 ms, and 2 is
            // asserted once it stops.
            while (container.GetExportStatus() == 1)
            {
                Thread.Sleep(10);
            }
            Assert.Equal(2u, container.GetExportStatus());
            byte[] wav = File.ReadAllBytes(file + ".wav");
            Assert.Equal("RIFF", Encoding.ASCII.GetString(wav, 0, 4));
            // Reads the fixed 44-byte header: the data byte count sits at offset 40, channels at
            // 22 and the rate at 24. Halving the byte count gives the number of 16-bit samples
            // that start at offset 44.
            var samples = new short[BitConverter.ToInt32(wav, 40) / 2];
            Buffer.BlockCopy(wav, 44, samples, 0, samples.Length * 2);
            return Tuple.Create((int)BitConverter.ToUInt16(wav, 22), BitConverter.ToInt32(wav, 24), samples);
        }

        /// <summary>
        /// Builds a workspace whose CallDetails lines are tab-separated call id, field id, name and
        /// value. Field 40 is written so that its removal can be checked, and ExtraInfo sets export
        /// as licensed.
        /// </summary>
        static string Workspace(params Tuple<string, byte[]>[] calls)
        {
            string name = "ws-" + Guid.NewGuid().ToString("N");
            var manager = new WorkspaceManager.FileManager();
            manager.ConstructWorkspace(name, "1", "7", false);
            Directory.CreateDirectory(manager.CallsFolder);
            File.WriteAllLines(Path.Combine(manager.CallsFolder, "ExtraInfo.txt"), new[] { "MaxCallLength=0", "CallAuthLicensed=0", "CallExportLicensed=1" });
            File.WriteAllLines(Path.Combine(manager.CallsFolder, "CallDetails.txt"), new[]
            {
                "2001\t1\tStart Date Time\t2026121409000000", "2001\t2\tEnd Date Time\t2026121409010000",
                "2001\t3\tDuration\t00:01:00", "2001\t40\tNotes\thidden", "2001\t24\tChannel Name\tReception"
            });
            foreach (var call in calls)
            {
                File.WriteAllBytes(manager.CallsFolder + "\\" + call.Item1, call.Item2);
            }
            return name;
        }

        /// <summary>
        /// A call file is a 2-byte version followed by its records back to back.
        /// </summary>
        static byte[] CallFile(ushort version, params byte[][] records)
        {
            return BitConverter.GetBytes(version).Concat(records.SelectMany(r => r)).ToArray();
        }

        /// <summary>
        /// Logs in through CCommunications on its default port and reads chunks until type 14,
        /// whose data, with trailing nulls trimmed, is the session id. With validSession false, the
        /// id "unknown" is used without logging in.
        /// </summary>
        static WorkspaceCall SignedIn(string workspace, bool validSession = true)
        {
            string session = "unknown";
            if (validSession)
            {
                var communications = new CCommunications("Bulk Export App");
                byte[] data;
                uint chunk = communications.Request(out data, "127.0.0.1", "quantify", "?id=bulkexport&action=login&username=alice&password=x");
                while (chunk != 14)
                {
                    chunk = communications.ReadChunk(out data);
                }
                session = Encoding.ASCII.GetString(data).TrimEnd('\0');
                communications.TidySocket();
            }
            return new WorkspaceCall("1", "7", workspace, "127.0.0.1", "WAV", session, null, EnGb, null, 0);
        }

        [Fact]
        public void WorkspaceCallExportsItsAudioAndDetails()
        {
            // Party 0 and party 1 each get one type 2 record of four bytes under call 2001, and
            // the export produces two channels.
            string workspace = Workspace(Tuple.Create("2001", CallFile(1,
                Record(2001, 0, 2, 0x00, 0x80, 0xFF, 0x7F), Record(2001, 1, 2, 0x80, 0x00, 0x7F, 0xFF))));
            WorkspaceCall call = SignedIn(workspace);
            CCallContainer container = null;
            Assert.True(call.GetWorkspaceCall("2001", ref container));

            CCallContainer.sCallDetails[] details = null;
            Assert.True(call.GetCallDetails("2001", ref details));
            Assert.DoesNotContain(details, d => d.iFieldID == 40);
            // Five detail lines were written; dropping field 40 leaves four.
            Assert.Equal(4, details.Length);

            string file;
            var wav = Export(container, details, null, out file);
            Assert.Equal(2, wav.Item1);
            Assert.Equal(8000, wav.Item2);
            // Two channels give eight samples here; the whole array is compared, including the
            // trailing zeros.
            Assert.Equal(new short[] { -32124, 32124, 32124, -32124, 0, 0, 0, 0 }, wav.Item3);
            // Each line is the field name, a colon and the value, with start and end times
            // reformatted through the en-GB culture.
            Assert.Equal(new[] { "Start Date Time: 14 Dec 2026 09:00:00", "End Date Time: 14 Dec 2026 09:01:00", "Duration: 00:01:00", "Channel Name: Reception" },
                File.ReadAllLines(file + ".txt"));
        }

        [Fact]
        public void CtiCallExportsOneAudioCallAtATime()
        {
            byte[] rtp = Convert.FromHexString("800000010000000000000001" + "0080");
            // Call 2002 holds two type 2 records for audio call 2003 and one type 1 record
            // carrying the RTP bytes for 2004; the list follows first appearance.
            string workspace = Workspace(Tuple.Create("2002", CallFile(1,
                Record(2003, 0, 2, 0x00), Record(2004, 0, 1, rtp), Record(2003, 0, 2, 0x80))));
            CCallContainer container = null;
            Assert.True(SignedIn(workspace).GetWorkspaceCall("2002", ref container));
            Assert.Equal(new uint[] { 2003, 2004 }, container.CTIAudioCallsList.Select(b => b.CallID));

            string file;
            // Passing one CTIAudioCallsList entry as the buffer exports only that audio call;
            // exporting 2004 before 2003 shows each entry exports on its own.
            Assert.Equal(new short[] { -32124, 32124 }, Export(container, null, container.CTIAudioCallsList[1], out file).Item3);
            Assert.Equal(new short[] { -32124, 32124 }, Export(container, null, container.CTIAudioCallsList[0], out file).Item3);
        }

        [Fact]
        public void UnreadableOrUnfinishedWorkspaceCallsAreNotAvailable()
        {
            // Call 2005 has version 0, call 2006 is stored only as "2006_", and there is no file
            // for 2007.
            string workspace = Workspace(Tuple.Create("2005", CallFile(0, Record(2005, 0, 2, 0x00))), Tuple.Create("2006_", CallFile(1, Record(2006, 0, 2, 0x00))));
            CCallContainer container = null;
            Assert.False(SignedIn(workspace).GetWorkspaceCall("2005", ref container));
            // A refused call leaves the ref container null.
            Assert.Null(container);
            // Both of the following requests use the "unknown" session and return false.
            Assert.False(SignedIn(workspace, false).GetWorkspaceCall("2006", ref container));
            Assert.False(SignedIn(workspace, false).GetWorkspaceCall("2007", ref container));
        }

        [Fact]
        public void ContainerCutsAtMaximumCallLengthAndRefusesOtherVersions()
        {
            // The maximum call length is 1. Nine records of 1000 bytes add 9000 bytes, and each
            // AddData returns 0 for accepted data.
            CCallContainer container = Container(1, 1);
            byte[] payload = Enumerable.Repeat((byte)0x80, 1000).ToArray();
            for (int i = 0; i < 9; i++)
            {
                Assert.Equal(0, container.AddData(Record(1, 0, 2, payload)));
            }
            var noDetails = new CCallContainer.sCallDetails[0];
            // StartExport returns false while the call has not been marked complete.
            Assert.False(container.StartExport("unused", true, true, ref noDetails, null, true));
            container.SetCallComplete();
            string file;
            // Of the 9000 bytes added, only 8000 samples come out once the call is complete.
            Assert.Equal(8000, Export(container, null, null, out file).Item3.Length);

            // A version 2 container answers AddData with a non-zero result.
            Assert.NotEqual(0, Container(2).AddData(Record(1, 0, 2, 0x00)));
        }

        [Fact]
        public void RecordSplitAcrossBlocksDecodesWhole()
        {
            CCallContainer container = Container(1, 0, 100);
            byte[] record = Record(7, 0, 2, 0x00, 0x80, 0xFF);
            // The first 5 bytes hold only the call id and party, so the container must keep this
            // partial record until the rest arrives.
            Assert.Equal(0, container.AddData(record.Take(5).ToArray()));
            Assert.Equal(0, container.AddData(record.Skip(5).ToArray()));
            container.SetCallComplete();
            string file;
            var wav = Export(container, null, null, out file);
            // Three payload bytes decode to three samples, as if the record had arrived whole.
            Assert.Equal(new short[] { -32124, 32124, 0 }, wav.Item3);
            // With a duration modifier of 100, the header shows 4000 Hz.
            Assert.Equal(4000, wav.Item2);
        }
    }
}
