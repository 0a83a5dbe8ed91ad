/*
 * Shows the records of an entity list as pins on a map and builds the query that loads them.
 * TryCreate pairs a map with a dynamic list. Each query build (OnPrepareQueries calling
 * CreateFetch) finds or adds the latitude and longitude attributes and records how many attributes
 * it added. SetupLocationFilter, GetEntityLocation, SetEntityLocation, CreateInitOptions and
 * GetCellValue all read that state, so a CreateFetch that found GPS fields has to run first. When
 * ExplictiGPSAttributes is set, locations come from that list in pairs and no area filter is
 * applied.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Renvaren.UI;
using System.Text;
using System.Globalization;
using MobileCrm.Data.FetchXml;
using MobileCrm.Data;
using System.Reflection;
using Attribute = MobileCrm.Data.FetchXml.Attribute;

namespace MobileCrm.UI
{
	public class EntityMap : MapController
	{
		/// <summary>
		/// Returns null when the device has no location capability, when the list is not an
		/// IDynamicEntityList, when the entity has no metadata, or when the entity has neither map
		/// views nor GPS fields.
		/// </summary>
		public static EntityMap TryCreate(BaseEntityList listController)
		{
			if (!Platform.HasCapability(DeviceCapability.Location))
			{
				return null;
			}
			MetaEntity entity;
			IDynamicEntityList dynamicList = listController as IDynamicEntityList;
			if (dynamicList != null && Metadata.Entities.TryGetValue(listController.EntityName, out entity))
			{
				if (listController.HasMapViews || DynamicEntity.EntityHasGpsFields(entity))
				{
					EntityMap map = new EntityMap();
					map.PairedList = dynamicList;
					map.EntityName = listController.EntityName;
					map.SetupAllowedViews(listController.AllowedMaps);
					return map;
				}
			}
			return null;
		}

		public EntityMap()
		{
			DefaultPinImage = "Controls.pinRed.png";
		}

		protected override void LongPress(object sender, Renvaren.UI.LongPressEventArgs e)
		{
			// A long press reaches the base handler only when the paired list allows creating
			// records, so otherwise it is ignored.
			if (((BaseEntityList)PairedList).CanCreate())
			{
				base.LongPress(sender, e);
			}
		}

		public override void OpenNewEntityForm(MapController sender, Renvaren.UI.LongPressEventArgs e, Action<BaseEntityForm> FormOpened)
		{
			BaseEntityList list = ((BaseEntityList)PairedList);
			// The new record is prefilled with the pressed coordinates and related through the
			// list's relationship, and the callback runs only when an editor exists for the
			// entity.
			Dictionary<string, object> options = CreateInitOptions(e.Latitude, e.Longitude);
			if (ControllerFactory.Instance.HasEditor(EntityName))
			{
				FormOpened(FormManager.Instance.ShowNewDialog(EntityName, list.Relationship, options, sender.View.Form));
			}
		}

		public Dictionary<string, object> CreateInitOptions(double lat, double lng)
		{
			// The coordinates are nested under the "@initialize" key, using the field names chosen
			// by the last CreateFetch; for example 50.1 and 14.4 give { "@initialize": { latName:
			// 50.1, lngName: 14.4 } }.
			Dictionary<string, object> entityOptions = new Dictionary<string, object>();
			Dictionary<string, object> options = new Dictionary<string, object>();
			options.Add("@initialize", entityOptions);
			entityOptions[m_latitudeProperty.Name] = lat;
			entityOptions[m_longitudeProperty.Name] = lng;
			return options;
		}

		protected override void Load(DynamicEntity entity)
		{
			// check if the entity gps coordinates are specified
			if (m_initialEntityPosition != null && View != null && PairedList != null && ((BaseEntityList)PairedList).Relationship != null)
			{
				// Coordinates on the relationship target take the place of the stored initial
				// position, and a new array is created only when the latitude value (i == 0) is
				// found.
				double[] position = m_initialPosition;
				DynamicEntity target = ((BaseEntityList)PairedList).Relationship.Target as DynamicEntity;
				for (int i = 0; i < 2; i++)
				{
					double? val = TryGetNumericValue(target, m_initialEntityPosition[i]);
					if (val.HasValue)
					{
						if (i == 0)
							position = new double[2];
						position[i] = val.Value;
					}
				}
				m_initialPosition = position;
			}

			base.Load(entity);
		}

		//transforms numeric values (including primitive types) to double type
		private static double? TryGetNumericValue(DynamicEntity target, string fieldName)
		{
			object value;
			// Only a double, a decimal or a string that parses with the invariant culture gives a
			// value, so "12.5" becomes 12.5; any other type or a missing field gives null.
			double? val = null;
			if (target != null && target.TryGetValue(fieldName, out value))
			{
				val = value as double?;
				if (!val.HasValue)
				{
					decimal? dec = value as decimal?;
					if (dec.HasValue)
					{
						val = (double)dec.Value;
					}
					else
					{
						double result;
						if (double.TryParse(value as string, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out result))
						{
							val = result;
						}
					}
				}
			}
			return val;
		}

		public IDynamicEntityList PairedList { get; set; }

		private Fetch CreateFetch(string entityName, string filterText)
		{
			Fetch fetch;
			// The query starts from the paired list's own query, or else from a bare fetch
			// filtered by the primary field starting with the search text.
			if (PairedList != null)
			{
				fetch = PairedList.LoadDataQuery(filterText);
			}
			else
			{
				fetch = new Fetch(entityName);
				if (!string.IsNullOrEmpty(filterText))
				{
					string primaryField = fetch.Entity.Meta.PrimaryFieldName;
					if (!string.IsNullOrEmpty(primaryField))
						fetch.Entity.Filter.StartsWith(primaryField, filterText);
				}
			}

			Entity entity = fetch.Entity;
			MetaEntity meta = entity.Meta;

			// The count is taken before any attribute is added so that GetCellValue can shift
			// column ordinals past the added ones.
			m_originalAttrCount = GetAttributesCount(entity);
			entity.AddAttribute(meta.PrimaryKeyName, true);
			entity.AddAttribute(meta.PrimaryFieldName, true);

			m_latitudeProperty = null;
			m_longitudeProperty = null;

			List<Entity> entities = new List<Entity>();
			entities.Add(entity);
			Dictionary<Entity, Entity> parentsDictionary = new Dictionary<Entity, Entity>();
			parentsDictionary[entity] = null;
			// Breadth-first walk over the root entity and its link entities, ending at the first
			// entity whose attributes include both a latitude and a longitude field;
			// parentsDictionary lets the walk climb back to the root.
			for (int i = 0; i < entities.Count; i++)
			{
				Entity nextEntity = entities[i];
				if (nextEntity.Attributes != null)
				{
					m_latitudeProperty = nextEntity.Attributes.FirstOrDefault(p => DynamicEntity.IsGpsField(p.GetMetaProperty(nextEntity), DynamicEntity.LatitudeSuffixes));
					m_longitudeProperty = nextEntity.Attributes.FirstOrDefault(p => DynamicEntity.IsGpsField(p.GetMetaProperty(nextEntity), DynamicEntity.LongitudeSuffixes));

					if (m_latitudeProperty != null && m_longitudeProperty != null)
					{
						m_locationFilter = nextEntity.Filter;
						// With explicit GPS attributes the joins are left as they are.
						if (this._explictiGPSAttributes != null)
							break;
						// Each link on the path from the found entity up to the root becomes an
						// inner join, so only records that have the linked location are returned.
						while (nextEntity != null)
						{
							LinkEntity link = nextEntity as LinkEntity;
							if (link != null)
								link.LinkType = "inner";
							nextEntity = parentsDictionary[nextEntity];
						}
						break;
					}
				}
				if (nextEntity.Links != null)
				{
					foreach (LinkEntity le in nextEntity.Links)
					{
						entities.Add(le);
						parentsDictionary[le] = nextEntity;
					}
				}
			}
			// As a fallback, the root metadata is searched for GPS fields and these are added. If
			// none exist and no explicit attributes are set, null tells the caller there is no
			// query.
			if (m_latitudeProperty == null || m_longitudeProperty == null)
			{
				MetaProperty latitude = DynamicEntity.FindGpsField(meta, DynamicEntity.LatitudeSuffixes);
				MetaProperty longitude = DynamicEntity.FindGpsField(meta, DynamicEntity.LongitudeSuffixes);
				if (latitude != null && longitude != null)
				{
					m_latitudeProperty = entity.AddAttribute(latitude.Name, true);
					m_longitudeProperty = entity.AddAttribute(longitude.Name, true);
					m_locationFilter = entity.Filter;
				}
				else if (this._explictiGPSAttributes == null)
				{
					return null;
				}
			}
			// For example, if the list had 3 attributes and 2 new ones end up added,
			// m_originalAttrCount is 3 and m_addedAttrCount is 2.
			m_addedAttrCount = GetAttributesCount(entity) - m_originalAttrCount;
			return fetch;
		}
		int m_addedAttrCount;
		int m_originalAttrCount;
		Attribute m_latitudeProperty;
		Attribute m_longitudeProperty;
		Filter m_locationFilter;

		private List<Attribute> _explictiGPSAttributes;

		private static int GetAttributesCount(Entity fetchEntity)
		{
			return fetchEntity.Attributes != null ? fetchEntity.Attributes.Count : 0;
		}

		private void SetupLocationFilter(double[] areaToLoad, double[] excludedArea)
		{
			// Indexes 0 and 2 of each area are latitude bounds, and indexes 1 and 3 are longitude
			// bounds.
			Filter mainFilter = m_locationFilter;
			string latitudeFilterName = m_latitudeProperty.Name;
			string longitudeFilterName = m_longitudeProperty.Name;
			double xstart = areaToLoad[1];
			double xend = areaToLoad[3];
			mainFilter.Where(latitudeFilterName, "ge", areaToLoad[0]);
			mainFilter.Where(latitudeFilterName, "le", areaToLoad[2]);

			// inside the area (x range is normal)
			if (xstart <= xend)
			{
				mainFilter.Where(longitudeFilterName, "ge", xstart);
				mainFilter.Where(longitudeFilterName, "le", xend);
			}
			else
			{
				// A start greater than the end means the range crosses ±180, so either bound is
				// enough. With 170 and -170, both 175 and -175 match.
				Filter subFilter = mainFilter.Or();
				subFilter.Where(longitudeFilterName, "ge", xstart);
				subFilter.Where(longitudeFilterName, "le", xend);
			}

			// exclude the area (no points can be in it)
			if (excludedArea != null)
			{
				// A record is kept when it lies outside the excluded box: latitude below or above
				// it, or longitude outside its range.
				Filter subExcludeFilter = mainFilter.Or();
				xstart = excludedArea[1];
				xend = excludedArea[3];
				subExcludeFilter.Where(latitudeFilterName, "lt", excludedArea[0]);
				subExcludeFilter.Where(latitudeFilterName, "gt", excludedArea[2]);

				// outside the area (x range is normal)
				if (xstart <= xend)
				{
					subExcludeFilter.Where(longitudeFilterName, "lt", xstart);
					subExcludeFilter.Where(longitudeFilterName, "gt", xend);
				}
				else
				{
					// For a wrapped excluded range, a longitude is outside only when it is both
					// below the start and above the end, so the two conditions are grouped with
					// And.
					Filter subFilter = subExcludeFilter.And();
					subFilter.Where(longitudeFilterName, "lt", xstart);
					subFilter.Where(longitudeFilterName, "gt", xend);
				}
			}
		}

		protected override void UpdateCaption()
		{
			FilterGroup viewFilter = MapView.FilterGroup;
			if (viewFilter != null)
			{
				// The caption shows the selected text of the filter named "View", if there is one.
				FilterItem selected = viewFilter.Filters.FirstOrDefault(f => f.Name == "View");
				if (selected != null)
				{
					MapView.Caption = selected.SelectedText;
				}
			}
		}

		public override bool IsEntityFromList(IReference entity)
		{
			return entity.EntityName == EntityName;
		}

		public override void OnPrepareQueries(List<Fetch> requests, string searchText, double[] areaToLoad, double[] excludedArea)
		{
			Fetch fetch = CreateFetch(EntityName, searchText);
			if (fetch != null)
			{
				// The area filter is skipped when no area is given or when explicit attributes are
				// set, and a null fetch adds no request.
				if (areaToLoad != null && this._explictiGPSAttributes == null)
				{
					SetupLocationFilter(areaToLoad, excludedArea);
				}
				requests.Add(fetch);
			}
		}

		public Fetch CreateFetch()
		{
			List<Fetch> requests = new List<Fetch>();

			double left, top, right, bottom;
			// Returns null when the view has no region or when no GPS fields were found.
			if (View.GetRegion(out left, out top, out right, out bottom))
			{
				OnPrepareQueries(requests, MapView.FilterText, new double[] { left, top, right, bottom }, null);
			}
			return requests.FirstOrDefault();
		}

		[JsonProperty()]
		public string DefaultPinImage
		{
			get; set;
		}

		public List<Attribute> ExplictiGPSAttributes
		{
			get { return _explictiGPSAttributes; }
			set { _explictiGPSAttributes = value; }
		}

		public override bool GetEntityLocation(DynamicEntity entity, out double lat, out double lon)
		{
			object latitude = null;
			object longitude = null;
			if (this._explictiGPSAttributes == null)
			{
				latitude = entity[m_latitudeProperty.FullName];
				longitude = entity[m_longitudeProperty.FullName];
			}
			else
			{
				// The explicit list holds latitude at even indexes and longitude at the next odd
				// index, and the first pair with both values present wins.
				for (int i = 0; i < this._explictiGPSAttributes.Count; i += 2)
				{
					latitude = entity[this._explictiGPSAttributes[i].FullName];
					longitude = entity[this._explictiGPSAttributes[i + 1].FullName];
					if (latitude != null && longitude != null)
						break;
				}
			}
			if (latitude != null && longitude != null)
			{
				try
				{
					lat = Convert.ToDouble(latitude, CultureInfo.InvariantCulture);
					lon = Convert.ToDouble(longitude, CultureInfo.InvariantCulture);
					// A 0,0 position counts as no location, and a failed conversion also ends with
					// false and NaN coordinates.
					if (lat != 0 || lon != 0)
						return true;
				}
				catch
				{ }
			}
			lat = lon = double.NaN;
			return false;
		}

		public void SetEntityLocation(DynamicEntity entity, double lat, double lon)
		{
			string latitudeName, longitudeName;
			// Writes go to the first explicit pair if there is one, otherwise to the fields found
			// by CreateFetch.
			if (this._explictiGPSAttributes == null)
			{
				latitudeName = m_latitudeProperty.FullName;
				longitudeName = m_longitudeProperty.FullName;
			}
			else
			{
				latitudeName = this._explictiGPSAttributes[0].FullName;
				longitudeName = this._explictiGPSAttributes[1].FullName;
			}
			SetEntityGpsProperty(entity, latitudeName, lat);
			SetEntityGpsProperty(entity, longitudeName, lon);
		}

		private static void SetEntityGpsProperty(DynamicEntity entity, string propName, double coord)
		{
			// When the entity has no settable property of that name, the value is stored as a
			// custom double property.
			if (!entity.TrySetValue(propName, coord))
				entity.AddCustomProperty(propName, coord, CrmType.Double);
		}

		public override MapController.EntityAnnotation GetEntityAnnotation(DynamicEntity entity)
		{
			double lat;
			double lon;
			if (!GetEntityLocation(entity, out lat, out lon))
				return null;

			ListCellStyle style;
			int pinColor = 0;
			string imgUrl = null;
			string primaryValue = null;
			string secondaryValue = string.Empty;

			if (PairedList != null && PairedList.RowTemplates != null && PairedList.RowTemplates.Count > 0)
			{
				StringBuilder sb = new StringBuilder();
				// The index from template selection is halved to pick the row template.
				int index = PairedList.SelectTemplateWorkflow(View, entity, false, null) / 2;

				ListTemplateManager.RowInfo rowInfo = PairedList.RowTemplates[index];
				List<ListTemplateManager.CellInfo> cells = new List<ListTemplateManager.CellInfo>(rowInfo.CellTemplates);
				// Cells are ordered top to bottom by Bounds[1], then left to right by Bounds[0],
				// so the text reads in layout order.
				cells.Sort((ListTemplateManager.CellInfo a, ListTemplateManager.CellInfo b) => a.Bounds[1] == b.Bounds[1] ? a.Bounds[0] - b.Bounds[0] : a.Bounds[1] - b.Bounds[1]);
				foreach (ListTemplateManager.CellInfo cell in cells)
				{
					if (((int)cell.Kind & ~0xF000) == 0)
					{
						string value = GetCellValue(entity, cell, out style);
						if (cell.Style == "primary" || cell.Style == "Primary")
						{
							// The first cell styled as primary becomes the title. Other non-empty
							// values are joined with " | ", except after text ending in ':' or
							// '=', so "Phone:" then "555" gives "Phone:555".
							if (primaryValue == null)
								primaryValue = value;
						}
						else if (!string.IsNullOrEmpty(value))
						{
							if (sb.Length > 0)
								switch (sb[sb.Length - 1])
								{
									// this checks whether a text is mandatory title
									case ':':
									case '=':
										break;
									default:
										sb.Append(" | ");
										break;
								}
							sb.Append(value);
						}
					}
				}

				// pin color settings
				if (rowInfo.MapCell != null)
				{
					// The map cell supplies the pin image, and its style's BackColor gives the pin
					// color.
					imgUrl = GetCellValue(entity, rowInfo.MapCell, out style);
					if (style != null)
						pinColor = style.BackColor;
				}

				secondaryValue = sb.ToString();
			}

			if (primaryValue == null)
				primaryValue = entity.PrimaryName;

			if (imgUrl == null)
				imgUrl = DefaultPinImage;

			return new MapController.EntityAnnotation(entity, lat, lon, primaryValue, secondaryValue, imgUrl, pinColor);
		}

		private string GetCellValue(DynamicEntity entity, ListTemplateManager.CellInfo cell, out ListCellStyle style)
		{
			if (cell != null && !string.IsNullOrEmpty(cell.DataMember))
			{
				object value = null;
				string dataMember = cell.DataMember;
				// DataMember is either a constant, a numeric column ordinal, or a property name
				// read by reflection.
				if (cell.Constant)
				{
					value = dataMember;
				}
				else if (dataMember[0] >= '0' && dataMember[0] <= '9')
				{
					int ordinal = int.Parse(cell.DataMember, NumberFormatInfo.InvariantInfo);
					bool formatted = false;
					// An ordinal of 1000 or more asks for the formatted value, so 1002 means
					// column 2, formatted.
					if (ordinal >= 1000)
					{
						ordinal -= 1000;
						formatted = true;
					}
					// Ordinals at or past the original count are shifted by the number of added
					// attributes; with 3 original and 2 added attributes, ordinal 4 becomes 6.
					if (m_addedAttrCount > 0 && ordinal >= m_originalAttrCount)
						ordinal += m_addedAttrCount;
					value = entity.GetPropertyValue(ordinal, formatted);
				}
				else
				{
					PropertyInfo pi = entity.GetType().GetProperty(dataMember);
					if (pi != null)
						value = pi.GetValue(entity, null);
				}
				string format = "{0}";
				// A style's FormatString wins. Otherwise a Folder makes an image path, so Folder
				// "Icons" and value "star" give "Icons.star.png".
				if (ControllerFactory.Instance.ListStyles.TryGetValue(cell.Style, out style))
				{
					if (!string.IsNullOrEmpty(style.FormatString))
					{
						format = style.FormatString;
					}
					else if (!string.IsNullOrEmpty(style.Folder))
					{
						format = style.Folder + ".{0}";
						if (!string.IsNullOrEmpty(value as string) && !((string)value).EndsWith(".png"))
							format += ".png";
					}
				}
				// A null value returns null even when a style was found, though the style is still
				// passed out.
				if (value != null)
					return string.Format(CultureInfo.CurrentCulture, format, value);
			}
			else
			{
				style = null;
			}
			return null;
		}

		public string EntityName
		{
			get; set;
		}
	}
}
