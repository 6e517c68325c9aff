/*
 * Authenticates and decrypts SRTP packets. The constructor splits the Base64 key into a master key
 * and a master salt. It then derives the session cipher key (label 0), HMAC key (label 1) and salt
 * (label 2) with AES counter mode. Decrypt checks the truncated HMAC-SHA1 tag over the packet plus
 * an estimated rollover counter. It then XORs the counter-mode key stream over everything after
 * the header, its CSRCs and any extension. The rollover counter and highest sequence are one per
 * decoder, shared by every packet given to it, and move only after a packet authenticates.
 */
using System;
using System.Linq;
using System.Security.Cryptography;

namespace BrariTo
{
    /// <summary>
    /// Authenticates and decrypts SRTP packets protected with AES_CM_128_HMAC_SHA1_80 (RFC 3711).
    /// The key string is the Base64 "inline" key: a 16-byte master key then a 14-byte master salt.
    /// </summary>
    public class SrtpDecoder
    {
        private const int MasterKeyLength = 16;
        private const int MasterSaltLength = 14;
        /// <summary>
        /// 10 bytes, the 80-bit truncated tag.
        /// </summary>
        private const int TagLength = 10;
        private const int RtpHeaderLength = 12;

        private readonly Aes _sessionCipher;
        private readonly ICryptoTransform _sessionEncryptor;
        private readonly byte[] _sessionSalt;
        private readonly HMACSHA1 _authentication;
        private bool _hasHighestSequence;
        private ushort _highestSequence;
        private uint _rolloverCounter;

        public SrtpDecoder(string encryptionKey)
        {
            byte[] keyAndSalt = Convert.FromBase64String(encryptionKey);
            // Bytes beyond the first 30 are ignored by the Take and Skip below.
            if (keyAndSalt.Length < MasterKeyLength + MasterSaltLength)
            {
                throw new ArgumentException("The SRTP key must hold a 16-byte master key and a 14-byte master salt", "encryptionKey");
            }
            byte[] masterKey = keyAndSalt.Take(MasterKeyLength).ToArray();
            byte[] masterSalt = keyAndSalt.Skip(MasterKeyLength).Take(MasterSaltLength).ToArray();
            _sessionCipher = CreateCipher(DeriveKey(masterKey, masterSalt, 0, 16));
            _sessionEncryptor = _sessionCipher.CreateEncryptor();
            _authentication = new HMACSHA1(DeriveKey(masterKey, masterSalt, 1, 20));
            _sessionSalt = DeriveKey(masterKey, masterSalt, 2, 14);
        }

        /// <summary>
        /// Checks the packet's tag and decrypts its payload in place; returns the length of the RTP
        /// packet without the tag. Throws when the packet fails authentication.
        /// </summary>
        public int Decrypt(byte[] packet)
        {
            // At least 22 bytes: a bare 12-byte header plus the tag.
            if (packet.Length < RtpHeaderLength + TagLength)
            {
                throw new CryptographicException("SRTP packet too short");
            }
            int rtpLength = packet.Length - TagLength;
            ushort sequence = (ushort)((packet[2] << 8) | packet[3]);
            uint rolloverCounter = EstimateRolloverCounter(sequence);

            byte[] roc = { (byte)(rolloverCounter >> 24), (byte)(rolloverCounter >> 16), (byte)(rolloverCounter >> 8), (byte)rolloverCounter };
            // The tag covers the whole packet except the tag, followed by the rollover counter in
            // big-endian order.
            _authentication.TransformBlock(packet, 0, rtpLength, null, 0);
            _authentication.TransformFinalBlock(roc, 0, roc.Length);
            byte[] tag = _authentication.Hash;
            // Differences from all ten bytes are ORed together instead of stopping at the first
            // mismatch.
            int difference = 0;
            for (int i = 0; i < TagLength; i++)
            {
                difference |= tag[i] ^ packet[rtpLength + i];
            }
            if (difference != 0)
            {
                throw new CryptographicException("SRTP packet failed authentication");
            }

            // The low 4 bits count CSRCs of 4 bytes each, so CC = 2 gives 20.
            int headerLength = RtpHeaderLength + 4 * (packet[0] & 0x0F);
            if ((packet[0] & 0x10) != 0 && headerLength + 4 <= rtpLength)
            {
                // The extension's length field, at its bytes 2 and 3, counts 32-bit words after
                // its 4-byte header. A length of 3 adds 16 bytes.
                headerLength += 4 + 4 * ((packet[headerLength + 2] << 8) | packet[headerLength + 3]);
            }

            // The IV is the 14-byte session salt with two trailing zero bytes, XORed with the SSRC
            // at bytes 4 to 7 and with the 48-bit index at bytes 8 to 13.
            byte[] iv = new byte[16];
            Array.Copy(_sessionSalt, iv, _sessionSalt.Length);
            for (int i = 0; i < 4; i++)
            {
                iv[4 + i] ^= packet[8 + i];
            }
            // For example, rollover counter 1 and sequence 5 give index 0x10005: byte 13 gets
            // 0x05, byte 12 gets 0x00 and byte 11 gets 0x01.
            ulong index = ((ulong)rolloverCounter << 16) | sequence;
            for (int i = 0; i < 6; i++)
            {
                iv[13 - i] ^= (byte)(index >> (8 * i));
            }
            ApplyKeyStream(_sessionEncryptor, iv, packet, headerLength, rtpLength - headerLength);

            // This is reached only after authentication passes, so a rejected packet leaves the
            // state unchanged.
            UpdateRolloverCounter(sequence, rolloverCounter);
            return rtpLength;
        }

