/*
 * Drives the inline dropdown of a link item on a detail form. The constructor attaches to the
 * item's popup-open and text-change events, and Unregister detaches them. Opening the popup builds
 * a fresh relationship as the lookup source and reloads the list, and typing filters that list.
 * Pressing Enter or clicking a row commits the chosen entity. A commit either adds the entity
 * straight into a multi-party bound list, or, on the UI thread, closes the popup and replaces the
 * item's value or list content.
 */
namespace MobileCrm.UI
{
	using Renvaren.UI;
	using Data;
	using System.Collections.Generic;
	using System.ComponentModel;
	using System;

	public class InlineLookupController : MergedEntityController
	{
		// Serves as adapter from inline view to generic IDetailItemLink
		protected ItemReferenceLink m_linkHandler;

		public InlineLookupController(ItemReferenceLink linkHandler)
		{
			// Take popup control of generic link
			m_linkHandler = linkHandler;
			var itemLink = (IDetailItemInlineLink)linkHandler.Item;
			// The cast needs the link item to implement IDetailItemInlineLink; if it does not,
			// construction throws InvalidCastException.
			itemLink.PopupOpened += OnPopupOpened;
			itemLink.TextChanged += OnTextChanged;
		}

		/// <summary>
		/// Detaches the same two handlers the constructor attached; until this runs, the link item
		/// keeps calling into this controller.
		/// </summary>
		public void Unregister()
		{
			// Release popup control of generic link
			var itemLink = (IDetailItemInlineLink)m_linkHandler.Item;
			itemLink.PopupOpened -= OnPopupOpened;
			itemLink.TextChanged -= OnTextChanged;
		}


		void OnTextChanged(object sender, LinkItemTextChangedArgs e)
		{
			IListView listView = e.ListView;
			// Only a multi-party add makes AddSelectionToItem return true and fall through to
			// refilter. By then e.Text has been cleared, so the list is filtered with an empty
			// string.
			if (e.EnterPressed)
			{
				// On Enter with typed text and no selection, the first row is selected when it
				// holds a DynamicEntity, so that AddSelectionToItem picks it up.
				if (listView.SelectedIndex < 0 && !(string.IsNullOrEmpty(e.Text)))
				{
					// no selection - grab only if we are binded to email - list has 1 item
					if (listView.GetItemValue(0) is DynamicEntity)
					{
						listView.SelectedIndex = 0;
					}
				}
				// if we have selection execute add
				if (!AddSelectionToItem(listView, e))
					return;
			}

			// else only filter by this new string
			OnFilterChanged(listView, e.Text);
		}


		void OnPopupOpened(object sender, LinkItemPopupArgs e)
		{
			IListView listView = e.ListView;

			var entities = this.Entities;
			// With no entity types to search, the popup is closed at once and nothing is reloaded.
			if (entities == null || entities.Count == 0)
			{
				ClosePopup();
				return;
			}


			// We need to clear lookupSource here in case user closes popup with X
			this.LookupSource = null;
			if (e.IsOpen)
			{
				// A new relationship is built each time the popup opens. The email flag becomes
				// true only when the item value is an ActivityPartyList marked as an email party.
				this.LookupSource = m_linkHandler.CreateRelationship();

				var parties = (m_linkHandler.Item.Value as ActivityPartyList);
				m_isEmailLookup = (parties != null) && parties.IsEmailParty;
			}

			// Closing also passes through Reload, with IsOpen false and the lookup source already
			// set to null.
			Reload(listView, e.IsOpen, null);
		}

		protected override void OnRowClick(object sender, EventArgs e)
		{
			IListView listView = (IListView)sender;
			AddSelectionToItem(listView, null);
		}

		/// <summary>
		/// Returns true only when the entity went straight into a multi-party bound list. The
		/// single-value path only schedules its work on the UI thread and returns false, as does
		/// the case where nothing is found to add.
		/// </summary>
		bool AddSelectionToItem(IListView listView, LinkItemTextChangedArgs e)
		{
			var detailItem = m_linkHandler.Item;
			var listSource = detailItem.Value as IBindingList;

			object item = null;
			var selectedIndex = listView.SelectedIndex;
			if (selectedIndex >= 0)
			{
				// A selected row that is not a DynamicEntity leaves item null, so nothing is
				// added.
				item = listView.GetItemValue(selectedIndex) as DynamicEntity;
			}
			else if (e != null && !string.IsNullOrEmpty(e.Text) && listSource != null)
			{
				var isEmail = (listSource as ActivityPartyList);
				if (isEmail != null && isEmail.IsEmailParty)
				{
					// Create temp entity from text
					item = isEmail.CreateDirectFromEmail(e.Text);
				}
			}

			if (item != null)
			{
				if (e != null)
					e.Text = string.Empty;

				// The multi-party add runs on the calling thread, skips duplicates and leaves the
				// popup open.
				if (listSource != null && m_linkHandler.IsMultiParty)
				{
					if (!listSource.Contains(item))
					{
						listSource.Add(item);
					}
					return true;
				}
				else
				{
					// Clearing the list before adding leaves it with only the new entry; if the
					// entity is already present, the list is left as it is.
					m_linkHandler.View.Form.InvokeOnUIThread((z) =>
						{
							// Clear current popup and close
							((IDetailItemInlineLink)detailItem).ClosePopup();
							if (listSource == null)
							{
								detailItem.Value = item;
							}
							else
							{
								if (!listSource.Contains(item))
								{
									if (!m_linkHandler.IsMultiParty)
									{
										listSource.Clear();
									}
									listSource.Add(item);
								}
							}
						}, null);
				}
			}
			return false;
		}

		void ClosePopup()
		{
			// The link item is passed as the state argument and cast back inside the callback.
			m_linkHandler.View.Form.InvokeOnUIThread((e) =>
				{
					IDetailItemInlineLink link = (IDetailItemInlineLink)e;
					link.ClosePopup();
				},
				m_linkHandler.Item);
		}

		protected override IList<string> Targets
		{
			get { return m_linkHandler.Targets; }
		}

		protected override string AllowedViews
		{
			get { return m_linkHandler.InlineViews; }
		}

		protected override MobileCrm.Data.Relationship LookupSource { get; set; }
	}
}
