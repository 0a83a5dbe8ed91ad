/*
 * Merges two or more records of one entity into a master record the user picks, then saves the
 * result in a chain of asynchronous steps. ShowDialog reloads the records with all attributes,
 * puts them in the caller's order and opens the form. Initialize builds one detail view whose
 * layout is later read back by index: the master picker at 0, an optional status combo at 1, a
 * separator, the field pickers, then the child checkboxes. Save copies each field's chosen value
 * onto the master and saves it, re-points checked child records to the master one type at a time,
 * may set the status of the other records, and finally shows the accumulated log. MergeLinkHandler
 * holds the chosen value index of each picker, and MergeLinkHandler2 moves the field pickers when
 * the master changes.
 */
using System;
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;

using MobileCrm.Data;
using MobileCrm.Data.Online;
using MobileCrm.Data.FetchXml;

using Renvaren.UI;


namespace MobileCrm.UI.Duplicate
{
	/// <summary>
	/// Implements merge form.
	/// </summary>
	public class MergeForm : FormController
	{
		/// <summary>
		/// Records being merged, in display order; every picker's selected index is an index into
		/// this list.
		/// </summary>
		IList<DynamicEntity> m_entities;
		string m_entityName;

		/// <summary>
		/// Half-open view index range of the field pickers; Save walks it and casts each item to a
		/// link item with a MergeLinkHandler.
		/// </summary>
		int m_fieldStart, m_fieldEnd;
		/// <summary>
		/// Half-open view index range of the child checkboxes; both stay 0 when AllowMergeChildren
		/// is false, so SaveChildren collects nothing.
		/// </summary>
		int m_childStart, m_childEnd;


		IDetailView m_view;
		
		ICommand m_saveCommand;


		/// <summary>
		/// Shows the merge dialog for selected entity instances.
		/// </summary>
		/// <param name="isOnline">>A value indicating whether the operation is load from online(true) or local(false).</param>
		/// <param name="form">The parent form.</param>
		/// <param name="items">The instances to merge.</param>
		public static void ShowDialog(bool isOnline, IForm form, IList<DynamicEntity> items)
		{
			//query db for items
			Fetch loadQuery = new Fetch(items[0].Meta);
			// All attributes are loaded so that InitializeFields can offer every property.
			loadQuery.Entity.AddAttributes();
			// Only the records passed in are loaded, matched by primary key.
			loadQuery.Entity.Filter.In(loadQuery.Entity.Meta.PrimaryKeyName, items.Select(x => x.Id), false);

			DynamicRepository rep = new DynamicRepository(loadQuery, null, false);
			rep.LoadList(isOnline,

				delegate(List<DynamicEntity> entities, Exception loadException, bool completed)
				{
					// A load error is reported and ends this callback with true; other calls
					// return false.
					if (loadException != null)
					{
						form.SayError(loadException);
						return true;
					}
					if (completed)
					{
						// Fewer than two loaded records leave nothing to merge, so no form opens.
						if (entities.Count < 2)
						{
							form.SayText("Unable to load entities");
						}
						else
						{
							//sort entities by item indexes in list, this places records originally displayed to the user
							//first, so user makes sure that he merges the same records he has chosen for merge
							int newIndex = 0;
							// Moves each loaded record to the position of its item, e.g. items
							// [A,B] with loaded [B,A]: A is removed from index 1 and inserted at
							// 0, giving [A,B]; loaded records missing from items stay at the end.
							for (int i = 0; i < items.Count; i++)
							{
								int ix = entities.IndexOf(x => x.Id == items[i].Id);
								if (ix >= 0)
								{
									DynamicEntity e = entities[ix];
									entities.RemoveAt(ix);
									entities.Insert(newIndex++, e);
								}
							}

							MergeForm mergeForm = new MergeForm(entities);
							mergeForm.ShowModal(form);
						}
					}
					return false;
				},
				() => form.ShowLocalizedWait("Msg.Loading") //show loading wait window
				);
		}

		#region Init

		/// <summary>
		/// Result text built by AppendLog during one save chain; cleared at the start of Save and
		/// shown by ShowLog.
		/// </summary>
		StringBuilder m_log = new StringBuilder();

