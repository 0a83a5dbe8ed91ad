/*
 * Lets the user pick several resolution snippets in order and, on confirm, joins their
 * descriptions into one string sent through the static OnSnippetsConfirmed event. Each entity's
 * name field holds its pick number, saved at each click, with a blank value meaning not picked.
 * The form-closing handler clears those numbers when the form closes without confirming.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using MobileCrm.Controllers.DalveRo;
using MobileCrm.Data;
using MobileCrm.Data.FetchXml;
using MobileCrm.UI;
using Renvaren.UI;
using ViewMode = MobileCrm.UI.ViewMode;

namespace MobileCrm.Controllers.DalveRo
{
	public class ResolutionSnippet : DynamicEntityList
	{
		#region Custom Members

		public static event ResolutionSnippetsConfirmation.SnippetsConfirmed OnSnippetsConfirmed;

		//  This form takes in multiple selections (resolution snippets) from the mobile user and creates a delimited string that is passed on through the OnSnippetsConfirmed event
		private List<DynamicEntity> _selectedResolutionSnippets;
		private IFilterListView _currentListView;
		/// <summary>
		/// Kept as a field so OnCommand can unsubscribe it before the form closes.
		/// </summary>
		readonly EventHandler<CancelEventArgs> _clear;

		public ResolutionSnippet()
		{
			_clear = (sender, e) => ClearCount(sender, e);
		}
		#endregion

		#region Overrides

		protected override void CustomizeQuery(string filterText, Fetch fetch)
		{
			fetch.Entity.OrderBy("gpresolutioncode", true);
			base.CustomizeQuery(filterText, fetch);
		}

		protected override void OnRowClick(object sender, EventArgs args)
		{
			// A blank name means not picked: picking appends the snippet and stores its position,
			// e.g. the third pick stores 3.
			if (string.IsNullOrEmpty(Convert.ToString(Selected["name"]).Trim()))
			{
				_selectedResolutionSnippets.Add(Selected);
				Selected["name"] = _selectedResolutionSnippets.Count;
				Selected.Save();
			}
			else
			{
				// Unpicking removes the snippet and renumbers those after it: removing B from A=1,
				// B=2, C=3 gives C=2.
				var removedIndex = Convert.ToInt32(Selected["name"]) - 1;
				Selected["name"] = string.Empty;
				Selected.Save();
				_selectedResolutionSnippets.Remove(Selected);

				// Set after saving, so the space is not stored.
				Selected["name"] = " ";

				for (int i = removedIndex; i < _selectedResolutionSnippets.Count; i++)
				{
					_selectedResolutionSnippets[i]["name"] = i + 1;
					_selectedResolutionSnippets[i].Save();
				}
			}

			// Moving away and back to the same row redraws it with its new number.
			ListView.SelectedIndex--;
			ListView.SelectedIndex++;
		}

		public override void SetView(ViewMode mode, IFilterListView listView)
		{
			// Always lists in lookup mode, whatever mode is passed.
			base.SetView(ViewMode.Lookup, listView);

			if (listView != null)
			{
				_selectedResolutionSnippets = new List<DynamicEntity>();

				_currentListView = listView;

				_currentListView.Form.FormClosing += (sender, e) => _clear(sender, e);

				ListView.Form.PrimaryCommand = CommandFactory.Create<ResolutionSnippet>(this, "Create", "Create",
				resolutionSnippetList => resolutionSnippetList.OnCommand());
			}
		}

		/// <summary>
		/// Joins descriptions in pick order, each followed by "; ", and clears every pick number.
		/// The event is raised with an empty string when nothing was picked.
		/// </summary>
		protected override void OnCommand()
		{
			var resolutionSnippetNoteText = string.Empty;
			_selectedResolutionSnippets.ForEach(selectedResolutionNote =>
			{
				resolutionSnippetNoteText += $"{selectedResolutionNote["description"]}; ";
				selectedResolutionNote["name"] = string.Empty;
				selectedResolutionNote.Save();
			});

			if (!string.IsNullOrEmpty(resolutionSnippetNoteText))
			{
				var args = new ResolutionSnippetsConfirmation.SnippetsConfirmedEventArgs(resolutionSnippetNoteText);
				if (OnSnippetsConfirmed != null)
					OnSnippetsConfirmed(this, args);
			}
			else
			{
				var args = new ResolutionSnippetsConfirmation.SnippetsConfirmedEventArgs(String.Empty);
				if (OnSnippetsConfirmed != null)
					OnSnippetsConfirmed(this, args);
			}

			if (_currentListView != null)
			{
				_currentListView.Form.PrimaryCommand = null;
				_currentListView.Form.Close();
				_currentListView.Form.FormClosing -= _clear;
			}
		}

		// Clear the viewed items count if form is closed without pressing button, then subsequent times the form cannot be opened
		private CancelEventArgs ClearCount(object sender, CancelEventArgs args)
		{
			// Clears the saved pick numbers so the list starts with no snippets picked on the next
			// open.
			_selectedResolutionSnippets.ForEach(selectedResolutionNote =>
			{
				selectedResolutionNote["name"] = string.Empty;
				selectedResolutionNote.Save();
			});

			return args;
		}

		#endregion

	}
}
