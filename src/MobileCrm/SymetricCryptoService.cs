/*
 * Creates a random AES key and IV for each instance and exposes them so a caller can pass them to
 * a peer. It then decrypts base64 replies made with that key into a readable stream.
 */
using System;
using System.IO;
using System.Security.Cryptography;

namespace MobileCrm
{
    class SymetricCryptoService : IDisposable
    {
        private AesCryptoServiceProvider _aes;
        private ICryptoTransform _decryptor;
        private Stream _cipherStream;

        public byte[] IV => _aes.IV;
        public byte[] Key => _aes.Key;

        public SymetricCryptoService()
        {
            _aes = new AesCryptoServiceProvider();
            // KeySize is set before GenerateKey, so the generated key is 256 bits.
            _aes.KeySize = 256;
            _aes.GenerateIV();
            _aes.GenerateKey();
        }

        public void Dispose()
        {
            if (_decryptor != null)
            {
                _decryptor.Dispose();
                _decryptor = null;
            }

            if (_aes != null)
            {
                _aes.Dispose();
                _aes = null;
            }

            if (_cipherStream != null)
            {
                _cipherStream.Dispose();
                _cipherStream = null;
            }
        }

        /// <summary>
        /// The returned stream uses the decryptor and buffer that this instance holds, so read it
        /// before Dispose. A second call disposes the earlier decryptor.
        /// </summary>
        public Stream DecryptData(string data)
        {
            _decryptor?.Dispose();

            _cipherStream = new MemoryStream(Convert.FromBase64String(data));
            _decryptor = _aes.CreateDecryptor();
            return new CryptoStream(_cipherStream, _decryptor, CryptoStreamMode.Read);
        }
    }
}