		/// <summary>
		/// Creates new instance of MergeForm.
		/// </summary>
		/// <param name="entities">The entities to merge.</param>
		public MergeForm(IList<DynamicEntity> entities)
		{
			// The list must not be empty; its first record decides the entity whose metadata the
			// form uses.
			m_entityName = entities[0].EntityName;
			m_entities = entities;
			this.DisposeOnClose = true;

			// Both flags are read in Initialize, so they only take effect when set before it runs.
			this.AllowMergeChildren = true;
			this.AllowDeactivate = true;
		}

		/// <summary>
		/// Gets or sets a value indicating wheather form should show fields that will be updated to slave records.
		/// </summary>
		public bool AllowMergeChildren { get; set; }


		/// <summary>
		/// Gets or sets a value indicating wheather form should remove (deactivate) slave instances.
		/// </summary>
		public bool AllowDeactivate { get; set; }


		/// <summary>
		/// Initializes the merge form.
		/// </summary>
		protected override void Initialize()
		{
			base.Initialize();

			Form.Caption = Localization.Get("Cmd.Merge");
			Form.IsWideModal = true;

			MetaEntity meta = Metadata.Entities[m_entityName];

			//init view
			IDetailView dv = Form.AddDetailView(null, null);
			m_view = dv;

			DetailViewItemStyle baseStyle = ControllerFactory.Instance.DefaultDetailItemStyle;

			string clearText = "[" + Localization.Get("Msg.Empty") + "]";

			//init select primary
			IDetailItemLink itemPrimary = dv.CreateItem<IDetailItemLink>();
			itemPrimary.Label = Localization.Get("Merge.Primary");
			itemPrimary.IsEnabled = false;
			itemPrimary.Name = "primary";

			Func<DynamicEntity, string> entityLabelFunc = GetEntityLabel;

			// When one record is online and the other local, labels show Server or Local, alone if
			// both primary names match, otherwise after the name.
			if (m_entities.Count == 2 && m_entities[0].IsOnline != m_entities[1].IsOnline)
			{ //entities from server vs. local
				string serverLabel = Localization.Get("Merge.Server");
				string localLabel = Localization.Get("Merge.Local");

				if (m_entities[0].PrimaryName == m_entities[1].PrimaryName)
					entityLabelFunc = (e) => e.IsOnline ? serverLabel : localLabel;
				else
					entityLabelFunc = (e) => GetEntityLabel(e) + " (" + (e.IsOnline ? serverLabel : localLabel) + ")";
			}

			var itemPrimaryBindList = new BindingListEx<object>();
			itemPrimaryBindList.AddRange(m_entities.Select(entityLabelFunc));

			itemPrimary.Value = itemPrimaryBindList;
			// This handler's Selected value becomes the master index that Save reads through
			// SelectedMaster.
			itemPrimary.Handler = new MergeLinkHandler2(itemPrimaryBindList, 0, itemPrimary, dv, clearText);

			dv.AddItem(itemPrimary, baseStyle);


			//status field
			string fieldStatus = meta.StatusFieldName;
			// Without a status field no combo is added, and view index 1 holds the fields
			// separator instead.
			if (!String.IsNullOrEmpty(fieldStatus))
			{
				var plstatus = meta[fieldStatus];
				IDetailItemComboBox cmb = dv.CreateItem<IDetailItemComboBox>();
				cmb.DisplayMember = "Key";
				cmb.ValueMember = "Value";
				var list = DetailViewBuilder.CreatePropertyComboItems(plstatus, false);
				// The leading entry has a null value, which SaveSlaveRecords treats as leaving the
				// other records' status unchanged.
				list.Insert(0, new KeyValuePair<string, object>("[" + Localization.Get("Merge.StatusNoAction") + "]", null));
				cmb.ListDataSource = list;
				cmb.Name = fieldStatus;
				cmb.Label = Localization.Get("Merge.SlaveStatus");

				if (Metadata.GetState(m_entityName, 2) == 1)
					cmb.Value = 2;

				// Hiding the combo and clearing its value keeps SaveSlaveRecords from changing
				// status.
				if (!AllowDeactivate)
				{
					cmb.IsVisible = false;
					cmb.Value = null;
				}

				dv.AddItem(cmb, baseStyle);
			}

			//init separator
			DetailViewItemStyle style = baseStyle.Clone();
			style.LabelPosition = LabelPosition.Above;
			style.LabelHorizontalAlignment = ContentAlignment.Left;
			AddSeparator(dv, "Merge.Fields", style);
			// Field pickers occupy the view indexes added between this point and m_fieldEnd.
			m_fieldStart = dv.Count;

			//init items
			InitializeFields(meta, dv, clearText);

			m_fieldEnd = dv.Count;

			if (AllowMergeChildren)
			{ //children
				AddSeparator(dv, "Merge.Children", style);
				m_childStart = dv.Count;

				InitializeChildren(meta, dv);

				m_childEnd = dv.Count;
			}

			//init save
			m_saveCommand = Command.Create<MergeForm>(this, "Save", f => f.Save());
			// Save runs only through this primary command, which Save clears at its start.
			Form.PrimaryCommand = m_saveCommand;
		}

