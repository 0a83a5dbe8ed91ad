using System;
using System.Text;
using System.IO;
using System.Globalization;

namespace MobileCrm.Data.Logging.Usage.Impl.GA.SDK
{
    /// <summary>
    /// Represents a payload sent to Google Analytics.
    /// </summary>
    public sealed class Payload
    {
		/// <summary>
		/// Header, body and dynamic parts are joined with "&amp;" when sent; only header and body
		/// are persisted.
		/// </summary>
		private readonly string _headerPayloadData;
        private string _bodyPayloadData;
        private string _dynamicPayloadData;
        private readonly DateTimeOffset _timeStamp;

        //Cache Fields
        private int _payloadDataLength;
        private bool? _isTrimInfo;

        #region Constructor

        /// <summary>
        /// Instantiates a new instance of Payload.
        /// </summary>
        /// <param name="headerPayloadData">Payload data valid for all payloads in batch.</param>
        /// <param name="bodyPayloadData">All query string parameters (beginning and terminating with &).</param>
        /// <param name="timestamp">When the value is not specified the current time is used.</param>
        public Payload(string headerPayloadData, string bodyPayloadData, DateTimeOffset? timestamp = null)
            : this(bodyPayloadData, timestamp)
        {
            _headerPayloadData = headerPayloadData;
            _bodyPayloadData = bodyPayloadData;
        }

        /// <summary>
        /// An empty or null body is rejected, so every stored payload has hit data.
        /// </summary>
        private Payload(string data, DateTimeOffset? timestamp = null)
        {
            if (data == null)
            {
                throw new ArgumentNullException(nameof(data));
            }
            if (data == string.Empty)
            {
                throw new ArgumentException(nameof(data));
            }

            _bodyPayloadData = data;
            _timeStamp = timestamp ?? DateTimeOffset.UtcNow;
        }

        private Payload(DateTimeOffset timeStamp, int numberOfFailedDispatches, string payloadData)
            : this(payloadData, timeStamp)
        {
            NumberOfFailedDispatches = numberOfFailedDispatches;
        }

        #endregion Constructor

        #region Methods

        /// <summary>
        /// The UTC time this object was created. Queue time will be populated with the difference between the Timestamp and TimeStamp at sending time.
        /// </summary>
        public DateTimeOffset TimeStamp => _timeStamp;

        /// <summary>
        /// Gets or sets the number of failed dispatch attempts for the payload.
        /// </summary>
        public int NumberOfFailedDispatches { get; set; }

        /// <summary>
        /// Gets the length of the complete payload string
        /// </summary>
        public int PayloadDataLength
        {
            get
            {
                // Zero means not yet computed; any change to body or dynamic data must reset it to
                // zero.
                if (_payloadDataLength == 0)
                {
					_payloadDataLength = (_headerPayloadData == null ? 0 : _headerPayloadData.Length) +
										 _bodyPayloadData.Length +
                                         (_dynamicPayloadData == null ? 0 : _dynamicPayloadData.Length);
                }
                return _payloadDataLength;
            }
        }

        /// <summary>
        /// Gets a value indicating if the payload is an trim info payload.
        /// </summary>
        /// <remarks>
        /// This getter caches the calulated value thus is more efficient
        /// than directly asking the payload's type.
        /// </remarks>
        public bool IsTrimInfo
        {
            get
            {
                if (!_isTrimInfo.HasValue)
                {
                    _isTrimInfo = _bodyPayloadData.Contains("GATrimEvents");
                }
                return _isTrimInfo.Value;
            }
        }

        /// <summary>
        /// Recounts the number of trimmed events
        /// </summary>
        public void UpdateTrimInfo(int additionalTrimmedCount)
        {
            if (additionalTrimmedCount < 0)
            {
                throw new ArgumentException("The value must not be negative.", nameof(additionalTrimmedCount));
            }
            if (!IsTrimInfo)
            {
                throw new InvalidOperationException("The payload is not of type TrimInfo.");
            }

            var newPayload = new StringBuilder(_bodyPayloadData);
            // Adding the marker length means "not found" becomes -1 + 3, which the check below
            // detects.
            var evTextPosition = _bodyPayloadData.LastIndexOf("ev=", StringComparison.InvariantCultureIgnoreCase) +
                                 "ev=".Length;

            if (evTextPosition == -1 + "ev=".Length) //not found
            {
                // No ev= field yet: the trimmed count is appended, e.g. "…&ev=5".
                newPayload.Append("&ev=" + additionalTrimmedCount.ToString(CultureInfo.InvariantCulture));
            }
            else
            {
                var nextTextPosition = _bodyPayloadData.IndexOf("&", evTextPosition,
                                                                StringComparison.OrdinalIgnoreCase); //find the end of the ev= text
                if (nextTextPosition == -1) nextTextPosition = _bodyPayloadData.Length; //reached end of text

                var evTextLength = nextTextPosition - evTextPosition;
                // Existing count is summed, e.g. ev=3 plus 2 becomes ev=5; a non-numeric value
                // makes int.Parse throw.
                var updated = int.Parse(_bodyPayloadData.Substring(evTextPosition, evTextLength)) +
                              additionalTrimmedCount; //update the number of trimmed events
                newPayload.Remove(evTextPosition, evTextLength); //remove old value
                newPayload.Insert(evTextPosition, updated.ToString(CultureInfo.InvariantCulture)); //insert new value
            }
            _bodyPayloadData = newPayload.ToString();
            _payloadDataLength = 0; //reset the cached value length
        }

