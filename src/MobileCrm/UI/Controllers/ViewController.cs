using System;
using System.Collections.Generic;
using System.Linq;
using Renvaren.UI;
using MobileCrm.Data;

namespace MobileCrm.UI.Controllers
{
	public class ViewController : IEntityForm
	{
		public const string ValidateResultOK = "OK";
		/// <summary>
		/// Null means the result arrives later through the callback, and an empty string means an
		/// error with no message. Callers have to tell null apart from "".
		/// </summary>
		public const string ValidateResultAsync = null;
		public const string ValidateResultErrorNoMsg = "";

		bool m_isLoaded;

		protected bool DelayLoad = true;

        /// <summary>
        /// Gets or sets the entity bound to this controller. The controller doesn't manage entity reference counting.
        /// </summary>
        public virtual DynamicEntity Entity
        {
            get
            {
                return m_entity;
            }
            set
            {
                if (m_entity != value)
                {
                    // Moving to a different entity always unloads first, which calls Clear. It
                    // reloads only if the controller was loaded before or DelayLoad is off.
                    var wasLoaded = IsLoaded;
                    IsLoaded = false;
                    m_entity = value;
                    if (m_entity != null && (wasLoaded || !DelayLoad)) IsLoaded = true;
                }
            }
        }
        DynamicEntity m_entity;

        /// <summary>
        /// Reads entity and config options passed by the dep/class action.        
        /// </summary>
        public virtual void SetEntityAndOptions(DynamicEntity entity, Dictionary<string, object> options)
        {
            Entity = entity;
        }

        /// <summary>
        /// Gets or sets a value that indicates if the controller is properly initialized.
        /// </summary>
        [JsonProperty]
        public bool IsLoaded
		{
			get
			{
				return m_isLoaded;
			}
			set
			{
				// Setting true calls Load with the current entity. Setting false calls Clear and
				// also drops the entity.
				if (m_isLoaded != value)
				{
					m_isLoaded = value;
					if (m_isLoaded)
					{
						Load(m_entity);
					}
					else
					{
						Clear();
						m_entity = null;
					}
				}
			}
		}

		/// <summary>
		/// Validates data asynchrously when Save() method is called. Default implementation simply calls Validate() method.
		/// </summary>
		/// <param name="entity">Entity to validate. May be not the same instance as this.Entity.</param>
		/// <param name="validationError">A callback function that is called in case of asynchronous validation failure.</param>
		/// <returns>Returns ViewController.ValidateResultOK if everything is fine,
		///     ViewController.ValidateResultAsync if the validation result will be delivered asynchronously, or a string
		///     describing the validation error otherwise.</returns>
		public virtual string ValidateAsync(DynamicEntity entity, Action<string> validationError)
		{
			return ValidateResultOK;
		}

		/// <summary>
		/// Validates data synchronously when Save() method is called.
		/// </summary>
		/// <param name="entity">Entity to validate. May be not the same instance as this.Entity.</param>
		/// <returns>Returns ViewController.ValidateResultOK if everything is fine or a string describing the
		///     validation error otherwise.</returns>
		public virtual string Validate(DynamicEntity entity)
		{
			return ValidateResultOK;
		}

		/// <summary>
		/// Called after entity save finishes successfully (locally, if offline). Can be used for additional save actions,
		///     such as indirectly executing direct TSQL statements for advanced custom logic.
		/// Note: To avoid the risk of infinite loops, don't use Entity.Save() here.
		/// </summary>
		/// <param name="continueWith">A callback called when the PostSave finishes in case it needs to be performed asynchronously.</param>
		/// <returns>Return true if the action waits for some callback (indicates that the application sould stay in progress mode); false,
		///     if the action is already over.</returns>
		public virtual bool PostSaveAsync(Action continueWith)
		{
			return false;
		}

		public virtual void OnApplicationEvent(ApplicationEvent e)
		{
		}

		public virtual void Save()
		{
			IsDirty = false;
		}

		[JsonProperty]
		public virtual bool IsDirty { get; set; }

		public virtual bool ManagesView(IView view)
		{
			return GetViews().Contains(view);
		}

		public virtual IEnumerable<IView> GetViews()
		{
			yield break;
		}

		public virtual IView CreateView(IForm form, string name, string label)
		{
			return null;
		}

