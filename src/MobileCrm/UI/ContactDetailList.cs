using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

using MobileCrm.Data;
using MobileCrm.UI.Controllers;

using Renvaren.Data;
using Renvaren.UI;

namespace MobileCrm.UI
{
    public class ContactDetailList : WebController
    {       
        public Relationship Relationship { get; set; }

        public ContactDetailList()
        {
            DelayLoad = false;
        }

        public virtual void Initialize(IForm form, List<string> propertyNames, List<int> groups)
        {
            if (propertyNames == null)
                throw new ArgumentNullException("propertyNames");
            if (groups == null || groups.Count == 0)
                throw new ArgumentNullException("groups");
            if (groups.Sum() > propertyNames.Count)
                throw new InvalidOperationException("Not enough properties!");

            m_form = form;
            _bridge = View.CreateJavascriptBridge();
            _bridge.RegisterCommandsForObject(this);
            m_propertyNames = propertyNames;
            m_groups = groups;

            var baseUrl = MakeLocalOrContentUrl(@"/ContactDetail/index.html");
            base.Initialize(baseUrl);
        }

        IList<string> m_propertyNames;
        IList<int> m_groups;
        IJavascriptBridge _bridge;

        IForm m_form;

        private bool CanExecute(ContactDetailKind kind)
        {
            if (kind == ContactDetailKind.Customer && (Entity == null || !ControllerFactory.Instance.HasEditor(Entity.EntityName)))
                return false;
            return (kind != ContactDetailKind.Call && kind != ContactDetailKind.Sms ||
                    (Platform.Instance.Capabilities & DeviceCapability.MakePhoneCalls) != 0);
        }

        private void ExecuteItem(ContactDetailKind kind, string value)
        {
            if (!CanExecute(kind))
                return;

            PlatformAction action;
            switch (kind)
            {
                case ContactDetailKind.Customer:
                    var form = FormManager.Instance.ShowEditDialog(Entity, Relationship, null);
                    if (form != null)
                        form.Owner = 0;
                    return;
                case ContactDetailKind.Call:
                    action = PlatformAction.Call;
                    break;
                case ContactDetailKind.Email:
                    action = PlatformAction.Email;
                    break;
                case ContactDetailKind.Sms:
                    action = PlatformAction.Sms;
                    break;
                case ContactDetailKind.Web:
                    action = PlatformAction.Web;
                    break;
                default:
                    return;
            }
            Communication.Execute(Entity, action, value, m_form);
        }

        [JavascriptCallback("getImageColor")]
        static void OnGetImageColor(string data, Action<string> success, Action<string> failure)
        {
            int color = (int)Platform.Instance.AppStyle.ListSelForeground;
            ListCellStyle imageCellStyle;
            if (ControllerFactory.Instance.ListStyles.TryGetValue("ImageCellStyle", out imageCellStyle))
                color = imageCellStyle.ForeColor;
            success(Json.Stringify(color));
        }

        [JavascriptCallback("getData")]
        private void OnGetData(string data, Action<string> success, Action<string> failure)
        {
            var listData = new List<List<string>>();
            var e = Entity;
            if (e != null)
            {
                int propIndex = 0;
                
                for (int grpIndex = 0; grpIndex < m_groups.Count; grpIndex++)
                {
                    var gLst = new List<string>();
                    var count = m_groups[grpIndex];
                    while (count-- > 0)
                    {
                        var propName = m_propertyNames[propIndex++];
                        var val = GetEntityPropertyValue(e, propName);
                        if (!string.IsNullOrEmpty(val))
                            gLst.Add(val);
                    }
                    if (grpIndex == 0 && gLst.Count == 0)
                    {   // first group always have primary name
                        var val = GetEntityPropertyValue(e, e.Meta.PrimaryFieldName);
                        gLst.Add(val);
                    }
                    listData.Add(gLst);
                }
            }
            success(Json.Stringify(listData));
        }

        protected virtual string GetEntityPropertyValue(object entity, string propertyName)
        {
            object val = null;
            int propIndex;
            var e = entity as DynamicEntity;
            if (propertyName[0] != '#' && e != null && e.Repository.Properties.TryGetIndex(propertyName, out propIndex))
                val = e.GetPropertyValue(propIndex, true);
            else
            {
                if (propertyName[0] == '#')
                    propertyName = propertyName.Substring(1); // reflected property
                var prop = entity.GetType().GetProperty(propertyName);
                if (prop != null)
                    val = prop.GetValue(entity, null);
            }
            if (val != null)
                return HttpUtility.XmlEncode(val.ToString()).Replace("&lt;br/&gt;", "<br/>");
            return string.Empty;
        }
    }
}