		static string GetEntityLabel(DynamicEntity e)
		{
			string valueLabel = e.PrimaryName;
			if (String.IsNullOrEmpty(valueLabel))
				valueLabel = "[" + Localization.Get("Msg.Empty") + "]";

			return valueLabel;
		}

		/// <summary>Adds the separator in detail view</summary>
		/// <param name="dv">The detail view.</param>
		/// <param name="label">The label text.</param>
		/// <param name="style">The item style.</param>
		private static void AddSeparator(IDetailView dv, string label, DetailViewItemStyle style)
		{
			dv.AddItem(typeof(IDetailItemSeparator), "-", Localization.Get(label), false, null, style, false);
		}

		/// <summary>
		/// Initializes the fields detail items
		/// </summary>
		/// <param name="meta">The meta.</param>
		/// <param name="dv">The detail view.</param>
		/// <param name="clearText">The clear text.</param>
		private void InitializeFields(MetaEntity meta, IDetailView dv, string clearText)
		{
			DetailViewItemStyle baseStyle = ControllerFactory.Instance.DefaultDetailItemStyle;

			// Properties are listed by their localized label, sorted case-insensitively.
			var list = meta.Properties.Select(m => new KeyValuePair<string, MetaProperty>(Localization.Get(m_entityName, m.Name), m)).ToList();
			list.Sort((a, b) => String.Compare(a.Key, b.Key, StringComparison.OrdinalIgnoreCase));

			foreach (var kv in list)
			{
				MetaProperty pl = kv.Value;
				string name = pl.Name;
				CrmType pt = pl.Type;
				// Picklist, date-time, entity collection and image properties and system audit
				// fields are never offered.
				if (pt != CrmType.Picklist && pt != CrmType.DateTime && pt != CrmType.EntityCollection && pt != CrmType.Image && !Metadata.IsSystemAuditField(name))
				{
					BindingListEx<object> values = new BindingListEx<object>();

					object vSlave = null;
					bool isFirst = true, allNull = true;
					foreach (var e in m_entities)
					{
						int propIndex;
						object value = null;
						object rawValue = null;
						if (e.TryGetPropertyIndex(name, out propIndex))
						{
							// The formatted value is shown to the user; the raw value is used to
							// decide whether the records differ.
							value = e.GetPropertyValue(propIndex, true);
							rawValue = e.GetPropertyValue(propIndex, false);
						}

						string valueLabel = null;
						if (value != null)
						{
							valueLabel = value.ToString();
						}

						if (String.IsNullOrEmpty(valueLabel))
							valueLabel = clearText;

						values.Add(valueLabel); //items from form

						// Despite its name, allNull stays true only while each raw value equals
						// the previous record's, e.g. raw [5,5,5] keeps it true while [5,null]
						// clears it.
						if (!isFirst && allNull)
							allNull = Object.Equals(rawValue, vSlave);

						isFirst = false;
						vSlave = rawValue;
					}

					// A field whose raw values are the same on every record offers no choice and
					// is skipped.
					if (allNull)
						continue;

					//index of first non null value
					int index = 0;
					// Reference comparison works here because empty values were given the
					// clearText instance itself; the first non-empty label becomes the default
					// choice.
					for (; index < values.Count && values[index] == clearText; index++)
						continue;

					if (index == values.Count)
						continue;

					//add detail item
					IDetailItemLink item = dv.CreateItem<IDetailItemLink>();
					item.Label = kv.Key;
					item.IsEnabled = false;
					item.Name = name;
					item.Value = values;
					// The default is the first non-empty value, not the master's;
					// MergeLinkHandler2 re-points it when the master changes.
					item.Handler = new MergeLinkHandler(values, index, item);
					dv.AddItem(item, baseStyle);
				}
			}
		}

