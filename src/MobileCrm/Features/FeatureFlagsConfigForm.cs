/*
 * Builds a modal form that lists every flag from the feature-flags manager as an on/off switch
 * followed by a text field for its value, with a search box above them. Initialize reads the flags
 * and keeps them in _sourceFlags as the baseline. It then builds a search section and a flag
 * section in a one-column grid and wires a change handler on each section. The flag section holds
 * items strictly in switch/value pairs, which both the visibility filter and Save depend on. Save
 * sends only the pairs that differ from the baseline to the manager's OverrideFlags, then closes
 * the form with a summary message.
 */
using MobileCrm.Controllers;
using MobileCrm.UI;
using MobileCrm.UI.Controllers;
using Renvaren.Common.Features;
using Renvaren.UI;
using System;
using System.Collections.Generic;
using System.Linq;

namespace MobileCrm.Features
{
	internal class FeatureFlagsConfigForm : FormController
	{
		/// <summary>
		/// Snapshot of the flags taken when the form opened. Save looks up each edited flag here by
		/// name, so unchanged flags are not sent as overrides.
		/// </summary>
		private (string name, bool enabled, string value)[] _sourceFlags;
		private IFlexiGridView _viewGrid;
		/// <summary>
		/// Sections are kept in insertion order: index 0 is the search section and index 1 is the
		/// flag section that GetFlagList returns.
		/// </summary>
		private DetailViewsList _viewList;

		/// <summary>
		/// Toggled by the secondary command. While true, value fields are shown even when their
		/// text is empty.
		/// </summary>
		private bool _showingAllValues;
		private string _searchText;

		public static FeatureFlagsConfigForm Show(IForm owner)
		{
			var instance = new FeatureFlagsConfigForm();
			instance.ShowModal(owner);
			return instance;
		}

		protected override void Initialize()
		{
			try
			{
				m_form.Caption = "Feature flags override";

				// A null result means there is no manager or it returned no list, while an empty
				// array means there are no flags. Both cases close the form at once with a message
				// instead of showing an empty editor.
				var flags = FeatureFlags.Instance.TryGetManager()?.GetAllFlags();
				if (flags == null || flags.Length == 0)
				{
					var message = flags == null
						? "The feature flags provider not initialized or doesn't support overriding of flags."
						: "No feature flags found.";

					Close(message);
					return;
				}

				_sourceFlags = flags;

				m_form.PrimaryCommand = Command.Create(this, "Save", f => f.Save());
				// Flips between showing all value fields and only the non-empty ones, then
				// re-evaluates visibility on the existing items without rebuilding them.
				m_form.SecondaryCommand = Command.Create(this, "FlipList",
					f =>
					{
						_showingAllValues = !_showingAllValues;
						ApplyItemVisibility();
					});

				_viewGrid = (IFlexiGridView)Form.CreateView(typeof(IFlexiGridView), null, null);
				_viewGrid.AllowTabBar = false;
				_viewGrid.IsFlexible = true;
				_viewGrid.IsLayoutStrict = true;
				_viewGrid.MaxColumns = 1;
				_viewGrid.IsSingleCardExpand = true;
				_viewGrid.BackgroundColor = (int)Platform.Instance.AppStyle.FormBackground;
				Form.InsertView(0, _viewGrid);

				// Capacity two matches the two sections added below.
				_viewList = new DetailViewsList(2);

				var (itemStyleBool, itemStyleString) = GetStyles(_viewGrid);

				// showHeader 0 keeps the search section headerless and skips the expand step in
				// AddSection.
				var searchView = AddSection("Search", 0);
				AddSearchItem(searchView);


				var configView = AddSection("Feature Flags");
				configView.ShowSeparators = false;

				if (flags.Length != 0)
					foreach (var flag in _sourceFlags)
					{
						// Each flag adds exactly two items in this order: a switch named after the
						// flag, then a text item named with the "__value" suffix. Save's stride of
						// two and the visibility filter rely on this pairing and suffix.
						AddDetailItem(configView, typeof(bool), flag.name, flag.name, flag.enabled, itemStyleBool);
						AddDetailItem(configView, typeof(string), flag.name + "__value", "Value", flag.value, itemStyleString);
					}

				// Applied once up front so empty value fields start hidden.
				ApplyItemVisibility();

				foreach (IDetailView item in _viewList)
				{
					item.DataSource = new object();
					item.ItemChanged += OnViewItemChanged;
				}
				// Reset after building so the initial item values don't leave the form marked as
				// changed.
				IsDirty = false;

				base.Initialize();
				// AddSection turns redraw off for each section; redraw is re-enabled here only
				// after all items exist.
				_viewList.SetRedraw(true);
			}
			catch (Exception ex)
			{
				// Any setup failure is reported, and Close(null) then closes the form without a
				// second message.
				Form.SayError(ex);
				Close(null);
			}
		}

