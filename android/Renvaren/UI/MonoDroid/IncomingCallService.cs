/*
 * Shows a draggable overlay card over the phone's call screen while a call is ringing, using
 * contact data read from a local cache. OnStartCommand reads the number and call state from the
 * intent and passes them to OnCallStateChanged. On Ringing it builds the card with InitCallView,
 * on Offhook it records the start time, and on Idle it records the end time, re-lays the buttons,
 * saves the dragged position and schedules the card to close. The window manager, layout
 * parameters, view fields and call times are shared by all handlers. CloseCallView tears all of
 * these down, and a null m_callDetector then lets the next call build a fresh card.
 */
using System;
using System.IO;
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Net;
using Android.OS;
using Android.Runtime;
using Android.Telephony;
using Android.Util;
using Android.Views;
using Android.Widget;
using Renvaren.UI.MonoDroid.Controls;
using Environment = System.Environment;
using View = Android.Views.View;


namespace Renvaren.UI.MonoDroid
{
	[Service]
	public class IncomingCallService : Service
	{
		/// <summary>
		/// Intent extra key under which ImportContact hands the vCard text to the main activity.
		/// </summary>
		public static string ExtraImportCall = "com.renvaren.mobilecrm.extra_vcf";

		static int MatchParent = ViewGroup.LayoutParams.MatchParent;
		static int WrapContent = ViewGroup.LayoutParams.WrapContent;

		/// <summary>
		/// Fetched in InitCallView or lazily in GetScreenDimension; CloseCallView disposes it and
		/// sets it to null.
		/// </summary>
		IWindowManager m_wm;
		/// <summary>
		/// Window layout of the card; with Center gravity, Y is the card's offset from the screen
		/// centre, and dragging rewrites it.
		/// </summary>
		WindowManagerLayoutParams m_parameters;
		CallScreenData m_data;
		/// <summary>
		/// Root of the overlay; non-null means a card exists, which InitCallView and the delayed
		/// close both test.
		/// </summary>
		LinearLayout m_callDetector;
		LinearLayout m_bottomView;
		LinearLayout m_parentView;
		Button m_contactButton;
		Button m_importCallButton;
		Button m_cancelButton;

		/// <summary>
		/// MinValue means "not set": a start time still at MinValue marks an unanswered call, and
		/// an end time other than MinValue marks an ended call.
		/// </summary>
		DateTime m_startTime = DateTime.MinValue;
		DateTime m_endTime = DateTime.MinValue;

		/// <summary>
		/// Card height in pixels; m_dY is the gap between the card top and the finger on
		/// touch-down; m_viewTopPosition is the last dragged Y, -1 until the first drag in this
		/// service instance.
		/// </summary>
		int m_height;
		float m_dY;
		float m_viewTopPosition = -1;

		public override IBinder OnBind(Intent intent)
		{
			// Returning null means the service can only be started, not bound.
			return null;
		}

		[return: GeneratedEnum]
		public override StartCommandResult OnStartCommand(Intent intent, [GeneratedEnum] StartCommandFlags flags, int startId)
		{
			// Without an intent the state defaults to Ringing with an empty number; with an
			// intent, a missing state extra reads as Idle.
			CallState state = CallState.Ringing;
			string incomingNumber = String.Empty;
			if (intent != null)
			{
				incomingNumber = intent.GetStringExtra(PhoneCallDetector.IncomingNumber);
				state = (CallState)intent.GetIntExtra(PhoneCallDetector.State, (int)CallState.Idle);
			}

			OnCallStateChanged(state, incomingNumber);

			base.OnStartCommand(intent, flags, startId);

			// NotSticky keeps the system from restarting the service with a null intent after
			// killing it.
			return StartCommandResult.NotSticky;
		}

		void OnCallStateChanged(CallState state, string incomingNumber)
		{
			if (state == CallState.Ringing)
			{
				// With no contacts cache file in the personal folder, ringing is ignored and no
				// card appears.
				string filename = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), ContactCacheManager.CONTACTS_FILENAME);
				if (!File.Exists(filename))
					return;

