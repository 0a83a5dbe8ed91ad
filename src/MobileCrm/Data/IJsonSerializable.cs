namespace MobileCrm.Data;

/// <summary>
/// Interface for Json serialization of an object
/// </summary>
public interface IJsonSerializable
{
	/// <summary>
	/// Returns Json serialization of an object
	/// </summary>
	/// <returns>Json string</returns>
	string ToJson();
}