        /// <summary>
        /// RFC 3711 appendix A: guesses the rollover counter of a sequence number from the highest
        /// sequence number seen so far.
        /// </summary>
        private uint EstimateRolloverCounter(ushort sequence)
        {
            if (!_hasHighestSequence)
            {
                return _rolloverCounter;
            }
            if (_highestSequence < 32768)
            {
                // The subtraction is done in int. With highest sequence 100 and sequence 65000 the
                // difference is 64900, so the packet belongs to the previous counter.
                return sequence - _highestSequence > 32768 ? _rolloverCounter - 1 : _rolloverCounter;
            }
            // With highest sequence 65000 and sequence 10, 32232 > 10, so the packet belongs to
            // the next counter.
            return _highestSequence - 32768 > sequence ? _rolloverCounter + 1 : _rolloverCounter;
        }

        private void UpdateRolloverCounter(ushort sequence, uint rolloverCounter)
        {
            // Advances on the first packet, on a move into the next counter, or on a higher
            // sequence under the same counter. Late packets leave the state alone.
            if (!_hasHighestSequence || rolloverCounter == _rolloverCounter + 1 || (rolloverCounter == _rolloverCounter && sequence > _highestSequence))
            {
                _hasHighestSequence = true;
                _rolloverCounter = rolloverCounter;
                _highestSequence = sequence;
            }
        }

        /// <summary>
        /// The AES counter-mode key derivation of RFC 3711 with a key derivation rate of 0.
        /// </summary>
        private static byte[] DeriveKey(byte[] masterKey, byte[] masterSalt, byte label, int length)
        {
            byte[] iv = new byte[16];
            Array.Copy(masterSalt, iv, masterSalt.Length);
            // With a derivation rate of 0 the index is 0, so only the label, at byte 7, changes
            // the salt.
            iv[7] ^= label;
            byte[] output = new byte[length];
            using (Aes masterCipher = CreateCipher(masterKey))
            using (ICryptoTransform encryptor = masterCipher.CreateEncryptor())
            {
                ApplyKeyStream(encryptor, iv, output, 0, length);
            }
            return output;
        }

        /// <summary>
        /// AES on single blocks, the block cipher under counter mode.
        /// </summary>
        private static Aes CreateCipher(byte[] key)
        {
            Aes aes = Aes.Create();
            // ECB without padding encrypts each 16-byte counter block on its own, which is the
            // block step counter mode needs.
            aes.Mode = CipherMode.ECB;
            aes.Padding = PaddingMode.None;
            aes.Key = key;
            return aes;
        }

        /// <summary>
        /// XORs the AES counter-mode key stream that starts at counter iv into data.
        /// </summary>
        private static void ApplyKeyStream(ICryptoTransform encryptor, byte[] iv, byte[] data, int offset, int length)
        {
            // A copy, so the caller's IV stays unchanged.
            byte[] counter = (byte[])iv.Clone();
            byte[] keyStream = new byte[16];
            for (int done = 0; done < length; done += 16)
            {
                encryptor.TransformBlock(counter, 0, 16, keyStream, 0);
                // The last block may be partial. For 20 bytes, the second block uses 4 key-stream
                // bytes.
                for (int i = 0; i < 16 && done + i < length; i++)
                {
                    data[offset + done + i] ^= keyStream[i];
                }
                // Big-endian increment of the whole counter. It carries leftward while a byte
                // wraps to zero.
                for (int i = 15; i >= 0 && ++counter[i] == 0; i--)
                {
                }
            }
        }
    }
}
