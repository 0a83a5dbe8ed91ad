/*
 * Builds Agora access tokens. The public methods choose a privilege list and pass it to the string
 * overload of GetToken. That overload packs a random salt, an expiry time and the privileges into
 * a little-endian message. It signs the message with HMAC-SHA256, keyed by the certificate, then
 * prepends the signature and CRC-32s of the channel and uid. The token is "006" plus the app ID
 * plus that buffer in Base64.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Renvaren.UI
{
    /// <summary>
    /// 声网 Token 生成
    /// </summary>
    public static class AgoraTokenGenerator
    {
        #region Public Method

        /// <summary>
        /// 获取RTM Token
        /// </summary>
        public static string GetRtmToken(string appId, string appCertificate, string uid)
        {
            // An RTM token binds the user ID with an empty channel and grants only login, so its
            // message is 16 bytes: salt 4, expiry 4, count 2, then one 2-byte privilege plus its
            // 4-byte expiry.
            List<ushort> privileges = new List<ushort>();
            privileges.Add((ushort)Privileges.RtmLogin);

            return GetToken(appId, appCertificate, string.Empty, uid, privileges);
        }

        /// <summary>
        /// 获取RTC Token
        /// </summary>
        public static string GetRtcToken(string appId, string appCertificate, string channelName)
        {
            // The four RTC privileges make a 4 + 4 + 2 + 4 × 6 = 34-byte message.
            List<ushort> privileges = new List<ushort>();
            privileges.Add((ushort)Privileges.JoinChannel);
            privileges.Add((ushort)Privileges.PublishAudioStream);
            privileges.Add((ushort)Privileges.PublishVideoStream);
            privileges.Add((ushort)Privileges.PublishDataStream);

            // The empty uid ties this token to the channel name only.
            return GetToken(appId, appCertificate, channelName, string.Empty, privileges);
        }

        #endregion

        private static string GetToken(string appId, string appCertificate, string channelName, uint uid,
        List<ushort> privileges)
        {
            // A numeric uid of 0 becomes the empty string, so it signs and hashes the same as no
            // uid.
            return GetToken(appId, appCertificate, channelName, uid == 0 ? string.Empty : uid.ToString(), privileges);
        }

        private static string GetToken(string appId, string appCertificate, string channelName, string uid,
        List<ushort> privileges)
        {
            // Null becomes empty, so the encoding, signature and CRC below get a zero-length array
            // instead of failing.
            if (channelName == null)
            {
                channelName = string.Empty;
            }
            if (uid == null)
            {
                uid = string.Empty;
            }

            byte[] saltBytes = new byte[4];
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(saltBytes);
            }
            uint salt = BitConverter.ToUInt32(saltBytes, 0);
            // Expiry is one day ahead: 1,000,000 seconds since 1970 becomes 1,086,400. The same
            // value is written as the token expiry and as each privilege's expiry.
            uint ts = (uint)(DateTime.Now - new DateTime(1970, 1, 1)).TotalSeconds + (60 * 60 * 24);
            byte[] channelNameBytes = Encoding.UTF8.GetBytes(channelName);
            byte[] uidBytes = Encoding.UTF8.GetBytes(uid);

            // The privilege count precedes the pairs so a reader knows how many 6-byte entries
            // follow.
            ByteBuffer msg = new ByteBuffer();
            msg.Write(salt);
            msg.Write(ts);
            msg.Write((ushort)privileges.Count);
            foreach (ushort privilege in privileges)
            {
                msg.Write(privilege);
                msg.Write(ts);
            }

            // ToByteArray returns a copy, so msgBytes survives the Reset below that reuses the
            // buffer.
            byte[] msgBytes = msg.ToByteArray();
            byte[] msgSignature = GenerateSignature(
                appId,
                appCertificate,
                channelNameBytes,
                uidBytes,
                msgBytes);
            uint channelNameCrc = Crc32(channelNameBytes);
            uint uidCrc = Crc32(uidBytes);

            msg.Reset();
            // For an RTC token the final layout is 78 bytes: the signature with its 2-byte length
            // prefix (2 + 32), the two 4-byte CRCs, then the message with its own prefix (2 + 34).
            msg.Write(msgSignature);
            msg.Write(channelNameCrc);
            msg.Write(uidCrc);
            msg.Write(msgBytes);

            byte[] bytes = msg.ToByteArray();

            return "006" + appId + Convert.ToBase64String(bytes);
        }

        private static byte[] GenerateSignature(string appId, string appCertificate, byte[] channelName, byte[] uid,
        byte[] message)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                using (BinaryWriter bw = new BinaryWriter(ms))
                {
                    // BinaryWriter.Write(byte[]) adds no length prefix, so the HMAC input is the
                    // plain concatenation of app ID, channel, uid and message.
                    bw.Write(Encoding.UTF8.GetBytes(appId));
                    bw.Write(channelName);
                    bw.Write(uid);
                    bw.Write(message);
                    // The flush puts every written byte into the stream before ToArray reads it.
                    bw.Flush();

                    using (HMACSHA256 hmac = new HMACSHA256(Encoding.UTF8.GetBytes(appCertificate)))
                    {
                        return hmac.ComputeHash(ms.ToArray());
                    }
                }
            }
        }

        private static uint[] _crc32Table;

        private static uint Crc32(byte[] data)
        {
            // The 256-entry lookup table is built on the first call and reused afterwards.
            if (_crc32Table == null)
            {
                _crc32Table = new uint[256];

                for (int n = 0; n < _crc32Table.Length; n++)
                {
                    uint c = (uint)n;

                    for (int k = 0; k < 8; k++)
                    {
                        if ((c & 1) != 0)
                        {
                            c = 0xedb88320 ^ (c >> 1);
                        }
                        else
                        {
                            c = c >> 1;
                        }
                    }

                    _crc32Table[n] = c;
                }
            }

            // The CRC starts at all ones and is inverted at the end. Each byte indexes the table
            // with the low 8 bits of crc xor byte, and crc then shifts right 8. An empty array
            // yields 0.
            uint crc = 0xffffffff;

            foreach (byte t in data)
            {
                crc = _crc32Table[(crc ^ t) & 0xff] ^ (crc >> 8);
            }

            crc = crc ^ 0xffffffff;
            return crc;
        }

        /// <summary>
        /// Appends values little-endian into a fixed 1024-byte array. _length marks the end of
        /// valid data, and Reset only rewinds it.
        /// </summary>
        private class ByteBuffer
        {
            public ByteBuffer()
            {
                _content = new byte[1024];
                Reset();
            }

            public void Reset()
            {
                _length = 0;
            }

            public byte[] ToByteArray()
            {
                byte[] bytes = new byte[_length];
                Array.Copy(_content, bytes, _length);
                return bytes;
            }

            public void Write(ushort data)
            {
                // The low byte goes first, so 0x1234 is stored as 0x34, 0x12.
                _content[_length++] = (byte)((data & 0xff) & 0xff);
                _content[_length++] = (byte)(((data & 0xff00) >> 8) & 0xff);
            }

            public void Write(uint data)
            {
                _content[_length++] = (byte)((data & 0xff) & 0xff);
                _content[_length++] = (byte)(((data & 0xff00) >> 8) & 0xff);
                _content[_length++] = (byte)(((data & 0xff0000) >> 16) & 0xff);
                _content[_length++] = (byte)(((data & 0xff000000) >> 24) & 0xff);
            }

            public void Write(byte[] data)
            {
                // A 3-byte array takes 5 bytes, because its length is written first as a ushort.
                Write((ushort)data.Length);
                data.CopyTo(_content, _length);
                _length += data.Length;
            }

            private byte[] _content;
            private int _length;
        }
        /// 权限 privileges 的枚举定义
        public enum Privileges
        {
            JoinChannel = 1,
            PublishAudioStream = 2,
            PublishVideoStream = 3,
            PublishDataStream = 4,
            PublishAudiocdn = 5,             // 没使用
            PublishVideoCdn = 6,             // 没使用
            RequestPublishAudioStream = 7,   // 没使用
            RequestPublishVideoStream = 8,   // 没使用
            RequestPublishDataStream = 9,    // 没使用
            InvitePublishAudioStream = 10,   // 没使用
            InvitePublishVideoStream = 11,   // 没使用
            InvitePublishDataStream = 12,    // 没使用
            AdministrateChannel = 101,       // 没使用
            RtmLogin = 1000,
        }
    }
}
