using System;

namespace MobileCrm.UI.QR.Exceptions
{
	/// <summary>
	/// This exception is thrown if the maximum amount of bits that is available to encode the given code in the 
	/// choosen mode/ecc-level/version triplet is exceeded.
	/// </summary>
	public class DataTooLongException : Exception
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="DataTooLongException" /> class.
		/// This constructor is used if no fixed version is desired, i.e. fitting a version is automatically
		/// calculated.
		/// </summary>
		public DataTooLongException(string eccLevel, string encodingMode, int maxSizeByte)
		: base($"The given payload exceeds the maximum size of the QR code standard. The maximum size allowed for the choosen paramters (ECC level={eccLevel}, EncodingMode={encodingMode}) is {maxSizeByte} byte.")
		{  }


		/// <summary>
		/// Initializes a new instance of the <see cref="DataTooLongException" /> class.
		/// This constructor is used if a fixed version is desired.
		/// </summary>
		public DataTooLongException(string eccLevel, string encodingMode, int version, int  maxSizeByte)
			: base($"The given payload exceeds the maximum size of the QR code standard. The maximum size allowed for the choosen paramters (ECC level={eccLevel}, EncodingMode={encodingMode}, FixedVersion={version}) is {maxSizeByte} byte.")
		{ }
	}
}
