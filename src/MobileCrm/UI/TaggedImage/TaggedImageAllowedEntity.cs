/*
 * Describes one entity type allowed as a tag on a tagged image. Its settings are read from an
 * options dictionary through TaggedImageController helpers, and CreateTemplateJson renders them as
 * a template object literal.
 */
using System;
using System.Collections.Generic;

namespace MobileCrm.UI.TaggedImage
{
    internal class TaggedImageAllowedEntity
    {
        public string Name { get; set; }
        public string Label { get; set; }
        public string Color { get; set; }
        public string BackgroundColor { get; set; }
        public string RelationField { get; set; }
        public string AllowedViews { get; set; }

        public bool CanCreate { get; set; }
        public bool CanDelete { get; set; }
        public bool AllowAddUnrelated { get; set; }

        /// <summary>
        /// A null dictionary leaves the strings null and the flags false; the TaggedImageController
        /// helpers decide what missing keys give.
        /// </summary>
        public TaggedImageAllowedEntity(IDictionary<string, object> options)
        {            
            if(options != null)
            {
                Name = TaggedImageController.GetDictValue<string>("name", options);
                Color = TaggedImageController.GetDictValue<string>("color", options);
                BackgroundColor = TaggedImageController.GetDictValue<string>("bgcolor", options);
                Label = TaggedImageController.GetDictValue<string>("label", options);
                RelationField = TaggedImageController.GetDictValue<string>("relationField", options);
                CanCreate = TaggedImageController.GetDictBool("canCreate", options);
                CanDelete = TaggedImageController.GetDictBool("canDelete", options);
                AllowAddUnrelated = TaggedImageController.GetDictBool("allowAddUnrelated", options);
                AllowedViews = TaggedImageController.GetDictValue<string>("allowedViews", options);                
            }
        }

        /// <summary>
        /// Built by string formatting with unquoted keys and values inserted as they are, so the
        /// result is a JavaScript object literal rather than strict JSON; the doubled braces print
        /// literal braces. For example, Name "contact", an empty Label, Color "#fff",
        /// BackgroundColor "#000" and only CanCreate set gives {id:"contact", label: "&lt;localized
        /// contact&gt;", color: "#fff", background:"#000", canCreateNew: true, canDelete: false,
        /// allowAddUnrelated: false}.
        /// </summary>
        public string CreateTemplateJson()
        {
            return String.Format("{{id:\"{0}\", label: \"{1}\", color: \"{2}\", background:\"{3}\", canCreateNew: {4}, canDelete: {5}, allowAddUnrelated: {6}}}",
                Name,
                String.IsNullOrEmpty(Label) ? Localization.Get(Name) : Label,
                Color,
                BackgroundColor,
                CanCreate ? "true" : "false",
                CanDelete ? "true" : "false",
                AllowAddUnrelated ? "true" : "false");
        }
    }
}
