using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
namespace MobileCrm.Features
{
    /// <summary>
    /// JSON-backed store of feature-flag values and the server timestamp, read and written through
    /// caller-supplied streams.
    /// </summary>
    internal sealed class FlagsStorage
    {
        /// <summary>
        /// Used only by deserialization, so instances loaded this way have no reader, writer or
        /// file name.
        /// </summary>
        [JsonConstructor]
        private FlagsStorage()
        {
            Flags = new Dictionary<string, FeatureFlagValue>();
        }

        public FlagsStorage(
            Func<string, StreamReader> getStorageReader,
            Func<string, StreamWriter> getStorageWriter,
            Dictionary<string, FeatureFlagValue> flags = null,
            DateTime? serverTimestamp = null,
            string fileName = DefaultStorageFileName)
        {
            _getStorageReader = getStorageReader;
            _getStorageWriter = getStorageWriter;
            _fileName = fileName;
            Flags = flags ?? new Dictionary<string, FeatureFlagValue>();
            ServerTimestamp = serverTimestamp;
        }
        
        private readonly Func<string, StreamReader> _getStorageReader;
        private readonly Func<string, StreamWriter> _getStorageWriter;
        private readonly string _fileName;
        // Object used to lock on while writing/reading to/from the file
        // Always lock before attempting to acquire reading/writing stream, unlock after you're done
        private static readonly object FileAccessLock = new();
        private static readonly JsonSerializerOptions JsonSettings = new()
        {
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
            WriteIndented = false,
        };
        private const string DefaultStorageFileName = "featureflags.json";

        public DateTime? ServerTimestamp { get; set; }
        /// <summary>The identity the flags were downloaded for.</summary>
        public string IdentityKey { get; set; }
        public Dictionary<string, FeatureFlagValue> Flags { get; set; }

        public void LoadFlags()
        {
            lock (FileAccessLock)
            {
                using var reader = _getStorageReader.Invoke(_fileName);
                // A missing reader or empty content leaves the current flags and timestamp
                // unchanged.
                if (reader == null) return;

                var content = reader.ReadToEnd();
                if (string.IsNullOrEmpty(content)) return;

                // Typical deserialization has to be throw away as
                // we do not want to delete existing collection's items
                // which might be referenced by client code.
                var storageData = JsonSerializer.Deserialize<FlagsStorage>(content, JsonSettings);
                // Merging into the existing dictionary keeps its reference stable; flags absent
                // from the file are kept, not removed. A file whose JSON is "null" throws here.
                storageData
                    .Flags
                    .ForEach(f =>
                    {
                        // Add new and update existing flags
                        Flags[f.Key] = f.Value;
                    });

                // Load exposed properties
                ServerTimestamp = storageData.ServerTimestamp;
                IdentityKey = storageData.IdentityKey;
            }
        }
        
        public void SaveFlags()
        {
            lock (FileAccessLock)
            {
                // If further private members are added to FlagsStorage, they will have to be serialized separately
                // Or make serialization not using the automatic reflection serialization
                var serializedStorage = JsonSerializer.Serialize(this, JsonSettings);
                using (var writer = _getStorageWriter.Invoke(_fileName))
                {
                    writer.Write(serializedStorage);
                }
            }
        }
    }
}
