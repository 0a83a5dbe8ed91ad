using System;

namespace MobileCrm.Data;

/// <summary>
/// Reference to an entity record
/// </summary>
public interface IReference
{
	/// <summary>
	/// Record identifier
	/// </summary>
	Guid Id { get; }

	/// <summary>
	/// Logical name of the entity
	/// </summary>
	string EntityName { get; }

	/// <summary>
	/// Primary name of the record
	/// </summary>
	string PrimaryName { get; }

	/// <summary>
	/// Metadata of the entity
	/// </summary>
	MetaEntity Meta { get; }
}
