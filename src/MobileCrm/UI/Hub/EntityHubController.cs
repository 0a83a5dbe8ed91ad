/*
 * Drives an IFilterListView through an EntityHub built during Initialize: the controller splits
 * its configuration, gives the hub the allowed views and the view, and then forwards command,
 * visibility, load, clear and application-event requests to it. The hub's CommandChanged event is
 * relayed so the base controller can announce command changes. Initialize must run before any
 * other member, because every override dereferences the hub field.
 */
using MobileCrm.Data;
using MobileCrm.UI.Controllers;
using Renvaren.UI;
using System;
using System.Linq;

namespace MobileCrm.UI.Hub
{
    /// <summary>
    /// controls the filterlistview that was initially created from the itemselector
    /// </summary>
    public class EntityHubController : ViewController<IFilterListView>
    {
        private EntityHub m_entityHub;

        public override void Initialize(string configuration)
		{
			// Splits only at the first tab: for "A\tB\tC" the configuration becomes "A" and the
			// merged filter "B\tC"; with no tab, ElementAtOrDefault leaves the merged filter null.
			string[] p = configuration.Split(new char[]{'\t'}, 2);
			configuration = p[0];
			string mergedFilter = p.ElementAtOrDefault(1);
			EntityHub hub = new EntityHub();
			hub.MergedFilter = mergedFilter;
			hub.SetupAllowedViews(configuration);
			hub.SetView(ViewMode.Default, View);
			hub.CommandChanged += Hub_CommandChanged;
			this.m_entityHub = hub;
		}
        private void Hub_CommandChanged(object sender, EventArgs e)
        {
            OnCommandChanged();
        }

        #region ViewController overrides

        /// <summary>
        /// Gets the primary command for this hub mode.
        /// </summary>
        public override ICommand PrimaryCommand
        {
            get { return m_entityHub.Command; }
            protected set { }
        }

        /// <summary>
        /// Gets the secondary command for this hub mode.
        /// </summary>
        public override ICommand SecondaryCommand
        {
            get { return m_entityHub.SecondaryCommand; }
            protected set { }
        }

        protected override void Load(DynamicEntity entity)
        {
            base.Load(entity);
            if (entity != null)
            {
                // A non-null entity is wrapped in a relationship named "@virtual" before the
                // reload; with a null entity the hub keeps whatever relationship it already had.
                m_entityHub.Relationship = new Relationship("@virtual") { Target = entity };
            }
            m_entityHub.Reload();
        }

        protected override void Clear()
        {
            base.Clear();
            m_entityHub.Clear();
        }

        public override bool IsVisible
        {
            get { return m_entityHub.IsVisible; }
        }
        public override void OnApplicationEvent(ApplicationEvent e)
        {
            m_entityHub.OnApplicationEvent(e);
        }
        #endregion
    }
}
