/*
 * Holds several child views and shows one at a time, switching the visible one with optional
 * flip-and-scale animations. InsertView adds children and SelectView changes the current one; both
 * move the caption/filter-group subscription and the voice-focus flag from the old current view to
 * the new one. Measuring uses only the current child's size, while layout gives each non-Gone
 * child the full bounds. The filter-group and voice-control members forward to SelectedView, so
 * they reflect whichever view InsertView or SelectView last made current.
 */
using System;
using System.Collections.Generic;
using Android.Content;
using Android.Graphics;
using Android.Views;
using Android.Views.Animations;

namespace Renvaren.UI.MonoDroid
{
	public class FlipView : ViewGroupEx, IFlipView, IFilterGroupView, IVoiceControlContainer, IVoiceControlFocus
	{
		/// <summary>
		/// Children in insertion order; _currentView indexes the one shown and stays 0 until a
		/// select or an insert before it moves it.
		/// </summary>
		private List<View> _views;
		private int _currentView;
		private Animation _inAnimation;
		private Animation _outAnimation;

		public FlipView(Context context) : base(context)
		{
			Initialize();
		}

		public FlipView(IntPtr javaReference, Android.Runtime.JniHandleOwnership transfer)
			: base(javaReference, transfer)
		{

		}

		private void Initialize()
		{
			_views = new List<View>();
			// Incoming flip: rotation runs from -90 (edge-on) to 0 (face-on), starting at 200 ms
			// and lasting 100 ms.
			FlipAnimation inkBoxAnimation = new FlipAnimation(true)
			{
				Duration = 100,
				StartOffset = 200
			};
			ScaleAnimation outScaleAnimation = new ScaleAnimation(0.6f, 1, 0.6f, 1, Dimension.RelativeToSelf, 0.5f, Dimension.RelativeToSelf, 0.5f)
			{
				Duration = 200,
				StartOffset = 200,
				FillAfter = false
			};
			// Outgoing flip: rotation runs from 0 to 90, from 100 ms to 200 ms, so the old view is
			// edge-on just as the new one starts turning.
			FlipAnimation webViewAnimation = new FlipAnimation(false)
			{
				Duration = 100,
				StartOffset = 100
			};
			ScaleAnimation inScaleAnimation = new ScaleAnimation(1, 0.6f, 1, 0.6f, Dimension.RelativeToSelf, 0.5f, Dimension.RelativeToSelf, 0.5f)
			{
				Duration = 200,
				FillAfter = false
			};

			// AnimationSet(true) makes its children share the set's interpolator; the incoming set
			// decelerates, the outgoing set accelerates.
			AnimationSet outAnimation = new AnimationSet(true)
			{
				Interpolator = new DecelerateInterpolator()
			};
			outAnimation.AddAnimation(outScaleAnimation);
			outAnimation.AddAnimation(inkBoxAnimation);

			// The set holding the 0.6-to-1 scale and the -90-to-0 flip is played on the incoming
			// view, so it is stored as _inAnimation.
			_inAnimation = outAnimation;

			AnimationSet inAnimation = new AnimationSet(true)
			{
				Interpolator = new AccelerateInterpolator()
			};
			inAnimation.AddAnimation(webViewAnimation);
			inAnimation.AddAnimation(inScaleAnimation);

			// The 1-to-0.6 shrink over the first 200 ms plus the 0-to-90 flip is played on the
			// outgoing view.
			_outAnimation = inAnimation;
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				if (_views != null)
				{
					// Handlers are detached before each child is removed and disposed, so a
					// disposed child no longer calls back into this view.
					foreach (var v in _views)
					{
						if (v != null)
						{
							v.ClearAnimation();
							if (v is IFilterGroupView)
								((IFilterGroupView)v).CaptionFilterGroupChanged -= OnCaptionFilterGroupChanged;
							if (v is IVoiceControlFocus)
								((IVoiceControlFocus)v).VoiceFocusGainedExternally -= OnVoiceFocusGainedExternally;
							this.RemoveView(v);
							v.Dispose();
						}
					}
					_views.Clear();
					_views = null;
				}
				if (_inAnimation != null)
				{
					_inAnimation.Dispose();
					_inAnimation = null;
				}
				if (_outAnimation != null)
				{
					_outAnimation.Dispose();
					_outAnimation = null;
				}
			}
			base.Dispose(disposing);
		}

