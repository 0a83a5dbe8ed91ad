/*
 * Shows the info window for a map annotation: an icon beside a column holding a bold title, a
 * subtitle and a fixed set of link rows. A single annotation shows its subtitle and hides the
 * links. A cluster hides the subtitle and fills the link rows with member titles, ending in a
 * "More..." row when there are many. Link rows are clickable only when a click handler is
 * supplied. The handler receives either one member annotation or the whole cluster.
 */
using System;
using Android.Content;
using Android.Widget;
using Android.Content.Res;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.OS;
using Android.Runtime;
using Android.Util;
using Android.Views;
using Android.Views.Animations;
using Java.Text;
using Android.Locations;
using Java.Util;
using Android.Net;

using Android.App;
using Android.Content.PM;
using Android.Gms.Common;
using Android.Gms.Common.Apis;
using Android.Gms.Gcm;
using Android.Gms.Location;
using Android.Gms.Maps;
using Android.Gms.Maps.Model;
using Android.Hardware;
using Android.Media;
using Android.Speech.Tts;
using Android.Support.V4.View;
using Android.Support.V4.Widget;
using Java.Lang;

namespace Renvaren.UI.MonoDroid
{
	public class MapInfoWindow : RelativeLayout
	{
		/// <summary>
		/// View id given to the text column; the icon's layout rule refers to it.
		/// </summary>
		const int LinkButtonId = 768;
		/// <summary>
		/// Number of link rows created, shared by layout, filling and click lookup.
		/// </summary>
		public const int MaxNumOfLinks = 4;

		private ImageView _iconView;
		private TextView _titleView, _snippetView;
		private TextView[] _links;

		/// <summary>
		/// May be null, in which case link rows are shown as plain black text with no click
		/// handling.
		/// </summary>
		private Action<MapAnnotationEventArgs> _clickHandler;
		private MapAnnotation _annotation;

		public MapInfoWindow(Context context, Action<MapAnnotationEventArgs> clickHandler)
			: base(context)
		{
			_clickHandler = clickHandler;

			SetPadding(10, 10, 10, 10);
			SetBackgroundColor(Color.White);

			_iconView = new ImageView(Context);
			_iconView.SetScaleType(ImageView.ScaleType.Center);
			int sp5 = Platform.Scale(10);
			_iconView.SetPadding(sp5, 0, 0, 0);
			using (var iconLayout = new RelativeLayout.LayoutParams(ViewGroup.LayoutParams.WrapContent, ViewGroup.LayoutParams.WrapContent))
			{
				// Ties the icon's position to the text column through its view id.
				iconLayout.AddRule(LayoutRules.LeftOf, LinkButtonId);
				iconLayout.AddRule(LayoutRules.CenterVertical);
				AddView(_iconView, iconLayout);
			}

			LinearLayout buttonLayout = new LinearLayout(Context) { Id = LinkButtonId, Orientation = Orientation.Vertical };
			_titleView = new TextView(Context);
			_titleView.SetTextSize(ComplexUnitType.Px, Platform.Scale(15));
			_titleView.SetTextColor(Color.Black);
			_titleView.SetTypeface(FontFactory.DefaultBold, TypefaceStyle.Bold);
			using (var linkParams = new RelativeLayout.LayoutParams(ViewGroup.LayoutParams.FillParent, ViewGroup.LayoutParams.WrapContent))
			{
				buttonLayout.AddView(_titleView, linkParams);
			}

			_snippetView = new TextView(Context);
			_snippetView.SetTextColor(Color.Black);
			_snippetView.SetTextSize(ComplexUnitType.Px, Platform.Scale(11));
			_snippetView.SetTypeface(FontFactory.Default, TypefaceStyle.Normal);
			using (var linkParams = new RelativeLayout.LayoutParams(ViewGroup.LayoutParams.FillParent, ViewGroup.LayoutParams.WrapContent))
			{
				buttonLayout.AddView(_snippetView, linkParams);
			}

			_links = new TextView[MaxNumOfLinks];
			for (int i = 0; i < MaxNumOfLinks; i++)
			{
				TextView linkButton = new TextView(Context);
				linkButton.SetTextSize(ComplexUnitType.Px, Platform.Scale(14));
				// Underline, colour and a click hook are applied only when a handler exists.
				if (_clickHandler != null)
				{
					linkButton.Clickable = true;
					linkButton.SetTextColor(new Color(13, 102, 166));
					linkButton.SetTypeface(FontFactory.Default, TypefaceStyle.Normal);
					linkButton.PaintFlags |= PaintFlags.UnderlineText;
					linkButton.Click += OnLinkClick;
				}
				else
				{
					linkButton.SetTextColor(Color.Black);
				}

				_links[i] = linkButton;
				using (var linkParams = new RelativeLayout.LayoutParams(ViewGroup.LayoutParams.FillParent, ViewGroup.LayoutParams.WrapContent))
				{
					buttonLayout.AddView(linkButton, linkParams);
				}
			}
			using (var linksLayout = new RelativeLayout.LayoutParams(ViewGroup.LayoutParams.WrapContent, ViewGroup.LayoutParams.WrapContent))
			{
				AddView(buttonLayout, linksLayout);
			}
		}

