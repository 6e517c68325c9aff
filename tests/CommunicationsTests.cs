/*
 * Checks CCommunications against RecorderStandIn and a bare HttpListener. Request sends the query
 * and returns the type and data of the first chunk. ReadChunk returns the following chunks, and
 * 100 with null data marks the end. An unreachable server raises WebException unless the
 * application is marked as closing. A 403 answer yields 100 and clears the authenticated state.
 */
using System;
using System.Net;
using System.Text;
using ReplayClasses;
using Xunit;

namespace BulkExport.Tests
{
    public class CommunicationsTests
    {
        [Fact]
        public void ChunksComeBackInOrderThenUndefined()
        {
            using (var recorder = new RecorderStandIn())
            {
                var communications = new CCommunications("Bulk Export App");
                // RecorderStandIn picked a free port, so the client must be pointed at it before
                // any request.
                communications.SetPort(recorder.Port);
                byte[] data;
                Assert.Equal(19u, communications.Request(out data, "127.0.0.1", "quantify", "?id=bulkexport&action=login&username=alice&password=x"));
                Assert.Equal("1.0.0.0", Encoding.ASCII.GetString(data));
                Assert.Equal(24u, communications.ReadChunk(out data));
                Assert.Equal(26u, communications.ReadChunk(out data));
                Assert.Equal(7u, communications.ReadChunk(out data));
                // Chunk 14 carries the 23-byte session id that SignedIn reads.
                Assert.Equal(14u, communications.ReadChunk(out data));
                Assert.Equal(23, data.Length);
                // After the last chunk, ReadChunk returns 100 and null data rather than throwing.
                Assert.Equal(100u, communications.ReadChunk(out data));
                Assert.Null(data);
                Assert.True(communications.IsAuthenticated());
                // The socket is tidied before the next Request is sent.
                communications.TidySocket();

                Assert.Equal(6u, communications.Request(out data, "127.0.0.1", "quantify", "?id=bulkexport&action=getsessionlistavailable&SessionID=unknown"));
                // An unknown page returns 100 straight away, and the earlier login still counts as
                // authenticated.
                Assert.Equal(100u, communications.Request(out data, "127.0.0.1", "other", ""));
                Assert.True(communications.IsAuthenticated());
            }
        }

        [Fact]
        public void UnreachableServerThrowsAndClosingSendsNothing()
        {
            var communications = new CCommunications("Bulk Export App");
            // FreePort released its port, so nothing listens there and the connection fails.
            communications.SetPort(RecorderStandIn.FreePort());
            byte[] data;
            Assert.Throws<WebException>(() => communications.Request(out data, "127.0.0.1", "quantify", "?id=bulkexport&action=logout"));

            communications.IsApplicationClosing(true);
            // Once the closing flag is set, the same request returns 100 and null data instead of
            // throwing.
            Assert.Equal(100u, communications.Request(out data, "127.0.0.1", "quantify", "?id=bulkexport&action=logout"));
            Assert.Null(data);
        }

        [Fact]
        public void RefusedAuthenticationIsReported()
        {
            int port = RecorderStandIn.FreePort();
            using (var listener = new HttpListener())
            {
                listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
                listener.Start();
                // Answers a single request with status 403 and then closes the response.
                listener.BeginGetContext(result =>
                {
                    var context = listener.EndGetContext(result);
                    context.Response.StatusCode = 403;
                    context.Response.Close();
                }, null);

                var communications = new CCommunications("Bulk Export App");
                communications.SetPort(port);
                byte[] data;
                // The 403 is not thrown; Request returns 100 and the client reports it is not
                // authenticated.
                Assert.Equal(100u, communications.Request(out data, "127.0.0.1", "quantify", "?id=bulkexport&action=login"));
                Assert.False(communications.IsAuthenticated());
            }
        }
    }
}
