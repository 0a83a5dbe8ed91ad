/*
 * Plain value types for CRM 2011 data: wrappers for option set and money values, a typed null
 * marker, entity references, relationship and entity metadata names, column selections and
 * ExecuteMultiple options. They carry only state, and most have a parameterless constructor so
 * they can be created empty and filled through setters.
 */
using System;

namespace MobileCrm.Data.WebService.Crm2011
{
	/// <summary>
	/// Wraps an option set integer; CrmEntity2011 stores picklist, state, status and multi-select
	/// values in it.
	/// </summary>
	public class OptionSetValue
	{
		public int Value { get; set; }

		public OptionSetValue() { }

		public OptionSetValue(int value)
		{
			Value = value;
		}
	}

	public class CrmNull
	{
		public Type UnderlyingType { get; private set; }

		public CrmNull(Type underlyingType)
		{
			UnderlyingType = underlyingType;
		}
	}

	/// <summary>
	/// Wraps a money amount; CrmEntity2011 stores Money attributes in it.
	/// </summary>
	public class CrmMoney
	{
		public CrmMoney() { }

		public CrmMoney(decimal value)
		{
			Value = value;
		}

		public decimal Value { get; set;  }
	}

    public class EntityReference
    {
        public string LogicalName { get; set; }
        public Guid Id { get; set; }
        public string Name { get; set; }

        public EntityReference() { }

        public EntityReference(string logicalName, Guid id)
        {
            LogicalName = logicalName;
            Id = id;
        }
    }

    public class Relationship
    {
        public string SchemaName { get; set; }
        public string PrimaryEntityRole { get; set; }

        public Relationship() { }
    }

    public class EntityMetadata
    {
        public string LogicalName { get; set; }
        public int ObjectTypeCode { get; set; }

        public EntityMetadata() { }
    }

    public class ColumnSet
    {
        /// <summary>
        /// Columns keeps the given array, which is empty when no arguments are passed. AllColumns
        /// is separate and stays false unless set.
        /// </summary>
        public ColumnSet(params string[] columns)
        {
            Columns = columns;
        }

        public bool AllColumns { get; set; }
        public string[] Columns { get; set; }
    }

    /// <summary>
    /// How an ExecuteMultiple runs its requests: go on after a fault, and send back every response.
    /// </summary>
    public class ExecuteMultipleSettings
    {
        public bool ContinueOnError { get; set; }
        public bool ReturnResponses { get; set; }
    }
}
