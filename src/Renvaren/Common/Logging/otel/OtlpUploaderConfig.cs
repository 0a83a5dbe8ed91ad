using System;
using System.Collections.Generic;

namespace Renvaren.Common.Logging.otel
{
    /// <summary>
    /// Settings of an OtlpHttpUploader: where the chunks wait and where they are posted to.
    /// </summary>
    public class OtlpUploaderConfig
    {
        public string ChunkDirectory { get; set; }

        public string EndpointUrl { get; set; }

        public string EndpointPath { get; set; }

        public Dictionary<string, string> Headers { get; set; }

        public int UploadIntervalMinutes { get; set; }

        /// <summary>
        /// What a chunk is called in log messages, e.g. "log chunk".
        /// </summary>
        public string ContextName { get; set; }

        public Func<bool> IsUploadPaused { get; set; }
    }
}
