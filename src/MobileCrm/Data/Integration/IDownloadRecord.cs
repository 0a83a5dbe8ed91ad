/*
 * A cloud storage download with size, settable path and serialization.
 */
using System;

namespace MobileCrm.Data.Integration;

public interface IDownloadRecord
{
	CloudStorageSource Source { get; }

	String Path { get; set; }

	Int64 Size { get; }

	String Execute();

	String Serialize();
}
