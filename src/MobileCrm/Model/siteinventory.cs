/*
 * Wraps the siteinventory record as a dynamic entity whose typed properties map to attributes of
 * the same name through the base indexer. One static query finds rows by item number through a
 * Fetch run by DynamicRepository.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using MobileCrm.Data;
using MobileCrm.Data.FetchXml;

namespace MobileCrm.Model
{
	public class siteinventory : DynamicEntity
	{
		/// <summary>
		/// Matches itemnumber exactly and can return several rows; the repository's enumerable is
		/// returned as is, with no ordering added.
		/// </summary>
		public static IEnumerable<siteinventory> GetSiteInventoriesByItemNumber(string itemNumber)
		{
			var inventoryFetch = new Fetch("siteinventory");
			inventoryFetch.Entity.AddAttributes(); //Sync all specified fields for the current dataset
			inventoryFetch.Entity.Filter.Where("itemnumber", itemNumber);
			return DynamicRepository.ExecuteFetch<siteinventory>(inventoryFetch, false);
		}

		/// <summary>
		/// Hidden from editor completion; gives the base the logical name siteinventory.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		public siteinventory()
			: base("siteinventory")
		{
		}

		public IReference createdby { get { return (IReference)this["createdby"]; } set { this["createdby"] = value; } }
		public DateTime? createdon { get { return (DateTime? )this["createdon"]; } set { this["createdon"] = value; } }
		public string description { get { return (string)this["description"]; } set { this["description"] = value; } }
		public string gpserialnumber { get { return (string)this["gpserialnumber"]; } set { this["gpserialnumber"] = value; } }
		public string gpsiteid { get { return (string)this["gpsiteid"]; } set { this["gpsiteid"] = value; } }
		/// <summary>
		/// id unboxes to Guid, so reading it throws when the attribute is null; the other
		/// value-typed fields are nullable and read as null instead.
		/// </summary>
		public Guid id { get { return (Guid)this["id"]; } set { this["id"] = value; } }
		public string itemclass { get { return (string)this["itemclass"]; } set { this["itemclass"] = value; } }
		public string itemnumber { get { return (string)this["itemnumber"]; } set { this["itemnumber"] = value; } }
		public int? itemtype { get { return (int? )this["itemtype"]; } set { this["itemtype"] = value; } }
		public decimal? listprice { get { return (decimal? )this["listprice"]; } set { this["listprice"] = value; } }
		public IReference modifiedby { get { return (IReference)this["modifiedby"]; } set { this["modifiedby"] = value; } }
		public DateTime? modifiedon { get { return (DateTime? )this["modifiedon"]; } set { this["modifiedon"] = value; } }
		public string name { get { return (string)this["name"]; } set { this["name"] = value; } }
		public decimal? quantityavailable { get { return (decimal? )this["quantityavailable"]; } set { this["quantityavailable"] = value; } }
		public decimal? unitcost { get { return (decimal? )this["unitcost"]; } set { this["unitcost"] = value; } }
		public IReference unitofmeasureid { get { return (IReference)this["unitofmeasureid"]; } set { this["unitofmeasureid"] = value; } }
	}
}