		/// <summary>
		/// Initializes children detail view
		/// </summary>
		/// <param name="meta">The meta.</param>
		/// <param name="dv">The detail view.</param>
		private void InitializeChildren(MetaEntity meta, IDetailView dv)
		{
			DetailViewItemStyle style = ControllerFactory.Instance.DefaultDetailItemStyle;

			// Candidate child entities are enabled ones without the NoChildren attribute, minus
			// two excluded names, sorted by plural label.
			var list = (from m in Metadata.Entities.Values where Metadata.IsEntityEnabled(m) && (m.Attributes & MetaEntityAttributes.NoChildren) == 0 && m.Name != "activityparty" && m.Name != "renvaren_sharepointdoc" select new KeyValuePair<string, MetaEntity>(Localization.GetPlural(m.Name), m)).ToList();
			list.Sort((a, b) => String.Compare(a.Key, b.Key, StringComparison.OrdinalIgnoreCase));

			foreach (var kv in list)
			{
				MetaEntity entity = kv.Value;
				// Only reference properties that can target the merged entity are offered.
				MetaProperty[] properties = (from p in entity.Properties where p.IsReference && p.Targets != null && p.Targets.Contains(m_entityName) select p).ToArray();

				if (properties.Length == 0)
					continue;

				bool hasMultipleRefs = properties.Length > 1;
				foreach (MetaProperty p in properties)
				{
					// The "entity.property" name is split again in SaveChildRecords, so neither
					// part may contain a dot.
					string name = entity.Name + "." + p.Name;
					string label = kv.Key;

					if (hasMultipleRefs)
						label = label + "(" + Localization.Get(name) + ")";

					IDetailItemCheckBox item = dv.CreateItem<IDetailItemCheckBox>();
					item.Label = label;
					item.IsEnabled = true;
					item.Name = name;
					item.Value = false; //selected 
					item.IsNullable = false;
					dv.AddItem(item, style);
				}
			}
		}

		/// <summary>
		/// Gets the master item index.
		/// </summary>
		public int SelectedMaster
		{
			get
			{
				// View index 0 is always the master picker added first in Initialize.
				var linkItem = (IDetailItemLink)m_view[0];

				var handler = (MergeLinkHandler)linkItem.Handler;
				return handler.Selected;
			}
		}

		#endregion

		#region Save


		/// <summary>
		/// Saves merge and closes form.
		/// </summary>
		void Save()
		{
			// Clearing the primary command keeps the save from being started again while the chain
			// runs.
			Form.PrimaryCommand = null;

			//create log
			//---------------------
			m_log.Clear();

			//change items
			//----------------------
			int m = SelectedMaster;

			//apply values to master 
			var master = m_entities[m];
			for (int i = m_fieldStart; i < m_fieldEnd; i++)
			{
				var item = m_view[i];
				var handler = (MergeLinkHandler)((IDetailItemLink)item).Handler;
				// Only fields whose chosen record differs from the master are copied onto it.
				if (handler.Selected != m)
				{
					string name = item.Name;
					object val = m_entities[handler.Selected][name];

					// Reference lists are copied item by item into the master's existing list
					// instead of replacing it.
					var vslist = val as IList<global::MobileCrm.Data.IReference>;
					if (vslist != null)
					{
						var lmaster = (IList<global::MobileCrm.Data.IReference>)master[name];

						lmaster.Clear();
						foreach (var v in vslist)
							lmaster.Add(v);
					}
					else
						master[name] = val;
				}
			}

			DynamicRepository.SaveInstance(master,

				ex =>
				{ //on save master
					// Passing -1 logs a success line with no count; a failed master save ends the
					// chain and shows the log.
					AppendLog(ex, "Merge.Primary", -1);

					if (ex == null)
					{ //continue saving
						SaveChildren(master);
					}
					else
						ShowLog();

				},
				() => Form.ShowPleaseWait(Localization.Get("Msg.Saving") + " " + master.PrimaryName) //show wait window while saving
			);

		}

