/*
 * Provides the form for Salesforce Document records on top of the generic attachment form. Load
 * gives new documents default author, folder and visibility values, runs the base load, then
 * subscribes to the document view's content-change event; Clear detaches that handler before the
 * base clear. Whenever the view's content changes, the handler copies the file name, size,
 * extension and MIME type into the entity, or nulls all four when the view is empty. Editing
 * depends on the entity's metadata permissions: create rights for records not yet on the server,
 * write rights for records that are.
 */
namespace MobileCrm.Salesforce.Common.Controllers
{
    using System;
    using System.CodeDom.Compiler;
    using System.Collections.Generic;
    using MobileCrm.Data;
    using MobileCrm.UI.Controllers;
    using MobileCrm.Salesforce.Common.Model;
    using Renvaren.UI;
    using DynamicEntity = MobileCrm.Data.DynamicEntity;

    public sealed class DocumentForm : BaseAttachmentForm<Document>
    {
        private const string FallbackConfig = "V2\r\nQ;\r\nX;sf_document";
        protected override string GetFallbackConfig()
        {
            return FallbackConfig;
        }

        protected override void Load(Dictionary<string, object> options)
        {
            if (Entity.IsNew) {
                // Only new documents are seeded: the creator becomes both author and folder, and
                // the record starts as non-public and internal-only. Existing records keep their
                // stored values.
                var owner = Entity.CreatedById;
                Entity.TrySetValue("authorid", owner);
                Entity.TrySetValue("folderid", owner);
                Entity.TrySetValue("ispublic", false);
                Entity.TrySetValue("isinternaluseonly", true);
            }
            base.Load(options);
            // The subscription is made after base.Load, and Clear removes the same handler;
            // calling Load twice without a Clear in between would attach the handler twice.
            m_documentView.ContentChanged += HandleViewContentChanged;
        }

        protected override void Clear() {
            if (m_documentView != null) {
                m_documentView.ContentChanged -= HandleViewContentChanged;
            }
            base.Clear();
        }

        private void HandleViewContentChanged(object sender, EventArgs e)
        {
            // Both the view and the entity must be present, so an event that arrives after Clear
            // or before an entity exists does nothing.
            if (m_documentView != null && Entity != null) {
                if (m_documentView.IsEmpty) {
                    // deleted
                    Entity.FileName = null;
                    Entity.FileSizeBytes = null;
                    Entity.FileExtension = null;
                    Entity.MimeType = null;
                } else {
                    var fileName = m_documentView.FileName;
                    // The name is replaced only when the view reports a non-empty name that
                    // differs from the stored one, so a blank view name keeps the existing entity
                    // name, and the extension below is derived from that name.
                    if (!string.IsNullOrEmpty(fileName) && Entity.FileName != fileName) {
                        Entity.FileName = fileName;
                    }
                    Entity.FileSizeBytes = m_documentView.DocumentInfo.FileSize;
                    var documentName = Entity.FileName ?? string.Empty;
                    // The extension is the text after the last dot, for example "report.final.pdf"
                    // gives "pdf". A name with no dot, or ending in a dot such as "notes.", gives
                    // an empty string, and a null name is treated as empty.
                    var extIndex = documentName.LastIndexOf(".", System.StringComparison.OrdinalIgnoreCase);
                    var extension = extIndex < 0 || extIndex == documentName.Length - 1 ? string.Empty : documentName.Substring(extIndex + 1);
                    Entity.FileExtension = extension.ToUpper();
                    Entity.FileExtension = extension;
                    // The MIME type is resolved from the document name, with the entity's current
                    // MimeType passed as the second argument.
                    Entity.MimeType = Renvaren.UI.MimeTypeResolver.TryGetMimeType(documentName, Entity.MimeType);
                }
            }
        }

        protected override bool CanEdit()
        {
            if (Entity == null) {
                return false;
            }
            // && binds tighter than ||, so a record not yet created on the server needs create
            // permission and a server-created record needs write permission. For example, a user
            // who may create but not write can edit an unsynced document but not a synced one.
            return !Entity.IsCreatedOnServer && Entity.Meta.CanCreate() || Entity.IsCreatedOnServer && Entity.Meta.CanWrite();
        }
    }
}
