using System;
using System.Net;
using System.Security.Authentication;

namespace RaldaNia
{
    /// <summary>
    /// An IAudioTranscoderClient allows an application to decode or transcode buffers of Audio data.
    /// </summary>
    public interface IAudioTranscoderClient : IDisposable
    {
        /// <summary>
        /// The transcoding service address this client uses.
        /// </summary>
        Uri ServiceUri { get ; }
        /// <summary>
        /// Turns one encoded audio buffer into decoded or transcoded bytes.
        /// </summary>
        byte [] TranscodeAudio(byte [] encodeBytes);
    }
}

namespace WCFShared
{
    /// <summary>
    /// Service contract for audio transcoding sessions. A session is opened for a call,
    /// its ID is presented with each decode request, and the session is closed afterwards.
    /// </summary>
    [System.ServiceModel.ServiceContract]
    public interface IAudioTranscoderService
    {
        /// <summary>
        /// Reports whether a session ID returned by OpenDecodingSession is still open.
        /// </summary>
        [System.ServiceModel.OperationContract]
        bool IsSessionValid(string sessionID);



        /// <summary>
        /// Opens a decoding session for a specific Astro P25 call and returns its session id.
        /// </summary>
        /// <param name="rbPPDtId"></param>
        /// <returns>The session id to pass with subsequent requests</returns>
        [System.ServiceModel.OperationContract]
        string OpenDecodingSession(uint rbPPDtId);

        /// <summary>
        /// Discards the session and releases any resources associated with the session.
        /// </summary>
        /// <param name="sesssionID">The session on which to operate.</param>
        [System.ServiceModel.OperationContract]
        void CloseDecodingSession(string sesssionID);

        /// <summary>
        /// Submits a block of encoded audio payload bytes for decoding. A new block of bytes is returned.
        /// </summary>
        /// <param name="sesssionID">The session to operate upon.</param>
        /// <param name="encodedAudio">Blob of encoded audio bytes</param>
        /// <returns>A blob of decoded audio.</returns>
        [System.ServiceModel.OperationContract]
        byte[] DecodeAudioBytes(string sesssionID, byte[] encodedAudio);
    }
}

namespace ReplayClasses
{
    /// <summary>
    /// Tracks which call is live during acquisition. It also keeps a separate RTP payload map for
    /// each party of each call.
    /// </summary>
    public interface ILiveAcquireDetails
    {
        void CallStarting(UInt32 callId);
        void CallActive(UInt32 callId);
        void CallEnded(UInt32 callId);

        UInt32 CurrentCallId { get; }
        /// <summary>
        /// True when the current live call differs from the given call ID.
        /// </summary>
        bool HasCallChangedToCallId(UInt32 callId);

        byte[] GetRtpmap(UInt32 callId, UInt32 party);
        void SetRtpmap(UInt32 callId, UInt32 party, byte[] rtpPayloadMap);
    }

    internal struct REPLAY_AUTHENTICATION_DATA
    {
        public uint callID;
        public uint deviceID;
        public string startTime;
        public string signature;
        /// <summary>
        /// The signature type selects how signature is to be checked: the standard form or the
        /// NAS-compressed form.
        /// </summary>
        public REPLAY_AUTH_SIG_TYPE signatureType;
    }

    public enum REPLAY_AUTH_SIG_TYPE
    {
        SIG_STANDARD,
        SIG_NAS_COMPRESS
    }

    public enum CallAuthenticationStatus
    {
        Unknown,
        Valid,
        Invalid,
        /// <summary>
        /// Audio was withheld rather than found valid or invalid.
        /// </summary>
        AudioSuppressed
    }
}
namespace WaveLib
{
	/// <summary>
	/// Raised with a pointer to a native buffer and its size in bytes. The handler fills that
	/// buffer.
	/// </summary>
	public delegate void BufferFillEventHandler(IntPtr data, int size);

	public enum WaveFormats
	{
		/// <summary>
		/// The values match the wave-format tags, PCM 1 and IEEE float 3, so they must not be
		/// renumbered.
		/// </summary>
		Pcm = 1, Float = 3
	}
}

namespace RaldaNia
{
    /// <summary>
    /// Helper methods for simple cache file operations.
    /// </summary>
    public interface ICacheFileIo
    {
        ILockableFile LockableFile { get; }
        /// <summary>
        /// Reads the next numberOfBlocks blocks from the cache file.
        /// </summary>
        byte[] GetNextData(Int32 numberOfBlocks);
        /// <summary>
        /// Adds one decoded block to the end of the cache file.
        /// </summary>
        void AppendDataBlock(byte[] decoded);
        /// <summary>
        /// Touches the file so it counts as recently used.
        /// </summary>
        void UpdateFileModificationTime();
        void DeleteFile();
    }

    /// <summary>
    /// Exposes the ability to do garbage collection on a cache.
    /// </summary>
    public interface ICacheGarbageCollector
    {
        /// <summary>
        /// Removes cache entries only when needed, rather than clearing the whole cache.
        /// </summary>
        void RemoveAsNeeded();
    }

    /// <summary>
    /// A file that can be opened for reading or appending, touched and deleted.
    /// FileIdentifier identifies the file itself and can be used to compare instances.
    /// </summary>
    public interface ILockableFile
    {
        FileIdentifier FileIdentifier { get; }
        System.IO.Stream OpenStreamForReading();
        System.IO.Stream OpenStreamForAppending();
        void UpdateFileModificationTime();
        void DeleteFile();
    }

}

namespace System.Net
{
    /// <summary>
    /// Named constants for security protocol values.
    /// </summary>
    public static class SecurityProtocolTypeExtensions
    {
        /// <summary>
        /// Named aliases for enum members, so callers can refer to these protocol values through
        /// this class.
        /// </summary>
        public const SecurityProtocolType Tls12 = SecurityProtocolType.Tls12;
        public const SecurityProtocolType Tls11 = SecurityProtocolType.Tls11;
        public const SecurityProtocolType SystemDefault = SecurityProtocolType.SystemDefault;
    }
}
namespace System.Security.Authentication
{
    /// <summary>
    /// Named constants for SSL protocol values.
    /// </summary>
    public static class SslProtocolsExtensions
    {
        public const SslProtocols Tls12 = SslProtocols.Tls12;
        public const SslProtocols Tls11 = SslProtocols.Tls11;
    }
}
