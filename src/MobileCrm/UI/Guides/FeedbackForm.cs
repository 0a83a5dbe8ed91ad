/*
 * Collects quick feedback on a guide. Initialize builds an image, two headings, a three-way
 * rating, an optional comment and a save button. Load then fetches the guide record to set the
 * caption and point the image at content tied to it. Saving checks the feedback entity's metadata,
 * writes a feedback record linked to the guide and closes the form. The isSaved flag, shared by
 * Save and OnFormClosed, decides whether closing logs a skip, and the image-cache subscription
 * made in Initialize is removed on closing.
 */
using System;
using System.ComponentModel;
using System.Linq;
using MobileCrm.Data;
using MobileCrm.Data.FetchXml;
using MobileCrm.Data.Logging.Usage;
using MobileCrm.Data.Online;
using Renvaren.UI;

namespace MobileCrm.UI.Guides
{
	public class FeedbackForm : FormController, IDetailViewItemDelegate
	{
		IDetailView view;
		string guideId;
		IDetailItemTextBox description;
		IDetailItemComboBox rating;
		/// <summary>
		/// Set by Save once its metadata checks pass, and read in OnFormClosed so that a skip is
		/// logged only when no save was attempted.
		/// </summary>
		bool isSaved;

		public FeedbackForm(string guideId)
		{
			this.guideId = guideId;
		}

        protected override void Initialize()
		{
			UsageLogger.LogUiNavigation("Houston.Feedback", null, "rh_guide");
			view = Form.AddDetailView("General", "General");
			CreateUi();

			// Refreshes the image whenever the shared image cache reports a loaded item;
			// OnFormClosing detaches this handler.
			var cache = DataImageCache.Instance;
			if (cache != null)
				cache.ImageLoaded += Cache_ImageLoaded;

		}

		/// <summary>
		/// Relies on the image being item 0, which AddImage ensures by inserting at index 0 while
		/// every other item is appended.
		/// </summary>
		void Cache_ImageLoaded(object sender, IDataImageCacheItem item)
		{
			((IDetailItemImage)view[0]).Refresh();
		}

		protected override void Load()
		{
			base.Load();

			// new Guid throws a FormatException if guideId is not in a valid Guid format; the last
			// lambda shows a wait indicator while loading.
			DynamicRepository.LoadInstanceById<DynamicEntity>(Configuration.Instance.IsOnline, "rh_guide", new Guid(guideId), (entity, exception) =>
			{
                // Stops here when the guide could not be loaded.
                if (exception != null || entity == null)
                {
                    if (exception != null)
                        Form.SayText(exception.Message);
                    return;
                }
                string annotationSubject = entity.TryGetValue<string>("rh_annotationsubject");
				string name = entity.TryGetValue<string>("rh_name");
                if (String.IsNullOrEmpty(name))
                {
                    // Without a guide name, the caption falls back to a localized feedback title.
                    Form.Caption = Localization.Get("rh_feedback");
                }
				else
				{
					Form.Caption = name;
				}
				view.DataSource = entity;
				var image = view[0] as IDetailItemImage;

				// The query combines the guide id and the guide's annotation subject, with a fixed
				// image name after the bar.
				image.ImageQuery = "annotation;documentbody;objectid;" + guideId + ";subject;" + annotationSubject + "|Houston.AddImage.png";
				image.Refresh();

			}, () => Form.ShowPleaseWait("Msg.Loading"));
		}

		/// <summary>
		/// Each helper appends to the end of the view except AddImage, which inserts at index 0, so
		/// these calls fix the top-to-bottom layout.
		/// </summary>
		void CreateUi()
		{
			AddImage();
			AddStaticText(Localization.Get("Guides.QuickFeedback"), 15, Renvaren.UI.FontWeight.Bold);
			AddStaticText(Localization.Get("Guides.FeedbackQuestion"), 0, Renvaren.UI.FontWeight.Normal);
			AddRatingButtons(); 
			AddDescriptionArea();
			AddSaveButton();
		}

		void AddStaticText(string text, int relativeFontSize, FontWeight fontWeight)
		{
			var item = view.CreateItem<IDetailItemSeparator>();
			item.Label = text;
			view.InsertItem(view.Count, item, GetStaticTextStyle(relativeFontSize, fontWeight));
		}

		DetailViewItemStyle GetStaticTextStyle(int relativeFontSize, FontWeight fontWeight)
		{
			var style = ControllerFactory.Instance.DefaultDetailItemStyle.Clone();
			style.LabelHorizontalAlignment = ContentAlignment.Center;
			style.EditorHorizontalAlignment = ContentAlignment.Left;
			style.LabelPosition = LabelPosition.Above;
			style.RelativeLabelFontSize = relativeFontSize;
			style.LabelFontWeight = fontWeight;
			return style;
		}

		void AddSaveButton()
		{
			var button = view.CreateItem<IDetailItemButton>();
			button.ClickText = Localization.Get("Cmd.Save");
			button.Handler = this;
			view.InsertItem(view.Count, button, GetButtonStyle());
		}

		void AddDescriptionArea() {
			description = view.CreateItem<IDetailItemTextBox>();
			description.Name = "description";
			string feedbackDescription = Localization.Get("Guides.FeedbackDescription");
			var textBoxStyle = GetTextBoxStyle();
			description.Label = feedbackDescription;
			description.PlaceholderText = feedbackDescription;
			view.InsertItem(view.Count, description, textBoxStyle);
		}

