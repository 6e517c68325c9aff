using System;
using System.IO;
using System.Net;

namespace ReplayClasses
{
    /// <summary>
    /// Talks to the recorder's HTTP service. A reply body is a run of chunks, each a uint32 chunk
    /// ID, a uint32 length and that many bytes, little endian: Request returns the first chunk and
    /// ReadChunk each next one, until CHUNK_ID_UNDEFINED at the end of the body.
    /// </summary>
    public class CCommunications
    {
        private const uint CHUNK_ID_UNDEFINED = 100;

        private readonly string m_strApplicationName;
        private int m_iPort;
        private bool m_bAuthenticated;
        private bool m_bApplicationClosing;
        private HttpWebResponse m_Response;
        private Stream m_ResponseStream;

        public CCommunications(string strApplicationName)
        {
            m_strApplicationName = strApplicationName;
            m_iPort = DefaultPort;
            m_bAuthenticated = true;
        }

        public int DefaultPort
        {
            get { return 80; }
        }

        public int SSLPort
        {
            get { return 443; }
        }

        public bool UsingSSL { get; set; }

        public void SetPort(int iPort)
        {
            m_iPort = iPort;
        }

        /// <summary>
        /// False only when the last request was refused authentication (HTTP 401 or 403, or a
        /// rejected server certificate).
        /// </summary>
        public bool IsAuthenticated()
        {
            return m_bAuthenticated;
        }

        /// <summary>
        /// Once closing, no request goes out and no chunk is read.
        /// </summary>
        public void IsApplicationClosing(bool bClosing)
        {
            m_bApplicationClosing = bClosing;
        }

        /// <summary>
        /// Sends GET http[s]://address:port/page + query and returns the first chunk of the reply.
        /// Throws when the server cannot be reached.
        /// </summary>
        public uint Request(out byte[] data, string address, string page, string query)
        {
            data = null;
            TidySocket();
            if (m_bApplicationClosing)
            {
                return CHUNK_ID_UNDEFINED;
            }

            if (UsingSSL)
            {
                ServicePointManager.SecurityProtocol = SecurityProtocolTypeExtensions.Tls12 | SecurityProtocolTypeExtensions.Tls11;
            }

            HttpWebRequest request = (HttpWebRequest)WebRequest.Create((UsingSSL ? "https" : "http") + "://" + address + ":" + m_iPort + "/" + page + query);
            request.UserAgent = m_strApplicationName;
            m_bAuthenticated = true;
            try
            {
                m_Response = (HttpWebResponse)request.GetResponse();
            }
            catch (WebException e)
            {
                HttpWebResponse refusal = e.Response as HttpWebResponse;
                if (refusal == null && e.Status != WebExceptionStatus.TrustFailure)
                {
                    throw;
                }
                m_bAuthenticated = refusal != null && refusal.StatusCode != HttpStatusCode.Unauthorized && refusal.StatusCode != HttpStatusCode.Forbidden;
                if (refusal != null)
                {
                    refusal.Close();
                }
                return CHUNK_ID_UNDEFINED;
            }
            m_ResponseStream = m_Response.GetResponseStream();
            return ReadChunk(out data);
        }

        /// <summary>
        /// Returns the next chunk of the reply, or CHUNK_ID_UNDEFINED with no data at its end.
        /// </summary>
        public uint ReadChunk(out byte[] data)
        {
            data = null;
            byte[] header = m_bApplicationClosing ? null : ReadFully(8);
            if (header == null)
            {
                return CHUNK_ID_UNDEFINED;
            }
            data = ReadFully((int)BitConverter.ToUInt32(header, 4));
            return data == null ? CHUNK_ID_UNDEFINED : BitConverter.ToUInt32(header, 0);
        }

        public void TidySocket()
        {
            if (m_ResponseStream != null)
            {
                m_ResponseStream.Close();
                m_ResponseStream = null;
            }
            if (m_Response != null)
            {
                m_Response.Close();
                m_Response = null;
            }
        }

        private byte[] ReadFully(int iLength)
        {
            if (m_ResponseStream == null)
            {
                return null;
            }
            byte[] buffer = new byte[iLength];
            int iRead = 0;
            while (iRead < iLength)
            {
                int iCount = m_ResponseStream.Read(buffer, iRead, iLength - iRead);
                if (iCount == 0)
                {
                    return null;
                }
                iRead += iCount;
            }
            return buffer;
        }
    }
}