		public View SelectedView
		{
			get
			{
				// Null when there are no children; the voice-control members rely on this to
				// answer false or null.
				if (_views.Count > 0)
					return _views[_currentView];
				return null;
			}
		}

		public event EventHandler Flipped;

		public event EventHandler<ViewAddedEventArgs> ViewAdded;

		protected override void OnMeasure(int widthMeasureSpec, int heightMeasureSpec)
		{
			if (_views.Count > 0)
			{
				// Only the current child is measured, and this view takes exactly its measured
				// size; hidden children do not affect the size.
				View current = _views[_currentView];
				current.Measure(widthMeasureSpec, heightMeasureSpec);
				base.SetMeasuredDimension(current.MeasuredWidth, current.MeasuredHeight);
			}
			else
				base.OnMeasure(widthMeasureSpec, heightMeasureSpec);
		}

		protected override void OnLayout(bool changed, int l, int t, int r, int b)
		{
			// Every non-Gone child is placed at the origin with the full width and height, so
			// children overlap exactly.
			foreach (View view in _views)
				if (view.Visibility != ViewStates.Gone)
					view.Layout(0, 0, r - l, b - t);
		}

		/// <summary>
		/// Only the first view added, or one inserted at the current index, is visible; others
		/// start Gone until selected.
		/// </summary>
		public void InsertView(int index, object view)
		{
			var _view = view as View;
			_view.Visibility = _views.Count > 0 ? ViewStates.Gone : ViewStates.Visible;

			// An out-of-range index appends. An insert before the current index moves _currentView
			// along with the shown view; an insert at the current index puts the new view in its slot.
			if (index < 0 || index >= _views.Count)
			{
				index = _views.Count;
				_views.Add(_view);
				AddView(_view);
			}
			else
			{
				// Example: with A,B,C and B current (index 1), inserting X at 1 gives A,X,B,C with
				// X shown at index 1; inserting at 0 gives X,A,B,C and _currentView becomes 2,
				// still B.
				if (index == _currentView)
				{
					View oldView = _views[index];
					if (oldView is IFilterGroupView)
						((IFilterGroupView)oldView).CaptionFilterGroupChanged -= OnCaptionFilterGroupChanged;
					if (oldView is IVoiceControlFocus)
						((IVoiceControlFocus)oldView).HasVoiceFocus = false;
					oldView.Visibility = ViewStates.Gone;
					_view.Visibility = ViewStates.Visible;
				}
				else if (index < _currentView)
					_currentView++;
				_views.Insert(index, _view);
				AddView(_view, index);
			}

			// Raised after the view is in both the list and the child collection, but before its
			// filter-group and voice-focus wiring.
			var viewAdded = ViewAdded;
			if (viewAdded != null)
				viewAdded(this, new ViewAddedEventArgs { View = view });

			// When the new view is current, which includes the first view ever added, it is
			// subscribed and CaptionFilterGroupChanged is raised at once so listeners re-read
			// Caption and FilterGroup.
			if (index == _currentView && view is IFilterGroupView)
			{
				((IFilterGroupView)view).CaptionFilterGroupChanged += OnCaptionFilterGroupChanged;
				OnCaptionFilterGroupChanged(this, EventArgs.Empty);
			}
			// Every voice-capable child is subscribed for external focus gains, but only the
			// current one gets HasVoiceFocus, and only while this view has it.
			if (view is IVoiceControlFocus)
			{
				((IVoiceControlFocus)view).HasVoiceFocus = index == _currentView && ((IVoiceControlFocus)this).HasVoiceFocus;
				((IVoiceControlFocus)view).VoiceFocusGainedExternally += OnVoiceFocusGainedExternally;
			}
		}