		public virtual ICommand PrimaryCommand { get; protected set; }
		public virtual ICommand SecondaryCommand { get; protected set; }
		public event EventHandler CommandChanged;
		/// <summary>
		/// Copies the delegate first so a handler removed on another thread cannot leave a null to
		/// invoke.
		/// </summary>
		protected void OnCommandChanged()
		{
			var handler = CommandChanged;
			if (handler != null)
				handler(this, EventArgs.Empty);
		}

		public virtual void Initialize(string configuration)
		{
		}

		public virtual void OnEntityStateChanged(bool canEdit)
		{
		}

		public virtual bool IsVisible { get { return true; } set { } }

		protected virtual void Load(DynamicEntity entity)
		{
		}

		protected virtual void Clear()
		{
			IsDirty = false;
		}

		public DynamicEntity EntityInstance
		{
			get { return Entity; }
		}
	}

	public class ViewController<TView> : ViewController where TView : class, IView
	{
		public override IView CreateView(IForm form, string name, string label)
		{
			// Keeps the created view so that ManagesView and GetViews report only this one view.
			View = (TView)form.CreateView(typeof(TView), name, label);
			return View;
		}

		[JsonProperty("view")]
		public TView View { get; protected set; }

		public override bool ManagesView(IView view)
		{
			return (View == view);
		}

		/// <summary>
		/// Yields View even when it is null, that is, before CreateView has run.
		/// </summary>
		public override IEnumerable<IView> GetViews()
		{
			yield return View;
		}
	}

	public class FlexiViewLayout
	{
		public FlexiViewLayout(IView view)
		{
			View = view;
			IsHeaderVisible = 1;
			Height = GridUnit.Logical(2);
			LoginInfo settings = Configuration.Instance.Settings;
			IsVertical = settings.VerticalFlexiList;
			FormGridColumns = 2;
			FormGridWidth = settings.AutoWideFormWidth;
			IsExpanded = true;
		}

		public FlexiViewLayout(IView view, string layoutConfig)
			: this(view)
		{
			Parse(layoutConfig);
		}

		/// <summary>
		/// Reads characters 0 to 3 and 5 by position, so a non-empty config must have at least 6
		/// characters. After ';' come the height, the form grid width and the form grid columns.
		/// </summary>
		public void Parse(string config)
		{
			if (!string.IsNullOrEmpty(config))
			{
				LeftPanel = (config[0] == '0');
				IsHeaderVisible = config[1] - '0';
				// '0' keeps the IsVertical value taken from settings, '1' sets it to true, and any
				// other character sets it to false.
				if (config[2] != '0')
				{
					IsVertical = (config[2] == '1');
				}
				Width = (config[3] == '1');
				IsExpanded = (config[5] == '0');
				string[] helpValues = config.Split(';');
				if (helpValues.Length > 1)
				{
					string text = helpValues[1];
					GridUnit value = default(GridUnit);
					// When there is a third part it replaces the second as the height text. A
					// trailing "px" switches the unit to pixels, so "x;1;40px" gives 40 pixels.
					if (helpValues.Length > 2)
					{
						text = helpValues[2];
						if (text.EndsWith("px"))
						{
							text = text.Substring(0, text.Length - 2);
							value.Kind = GridUnitKind.Pixel;
						}
					}
					// Text that does not parse falls back to a height of 2 in the default unit.
					if (!int.TryParse(text, out value.Value))
						value.Value = 2;
					Height = value;
					if (helpValues.Length > 3 && helpValues[3] != "")
					{
						// int.Parse throws on non-numeric text here, unlike the height parse
						// above.
						FormGridWidth = int.Parse(helpValues[3]);
					}
					if (helpValues.Length > 4 && helpValues[4] != "")
					{
						FormGridColumns = int.Parse(helpValues[4]);
					}
				}
			}
		}

		public FlexiViewLayout(IView view, bool leftPanel, int showHeader = 1)
			: this(view)
		{
			LeftPanel = leftPanel;
			IsHeaderVisible = showHeader;
		}

		public IView View { get; set; }
		public bool LeftPanel { get; set; }
		public int IsHeaderVisible { get; set; }
		public bool IsVertical { get; set; }
		public bool Width { get; set; }
		public GridUnit Height { get; set; }
		public int FormGridWidth { get; set; }
		public int FormGridColumns { get; set; }
		public bool IsExpanded { get; set; }
    }
}
