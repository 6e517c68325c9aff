/*
 * Wraps an in-process RecorderServer for the tests. It serves a data folder that defaults to
 * SampleData beside the test binaries, on a given port or a free loopback one, and exposes that
 * port. Dispose disposes the server.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;

namespace BulkExport.Tests
{
    /// <summary>
    /// Starts the stand-in recorder in-process on a free loopback port, serving a data folder.
    /// </summary>
    public sealed class RecorderStandIn : IDisposable
    {
        private readonly RecorderServer.RecorderServer m_server;

        public RecorderStandIn(string dataFolder = null, int port = 0)
        {
            // A port of 0 means FreePort picks one; RecorderOnDefaultPort passes 80 instead.
            Port = port != 0 ? port : FreePort();
            m_server = new RecorderServer.RecorderServer(dataFolder ?? SampleData);
            m_server.Start(Port);
        }

        public static string SampleData
        {
            get { return Path.Combine(AppContext.BaseDirectory, "SampleData"); }
        }

        public int Port { get; private set; }

        /// <summary>
        /// Binds port 0 so the system picks a free loopback port, reads it and stops. The port is
        /// free again by the time a caller uses it.
        /// </summary>
        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public void Dispose()
        {
            m_server.Dispose();
        }
    }
}
