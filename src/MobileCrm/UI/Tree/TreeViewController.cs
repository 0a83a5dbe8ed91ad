/*
 * Drives a web-based tree view page and serves its script callbacks. Initialize records the config
 * id and loads the tree page, adding a "form" query flag when the view is hosted on an entity
 * form. Through the callbacks, the page asks for its configuration, style templates, font folder
 * and entity images. Image requests load the entity and query the shared image cache. Between Load
 * and Clear, ImageLoaded events from that cache push finished images to the page. The page reports
 * the entity names it shows through setAffectedEntities, which builds "New" commands, and entity
 * create and modify events are forwarded as script calls.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Collections.Generic;
using MobileCrm.Data;
using MobileCrm.Data.Logging.Usage;
using MobileCrm.UI.Controllers;
using Renvaren.Data;

namespace MobileCrm.UI.Tree
{
    public class TreeViewController : WebController
    {
        private string treeConfigId;
        /// <summary>
        /// True only when an entity form was passed to the constructor; it selects the page variant
        /// and the form association.
        /// </summary>
        private readonly bool isOnForm;
        private readonly Renvaren.UI.IForm form;
        /// <summary>
        /// Entities loaded for image requests; emptied on every Load and Clear.
        /// </summary>
        private readonly List<DynamicEntity> entitiesForImageCache = new List<DynamicEntity>();

        public TreeViewController(Renvaren.UI.IForm form, BaseEntityForm entityForm = null)
        {
            this.form = form;

            isOnForm = entityForm != null;
            if (isOnForm)
            {
                AssociateEntityForm(entityForm);
            }
        }

        public override void Initialize(string treeConfigId)
        {
            this.treeConfigId = treeConfigId;
            var url = MakeLocalOrContentUrl("/Tree/index.html" + (isOnForm ? "?form" : ""));
            base.Initialize(url);
        }

        protected override void Load(DynamicEntity entity)
        {
            this.entitiesForImageCache.Clear();
            UsageLogger.LogFeature("TreeView", null, null);
            
            // This subscribes to a shared singleton, so Load and Clear must be paired: each Load
            // adds one subscription and each Clear removes one through an equal delegate.
            DataImageCache.Instance.ImageLoaded += new DataImageCache.ImageLoadedEventHandler(OnImageLoaded);
            base.Load(entity);
        }

        protected override void Clear()
        {
            DataImageCache.Instance.ImageLoaded -= new DataImageCache.ImageLoadedEventHandler(OnImageLoaded);
            this.entitiesForImageCache.Clear();
            base.Clear();
        }

        private void OnImageLoaded(object sender, IDataImageCacheItem item)
        {
            // The cache raises this event for any image it loads. The method returns early when
            // the form is gone, the page is not ready, no bytes were loaded, or the item has no
            // entity id.
            if (form.IsDisposed || _bridge == null)
                return;
            var bytes = item.ImageRawData;
            if (bytes == null)
                return;
            var id = item.Entity?.Id;
            if (!id.HasValue)
                return;

            var entityId = Json.Stringify(id);
            var query = Json.Stringify(item.ImageQuery);
            // Each argument is JSON-stringified, so the script receives quoted literals; the bytes
            // are sent as a PNG data URL.
            var image = Json.Stringify("data:image/png;base64," + Convert.ToBase64String(bytes));
            
            var script = $"onImageLoaded({entityId},{query},{image})";
            _bridge.InvokeScript(script, null);
        }

        [JavascriptCallback("getCustomFontsUrl")]
        internal void GetCustomFontsUrl(string a, Action<string> success, Action<string> failure)
        {
            try
            {
                string folder = Configuration.Instance.GetCustomFontFolder();
                var url = folder != null ? new Uri(folder).AbsoluteUri : null;
                success(Json.Stringify(url));
            }
            catch (Exception ex)
            {
                failure(ex.Message);
            }
        }

        [JavascriptCallback("getTreeConfiguration")]
        internal void GetTreeConfiguration(string a, Action<string> success, Action<string> failure)
        {
            // For example, an id of "Accounts" reads Controllers/TreeAccounts through the
            // openUIConfig callback, which also formats any error.
            OpenUIConfig("Controllers/Tree" + treeConfigId, success, failure);
        }

        [JavascriptCallback("resolveImageQuery")]
        internal void ResolveImageQuery(string data, Action<string> success, Action<string> failure)
        {
            // Expects a JSON object with entityName, id and query. A missing or malformed id
            // throws here, before either callback is called.
            var props = JsonFactory.ParseAsDictionary(data);
            var entityName = JsonFactory.GetStringProperty(props, "entityName");
            var id = Guid.Parse(JsonFactory.GetStringProperty(props, "id"));
            var query = JsonFactory.GetStringProperty(props, "query");

            DynamicRepository.LoadInstanceById(
                Configuration.Instance.IsOnline,
                entityName,
                null,
                id,
                (entity, exc) =>
                {
                    if (exc != null)
                    {
                        failure(exc.Message);
                    }
                    else
                    {
                        // The entity is kept in the list only when loading succeeded.
                        entitiesForImageCache.Add(entity);
                        // The cache may return raw bytes or another value. Bytes become a PNG data
                        // URL; anything else is stringified as it is.
                        var image = DataImageCache.Instance.LoadImageRaw(entity, query);
                        var bytes = image as byte[];
                        if (bytes != null)
                            image = "data:image/png;base64," + Convert.ToBase64String(bytes);
                        success(Json.Stringify(image));
                    }
                },
                null
            );
        }

        [JavascriptCallback("openUIConfig")]
        internal void OpenUIConfig(string data, Action<string> success, Action<string> failure)
        {
            try
            {
				// Any failure, including a stream that cannot be read, is reported through failure
				// together with the requested path.
				string text = Configuration.Instance.OpenUIConfig(data).ReadToEnd();
                success(Json.Stringify(text));
            }
            catch (Exception ex)
            {
                failure("Unable to load tree configuration '" + data + "': " + ex.Message);
            }
        }

        [JavascriptCallback("getTemplateStyles")]
        internal void GetTemplateStyles(string data, Action<string> success, Action<string> failure)
        {
            // Builds the JSON array by hand, with one object per registered style and commas
            // between the objects.
            var js = new StringBuilder();
            js.Append("[");
            bool firstStyle = true;
            foreach (var item in ControllerFactory.Instance.ListStyles)
            {
                if (!firstStyle)
                {
                    js.Append(",");
                }

                firstStyle = false;
                var name = item.Key;
                var style = item.Value;
                js.Append("{");
                js.Append("\"name\": ").Append(Json.Stringify(name)).Append(",");
                // The size is converted back to density-independent units through Unscale before
                // it is sent.
                js.Append("\"fontSize\": ")
                    .Append(Json.Stringify(Unscale(style.FontSize)))
                    .Append(",");
                js.Append("\"fontWeight\": ")
                    .Append(Json.Stringify(style.FontWeight))
                    .Append(",");
                js.Append("\"foreColor\": ")
                    .Append(Json.Stringify(ToRgba(style.ForeColor)))
                    .Append(",");
                js.Append("\"backColor\": ")
                    .Append(Json.Stringify(ToRgba(style.BackColor)))
                    .Append(",");
                js.Append("\"horizontalAlignment\": ")
                    .Append(Json.Stringify(style.HorizontalAlignment))
                    .Append(",");
                js.Append("\"verticalAlignment\": ")
                    .Append(Json.Stringify(style.VerticalAlignment))
                    .Append(",");
                js.Append("\"formatString\": ")
                    .Append(Json.Stringify(style.FormatString))
                    .Append(",");
                js.Append("\"autoHeight\": ")
                    .Append(Json.Stringify(style.AutoHeight))
                    .Append(",");
                js.Append("\"border\": ")
                    .Append(Json.Stringify(style.Border))
                    .Append(",");
                js.Append("\"borderColor\": ")
                    .Append(Json.Stringify(ToRgba(style.BorderColor)))
                    .Append(",");
                js.Append("\"folder\": ")
                    .Append(Json.Stringify(style.Folder))
                    .Append(",");
                js.Append("\"imageQuery\": ")
                    .Append(Json.Stringify(style.ImageQuery))
                    .Append(",");
                js.Append("\"fontName\": ").Append(Json.Stringify(style.FontName)).Append(",");
                js.Append("\"imageFit\": ").Append(Json.Stringify(style.ImageFit)).Append(",");
                js.Append("\"cornerRadius\": ")
                    .Append(Json.Stringify(style.CornerRadius))
                    .Append(",");
                js.Append("\"backgroundStyle\": ")
                    .Append(Json.Stringify(style.BackgroundStyle))
                    .Append(",");
                js.Append("\"isVisible\": ").Append(Json.Stringify(style.IsVisible)).Append(",");
                js.Append("}");
            }

            js.Append("]");
            var result = js.ToString();

            success(result);
        }

        [JavascriptCallback("setAffectedEntities")]
        internal void SetAffectedEntities(string data, Action<string> success, Action<string> failure)
        {
            try
            {
                // For example, ["account","contact"] produces two New commands, one for each
                // entity name.
                var entities = JsonFactory.ParseAsArray<string>(data);
                SetupCommandFor(entities);
                success("null");
            }
            catch (Exception exc)
            {
                failure(exc.Message);
            }
        }

        private void SetupCommandFor(string[] entities)
        {
            // Each command is named "New", carries the entity name as its parameter and takes its
            // label from the localized "Cmd.FmtNew" format.
            var commands = entities.Select(entity => new FormCommand
            {
                Name = "New",
                ParamString = entity,
                Label = Localization.FormatParameters("Cmd.FmtNew", entity),
            }).ToArray();

            // Whichever command is chosen is routed to OnNewCommand. OnCommandChanged then lets a
            // hosting TreeFormController copy the new primary command to its form.
            PrimaryCommand = new FormCommandAdapter(form, command => OnNewCommand(command), commands, "New");
            OnCommandChanged();
        }

        private void OnNewCommand(FormCommand command)
        {
            // Opens the new-record dialog for the entity name in ParamString, owned by this
            // controller's form.
            FormManager.Instance.ShowNewDialogAsync(command.ParamString, this.form, null, null, null, null, null);
        }

        /// <summary>
        /// Converts a scaled size back to 160-dpi units; at a ScreenDensity of 320, a size of 24
        /// becomes 24*160/320 = 12.
        /// </summary>
        private float Unscale(float size) => size * 160.0f / Renvaren.UI.Platform.Instance.ScreenDensity;

        private string ToRgba(int color)
        {
            // Reads the int as ARGB with alpha in the top byte and writes alpha last; 0x80FF0000
            // gives rgba(255,0,0,128).
            return string.Format("rgba({1},{2},{3},{0})", color >> 24 & 0xff, color >> 16 & 0xff, color >> 8 & 0xff, color & 0xff);
        }

        public override void OnApplicationEvent(ApplicationEvent e)
        {
            base.OnApplicationEvent(e);

            if (e.Kind == ApplicationEventKind.EntityModified && _bridge != null)
            {
                var args = (EntityModifiedEventArgs)e.Arguments;
                var entityName = Json.Stringify(args.EntityName);
                var id = Json.Stringify(args.Entity.Id);
                string script;
                // Created produces onEntityCreated; every other operation produces
                // onEntityModified.
                if (args.Operation == EntityOperation.Created)
                    script = $"onEntityCreated({entityName}, {id})";
                else
                    script = $"onEntityModified({entityName}, {id})";
                _bridge.InvokeScript(script, null);
            }
        }
    }
}