		public override void SaveOrDiscard(bool save, Action continueWith = null)
		{
			// Save ends by calling Close, so the form is closing before the base save-or-discard
			// handling runs.
			if (save) Save();
			base.SaveOrDiscard(save, continueWith);
		}

		private void ApplyItemVisibility()
		{
			// Example: with no search text and the list not flipped, a value field with empty text
			// is hidden while its switch stays visible. Typing "beta" hides both items of any flag
			// whose name lacks "beta" (case-insensitive), because the value item's name also
			// contains the flag name.
			bool IsItemVisible(IDetailItem item)
			{
				// Search doesn't affect search item itself
				var searchMatched = string.IsNullOrWhiteSpace(_searchText) ||
									item.Name.IndexOf(_searchText, StringComparison.OrdinalIgnoreCase) != -1;

				// a null or empty string doesn't override a default false feature flag, so it's hidden when opening
				var valueAllowed = !item.Name.EndsWith("__value")  || _showingAllValues ||
					!string.IsNullOrWhiteSpace(item.Value as string);

				return searchMatched && valueAllowed;
			}

			var view = GetFlagList();
			for (var i = 0; i < view.Count; i++)
			{
				var item = view[i];
				item.IsVisible = IsItemVisible(item);
			}
		}

		private IDetailView GetFlagList()
		{
			return _viewList[1];
		}

		private void OnViewItemChanged(object sender, DetailViewItemArgs e)
		{
			// The search box is bound on text change, so this refilters as the user types. Any
			// other item change marks the form dirty.
			if (e.Item?.Name == "Search")
			{
				_searchText = (string)e.Item.Value;
				ApplyItemVisibility();
			}
			else
				IsDirty = true;
		}

		/// <summary>
		/// Both styles are clones, so adjusting sizes and label placement leaves the shared system
		/// styles untouched.
		/// </summary>
		private static (IDetailViewItemStyle itemStyleBool, IDetailViewItemStyle itemStyleString) GetStyles(IFlexiGridView gridView)
		{
			var stringStyle = ControllerFactory.Instance.SystemTextFieldStyle.Clone();
			stringStyle.LabelPosition = LabelPosition.Above;

			stringStyle.RelativeTextFontSize = -3; // smaller font than normal for the value
			stringStyle.RelativeLabelFontSize = -2; // even smaller for the labels
			stringStyle.RelativeSupportingTextFontSize = -2;

			stringStyle.WrapText = true;
			stringStyle.EditorBorderWidth = 1;
			stringStyle.EditorHorizontalAlignment = ContentAlignment.Default;

			var boolStyle = ControllerFactory.Instance.SystemSwitchStyle.Clone();
			boolStyle.RelativeLabelFontSize = -2;
			boolStyle.RelativeTextFontSize = -2;
			return (boolStyle, stringStyle);
		}

		/// <summary>
		/// With showHeader 1 (the default), the section gets a header and is expanded when the grid
		/// also implements IFlexiGridView2. Redraw is switched off here and restored by Initialize
		/// once all items are added.
		/// </summary>
		private IDetailView AddSection(string name, int showHeader = 1)
		{
			var detailView = (IDetailView)Form.CreateView(typeof(IDetailView), name, name);
			detailView.SetRedraw(false);

			var layout = new FlexiViewLayout(null, false, showHeader);
			_viewGrid.InsertAt(-1, detailView, layout.IsHeaderVisible, layout.Width, layout.Height);

			if (showHeader != 0 && _viewGrid is IFlexiGridView2 gv2) gv2.ExpandView(detailView, true);

			_viewList.Add(detailView);

			return detailView;
		}