		public void SelectView(int viewIndex, bool animate)
		{
			// Selecting the current index does nothing, so no events are raised.
			if (_currentView != viewIndex)
			{
				// Captured before the old view goes Gone, so focus can be requested again once the
				// new view is visible.
				bool hadFocus = this.FocusedChild != null;
				View oldView = _views[_currentView];
				View newView = _views[viewIndex];
				if (oldView is IFilterGroupView)
					((IFilterGroupView)oldView).CaptionFilterGroupChanged -= OnCaptionFilterGroupChanged;
				if (oldView is IVoiceControlFocus)
					((IVoiceControlFocus)oldView).HasVoiceFocus = false;
				if (animate)
				{
					oldView.StartAnimation(_outAnimation);
					newView.StartAnimation(_inAnimation);
				}
				else
				{
					// Without animation, any animation left from an earlier flip is cancelled so
					// neither view stays transformed.
					oldView.ClearAnimation();
					newView.ClearAnimation();
				}
				newView.Visibility = ViewStates.Visible;
				oldView.Visibility = ViewStates.Gone;
				_currentView = viewIndex;

				if (newView is IFilterGroupView)
					((IFilterGroupView)newView).CaptionFilterGroupChanged += OnCaptionFilterGroupChanged;
				if (newView is IVoiceControlFocus)
					((IVoiceControlFocus)newView).HasVoiceFocus = ((IVoiceControlFocus)this).HasVoiceFocus;

				// Raised after _currentView is updated, so handlers see the new SelectedView.
				var flipped = Flipped;
				if (flipped != null)
					flipped(this, EventArgs.Empty);
				// Raised unconditionally because Caption and FilterGroup now come from a different
				// child.
				OnCaptionFilterGroupChanged(this, EventArgs.Empty);
				if (hadFocus)
					this.RequestFocus(FocusSearchDirection.Forward);
			}
		}

		public IForm Form { get; set; }

		public int SelectedViewIndex
		{
			get
			{
				return _currentView;
			}
			set
			{
				// Setting the index always animates; call SelectView directly to switch without
				// animation.
				SelectView(value, true);
			}
		}

		/// <summary>
		/// Rotates a view about its vertical centre line by projecting a Y-axis rotation through a
		/// Camera.
		/// </summary>
		private class FlipAnimation : Animation
		{
			private Camera _camera;
			private float _centerX;
			private float _centerY;

			private bool _forward;

			public FlipAnimation(bool forward)
			{
				_forward = forward;
				Duration = 200;
				FillAfter = false;
			}

			protected override void Dispose(bool disposing)
			{
				if (disposing)
				{
					if (_camera != null)
					{
						_camera.Dispose();
						_camera = null;
					}
				}
				base.Dispose(disposing);
			}

			public override void Initialize(int width, int height, int parentWidth, int parentHeight)
			{
				base.Initialize(width, height, parentWidth, parentHeight);
				// Integer division: a width of 101 gives a centre of 50.
				_centerX = width / 2;
				_centerY = height / 2;
				_camera = new Camera();
			}

			protected override void ApplyTransformation(float interpolatedTime, Transformation t)
			{
				// Angle around the y-axis of the rotation at the given time. It is calculated around
				// the center of the view.
				float angle = 90.0f * interpolatedTime;
				// Example: at interpolatedTime 0.5 the angle is 45 when not forward and -45 when
				// forward.
				if (_forward)
					angle -= 90f;
				var matrix = t.Matrix;

				// Save and Restore keep the camera's rotation from piling up from frame to frame.
				_camera.Save();
				_camera.RotateY(angle);
				_camera.GetMatrix(matrix);
				_camera.Restore();

				// Shifting the centre to the origin before the rotation and back afterwards makes
				// the turn pivot on the centre instead of the top-left corner.
				matrix.PreTranslate(-_centerX, -_centerY);
				matrix.PostTranslate(_centerX, _centerY);
			}

		}

		public string Caption
		{
			get
			{
				// Null with no children or when the current child is not a filter-group view.
				if (_views.Count == 0)
					return null;
				var groupView = _views[_currentView] as IFilterGroupView;
				if (groupView != null)
					return groupView.Caption;
				return null;
			}
		}

		public event EventHandler CaptionFilterGroupChanged;

		public FilterGroup FilterGroup
		{
			get
			{
				var groupView = _views[_currentView] as IFilterGroupView;
				if (groupView != null)
					return groupView.FilterGroup;
				return null;
			}
		}