        public string GetPayloadString()
        {
            return _headerPayloadData +
                   (string.IsNullOrEmpty(_headerPayloadData) ? _bodyPayloadData : "&" + _bodyPayloadData) +
                   _dynamicPayloadData;
        }

        /// <summary>
        /// Stored format per payload is three lines: UTC ticks, failed dispatch count, then header
        /// and body joined on one line.
        /// </summary>
        public static void Serialize(Payload payload, StreamWriter writer)
        {
            WriteToStream(payload, writer, true, false);
        }

        public static Payload Deserialize(StreamReader reader)
        {
            try
            {
                var timestamp = new DateTimeOffset(
                    long.Parse(reader.ReadLine(), CultureInfo.InvariantCulture), TimeSpan.Zero);
                // The hit line is read back as the body only, so a saved header and body return as
                // a single body without a header.
                var numberOfFailedDispatches = int.Parse(reader.ReadLine());
                var hitData = reader.ReadLine();

                return new Payload(timestamp, numberOfFailedDispatches, hitData);
            }
            catch (Exception ex)
            {
                // Any read or parse error surfaces as a FormatException, including a truncated
                // record at end of file.
                throw new FormatException("Failed to deserialized payload.", ex);
            }
        }

        public static void WriteToStream(Payload payload, StreamWriter writer, bool includeMetadata,
                                           bool includeDynamicData)
        {
            if (includeMetadata)
            {
                writer.WriteLine(payload.TimeStamp.UtcTicks.ToString(CultureInfo.InvariantCulture));
                writer.WriteLine(payload.NumberOfFailedDispatches.ToString(CultureInfo.InvariantCulture));
            }

			if (!string.IsNullOrEmpty(payload._headerPayloadData))
			{
                writer.Write(payload._headerPayloadData);
			}
            if (!string.IsNullOrEmpty(payload._bodyPayloadData))
            {
				if (!string.IsNullOrEmpty(payload._headerPayloadData))
				{
                    writer.Write('&');
				}
                writer.Write(payload._bodyPayloadData);
            }

            if (includeDynamicData)
            {
                //this would decrease the performance a little bit if the payload is trim info (which is serialized and then deserialized before actually sending it)
                if (payload._dynamicPayloadData == null) //first time
                {
                	// Queue time is computed only on first write with dynamic data; later writes
                	// reuse the same qt value.
                	payload.GenerateDynamicData(DateTime.UtcNow);
                }

                if (!string.IsNullOrEmpty(payload._dynamicPayloadData))
                {
                    writer.Write(payload._dynamicPayloadData);
                }
            }
            writer.WriteLine();
        }

		public void GenerateDynamicData(DateTimeOffset dispatchTimestamp)
		{
			if (TimeStamp != DateTimeOffset.MinValue)
			{
				var hitTimeStamp = TimeStamp;
				// Queue time is milliseconds between hit creation and dispatch, e.g. created 1.5 s
				// earlier gives "&qt=1500".
				var queueTime = (long)dispatchTimestamp.Subtract(hitTimeStamp).TotalMilliseconds;
				_dynamicPayloadData = "&qt=" + queueTime.ToString(CultureInfo.InvariantCulture);

				_payloadDataLength = 0; // reset cached value
			}
		}

        public override string ToString()
        {
            return "TimeStamp:" + TimeStamp + " FailedDispatches:" + NumberOfFailedDispatches + " Header:" + _headerPayloadData + " Body:" + _bodyPayloadData + " Dynamic:" + _dynamicPayloadData;
        }

		#endregion Methods
	}
}