		/// <summary>
		/// Occurs when merge successfuly saved.
		/// </summary>
		public event EventHandler Saved;


		void SaveChildren(DynamicEntity master)
		{
			List<string> children = new List<string>();
			for (int i = m_childStart; i < m_childEnd; i++)
			{
				var item = m_view[i];
				// true.Equals accepts a boxed true and is false for null or unchecked values.
				if (true.Equals(item.Value))
					children.Add(item.Name);
			}

			// Ids of every record except the master; child records pointing to any of them are
			// re-pointed.
			object[] idList = (from e in m_entities where !Object.ReferenceEquals(e, master) select (object)e.Id).ToArray();

			// Status filter values for child records; only children whose statecode is 0 or 3 are
			// updated.
			object[] activeState = new object[] { 0, 3 };

			SaveChildRecords(master, children, 0, idList, activeState);
		}

		void SaveChildRecords(DynamicEntity master, List<string> children, int index, object[] idList, object[] activeState)
		{
			// Child types are processed one at a time, each started from the previous one's
			// completion callback; after the last one the slave records are handled.
			if (index >= children.Count)
			{ //all records are changed
				SaveSlaveRecords(master);
			}
			else
			{
				string[] names = children[index].Split('.');
				var childEntityName = names[0];
				var lookupName = names[1];
				var childMeta = Metadata.Entities[childEntityName];

				//create query
				Fetch queryUpdate = new Fetch(childMeta);
				var fe = queryUpdate.Entity;
				fe.AddAttribute(childMeta.PrimaryKeyName, true);
				fe.AddAttribute(lookupName, true);
				// The query loads only the primary key and lookup of children that reference a
				// merged-away record; when the child has a status field, the statecode filter is
				// added too.
				fe.Filter.In(lookupName, idList);

				//filter inactive records
				if (!String.IsNullOrEmpty(childMeta.StatusFieldName))
					fe.Filter.Where("statecode", "in", activeState);

				int updatedCount = 0;
				//update childs - fetch all child entities wich references on merged
				new DynamicRepository(queryUpdate, null, false).UpdateEntities(master.IsOnline,

					list =>
					{ //save
						// Each delivered list is re-pointed to the master and its size added to
						// the running count.
						foreach (var child in list)
							child[lookupName] = master;

						//save count
						updatedCount += list.Count;
					},

					ex =>
					{ //on compltete
						// Errors are logged but do not stop the chain; the next child type is
						// processed regardless.
						AppendLog(ex, childEntityName, updatedCount);

						//save next children
						SaveChildRecords(master, children, index + 1, idList, activeState);
					},

					() => Form.ShowPleaseWait(Localization.Get("Msg.Saving") + " " + Localization.Get(childEntityName)) //show wait window while saving
				);
			}
		}

		void SaveSlaveRecords(DynamicEntity master)
		{
			// Index 1 is read as the status combo; any value that is not an int, including the
			// null no-action entry, skips the status update.
			int? _s = m_view[1].Value as int?; //status 

			if (_s.HasValue)
			{
				//apply state
				int s = _s.Value;
				int updatedCount = 0;

				foreach (var e in m_entities)
				{
					if (!Object.ReferenceEquals(e, master))
					{
						// The chosen status is set under the combo's name, which is the entity's
						// status field name.
						e.TrySetValue(m_view[1].Name, s);
						updatedCount++;
					}
				}

				//save entities
				var update = (from e in m_entities where !Object.ReferenceEquals(e, master) select e).ToList();
				// All non-master records are saved in one request whose callback logs the outcome
				// and shows the log.
				OnlineRepository.AddRequest(new SaveMultipleRequest
				{
					Entities = update,
					Callback = _r =>
					{
						Exception ex = ((SaveRequest)_r).Exception;
						AppendLog(ex, "Merge.Slave", updatedCount);
						ShowLog();
					},

					WaitWindow = Form.ShowPleaseWait(Localization.Get("Msg.Saving") + " " + Localization.Get("Merge.Slave"))
				}, master.IsOnline);
			}
			else
				ShowLog();
		}