		void AddRatingButtons()
		{
			rating = view.CreateItem<IDetailItemComboBox>();
			// The combo values are enum member names; Save parses the chosen name back to
			// RatingValue and stores its integer value.
			rating.ListDataSource = new string[] { 
				Enum.GetName(typeof(RatingValue), RatingValue.Yes),
				Enum.GetName(typeof(RatingValue), RatingValue.Partially),
				Enum.GetName(typeof(RatingValue), RatingValue.No) };
			rating.Value = Enum.GetName(typeof(RatingValue), RatingValue.Yes);
			view.InsertItem(view.Count, rating, GetComboStyle());
		}

		void AddImage()
		{
			var image = view.CreateItem<IDetailItemImage>();
			// The height is set only when the created image item implements the max-height
			// interface.
			var iheight = image as IDetalItemImageMaxHeight;
			if (iheight != null)
				iheight.ItemHeight = 300;
			Form.PlacementPolicy = FormPlacementPolicy.MaximizeDisableIfNotSuitable;
			Form.Caption = "Feedback";
			view.InsertItem(0, image, GetImageStyle());
		}

		async void Save()
		{
			// Both checks show a message and return before isSaved is set, so closing afterwards
			// still logs a skip.
			var metaEntity = Metadata.TryGetEntity("rh_feedback");
			if (metaEntity == null)
			{
				Form.SayText("Entity rh_feedback was not found. Please check it in woodford.");
				return;
			}

			// Picks the first lookup property on the feedback entity that can target rh_guide; its
			// name is used below to link the new record to the guide.
			var metaProperty = metaEntity.Properties.Where(prop => prop.Type == Renvaren.Common.CrmType.Lookup).Where(prop => prop.Targets.Contains("rh_guide")).FirstOrDefault();
			if (metaProperty == null)
			{
				Form.SayText("Required fields on feedback entity are not enabled.");
				return;
			}

			isSaved = true;
			UsageLogger.LogFeature("Houston.Feedback.Save", "rh_guide", null);

			var feedback = new DynamicEntity("rh_feedback");
			feedback.InitializeNewEntity();
			// Enum.Parse throws if the combo value is not a RatingValue name.
			feedback.TrySetValue("rh_rating", (int)Enum.Parse(typeof(RatingValue), rating.Value.ToString() ));
			if (string.IsNullOrEmpty(description.Value as string) == false)
				feedback.TrySetValue("rh_comments", description.Value);
			// Fixed bounds of 1 to 3 match the three rating choices offered.
			feedback.TrySetValue("rh_maxrating", 3);
			feedback.TrySetValue("rh_minrating", 1);
			feedback.TrySetValue(metaProperty.Name, new Reference(new Guid(guideId), "rh_guide", null));

			// The form closes only after the awaited save request finishes.
			await new SaveRequest { Entity = feedback }.ExecuteAsync(Configuration.Instance.IsOnline);
			Form.Close();
		}

		DetailViewItemStyle GetTextBoxStyle()
		{
			var style = ControllerFactory.Instance.DefaultDetailItemStyle.Clone();
			style.LabelHorizontalAlignment = ContentAlignment.Left;
			style.EditorHorizontalAlignment = ContentAlignment.Left;
			style.LabelPosition = LabelPosition.Above;
			style.IsMultiLine = true;
			return style;
		}

		DetailViewItemStyle GetButtonStyle()
		{
			var style = ControllerFactory.Instance.DefaultDetailItemStyle.Clone();
			style.EditorHorizontalAlignment = ContentAlignment.Center;
			style.LabelPosition = LabelPosition.None;
			style.LabelHorizontalAlignment = ContentAlignment.Left;
			return style;
		}

		DetailViewItemStyle GetImageStyle()
		{
			var style = ControllerFactory.Instance.DefaultDetailItemStyle.Clone();
			style.EditorHorizontalAlignment = ContentAlignment.Center;
			style.LabelPosition = LabelPosition.None;
			style.LabelHorizontalAlignment = ContentAlignment.Left;
			return style;
		}

		DetailViewItemStyle GetComboStyle()
		{
			var style = ControllerFactory.Instance.DefaultDetailItemStyle.Clone();
			style.EditorHorizontalAlignment = ContentAlignment.Center;
			style.LabelPosition = LabelPosition.None;
			style.LabelHorizontalAlignment = ContentAlignment.Left;
			style.RadioButtonMaxCount = 5;
			return style;
		}

		/// <summary>
		/// Every click on the save button, whether on its text or not, triggers Save.
		/// </summary>
		public void OnClick(object value, bool textClick)
		{
			Save();
		}

		public string FormatValue(object value)
		{
			if (value == null) return null;
			return value.ToString();
		}

		protected override void OnFormClosed(object sender, EventArgs e)
		{
			if (!isSaved)
			{
				UsageLogger.LogFeature("Houston.Feedback.Skip", "rh_guide", null);
			}
			base.OnFormClosed(sender, e);
		}

		protected override void OnFormClosing(object sender, CancelEventArgs e)
		{
			base.OnFormClosing(sender, e);

			// Detaching here stops the shared cache from holding this form through the handler and
			// refreshing its view after closing.
			var cache = DataImageCache.Instance;
			if (cache != null)
				cache.ImageLoaded -= Cache_ImageLoaded;
		}
	}
}
