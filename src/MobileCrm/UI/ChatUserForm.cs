/*
 * Edits a chat user record that has an avatar image. Setup relabels the first detail item and the
 * image item and gives the image a default annotation query. Loading titles the form and hooks the
 * avatar view's change event, and Clear unhooks it. When the avatar changes, an oversized bitmap
 * is shrunk, the image cache is told and the image item is refreshed on the UI thread. A completed
 * save notifies the chat form.
 */
using Renvaren.UI;
using System;
using MobileCrm.Data;
using System.Collections.Generic;
using MobileCrm.UI.Controllers;
using System.Runtime.Versioning;
using System.IO;

namespace MobileCrm.UI
{
    public class ChatUserForm : DynamicEntityForm<DynamicEntity>
    {
        private const int maxAvatarWidth = 640;
        private const int maxAvatarHeight = 480;

        private IDetailItemImage _imageItem;

        private const string FallbackConfig = @"V2
Q;
X;renvaren_chatuser
General
{0};%image1|Avatar|

@sign
Avatar
|Avatar|4110
";
        protected override void Initialize()
        {
            base.Initialize();

            var detailV = DetailViews[0];
            detailV[0].Label = Localization.Get("LoginInfo.UserName");
            _imageItem = (IDetailItemImage)detailV["%image1"];
            if (_imageItem != null)
            {
                _imageItem.Label = string.Empty;
                if (string.IsNullOrEmpty(_imageItem.ImageQuery))
                    _imageItem.ImageQuery = "annotation;documentbody;subject;Avatar;objectid;{id}";
            }
        }

        protected override void Clear()
        {
            (Controllers[1] as SignatureController).View.ContentChanged -= View_ContentChanged;
            base.Clear();
        }


        protected override void Load(Dictionary<string, object> options)
        {
            base.Load(options);
            if (Entity != null)
                Form.Caption = Entity.PrimaryName;
            var avatarCtrl = Controllers[1] as SignatureController;
            // Removing the handler before adding it keeps a single subscription when Load runs
            // more than once on the same form.
            avatarCtrl.View.ContentChanged -= View_ContentChanged;
            avatarCtrl.View.ContentChanged += View_ContentChanged;
        }

        void View_ContentChanged(object sender, EventArgs e)
        {
            var imageView = (IDocumentView)sender;
            var imageInfo = imageView.DocumentInfo;
            if (imageInfo.DocumentKind == DocumentKind.Bitmap)
            {
                // Both sides must exceed the limit: 800x400 keeps its size because 400 is not
                // above 480, while 800x600 is resized to 640x480.
                if (imageInfo.ImageWidth > maxAvatarWidth && imageInfo.ImageHeight > maxAvatarHeight)
                    imageView.ResizeImage(maxAvatarWidth, maxAvatarHeight);
            }

            DataImageCache.OnEntityImageChanged(Entity);

            Form.InvokeOnUIThread(_ => _imageItem.Refresh());
        }

        protected override void OnSaveCompleted()
        {
            base.OnSaveCompleted();
            ChatterForm.Update(ChatUpdateType.UserInfo);
        }

        protected override TextReader OpenConfiguration()
        {
            // With a customization directory but no form configuration path, the built-in template
            // is used, with the entity's primary field name filled in for {0}.
            if (!string.IsNullOrEmpty(Configuration.Instance.CustomizationDirectory) && string.IsNullOrEmpty(ConfigPath))
                return new StringReader(string.Format(FallbackConfig, Metadata.Entities["renvaren_chatuser"].PrimaryFieldName));
            return base.OpenConfiguration();
        }

    }
}
