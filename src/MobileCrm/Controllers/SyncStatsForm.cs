/*
 * Builds a dialog that turns sync logs into CSV statistics, read either from the server (last N
 * days, optionally this device only) or from a local file. Initialize adds the items through small
 * local helpers, and HandleRadioGroup enables only the inputs that fit the chosen source. Execute
 * copies every input into fields on the UI thread and shows a wait indicator. It then runs
 * PrvExecute on a new thread, which sets either m_result or m_error. A callback through the
 * parent's InvokeOnUIThread disposes the indicator and shows the error or the CSV text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using MobileCrm.Data;
using MobileCrm.UI;
using Renvaren.UI;

namespace MobileCrm.Controllers
{
	class SyncStatsForm : FormController
	{
		/// <summary>
		/// These defaults fill the inputs at startup, and Execute overwrites them from the items on
		/// each run.
		/// </summary>
		int m_serverDays = 30;
		string m_filePath = "syncLog.txt";
		bool m_thisDeviceOnly = true;
		IDetailView m_view;
		IDetailItemComboBox m_readFromItem;
		IDetailItem m_serverDaysItem;
		IDetailItem m_filePathItem;
		IDetailItem m_thisDeviceOnlyItem;
		IDetailItemCheckBox m_includeLegendItem;
		bool m_readFromServer;
		bool m_includeLegend;
		IForm m_parent;
		/// <summary>
		/// Set by PrvExecute on the worker thread and read in the UI callback. Execute resets both
		/// before each run.
		/// </summary>
		string m_error;
		string m_result;
		IDisposable m_wait;

		public SyncStatsForm(IForm parent)
		{
			m_parent = parent;
		}


		protected override void Initialize()
		{
			m_view = m_form.AddDetailView();
			m_view.SetRedraw(false);

			const string explanation = "\r\nThis dialog analyzes a set of sync logs by extracting performance stats and problems summary.\r\n\r\nLogs can be read from the server, from the current sync log (SyncLog.txt) or from any file containing concatenated sync logs.\r\n\r\nThe results use csv format and can thus be imported into e.g., Excel.\r\n";

			var defaultStyle = ControllerFactory.Instance.DefaultDetailItemStyle?.Clone();
			var checkBoxStyle = defaultStyle?.Clone();
			var buttonStyle = ControllerFactory.Instance.GetStyle("Button");
			var separatorStyle = defaultStyle?.Clone();
			if (separatorStyle != null)
			{
				separatorStyle.LabelPosition = LabelPosition.None;
				separatorStyle.LabelHorizontalAlignment = ContentAlignment.Left;
				separatorStyle.LabelAutoHeight = true;
				separatorStyle.LabelFontWeight = FontWeight.Normal;
				separatorStyle.IsMultiLine = true;
			}

			// Adds an item whose name is also its label, with the given initial value and the
			// shared default style.
			IDetailItem nl(Type type, string name, object value) => m_view.AddItem(type, name, name, false, value, defaultStyle);
			// Adds a multi-line separator used for the explanation text and for "\n" spacer rows.
			void nls(string label)
			{
				var separatorItem = m_view.CreateItem(typeof(IDetailItemSeparator));
				separatorItem.Label = label;
				m_view.AddItem(separatorItem, separatorStyle);
			}
			// Adds a non-nullable On/Off checkbox whose name and label are the same text, and
			// returns it so callers can keep a reference.
			IDetailItemCheckBox chck(string name, object value)
			{
				var checkItem = m_view.CreateItem<IDetailItemCheckBox>();
				(checkItem.TextChecked, checkItem.TextUnchecked) = (Localization.Get("Setup.On"), Localization.Get("Setup.Off"));
				checkItem.Name = checkItem.Label = name;
				checkItem.IsNullable = false;
				checkItem.Value = value;
				m_view.InsertItem(-1, checkItem, checkBoxStyle);
				return checkItem;
			}

			nls(explanation);

			// Value 0 means device and 1 means server. HandleRadioGroup and Execute both test
			// Value == 1.
			var source = new List<KeyValuePair<string, int>>
			{
				new KeyValuePair<string, int>("Device", 0),
				new KeyValuePair<string, int>("Server", 1)
			};
			m_readFromItem = m_view.CreateItem<IDetailItemComboBox>();
			m_readFromItem.ListDataSource = source;
			m_readFromItem.DisplayMember = "Key";
			m_readFromItem.ValueMember = "Value";
			m_readFromItem.Value = source[0].Value;
			m_readFromItem.Label = "Read logs from ";

			var horizontalStyle = defaultStyle?.Clone();
			horizontalStyle.RadioButtonMaxCount = 2;
			m_view.AddItem(m_readFromItem, horizontalStyle);

			nls("\n");

			m_serverDaysItem = nl(typeof(int), "Last-x-days ", m_serverDays);
			m_thisDeviceOnlyItem = chck("This device only", m_thisDeviceOnly);
			m_filePathItem = nl(typeof(string), "File path ", m_filePath);

			nls("\n");
			// Starts from m_includeLegend, which is false, and the On/Off texts are then replaced
			// with Yes/No.
			m_includeLegendItem = chck("Include csv legend", m_includeLegend);
			m_includeLegendItem.TextChecked = "Yes";
			m_includeLegendItem.TextUnchecked = "No";

			nls("\n");
			var startButtonItem = m_view.CreateItem<IDetailItemButton>();
			startButtonItem.ClickText = "Start";
			startButtonItem.Handler = new SimpleLinkItemHandler { ClickCallback = (sender, b) => Execute() };
			m_view.InsertItem(m_view.Count, startButtonItem, buttonStyle);

			// Placeholder data source; values are read directly from the items instead of from a
			// bound object.
			m_view.DataSource = new object();

			// Every item change goes through HandleRadioGroup, which ignores everything except the
			// source selector.
			m_view.ItemChanged += (sender, e) => HandleRadioGroup(e.Item);
			// Called once so the initial Device choice disables the server-only inputs from the
			// start.
			HandleRadioGroup(m_readFromItem); // initial enable state

			m_form.Caption = "SyncStats Analyzer";
			m_form.SecondaryCommand = Command.Create(this, "Help", f => Platform.Execute(PlatformAction.WebNavigate, "https://docs.vendor.example/wiki/SyncStats_analyzer"));
			m_form.IsCloseVisible = true;

			m_view.SetRedraw(true);
		}
		/// <summary>
		/// Convert.ToInt32 turns "30" into 30. A failure is rethrown with the raw value in the
		/// message.
		/// </summary>
		int GetIntField(IDetailItem item, int defaultValue)
		{
			try
			{
				return Convert.ToInt32(item.Value);
			}
			catch (Exception e)
			{
				throw new Exception("Invalid Int value: " + item.Value, e);
			}
		}
		bool GetBoolField(IDetailItem item)
		{
			// True only when Value equals a boxed true; null or false give false.
			return true.Equals(item.Value);
		}
		void HandleRadioGroup(IDetailItem item)
		{
			if (item != m_readFromItem)
				return;

			// For example, Value 1 (server) enables the days and device-only inputs and disables
			// the file path; Value 0 does the opposite.
			m_readFromServer = (int)m_readFromItem.Value == 1;
			m_serverDaysItem.IsEnabled = m_readFromServer;
			m_thisDeviceOnlyItem.IsEnabled = m_readFromServer;
			m_filePathItem.IsEnabled = !m_readFromServer;
		}
		void Execute()
		{
			m_error = m_result = null;

			// Inputs are copied into fields here so the worker thread reads plain fields and not
			// the view items.
			m_readFromServer = (int)m_readFromItem.Value == 1;
			// A non-numeric days value throws here, on the UI thread, before the please-wait
			// indicator is shown.
			m_serverDays = GetIntField(m_serverDaysItem, 0);
			m_filePath = (string)m_filePathItem.Value;
			m_includeLegend = GetBoolField(m_includeLegendItem);
			m_thisDeviceOnly = GetBoolField(m_thisDeviceOnlyItem);
			m_wait = m_form.ShowPleaseWait("...");

			// PrvExecute returns before the UI callback is queued, so the callback always sees its
			// final m_result or m_error.
			var thread = new Thread(() =>
			{
				PrvExecute();
				m_parent.InvokeOnUIThread(_ =>
				{
					m_wait.Dispose();
					if (m_error != null) m_form.SayText(m_error);
					else TextWindow.ShowText(m_form, m_result);
				}, 0);
			});
			thread.Start();
		}
		void PrvExecute()
		{
			try
			{
				if (m_readFromServer)
				{
					// A null device id means no device filter is passed.
					string deviceId = m_thisDeviceOnly ? Configuration.Instance.Settings.DeviceIdentifier : null;
					m_result = SyncStats.ExtractCsvFromServerLogs(m_includeLegend, m_serverDays, deviceId);
				}
				else
				{
					// The entered name is resolved through the storage path before the existence
					// check.
					string path = Configuration.Instance.GetStoragePath(m_filePath);
					if (!File.Exists(path))
					{
						m_error = "File not found";
						return;
					}
					m_result = SyncStats.ExtractCsvFromSyncLogs(path, m_includeLegend);
				}
				// A null result becomes "No sync logs found". For a server read, a hint is added
				// when LogSyncEvent is off.
				if (m_result == null)
				{
					m_error = "No sync logs found";
					if (m_readFromServer && !Auditing.Instance.LogSyncEvent) m_error += "\n\n(Did you know that your device is not configured to send the sync logs to the server?)";
				}
			}
			catch (Exception e)
			{
				// Any exception is turned into m_error, so the UI callback still runs and shows
				// the message.
				m_error = e.GetExtendedMessage(false);
			}
		}
	}
}