				// Numbers are matched with PhoneNumberUtils.Compare; for an unknown caller the raw
				// number is stored so ImportContact can build a vCard from it.
				var data = ContactCacheManager.GetCallScreenData(incomingNumber, PhoneNumberUtils.Compare);
				if (String.IsNullOrEmpty(data.DisplayName))
					data.Number = incomingNumber;
				InitCallView(data);
			}
			else if (state == CallState.Idle)
			{
				m_endTime = DateTime.Now;
				if (m_callDetector != null && m_callDetector.Parent != null)
				{
					// Passing true widens the buttons to 3/4/3 so the import-call button appears;
					// for an unknown caller UpdateButtons returns at once and the layout stays
					// 5/0/5.
					UpdateButtons(m_bottomView, m_data, true);
					Handler handler = new Handler();
					// The card stays for 10 seconds after hang-up so the user can still act on it;
					// an earlier manual close, or the card of a next call, makes the delayed close
					// return early.
					LinearLayout callView = m_callDetector;
					handler.PostDelayed(() =>
					{
						if (m_callDetector == callView)
							CloseCallView();
					}, 10 * 1000);

					// Runs only while a card is attached, so m_data is set here.
					WritePositionToFile();
				}
			}
			else if (state == CallState.Offhook)
			{
				// With Offhook the call was answered; a still-MinValue start time later marks the
				// call as rejected.
				m_startTime = DateTime.Now;
			}
		}

		void WritePositionToFile()
		{
			// Stores -1 when the card was never dragged, so the next card stays centred.
			m_data.LastPosition = (int)m_viewTopPosition;
			ContactCacheManager.UpdateStyle(m_data);
		}

		void InitCallView(CallScreenData data)
		{
			// Ringing can be reported more than once for one call; only one overlay is created.
			// A card still shown after its call ended gives way to the new caller's card.
			if (m_callDetector != null && m_endTime != DateTime.MinValue)
				CloseCallView();
			if (m_callDetector != null) // created already
				return;
			// Times left from a call whose card was closed early do not carry over to this call.
			m_startTime = m_endTime = DateTime.MinValue;

			// Ending here means m_callDetector was null, so this is a new card.
			m_wm = GetSystemService(WindowService).JavaCast<IWindowManager>();

			// Integer arithmetic: on a 1920 px high screen, 1920 * 7 / 24 = 560, plus 20 gives 580
			// px.
			m_height = GetScreenDimension().Y * 7 / 24 + 20;
			// NotFocusable with NotTouchModal passes touches outside the card to the call screen
			// beneath; ShowWhenLocked and TurnScreenOn make the card visible over the lock screen.
			m_parameters = new WindowManagerLayoutParams(MatchParent, m_height, 0, 0, WindowManagerTypes.SystemError, WindowManagerFlags.NotFocusable | WindowManagerFlags.NotTouchModal | WindowManagerFlags.KeepScreenOn | WindowManagerFlags.ShowWhenLocked | WindowManagerFlags.TurnScreenOn, Format.Translucent);
			m_parameters.Gravity = GravityFlags.Center;
			m_parameters.Format = Format.Translucent;

			int lastPosition = data.LastPosition;
			// A saved position of -1 leaves Y at 0, which is the screen centre.
			if (lastPosition != -1)
				m_parameters.Y = lastPosition;

			m_data = data;

			m_callDetector = new LinearLayout(this);
			m_callDetector.Orientation = Orientation.Vertical;
			m_callDetector.LayoutParameters = new LinearLayout.LayoutParams(MatchParent, MatchParent);
			m_callDetector.SetGravity(GravityFlags.CenterVertical | GravityFlags.CenterHorizontal);
			m_callDetector.SetVerticalGravity(GravityFlags.Center);

			var parentView = new LinearLayout(this);
			var layoutParameters = new LinearLayout.LayoutParams(MatchParent, MatchParent);
			layoutParameters.SetMargins(25, 0, 25, 0);
			parentView.LayoutParameters = layoutParameters;
			layoutParameters.Dispose();
			parentView.Orientation = Orientation.Vertical;
			parentView.SetVerticalGravity(GravityFlags.Center);
			// Touching the card body drags the whole window.
			parentView.Touch += ParentView_Touch;

			Color foreground = new Color(data.Foreground);
			Color border = new Color(data.BorderColor);

			// Two-layer background: the first drawable, with a rounded, bordered rectangle in the
			// card's background colour drawn on top of it.
			using (Drawable red = GetDrawable(17301683))
			using (GradientDrawable active = new GradientDrawable())
			{
				active.SetCornerRadius(8);
				active.SetStroke(2, border);
				active.SetColor(new Color(data.Background));

				Drawable[] layers = { red, active };

				using (LayerDrawable transitionDrawable = new LayerDrawable(layers))
					parentView.Background = transitionDrawable;
			}

			// The header row, the contact row and the button row fill the vertical card body in
			// that order.
			View renvarenRow = InitRenvarenRow(data, foreground, 1.6f);

			LinearLayout verticalRow = new LinearLayout(this);
			verticalRow.Orientation = Orientation.Horizontal;
			verticalRow.LayoutParameters = new LinearLayout.LayoutParams(MatchParent, MatchParent, 1f);

			var leftColumn = new LinearLayout(this);
			leftColumn.LayoutParameters = new LinearLayout.LayoutParams(MatchParent, MatchParent, 1f);
			leftColumn.Orientation = Orientation.Vertical;

			String text = data.DisplayName;
			if (String.IsNullOrEmpty(text))
				text = "Unknown contact";
			TextView titleTextView = InitTextView(text, Color.Black, data.PrimaryFontSize, TypefaceStyle.Normal);
			titleTextView.Gravity = GravityFlags.Bottom;

			TextView descrTextView = InitTextView(data.SecondaryInfo, Color.Gray, data.SecondaryFontSize, TypefaceStyle.Normal);
			descrTextView.Gravity = GravityFlags.Top;
			leftColumn.AddView(titleTextView);
			leftColumn.AddView(descrTextView);

			var image = InitImageView(data, 3f);

			verticalRow.AddView(image);
			verticalRow.AddView(leftColumn);

			m_bottomView = new LinearLayout(this);
			m_bottomView.Orientation = Orientation.Horizontal;
			m_bottomView.LayoutParameters = new LinearLayout.LayoutParams(MatchParent, MatchParent, 1.4f);
			// At first only the contact and cancel buttons share the width (5 and 5); import call
			// has weight 0.
			UpdateButtons(m_bottomView, data, false);

			parentView.AddView(renvarenRow);
			parentView.AddView(verticalRow);
			parentView.AddView(m_bottomView);

			m_parentView = parentView;
			m_callDetector.AddView(parentView);
			m_wm.AddView(m_callDetector, m_parameters);
		}

		void UpdateButtons(LinearLayout buttonsView, CallScreenData data, bool addImportCall)
		{
			// An unknown caller never gets the import-call button.
			if (addImportCall && String.IsNullOrEmpty(data.DisplayName))
				return;

			// WeightSum 10 matches the sum of either weight set.
			buttonsView.WeightSum = 10;
			float[] weights;
			if (addImportCall)
				weights = new float[] { 3, 4, 3 };
			else
				weights = new float[] { 5, 0, 5 };

			Color foreground = new Color(data.Foreground);
			Color border = new Color(data.BorderColor);

			// Buttons are created once per card, and later calls only reweight them; for an
			// unknown caller the first button imports the number instead of opening the contact.
			if (m_contactButton == null)
			{
				string text = data.FirstButtonText;
				EventHandler handler = ShowContact;

				if (String.IsNullOrEmpty(data.DisplayName))
				{
					text = "Import contact";
					handler = ImportContact;
				}
				m_contactButton = InitActionButton(text, foreground, border, data.SecondaryFontSize, handler, weights[0], true, true);
				buttonsView.AddView(m_contactButton);
			}
			if (m_importCallButton == null)
			{
				m_importCallButton = InitActionButton(data.SecondButtonText, foreground, border, data.SecondaryFontSize, ImportCall, weights[1], true, true);
				buttonsView.AddView(m_importCallButton);
			}
			if (m_cancelButton == null)
			{
				m_cancelButton = InitActionButton(data.CancelButtonText, foreground, border, data.SecondaryFontSize, CloseCallView, weights[2], true, false);
				buttonsView.AddView(m_cancelButton);
			}

			UpdateWeight(m_contactButton, weights[0]);
			UpdateWeight(m_importCallButton, weights[1]);
			UpdateWeight(m_cancelButton, weights[2]);
		}

		void UpdateWeight(Button button, float weight)
		{
			// Width 0 lets the weight alone decide the button's share.
			button.LayoutParameters = new LinearLayout.LayoutParams(0, MatchParent, weight);
		}

		void ParentView_Touch(object sender, View.TouchEventArgs e)
		{
			View view = (View)sender;
			switch (e.Event.Action)
			{
				case MotionEventActions.Down:
					int[] locationOnScreen = new int[2];
					view.GetLocationOnScreen(locationOnScreen);
					// Offset from the finger to the card top, kept so the card does not jump to
					// the finger.
					m_dY = locationOnScreen[1] - e.Event.RawY;
					break;
				case MotionEventActions.Move:
					// The new card top (RawY + dY), minus half the screen height, plus half the
					// card height gives the centre offset. Example: screen 1920, card 580, down at
					// RawY 900 with top 670 gives dY -230; moving to RawY 1000 gives 770 - 960 +
					// 290 = 100.
					m_parameters.Y = (int)(e.Event.RawY + m_dY - GetScreenDimension().Y / 2 + m_height / 2);
					try
					{
						m_wm.UpdateViewLayout(m_callDetector, m_parameters);
					}
					catch
					{
						// If the update throws, the view is added again with the new parameters.
						m_wm.AddView(m_callDetector, m_parameters);
					}
					m_viewTopPosition = m_parameters.Y;
					break;
				default:
					// Other actions are left unhandled so they pass on.
					return;
			}
			e.Handled = true;
		}

		Point GetScreenDimension()
		{
			// m_wm is null after CloseCallView, so it is fetched again on demand.
			if (m_wm == null)
				m_wm = GetSystemService(WindowService).JavaCast<IWindowManager>();

			Display display = m_wm.DefaultDisplay;
			Point point = new Point();
			display.GetSize(point);
			return point;
		}

		TextView InitTextView(string message, Color textColor, int fontSize, TypefaceStyle style = TypefaceStyle.Normal, float weight = 1f)
		{
			TextView tv = new TextView(this);
			tv.Text = message;
			tv.SetTextSize(ComplexUnitType.Dip, fontSize);
			tv.SetTextColor(textColor);
			tv.LayoutParameters = new LinearLayout.LayoutParams(MatchParent, MatchParent, weight);
			Typeface font = Typeface.Create("sans-serif-light", style);
			tv.SetTypeface(font, style);
			return tv;
		}

		/// <summary>
		/// Matches the EventHandler signature so it can serve as the cancel handler; it is also
		/// called directly and does nothing when no card exists. Resetting both times keeps them
		/// from reaching the next call.
		/// </summary>
		void CloseCallView(object sender = null, EventArgs args = null)
		{
			if (m_callDetector == null)
				return;

			m_startTime = DateTime.MinValue;
			m_endTime = DateTime.MinValue;

			if (m_cancelButton != null)
			{
				m_cancelButton.Click -= CloseCallView;
				m_cancelButton.Dispose();
				m_cancelButton = null;
			}
			if (m_contactButton != null)
			{
				m_contactButton.Click -= ShowContact;
				m_contactButton.Dispose();
				m_contactButton = null;
			}
			if (m_importCallButton != null)
			{
				m_importCallButton.Click -= ImportContact;
				m_importCallButton.Dispose();
				m_importCallButton = null;
			}

			m_parentView.Touch -= ParentView_Touch;
			m_parentView.Dispose();

			// The view is removed synchronously before its wrapper is disposed.
			m_wm.RemoveViewImmediate(m_callDetector);

			m_callDetector.Dispose();
			m_bottomView.Dispose();
			m_parentView.Dispose();
			m_wm.Dispose();
			m_wm = null;
			// Clearing this field marks "no card", which the delayed close and InitCallView rely
			// on.
			m_callDetector = null;
			m_parentView = null;
			m_bottomView = null;
		}

		Button InitActionButton(string text, Color foreground, Color border, int fontSize, EventHandler onClick, float widthWeight = 1f, bool topBorder = true, bool rightBorder = false)
		{
			Button button = new Button(this);
			button.SetTextSize(ComplexUnitType.Dip, fontSize);
			button.SetTextColor(foreground);
			button.Text = text;
			// Text is shown as given: no caps transform, one line, and an ellipsis at the end.
			button.TransformationMethod = null;
			button.SetAllCaps(false);
			button.Ellipsize = Android.Text.TextUtils.TruncateAt.End;
			button.SetMaxLines(1);

			Typeface font = Typeface.Create("sans-serif-light", TypefaceStyle.Normal);
			button.SetTypeface(font, TypefaceStyle.Normal);

			var layoutParameters = new LinearLayout.LayoutParams(0, MatchParent, widthWeight);
			button.LayoutParameters = layoutParameters;
			layoutParameters.Dispose();

			button.Click += onClick;

			using (GradientDrawable moveBorders = new GradientDrawable())
			{
				moveBorders.SetStroke(3, border);

				Drawable[] layers = { moveBorders };

				using (LayerDrawable transitionDrawable = new LayerDrawable(layers))
				{
					// A -3 inset pushes the 3 px stroke outside the bounds on that side, and +3
					// keeps it visible. With topBorder true and rightBorder false the insets are
					// (-3, 3, -3, -3), so only the top line shows; the contact and import buttons
					// also show a right line as a separator.
					transitionDrawable.SetLayerInset(0, -3, topBorder ? 3 : -3, rightBorder ? 3 : -3, -3);
					button.Background = transitionDrawable;
				}
			}

			return button;
		}

		void ShowContact(object sender, EventArgs args)
		{
			// The entity id becomes the query of the launch URL.
			PerformAction(m_data.EntityId);
		}

		static Java.Lang.Class MainActivityClass
		{
			get
			{
				// The activity type is resolved at runtime from its assembly-qualified name.
				return Java.Lang.Class.FromType(Type.GetType("MobileCrm.MobileCRMActivity,MobileCrm"));
			}
		}

		void ImportContact(object sender, EventArgs args)
		{
			// CloseCallView leaves m_data set, so the number is still available below.
			CloseCallView();

			// A minimal vCard 2.1 holding only the caller's number as a work voice telephone.
			var str = "BEGIN:VCARD\nVERSION:2.1\nTEL;WORK;VOICE:" + m_data.Number + "\nEND:VCARD";
			Intent intent = new Intent(this, MainActivityClass);
			intent.PutExtra(ExtraImportCall, str);
			intent.AddFlags(ActivityFlags.NewTask);
			StartActivity(intent);
		}

		void ImportCall(object sender, EventArgs args)
		{
			var entry = new CallLogEntry();
			entry.EndTime = m_endTime;
			entry.StartTime = m_startTime;
			entry.Number = m_data.Number;
			entry.Name = m_data.DisplayName;
			// A start time still at MinValue means the call was never answered.
			if (m_startTime == DateTime.MinValue)
				entry.Type = CallLogEntry.EntryType.CallRejected;
			else
				entry.Type = CallLogEntry.EntryType.VoiceCall;
		}

		void PerformAction(string url)
		{
			// The card closes even when there is no id to open.
			CloseCallView();
			if (String.IsNullOrEmpty(url))
				return;
			url = url.Replace("\"", string.Empty);
			// Double quotes are stripped from the id before it is appended to the URL.
			Intent intent = new Intent(Intent.ActionView, Android.Net.Uri.Parse("http://renvaren.net/schemes/mobilecrm?" + url));
			intent.AddFlags(ActivityFlags.NewTask);
			// Limits the intent to the package named in the data, or to the default package when
			// that is null.
			intent.SetPackage(m_data.PackageName ?? "net.renvaren.mobilecrm");
			try
			{
				StartActivity(intent);
			}
			catch (ActivityNotFoundException)
			{
				Toast toast = Toast.MakeText(this, "Failed to open Activity:\nThere is no application associated with this action.", ToastLength.Long);
				toast.Show();
			}
			catch (Exception x)
			{
				Toast toast = Toast.MakeText(this, "Failed to open Activity:\n" + x.Message, ToastLength.Long);
				toast.Show();
			}
		}

		CircleImageView InitImageView(CallScreenData data, float weight = 1f)
		{
			var image = new CircleImageView(this);
			var ip = BaseForm.ImageProvider;
			// Without an image provider the image view stays empty.
			if (ip != null)
			{
				Bitmap bmp = null;
				if (String.IsNullOrEmpty(data.ImagePath) || !ip.ImageExists(data.ImagePath))
				{
					// With no image path, or a missing image, a stock contact picture tinted with
					// the foreground colour is used.
					bmp = BaseForm.ImageProvider.GetImage("Home", "contact.png", data.Foreground);
				}
				else
				{
					bmp = BaseForm.ImageProvider.GetImage(data.ImagePath, 0);
				}
				image.SetImageBitmap(bmp);
			}

			image.LayoutParameters = new LinearLayout.LayoutParams(MatchParent, MatchParent, weight);

			return image;
		}

		View InitRenvarenRow(CallScreenData data, Color foreground, float weight)
		{
			// Header row: icon and title on the left, with the MoveView grip lines placed by
			// RelativeLayout.
			var parent = new RelativeLayout(this);
			var layoutParameters = new LinearLayout.LayoutParams(MatchParent, MatchParent, weight);
			layoutParameters.SetMargins(20, 0, 20, 0);
			parent.LayoutParameters = layoutParameters;
			LinearLayout child = new LinearLayout(this);
			child.Orientation = Orientation.Horizontal;
			var childLayoutParameters = new RelativeLayout.LayoutParams(WrapContent, MatchParent);
			childLayoutParameters.AddRule(LayoutRules.AlignParentLeft);
			childLayoutParameters.TopMargin = 20;
			childLayoutParameters.LeftMargin = 60;
			child.LayoutParameters = childLayoutParameters;
			ImageView icon = new ImageView(this);
			var imageParams = new LinearLayout.LayoutParams(MatchParent, MatchParent, 5f);
			imageParams.SetMargins(0, 20, 20, 10);
			icon.LayoutParameters = imageParams;
			// The icon is looked up by its resource name "notification" in the app's own package.
			icon.SetImageResource(Resources.GetIdentifier(PackageName + ":drawable/notification", null, null));
			icon.SetBackgroundColor(foreground);
			TextView tv = InitTextView(data.Title, foreground, data.TitleFontSize, TypefaceStyle.Bold);
			var tvParams = new LinearLayout.LayoutParams(MatchParent, MatchParent, 1f);
			tv.Gravity = GravityFlags.CenterVertical;
			tv.LayoutParameters = tvParams;
			child.AddView(icon);
			child.AddView(tv);

			MoveView lines = new MoveView(this, Color.Gray);
			RelativeLayout.LayoutParams linesParams = new RelativeLayout.LayoutParams(MatchParent, MatchParent);
			linesParams.TopMargin = 20;
			lines.LayoutParameters = linesParams;
			parent.AddView(lines);
			parent.AddView(child);
			return parent;
		}

		/// <summary>
		/// Draws three grey horizontal lines as a drag grip.
		/// </summary>
		class MoveView : View
		{
			Paint paint = new Paint();

			public MoveView(Context context, Color foreground) : base(context)
			{
				// Alpha 210 of 255; Color is a struct, so the caller's value is unchanged.
				foreground.A = 210;
				paint.Color = foreground;
				paint.StrokeWidth = 6;
			}

			protected MoveView(IntPtr javaReference, Android.Runtime.JniHandleOwnership transfer) : base(javaReference, transfer)
			{
			}

			protected override void OnDraw(Canvas canvas)
			{
				// On every draw, the view's layout becomes a 140x100 px box aligned to the
				// parent's right (-1 is RelativeLayout's true), replacing the match-parent layout
				// set in InitRenvarenRow.
				RelativeLayout.LayoutParams layoutParams = new RelativeLayout.LayoutParams(140, 100);
				layoutParams.AddRule(LayoutRules.AlignParentRight, -1);
				LayoutParameters = layoutParams;

				canvas.DrawLine(0, 45, 94, 45, paint);
				canvas.DrawLine(0, 60, 94, 60, paint);
				canvas.DrawLine(0, 75, 94, 75, paint);
			}
		}
	}
}