		/// <summary>
		/// Constructor used by the Java bridge when it rebuilds the managed wrapper for an existing
		/// Java object.
		/// </summary>
		protected MapInfoWindow(IntPtr javaReference, JniHandleOwnership transfer)
			: base(javaReference, transfer)
		{
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				// Children are detached before their wrappers are disposed.
				RemoveAllViews();
				
				if (_iconView != null)
				{
					_iconView.Dispose();
					_iconView = null;
				}
				if (_titleView != null)
				{
					_titleView.Dispose();
					_titleView = null;
				}
				if (_snippetView != null)
				{
					_snippetView.Dispose();
					_snippetView = null;
				}
				if (_links != null)
				{
					foreach (var w in _links)
						w?.Dispose();
					_links = null;
				}
			}
			base.Dispose(disposing);
		}

		public Bitmap Icon
		{
			set { _iconView.SetImageBitmap(value); }
		}

		public MapAnnotation Annotation
		{
			set
			{
				_annotation = value;
				// A null annotation, or a window already disposed (`_links` null), keeps whatever
				// is shown now.
				if (_annotation == null || _links == null)
				{
					return;
				}

				_titleView.Text = _annotation.Title;

				var cluster = _annotation as MapAnnotationCluster;
				if (cluster == null)
				{
					_snippetView.Text = _annotation.Subtitle;
					_snippetView.Visibility = ViewStates.Visible;
					for (int i = 0; i < MaxNumOfLinks; i++)
						_links[i].Visibility = ViewStates.Gone;
				}
				else
				{
					_snippetView.Visibility = ViewStates.Gone;
					var clusteredAnnotations = cluster.Annotations;
					int i = 0;
					// Rows before the last show member titles. Reaching the last row shows
					// "More..." instead. Example: with five members, rows 0–2 get titles and row 3
					// reads "More..."; with four members, row 3 also reads "More...".
					for (; i < clusteredAnnotations.Count; i++)
					{
						var link = _links[i];
						link.Visibility = ViewStates.Visible;

						if (i < MaxNumOfLinks - 1)
						{
							var clusteredAnnotation = clusteredAnnotations[i];
							link.Text = clusteredAnnotation.Title;
						}
						else
						{
							link.Text = Platform.GetLocalizedString("Buttons.More") + "...";
							// Advances past the "More..." row so the cleanup loop hides only the
							// rows after it.
							i++; 
							break;
						}
					}
					// Hides rows left unused by small clusters, so a two-member cluster shows rows
					// 0 and 1 only.
					for (; i < MaxNumOfLinks; i++)
					{
						_links[i].Visibility = ViewStates.Gone;
					}
				}

			}
		}

		private void OnLinkClick(object sender, EventArgs e)
		{
			if (_annotation != null && _clickHandler != null && _links != null)
				for (int i = 0; i < MaxNumOfLinks; i++)
				{
					// The row's index identifies the member. Link rows are hidden for non-cluster
					// annotations, so only cluster rows reach the cast below.
					if (sender.Equals(_links[i]))
					{
						// The last row passes the whole cluster with the first flag set to true.
						if (i == MaxNumOfLinks - 1)
							_clickHandler(new MapAnnotationEventArgs(_annotation, true, false));
						else
						{
							var clusteredAnnotation = ((MapAnnotationCluster)_annotation).Annotations[i];
							_clickHandler(new MapAnnotationEventArgs(clusteredAnnotation, false, false));
						}
					}
				}
		}
	}
}
