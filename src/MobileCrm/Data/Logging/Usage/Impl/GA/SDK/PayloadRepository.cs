/*
 * Keeps pending payloads in one file accessed through Configuration.Instance. The file holds a
 * version line, then each payload as Payload.Serialize writes it: UTC ticks, failed-dispatch count
 * and payload string on separate lines. Save replaces the whole file, Load reads it back, and
 * Clear deletes it.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;

namespace MobileCrm.Data.Logging.Usage.Impl.GA.SDK
{
    /// <summary>
    /// Specifies the default implementation to manage payload persistence.
    /// </summary>
    public class PayloadRepository : IPayloadRepository
    {
        #region Fields

        private const string DefaultStorageFileName = "gausage.store";
        private const string Version = "V1";

        /// <summary>
        /// Shared read-only list returned by Load when there is nothing to read, so callers cannot
        /// add to the result in that case.
        /// </summary>
        private static readonly IList<Payload> EmptyCollection = new ReadOnlyCollection<Payload>(new List<Payload>(0));

        #endregion Fields

        #region Constructor

        /// <summary>
        /// Rejects a null or empty name with an exception.
        /// </summary>
        public PayloadRepository(string storageFileName = DefaultStorageFileName)
        {
            if (storageFileName == null)
            {
                throw new ArgumentNullException(nameof(storageFileName));
            }
            if (storageFileName == string.Empty)
            {
                throw new ArgumentException(nameof(storageFileName));
            }
        }

        #endregion Constructor

        #region Methods

        public void Save(ICollection<Payload> payloads)
        {
            // Deleting first means an empty collection leaves no file behind, and a later Load
            // returns the shared empty list.
            Clear();
            if (payloads.Count > 0)
            {
                using (var stream = Configuration.Instance.OpenFile(DefaultStorageFileName, FileMode.Create))
                using (var writer = new StreamWriter(stream))
                {
                    writer.WriteLine(Version);
                    foreach (var payload in payloads)
                    {
                        Payload.Serialize(payload, writer);
                    }
                }
            }
        }

        public ICollection<Payload> Load()
        {
            IList<Payload> payloads = EmptyCollection;
            if (Configuration.Instance.FileExists(DefaultStorageFileName))
            {
                using (var stream = Configuration.Instance.OpenFile(DefaultStorageFileName, FileMode.Open))
                using (var reader = new StreamReader(stream))
                {
                    // A file with a different version header yields no payloads and is left in
                    // place.
                    if (reader.ReadLine() == Version)
                    {
                        // Reads entries until the stream ends. A malformed entry makes Deserialize
                        // throw FormatException, which is not caught here and leaves Load.
                        while (reader.Peek() != -1)
                        {
                            // Avoids instantiating of a new list above.
                            if (ReferenceEquals(payloads, EmptyCollection))
                            {
                                payloads = new List<Payload>();
                            }
                            payloads.Add(Payload.Deserialize(reader));
                        }
                    }
                }
            }

            return payloads;
        }

        public void Clear()
        {
            if (Configuration.Instance.FileExists(DefaultStorageFileName))
            {
                Configuration.Instance.DeleteFile(DefaultStorageFileName);
            }
        }
        #endregion Methods
    }
}
