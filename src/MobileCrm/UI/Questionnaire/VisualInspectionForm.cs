using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Json;
using System.Globalization;
using Renvaren.UI;
using MobileCrm.Data;
using System.Collections;
using Renvaren.Common;
using Renvaren.Data;
using MobileCrm.Data.Logging.Usage;
using MobileCrm.UI.Controllers;
using MobileCrm.UI.TaggedImage;

namespace MobileCrm.UI.Questionnaire
{
    internal class VisualInspectionsForm : IFrameForm
    {
        public VisualInspectionsForm(QuestionController ctrl, Guid questionId, int defaultAction, bool isEnabled)
            : base("Visual Inspection", WebController.MakeLocalOrContentUrl("/TaggedImage/index.html"), FormPlacementPolicy.Maximized, true)
        {
            m_bWasMaximized = m_form.IsMaximized;
            m_form.IsMaximized = true;
            m_form.ShowTitle = true;

            m_ctrl = ctrl;
            m_question = m_ctrl.Questionnaire.Questions.Cast<Question>().FirstOrDefault(q => q.Id.Equals(questionId));
            m_form.Caption = m_question.Label;
            m_defaultAction = defaultAction;
            m_bIsReadOnly = !isEnabled;
            m_registerCommands = true;
            m_emptyImageAction = (DocumentAction)defaultAction;

            UsageLogger.LogFeature("TaggedImage", null, null);
        }

        protected override void Initialize()
        {
            base.Initialize();
            DocumentView.OverlayViewClosed += DocumentView_OverlayViewClosed;
        }

        [JavascriptCallback("getConfig")]
        public void OnGetVisualItemQuestion(string request, Action<string> successCallback, Action<string> failureCallback)
        {
            try
            {
                string json;
                if (string.IsNullOrEmpty(m_viewConfig))
                {
                    List<QuestionGroup> questionGroups = m_ctrl.Questionnaire.Groups.Cast<QuestionGroup>().ToList();
                    var tagTemplates = new List<string>();
                    foreach (Dictionary<string, object> myDict in m_question.VisualInspectionConfig.ParseAsArray())
                    {
                        string groupName = myDict.GetStringProperty("name");
                        if (string.IsNullOrEmpty(groupName))
                            continue;
                        string color = myDict.GetStringProperty("color");
                        if (string.IsNullOrEmpty(color))
                            color = "black";
                        else if (color.StartsWith("#") && color.Length == 9)
                            color = color.Substring(0, 7); // ignore alpha
                        QuestionGroup questionGroup = questionGroups.FirstOrDefault(g => g.TemplateName == groupName);
                        string templateJson = CreateTemplateJson(groupName, color, questionGroup.RepeatEnabled, questionGroup.MaxRepeatCount);
                        tagTemplates.Add(templateJson);
                    }

                    TaggedImageAllowedActions allowedActions = TaggedImageAllowedActions.CropScale | TaggedImageAllowedActions.SelectColor;
                    if ((m_question.AllowedDocActions & (int)DocumentAction.CapturePhoto) > 0)
                        allowedActions |= TaggedImageAllowedActions.CapturePhoto;
                    if ((m_question.AllowedDocActions & (int)DocumentAction.SelectPhoto) > 0)
                        allowedActions |= TaggedImageAllowedActions.SelectImage;

                    var strJson = new StringBuilder($"{{allowedActions: { (int)allowedActions }, pinMode: { (int)TaggedImagePinMode.CreateAndMove }, tagTemplates: [{string.Join(",", tagTemplates)}]");
                    m_viewConfig = strJson.ToString();
                }

                json = $"{m_viewConfig}, readOnly: {(ReadOnly ? "true" : "false")}}}";
                successCallback(json);
            }
            catch (Exception ex)
            {
                failureCallback($"Can't get questions for Visual Item. Error: {ex.Message}");
            }
        }

