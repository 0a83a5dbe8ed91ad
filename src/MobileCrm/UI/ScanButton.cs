/*
 * Filters a list by scanned barcodes. Setup collects the barcode-formatted attributes of a fetch,
 * including linked ones as "entity.attribute". OnClick starts the platform scanner. Its completion
 * handler rebuilds the inherited Filter as an OR over every field and barcode, sets the label,
 * disposes the scanner, raises Changed and reloads the list. The button is visible only once Setup
 * has found a barcode field.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using MobileCrm.Data;
using MobileCrm.Data.FetchXml;
using MobileCrm.Data.Logging.Usage;
using Renvaren.UI;
using Renvaren.Controls.CommonControls;

namespace MobileCrm.UI
{
	class ScanButton : BaseListFilterButton, IListSearchButton
	{
		HashSet<string> m_fields;
		BaseEntityList m_listController;
		IBarcodeScanner m_barcode;

		public ScanButton()
		{
			Label = string.Empty;
		}

		public virtual void Setup(string fetchXml)
		{
			var repo = new DynamicRepository(Fetch.Deserialize(fetchXml));
			m_fields = new HashSet<string>();
			foreach (var p in repo.MetaEntity.Properties)
			{
				if (p.Format == CrmDisplayFormat.BarcodeText)
					m_fields.Add(p.Name);
			}

			foreach (var p in repo.Properties)
			{
				if (p.MetaProperty != null && p.MetaProperty.Format == CrmDisplayFormat.BarcodeText)
					m_fields.Add(p.FullName);
			}
		}

		#region ListSearchButton Members

		public override bool IsVisible
		{
			get { return m_fields != null && m_fields.Count > 0; }
		}

		public virtual string Image
		{
			get { return "Cmd.Scan.png"; }
		}

		public string AccessibleLabel { get { return Label; } }

		public string Label { get; set; }

		/// <summary>
		/// Does nothing if the platform offers no scanner. The controller is kept only until the
		/// scan completes.
		/// </summary>
		public override void OnClick(BaseEntityList listController)
		{
			if (m_barcode == null)
				m_barcode = Platform.GetService<IBarcodeScanner>();

			if (m_barcode != null)
			{
				m_listController = listController;
				m_barcode.ScanCompleted += new EventHandler<ScanCompletedEventArgs>(BarcodeScanCompleted);
				m_barcode.RequiredLength = Configuration.Instance.Settings.BarcodeRequiredLength;
				m_barcode.RfidDeviceAddress = Configuration.Instance.Settings.RfidDeviceAddress;
				m_barcode.StartScan();
			}
		}

		private void DestroyBarcodeScanner()
		{
			if (m_barcode != null)
			{
				m_barcode.ScanCompleted -= new EventHandler<ScanCompletedEventArgs>(BarcodeScanCompleted);
				m_barcode.Dispose();
				m_barcode = null;
			}
		}

		void BarcodeScanCompleted(object sender, ScanCompletedEventArgs e)
		{
			// The previous filter is cleared first, so each scan replaces the last one. A scan
			// with no barcodes leaves the list unfiltered.
			Reset();
			Label = string.Empty;
			if (e.Barcodes.Length != 0)
			{
				UsageLogger.LogFeature("IBarcodeScanner", m_listController.CurrentEntityName);

				Label = e.Barcodes[0] ?? "";
				UpdateFilter(Filter, e.Barcodes);
			}
			DestroyBarcodeScanner();
			OnChanged();
			m_listController.Reload();
			m_listController = null;
		}

		/// <summary>
		/// For example, fields {name, account.code} and barcode X give name=X OR code=X on account.
		/// Empty barcodes are skipped.
		/// </summary>
		public void UpdateFilter(Filter filter, string[] barcodes)
		{
			filter.Operator = "or";
			foreach (var name in m_fields)
			{
				var attr = name;
				string entityName = null;
				var i = name.IndexOf('.');
				if (i > 0)
				{
					entityName = name.Substring(0, i);
					attr = name.Substring(i + 1);
				}
				
				foreach(var barcode in barcodes)
				{
					if (!string.IsNullOrEmpty(barcode))
						filter.Where(attr, barcode).EntityName = entityName;
				}
			}
		}

		public override bool AutoWidth
		{
			get { return true; }
		}
		#endregion
	}
}
