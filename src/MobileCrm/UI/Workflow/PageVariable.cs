/*
 * Lets workflows read and set the visibility and selection of a named page on the attached entity
 * form. Paths have exactly three parts, with the page name second and the property third; the
 * first part is not examined.
 */
using Renvaren.Common;
using Renvaren.Workflow;
using System;
using System.Linq;

namespace MobileCrm.UI.Workflow
{
    public class PageVariable : AbstractVariable
    {
        public BaseEntityForm Form { get; set; }

        private static InvalidOperationException InvalidPage(string[] path)
        {
            return new InvalidOperationException($"Invalid page property '{String.Join(".", path)}'");
        }

        public override object GetValue(string[] path)
        {
            if (path.Length != 3)
                throw InvalidPage(path);

            var name = path[1];
            switch (path[2])
            {
                // Without a form, both properties read as false instead of throwing.
                case "IsVisible": return Form != null ? Form.IsPageVisible(name) : false;
                case "IsSelected": return Form != null ? Form.IsPageSelected(name) : false;
            }

            throw InvalidPage(path);
        }

        public override CrmType GetValueType(string[] path)
        {
            if (path.Length != 3)
                throw InvalidPage(path);

            var prop = path[2];
            if (prop == "IsVisible" || prop == "IsSelected")
                return CrmType.Boolean;

            throw InvalidPage(path);
        }

        public override void SetValue(string[] path, object value)
        {
            if (path.Length != 3)
                throw InvalidPage(path);

            // Path length is checked first, so a malformed path still throws when no form is
            // attached; with no form, a valid set does nothing.
            if (Form == null)
                return;

            var name = path[1];
            // Unknown property names are ignored here, whereas GetValue throws for them.
            switch (path[2])
            {
                case "IsVisible":
                    Form.SetPageVisible(name, SafeCastValue<bool>(value));
                    break;

                case "IsSelected":
                    // Only a boxed true selects the page; false and other values such as the
                    // string "true" do nothing, so this setter never deselects a page.
                    if (true.Equals(value))
                        Form.SelectPage(name);
                    break;
            }
        }
    }
}