        string CreateTemplateJson(string name, string color, bool canCreateNew, int maxRepeatCount)
        {
            var note = QuestionController.FindVisualGroupNote(m_question.Name, m_question.TemplateName, name, m_ctrl.Questionnaire);
            var icon = note.GetBase64Image();
            StringBuilder json = new StringBuilder();
            json.AppendFormat("{{id:\"{0}\", label: \"{1}\", color: \"{2}\", background:\"{3}\", icon:\"{4}\", canCreateNew: {5}, canDelete: false, allowAddUnrelated: false",
                name, name, "white", color, icon, canCreateNew ? "true" : "false");

            if (maxRepeatCount > 0)
                json.AppendFormat(", max: {0}", maxRepeatCount);

            json.Append("}");
            return json.ToString();
        }

        [JavascriptCallback("reload")]//called once after the image loads
        internal void LoadTagsAndImage(string request, Action<string> success, Action<string> failure)
        {
            try
            {
                m_isLoading = true;
                List<QuestionGroup> questionGroups = m_ctrl.Questionnaire.Groups.Cast<QuestionGroup>().ToList();
                string imageBase64 = GetImageBase64();

                //restore placed tags from the question value
                m_placedTags = new List<PlacedTag>();
                if (!string.IsNullOrEmpty(m_question.SerializedValue))
                {
                    foreach (Dictionary<string, object> tagDict in m_question.SerializedValue.ParseAsArray())
                    {
                        string tagName = tagDict.GetStringProperty("name");
                        QuestionGroup tagGroup = questionGroups.FirstOrDefault(g => g.Name == tagName);
                        if (!string.IsNullOrEmpty(tagName) && tagGroup != null)
                            m_placedTags.Add(new PlacedTag { Name = tagName, Id = tagGroup.Id, X = tagDict.GetPropertyValue<decimal>("x"), Y = tagDict.GetPropertyValue<decimal>("y") });
                    }
                }

                List<string> tags = new List<string>();
                List<string> placableTags = m_question.DroppableVisualInspectionGroups.ToList();//allowed tags

                foreach (var questionGroup in questionGroups)
                {
                    if (placableTags.Contains(questionGroup.TemplateName))
                    {
                        string tagJson = CreateTagFromGroup(questionGroup);
                        tags.Add(tagJson);
                    }
                }

                string fullJson = string.Format("{{image: \"{0}\", tags: [{1}]}}", imageBase64, string.Join(",", tags));
                success(fullJson);

                if (imageBase64 == "clear" && m_emptyImageAction != DocumentAction.None)
                    ChangeImage(m_emptyImageAction);
            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
                m_form.SayError(ex);
                failure(ex.Message);
            }
            finally
            {
                m_isLoading = false;
            }
        }

        string CreateTagFromGroup(QuestionGroup group)
        {
            var postJson = "}";
            //find placed tag
            PlacedTag tag = m_placedTags.FirstOrDefault(t => group.Id.Equals(t.Id));
            if (tag != null)//found tag - add position
                postJson = $", x: {tag.X.ToString(CultureInfo.InvariantCulture)}, y: {tag.Y.ToString(CultureInfo.InvariantCulture)}}}";

            return $"{{reference: {{id: \"{group.Id.ToString()}\", name: \"{group.DisplayName}\", target: \"renvaren_questiongroup\"}}, templateId: \"{group.TemplateName}\"{postJson}";
        }

        string GetImageBase64()
        {
            string imageBase64 = null;
            var note = QuestionController.FindQuestionNote(m_question.Name, m_ctrl.Questionnaire);
            if (note != null)
            {
                var mimeTypeProperty = note.Meta.GetMimeTypeProperty();
                object value;
                if (note.TryGetValue(mimeTypeProperty, out value))
                {
                    var mimeType = value as string; // Mime type isn't stored in the blob, so we export the actual supported image format (IC-30931)
                    if (mimeType != null
                        && Renvaren.UI.MimeTypeResolver.IsImageMimeType(mimeType))
                    {
                        imageBase64 = note.GetBase64Image();
                        if (!string.IsNullOrEmpty(imageBase64))
                        {
                            imageBase64 = $"data:{mimeType};base64,{imageBase64}";
                        }
                    }
                }
            }

            if (string.IsNullOrEmpty(imageBase64))
                imageBase64 = "clear";

            return imageBase64;
        }