		void ShowLog()
		{
			// Saved is raised whenever the chain ends, including after a failed master save.
			if (Saved != null)
				Saved(this, EventArgs.Empty);

			m_view.IsEnabled = false;

			// The form closes on the UI thread once the log message box is dismissed.
			Form.MessageBox(x =>
			{
				Form.InvokeOnUIThread(_ =>
				{
					CloseForm();
				}, null);
			}, m_log.ToString(), true, null, Localization.Get("Cmd.Ok"));
		}

		void AppendLog(Exception ex, string locId, int updatedCount)
		{
			var name = Localization.Get(locId);

			// A count of 0 writes no success line, a negative count writes it without a number,
			// and e.g. 3 appends ": 3".
			if (updatedCount != 0)
				m_log.Append(Localization.Get("Merge.StatusOK")).Append(" ").Append(name).
									Append(updatedCount >= 0 ? (": " + updatedCount) : null).AppendLine();

			if (ex != null)
			{
				m_log.Append(Localization.Get("Merge.StatusErr")).Append(" ").Append(name).AppendLine();
				m_log.Append(ex).AppendLine();
				m_log.AppendLine("----------------------------");
			}
		}

		#endregion
	}

	class MergeLinkHandler2 : MergeLinkHandler
	{
		object m_clearText;
		IDetailView m_view;

		public MergeLinkHandler2(IList<object> values, int selected, IDetailItemLink item, IDetailView dv, object clearText)
			: base(values, selected, item)
		{
			m_view = dv;
			m_clearText = clearText;
		}

		public override void OnClick(object value, bool textClick)
		{
			int index = Selected;
			base.OnClick(value, textClick);
			int master = Selected;

			if (master != index)
			{
				IDetailView dv = m_view;
				// Assumes indexes 0 to 2 hold the master picker, status combo and separator; the
				// loop stops at the first item that is not a link item.
				for (int i = 3; i < dv.Count; i++)
				{
					IDetailItemLink item = dv[i] as IDetailItemLink;
					if (item == null)
						break;

					var hLink = (MergeLinkHandler)item.Handler;
					// Fields where the new master's value is the empty placeholder keep their
					// previous choice, e.g. values ["Ann", empty] stay on 0 when the master moves
					// to 1.
					if (hLink.Values[master] != m_clearText)
						hLink.Selected = master;
				}
			}
		}
	}

	class MergeLinkHandler : IDetailViewItemDelegate2
	{
		IDetailItemLink m_item;

		IList<object> m_values;
		/// <summary>
		/// Index into m_values of the chosen value; the same list object is also the link item's
		/// Value.
		/// </summary>
		int m_selected;

		public MergeLinkHandler(IList<object> values, int selected, IDetailItemLink item)
		{
			m_values = values;
			m_selected = selected;
			m_item = item;
		}

		public IList<object> Values
		{
			get { return m_values; }
		}

		/// <summary>
		/// Gets or sets the selected values index.
		/// </summary>
		public int Selected
		{
			get { return m_selected; }
			set
			{
				m_selected = value;
				// Assigning the same list again hands the item its values after the selection
				// changes.
				m_item.Value = m_values;
			}
		}

		public string FormatValue(object value) { return (string)value; }

		public object GetImage(object value) { return null; }

		public int GetTextColor(object value)
		{
			// The selected value is drawn in one ARGB colour and all others in opaque black;
			// entries are matched by reference.
			return (m_values[m_selected] == value) ? unchecked((int)0xff358455) : unchecked((int)0xff000000);
		}

		public virtual void OnClick(object value, bool textClick)
		{
			if (textClick)
			{ //change active value
				// The clicked entry is matched by reference, so entries sharing one instance, such
				// as the empty placeholder, resolve to the first of them.
				for (int i = 0; i < m_values.Count; i++)
				{
					if (m_values[i] == value)
					{
						Selected = i;
						break;
					}
				}
			}
		}

	}
}
