/*
 * Represents a product record as typed properties over the DynamicEntity attribute store, each
 * reading and writing the value under its lowercase attribute name. Beyond those casts, its only
 * code is the constructor that binds it to the product entity.
 */
using System;
using System.ComponentModel;
using MobileCrm.Data;
using MobileCrm.Model;

namespace MobileCrm.Model
{
	public class Product : DynamicEntity
	{
		#region Dynamic properties
		public DateTime? CreatedOn
		{
			get { return (DateTime?)this["createdon"]; }
			set { this["createdon"] = value; }
		}

		public Decimal? CurrentCost
		{
			get { return (Decimal?)this["currentcost"]; }
			set { this["currentcost"] = value; }
		}

		public IReference DefaultUoMId
		{
			get { return (IReference)this["defaultuomid"]; }
			set { this["defaultuomid"] = value; }
		}

		public IReference DefaultUoMScheduleId
		{
			get { return (IReference)this["defaultuomscheduleid"]; }
			set { this["defaultuomscheduleid"] = value; }
		}

		/// <summary>
		/// Boolean, Guid and enum properties unbox without a nullable wrapper. Reading IsKit,
		/// IsStockItem, ProductId, ProductTypeCode or StatusCode therefore throws
		/// NullReferenceException when the stored value is null.
		/// </summary>
		public Boolean IsKit
		{
			get { return (Boolean)this["iskit"]; }
			set { this["iskit"] = value; }
		}

		public Boolean IsStockItem
		{
			get { return (Boolean)this["isstockitem"]; }
			set { this["isstockitem"] = value; }
		}

		public DateTime? ModifiedOn
		{
			get { return (DateTime?)this["modifiedon"]; }
			set { this["modifiedon"] = value; }
		}

		public string Name
		{
			get { return (string)this["name"]; }
			set { this["name"] = value; }
		}

		public Decimal? Price
		{
			get { return (Decimal?)this["price"]; }
			set { this["price"] = value; }
		}

		/// <summary>
		/// Reference attributes hold IReference objects, and a null stored value returns null.
		/// </summary>
		public IReference PriceLevelId
		{
			get { return (IReference)this["pricelevelid"]; }
			set { this["pricelevelid"] = value; }
		}

		public Guid ProductId
		{
			get { return (Guid)this["productid"]; }
			set { this["productid"] = value; }
		}

		public string ProductNumber
		{
			get { return (string)this["productnumber"]; }
			set { this["productnumber"] = value; }
		}

		public ProductType ProductTypeCode
		{
			get { return (ProductType)this["producttypecode"]; }
			set { this["producttypecode"] = value; }
		}

		/// <summary>
		/// Typed as a nullable Int32, not a decimal. The unboxing cast needs a boxed int, so a
		/// boxed long or decimal under this key throws InvalidCastException.
		/// </summary>
		public Int32? QuantityDecimal
		{
			get { return (Int32?)this["quantitydecimal"]; }
			set { this["quantitydecimal"] = value; }
		}

		public Decimal? QuantityOnHand
		{
			get { return (Decimal?)this["quantityonhand"]; }
			set { this["quantityonhand"] = value; }
		}

		public Decimal? StandardCost
		{
			get { return (Decimal?)this["standardcost"]; }
			set { this["standardcost"] = value; }
		}

		public ProductStatus StatusCode
		{
			get { return (ProductStatus)this["statuscode"]; }
			set { this["statuscode"] = value; }
		}

		public IReference SubjectId
		{
			get { return (IReference)this["subjectid"]; }
			set { this["subjectid"] = value; }
		}

		public IReference TransactionCurrencyId
		{
			get { return (IReference)this["transactioncurrencyid"]; }
			set { this["transactioncurrencyid"] = value; }
		}
		#endregion

		/// <summary>
		/// Constructor for dynamic object. Should never be used for other purpouses.
		/// </summary>
		[EditorBrowsableAttribute(EditorBrowsableState.Never)]
		public Product()
			: base("product")
		{
		}
	}
}