        [JavascriptCallback("showDetails")]//called when user clicks a tag - displays detailView as a popup
        void ShowTagDetails(string strTagInfo, Action<string> success, Action<string> failure)
        {
            IDictionary<string, object> tagInfoDict;
            if (strTagInfo.TryParseAsDictionary(out tagInfoDict))
            {
                try
                {
                    Guid id;
                    object val;
                    if (tagInfoDict.TryGetValue("id", out val))
                    {
                        string strId = val as string;
                        if (strId != null && Guid.TryParse(strId, out id) && tagInfoDict.TryGetValue("target", out val) && val is string && tagInfoDict.TryGetValue("name", out val) && val is string)
                        {
                            _overlayGroup = m_ctrl.Questionnaire.Groups.Cast<QuestionGroup>().FirstOrDefault(g => g.Id.Equals(id));
                            if (_overlayGroup != null)
                            {
                                m_dvWasCollapsed = !_overlayGroup.IsExpanded;
                                int index;
                                m_overlayDetailView = m_ctrl.GetDetailView(_overlayGroup.Id, out index);
                                m_originalDVIndex = index;
                                if (m_overlayDetailView != null && m_overlayDetailView.Count > 0)
                                {
                                    RegisterCloseOverlayHandlers(true);
                                    m_dvWasVisible = m_overlayDetailView.IsVisible;
                                    m_overlayDetailView.IsVisible = true;
                                    m_overlayDetailView.ItemChanged += OverlayItemChanged;

                                    decimal dLeft;
                                    if (!decimal.TryParse((string)tagInfoDict["left"], NumberStyles.Number, CultureInfo.InvariantCulture, out dLeft))
                                        dLeft = 0;

                                    decimal dTop;
                                    if (!decimal.TryParse((string)tagInfoDict["top"], NumberStyles.Number, CultureInfo.InvariantCulture, out dTop))
                                        dTop = 0;

                                    DocumentView.ShowOverlayView(m_overlayDetailView, (int)Math.Round(dLeft), (int)Math.Round(dTop));
                                    success(null);//detailView was shown - success null
                                }
                                else
                                {
                                    success(_overlayGroup.DisplayName); //detailView is not shown - sucess name
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    failure($"Unable to show tag details. Error: {ex.Message}");
                }
            }
        }

        void OverlayItemChanged(object sender, DetailViewItemArgs e)
        {
            if (m_overlayDetailView != null)
                m_overlayDetailView.IsVisible = true;//force visible when value changes
        }

        public void CloseDetailViewPopup()
        {
            if (m_overlayDetailView != null)
            {
                m_overlayDetailView.ItemChanged -= OverlayItemChanged;
                DocumentView.CloseOverlayView(m_overlayDetailView);
            }
        }

        void DocumentView_OverlayViewClosed(object sender, EventArgs e)
        {
            if (m_originalDVIndex >= 0)
            {
                RegisterCloseOverlayHandlers(false);

                m_overlayDetailView.IsVisible = m_dvWasVisible;
                m_ctrl.ReinsertDetailView(m_overlayDetailView, m_originalDVIndex);
                if (m_dvWasCollapsed)
                    m_ctrl.ExpandGroup(_overlayGroup, m_overlayDetailView, false, true);

                m_overlayDetailView = null;
                _overlayGroup = null;
            }
        }

        private void RegisterCloseOverlayHandlers(bool bRegister)
        {
            for (int i = 0; i < m_overlayDetailView.Count; i++)
            {
                IDetailItem item = m_overlayDetailView[i];
                if (item is IDetailItemLink)
                {
                    ItemReferenceLink handler = ((IDetailItemLink)item).Handler as ItemReferenceLink;
                    if (handler != null)
                    {
                        if (bRegister)
                            handler.Click += RefHandler_Click;
                        else
                            handler.Click -= RefHandler_Click;
                    }
                }
            }
        }

        void RefHandler_Click(object sender, ReferenceClickArgs e)
        {
            CloseDetailViewPopup();
        }

        [JavascriptCallback("tagPositionChanged")]//called on tag dragEnd
        internal void TagPositionChanged(string strTagInfo, Action<string> success, Action<string> failure)
        {
            if (m_isLoading)
                return;

            IDictionary<string, object> tagInfo;
            if (strTagInfo.TryParseAsDictionary(out tagInfo))
            {
                Guid id;
                object value;
                if (tagInfo.TryGetValue("id", out value))
                {
                    string strId = value as string;
                    if (strId != null && Guid.TryParse(strId, out id))
                    {
                        var group = m_ctrl.Questionnaire.Groups.Cast<QuestionGroup>().FirstOrDefault(g => g.Id.Equals(id));
                        if (group != null)//old position - moved to new
                        {
                            int index = m_placedTags.IndexOf(tag => group.Id.Equals(tag.Id));
                            bool positioned = false;
                            if (tagInfo.TryGetValue("x", out value))
                            {
                                string xStr = value as string;
                                decimal x;
                                if (xStr != null && decimal.TryParse(xStr, NumberStyles.Number, CultureInfo.InvariantCulture, out x) && tagInfo.TryGetValue("y", out value))
                                {
                                    string yStr = value as string;
                                    decimal y;
                                    if (yStr != null && decimal.TryParse(yStr, NumberStyles.Number, CultureInfo.InvariantCulture, out y))
                                    {
                                        if (index >= 0)
                                        {
                                            var movingTag = m_placedTags[index];
                                            movingTag.X = x;
                                            movingTag.Y = y;
                                        }
                                        else
                                            m_placedTags.Add(new PlacedTag { Name = group.Name, Id = group.Id, X = x, Y = y });
                                        positioned = true;
                                    }
                                }
                            }
                            if (!positioned && index >= 0)
                                m_placedTags.RemoveAt(index);

                            UpdateQuestionValue();
                        }
                    }
                }
            }
        }

        [JavascriptCallback("placeNewTag")]//new tag added on the dropArea
        internal void PlaceNewTag(string strTagInfo, Action<string> success, Action<string> failure)
        {
            IDictionary<string, object> tagInfo;
            //1. parse json
            if (strTagInfo.TryParseAsDictionary(out tagInfo))
            {
                object value;
                if (tagInfo.TryGetValue("template", out value))
                {
                    IDictionary<string, object> jsonTemplateInfoObj = value as IDictionary<string, object>;
                    if (jsonTemplateInfoObj != null && jsonTemplateInfoObj.TryGetValue("id", out value))//templeate Id
                    {
                        string templateId = value as string;
                        if (templateId != null)
                        {
                            //2. template to group
                            var group = m_ctrl.Questionnaire.Groups.Cast<QuestionGroup>().FirstOrDefault(templateGroup => templateGroup.TemplateName == templateId);

                            //3. create new group from template
                            bool bCreate = !tagInfo.TryGetValue("operation", out value) || value.Equals("create");
                            Position position = new Position { X = 0, Y = 0 };
                            if (tagInfo.TryGetValue("x", out value))
                            {
                                string xStr = value as string;
                                decimal x;
                                if (xStr != null && decimal.TryParse(xStr, NumberStyles.Number, CultureInfo.InvariantCulture, out x) && tagInfo.TryGetValue("y", out value))
                                {
                                    string yStr = value as string;
                                    decimal y;
                                    if (yStr != null && decimal.TryParse(yStr, NumberStyles.Number, CultureInfo.InvariantCulture, out y))
                                    {
                                        position.X = x;
                                        position.Y = y;
                                    }
                                }
                            }
                            if (bCreate)
                            {
                                m_ctrl.NewGroup(group.TemplateGroupId.Id, (groupItem) =>
                                {
                                    //update placed tags
                                    m_placedTags.Add(new PlacedTag { Id = groupItem.Id, Name = groupItem.Name, X = position.X, Y = position.Y });
                                    UpdateQuestionValue();
                                    //update tags on the webpage
                                    string tagJson = CreateTagFromGroup(groupItem);
                                    //insert new tag
                                    m_web._bridge.InvokeScript($"addOrUpdateTag({tagJson})");
                                }, true);
                            }
                        }
                    }
                }
            }
            success("false");//newTag handled - do not insert into the webpage
        }

        private void UpdateQuestionValue()
        {
            var value = string.Format("[{0}]", string.Join(",", m_placedTags.Select(tag => $"{{\"id\": \"{tag.Id}\", \"name\": \"{tag.Name}\", \"x\": {tag.X.ToString(CultureInfo.InvariantCulture)}, \"y\": {tag.Y.ToString(CultureInfo.InvariantCulture)}}}")));
            var rawIdReference = m_question.RawIdValue; //value is associated with raw id - must restore
            m_question.Value = value;
            m_question.RawIdValue = rawIdReference;
        }

        [JavascriptCallback("changeImage")]//called upon image change
        internal void OnChangeImage(string strJson, Action<string> success, Action<string> failure)
        {
            IDictionary<string, object> jsonInfo;//only camera and gallery are allowed
            if (!string.IsNullOrEmpty(strJson) && strJson.TryParseAsDictionary(out jsonInfo))
            {
                object value;
                if (jsonInfo.TryGetValue("action", out value))
                {
                    string action = value as string;
                    if (action != null)
                        ChangeImage("1".Equals(action) ? DocumentAction.CapturePhoto : DocumentAction.SelectPhoto);
                }
            }
        }

        internal void ChangeImage(DocumentAction action)
        {
            if (m_docService == null)
            {
                m_docService = Platform.GetService<IDocumentService>();
                if (m_docService != null)
                {
                    m_docService.AllowMultipleFiles = false;
                    m_docService.Form = m_form;
                    m_docService.DocumentReady += OnDocumentReady;
                }
            }

            if (m_docService != null)
                m_docService.ExecuteAction(action);
        }

        void OnDocumentReady(object sender, DocumentReadyEventArgs e)
        {
            if (!string.IsNullOrEmpty(e.FilePath))
            {
                m_ctrl.DeleteQuestionNote(m_question.Name);
                m_ctrl.SaveDocument(m_question.Name, e.FilePath, null);
                string imageBase64 = GetImageBase64();
                m_web._bridge.InvokeScript($"load({{image: \"{imageBase64}\"}})");
            }
        }

        private string ValidateTags()
        {
            List<string> requiredTagTemplates = m_question.RequiredVisualInspectionGroupNames;//missing required is a validation error
            foreach (string groupName in requiredTagTemplates)
            {
                if (!m_placedTags.Any(placedTag => { int discardedIndex; return QuestionBuilder.StripDuplicateGroupName(placedTag.Name, out discardedIndex) == groupName; }))
                    return Localization.Format("Err.FmtTagMustBePlaced", groupName);
            }
            return null;
        }

        protected override void OnFormClosing(object sender, CancelEventArgs e)
        {
            string validationMessage = null;
            if (GetImageBase64() != "clear")
            {
                validationMessage = ValidateTags();
            }
            if (!string.IsNullOrEmpty(validationMessage))
            {
                Form.SayError(new Exception(validationMessage));
                e.Cancel = true;
            }
            else
            {
                if (!m_web.IsLoaded)
                    return;

                CloseDetailViewPopup();

                m_form.IsMaximized = m_bWasMaximized;

                IDetailItem item = m_ctrl.FindQuestionItem(m_question.Name);
                if (item != null)
                {
                    // update the questions allowed image actions
                    m_ctrl.LoadImageForQuestion(item, item.Name);
                }

                EventHandler handler = Close;
                if (handler != null)
                    handler(this, EventArgs.Empty);
            }
        }

        public bool ReadOnly => false;

        public EventHandler Close;

        bool m_isLoading = false; //disables js callbacks while the tags are being loaded

        QuestionController m_ctrl = null;
        Question m_question = null;
        string m_viewConfig = null;
        private QuestionGroup _overlayGroup;
        IDetailView m_overlayDetailView = null;
        int m_originalDVIndex = 0;

        private bool m_dvWasVisible;
        private bool m_dvWasCollapsed;
        private bool m_bWasMaximized;
        private int m_defaultAction;
        private bool m_bIsReadOnly;//flag not in use for this questionnaire
        IDocumentService m_docService = null;
        DocumentAction m_emptyImageAction = DocumentAction.CapturePhoto;
        private List<PlacedTag> m_placedTags = null;
    }
    class PlacedTag
    {
        public string Name { get; set; }
        public Guid Id { get; set; }
        public decimal X { get; set; }
        public decimal Y { get; set; }
    }
}