		private void AddSearchItem(IDetailView searchView)
		{
			var searchStyle = ControllerFactory.Instance.DefaultDetailItemStyle.Clone();
			searchStyle.LabelPosition = LabelPosition.Hidden;
			// The item is named "Search", which is the name OnViewItemChanged matches on to tell
			// search input from flag edits.
			var itemSearch = (IDetailItemTextBox)searchView.AddItem(typeof(IDetailItemTextBox), "Search", "", true, null, searchStyle);
			itemSearch.PlaceholderText = Localization.Format("FmtSearch", string.Empty);
			if (itemSearch is IDetailItemBindingTrigger itemBound)
				itemBound.BindingTrigger = BindingTrigger.OnTextChanged;
		}

		private void AddDetailItem(IDetailView detailView, Type type, string name, string label, object value, IDetailViewItemStyle style)
		{
			// Boolean items become non-nullable switches, so their Value is always a bool and Save
			// can cast it directly.
			if (type == typeof(bool))
			{
				var item = detailView.CreateItem<IDetailItemCheckBox>();
				item.TextChecked = Localization.Get("Setup.On");
				item.TextUnchecked = Localization.Get("Setup.Off");
				item.Name = name;
				item.Label = label;
				item.IsNullable = false;
				item.Value = value;
				detailView.InsertItem(-1, item, style);
			}
			else
			{
				detailView.AddItem(type, name, label, false, value, style);
			}
		}

		private void Save()
		{
			using (Form.ShowPleaseWait("Processing..."))
			{
				string exitMessage = null;
				try
				{
					var overrides = new List<(string name, bool enabled, string value)>();

					var view = GetFlagList();
					// Steps by two over the switch/value pairs: flag k has its switch at index 2k
					// and its value field at 2k+1.
					for (int i = 0; i < view.Count; i += 2)
					{
						var nameItem = view[i];
						var valueItem = view[i + 1];

						var flagName = nameItem.Name;
						var flagEnabled = (bool)nameItem.Value;
						var flagValue = (string)valueItem.Value;

						// A name that is not found yields the default tuple with a null name, so
						// AreFlagsEqual reports a difference and the pair is sent.
						var oldFlag = _sourceFlags.FirstOrDefault(f => f.name == flagName);
						if (!AreFlagsEqual(oldFlag, (flagName, flagEnabled, flagValue)))
						{
							overrides.Add((flagName, flagEnabled, flagValue));
						}
					}

					if (overrides.Count != 0)
					{
						var mgr = FeatureFlags.Instance.TryGetManager();
						// A missing manager counts as failure. Example: overriding two flags where
						// one no longer exists in the provider gives false, which selects the
						// warning text.
						var anySucceeded = mgr?.OverrideFlags(overrides, true) ?? false;
						var flagNames = string.Join(Environment.NewLine, overrides.Select(f => f.name));

						if (anySucceeded)
						{
							exitMessage = "The following flags were successfully overriden:\n\n" + flagNames
								+ "\n\nYou may need to restart the app for changes to take effect.";
						}
						else
						{
							exitMessage = "WARNING: Some of the following flags may not be overriden:\n\n" + flagNames
								+ "\n\nNote that you may need to restart the app for changes to take effect.";
						}
					}
					else exitMessage = "There are no changes to save.";
				}
				catch (Exception ex)
				{
					exitMessage = null;
					Form.SayError(ex);
				}
				finally
				{
					// Runs in every outcome. After an exception the message is null, so the form
					// closes without a dialog.
					IsDirty = false;
					Close(exitMessage);
				}
			}
		}

		private void Close(string exitMessage)
		{
			// An empty message closes the form immediately; otherwise the form closes when the
			// message box is dismissed.
			if (string.IsNullOrEmpty(exitMessage)) Form.Close();
			else Form.MessageBox(_ => Form.Close(),
				exitMessage, false, null, Localization.Get("Cmd.Ok"));
		}

		/// <summary>
		/// Null and empty strings count as equal for both name and value, so a null value shown as
		/// an empty field is not treated as a change. The comparisons are case-sensitive.
		/// </summary>
		private bool AreFlagsEqual((string name, bool enabled, string value) flag1, (string name, bool enabled, string value) flag2)
		{
			if (!string.Equals(flag1.name ?? string.Empty, flag2.name ?? string.Empty, StringComparison.InvariantCulture)) return false;
			if (flag1.enabled != flag2.enabled) return false;
			if (!string.Equals(flag1.value ?? string.Empty, flag2.value ?? string.Empty, StringComparison.InvariantCulture)) return false;
			return true;
		}
	}
}