		public void RaiseFilterChanged()
		{
			var groupView = _views[_currentView] as IFilterGroupView;
			if (groupView != null)
				groupView.RaiseFilterChanged();
		}

		/// <summary>
		/// Re-raised with this view as sender, so listeners see the flip view rather than the
		/// child.
		/// </summary>
		private void OnCaptionFilterGroupChanged(object sender, EventArgs e)
		{
			var changed = CaptionFilterGroupChanged;
			if (changed != null)
				changed(this, EventArgs.Empty);
		}

		public class ViewAddedEventArgs : EventArgs
		{
			public object View { get; set; }
		}

		private bool _hasVoiceFocus;

		bool IVoiceControlFocus.HasVoiceFocus
		{
			get
			{
				return _hasVoiceFocus;
			}
			set
			{
				// Only a change is passed on, and only to the selected child; other children keep
				// false.
				if (_hasVoiceFocus != value)
				{
					_hasVoiceFocus = value;
					var vcView = SelectedView as IVoiceControlFocus;
					if (vcView != null)
						vcView.HasVoiceFocus = _hasVoiceFocus;
				}
			}
		}

		bool IVoiceControlFocus.IsVoiceFocusable
		{
			get
			{
				var vcView = SelectedView as IVoiceControlFocus;
				return vcView != null && vcView.IsVoiceFocusable;
			}
		}

		public event EventHandler VoiceFocusGainedExternally;

		VoiceControlRectangle IVoiceControlFocus.GetVoiceFocusedRect()
		{
			var vcView = SelectedView as IVoiceControlFocus;
			if (vcView != null)
			{
				var rect = vcView.GetVoiceFocusedRect();
				if (rect != null)
				{
					// The child's rectangle is shifted by the child's position, which OnLayout
					// sets to 0,0, into this view's coordinates; the returned object itself is
					// modified.
					rect.Top += ((View)vcView).Top;
					rect.Left += ((View)vcView).Left;
					return rect;
				}
			}
			return null;
		}

		IVoiceControlItem IVoiceControlContainer.VoiceFocusedItem
		{
			get
			{
				// Each container member forwards to the selected child and answers null or false
				// when it is not a container.
				var vcView = SelectedView as IVoiceControlContainer;
				if (vcView != null)
					return vcView.VoiceFocusedItem;
				return null;
			}
		}

		bool IVoiceControlContainer.MoveVoiceFocus(bool forward, bool restart)
		{
			var vcView = SelectedView as IVoiceControlContainer;
			return vcView != null && vcView.MoveVoiceFocus(forward, restart);
		}

		bool IVoiceControlContainer.OpenVoiceFocusItem(IVoiceControlItem item)
		{
			var vcView = SelectedView as IVoiceControlContainer;
			return vcView != null && vcView.OpenVoiceFocusItem(item);
		}

		bool IVoiceControlContainer.CloseCurrentVoiceForm()
		{
			var vcView = SelectedView as IVoiceControlContainer;
			return vcView != null && vcView.CloseCurrentVoiceForm();
		}

		string[] IVoiceControlContainer.CurrentVoiceFormCommands
		{
			get
			{
				var vcView = SelectedView as IVoiceControlContainer;
				if (vcView != null)
					return vcView.CurrentVoiceFormCommands;
				return null;
			}
		}

		bool IVoiceControlContainer.ExecuteVoiceFormCommand(string commandLabel)
		{
			var vcView = SelectedView as IVoiceControlContainer;
			return vcView != null && vcView.ExecuteVoiceFormCommand(commandLabel);
		}

		bool IVoiceControlContainer.StartVoiceSearch(string searchText)
		{
			var vcView = SelectedView as IVoiceControlContainer;
			return vcView != null && vcView.StartVoiceSearch(searchText);
		}

		private void OnVoiceFocusGainedExternally(object sender, EventArgs e)
		{
			// A child's external focus gain is passed up only while this view lacks voice focus,
			// and with this view as sender.
			if (!((IVoiceControlFocus)this).HasVoiceFocus)
			{
				var voiceFocusGained = VoiceFocusGainedExternally;
				if (voiceFocusGained != null)
					voiceFocusGained(this, EventArgs.Empty);
			}
		}
	}
}
