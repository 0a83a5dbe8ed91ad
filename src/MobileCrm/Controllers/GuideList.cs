/*
 * Lists guide records and adds a Scan command that reads a QR code and opens the guide it names.
 * Scanning obtains a platform barcode scanner on demand, subscribes BarcodeScanCompleted and
 * starts the scan. The completion handler disposes the scanner before parsing, so each press of
 * Scan starts with a new one. A code is accepted only when it is an absolute URI with host open
 * whose query, after an optional jsbridge; prefix, reads rh_guide;{guid}.
 */
using MobileCrm.Data;
using MobileCrm.UI;
using Renvaren.UI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

namespace MobileCrm.Controllers
{
    public class GuideList : DynamicEntityList<DynamicEntity>
    {
        IBarcodeScanner _barcodeScanner;
        
        public override void Initialize(string entityName)
        {
            
            // For rh_guide, the Append permission is added only when the entity is writable and
            // the three-argument base Initialize is used; any other entity takes the default path.
            if (entityName == "rh_guide")
            {
                if (Metadata.Entities[entityName].CanWrite())
                    AddPermission(EntityPermission.Append);
                base.Initialize(entityName, entityName, false);


            }
            else
                base.Initialize(entityName);
        }
        protected override void SetupCommand()
        {
            base.SetupCommand();
            SecondaryCommand = CommandFactory.Create(this, "Scan", _ => {
                // When the platform offers no scanner service, the command does nothing.
                if (_barcodeScanner == null)
                {
                    _barcodeScanner = Platform.GetService<IBarcodeScanner>();
                }
                if (_barcodeScanner != null)
                {
                    _barcodeScanner.ScanCompleted += BarcodeScanCompleted;
                    // Title, description and the square overlay are set only when the scanner
                    // supports customization.
                    if (_barcodeScanner is IBarcodeScanerCustomization customization)
                    {
                        customization.Title = Localization.Get("Guides", "ScanQR");
                        customization.Description = Localization.Get("Guides", "ScanQRDescription");
                        customization.IsSquareShown = true;
                    }
                    _barcodeScanner.StartScan();
                }
            });
            
        }
        public override void SetView(ViewMode mode, IFilterListView listView)
        {
            base.SetView(mode, listView);
            
            HasMoreButton = true;
        }


        /// <summary>
        /// Unsubscribes before disposing and clears the field, so the next press of Scan fetches a
        /// new scanner.
        /// </summary>
        private void DestroyBarcodeScanner()
        {
            if (_barcodeScanner is object)
            {
                _barcodeScanner.ScanCompleted -= BarcodeScanCompleted;
                _barcodeScanner.Dispose();
                _barcodeScanner = null;
            }
        }
        private void BarcodeScanCompleted(object sender, ScanCompletedEventArgs e)
        {
            DestroyBarcodeScanner();

            // A null or empty barcode list ends here with no message.
            if (e.Barcodes?.Length > 0)
            {
                foreach (string barCode in e.Barcodes)
                {
                    if (Uri.TryCreate(barCode, UriKind.Absolute, out Uri uri))
                    {
                        string host = uri.Host;
                        string query = uri.Query;

                        if (!string.IsNullOrEmpty(host) && !string.IsNullOrEmpty(query) && host == "open")
                        {

                            // Example of an accepted query: ?jsbridge;rh_guide;{guid}. The ? is
                            // stripped first, then the jsbridge; prefix in any letter case, which
                            // leaves rh_guide;{guid}.
                            if (query.StartsWith("?"))
                                query = query.Remove(0, 1);

                            string jsBridge = "jsbridge;";
                            if (query.StartsWith(jsBridge, StringComparison.OrdinalIgnoreCase))
                                query = query.Remove(0, jsBridge.Length);

                            var colonIndex = query.IndexOf(';');
                            // The text before the first ';' must be exactly rh_guide, with case
                            // counting, and everything after it must parse as a GUID.
                            if (colonIndex > 0 && query.Substring(0, colonIndex) == "rh_guide")
                            {
                                if (Guid.TryParse(query.Substring(colonIndex + 1), out Guid guidValue))
                                {
                                    var reference = new Reference(guidValue, "rh_guide");
                                    
                                    FormManager.Instance.ShowDetailDialog(reference, null, null);
                                    
                                    // The first usable code opens its guide and stops the loop, so
                                    // later codes are ignored.
                                    return;
                                }

                            }
                        }
                    }
                }
                // Reached only when none of the scanned codes matched.
                this.SayErrorText(Localization.Get("Guides", "ScanQRFailure"));


            }
        }
    }
}
