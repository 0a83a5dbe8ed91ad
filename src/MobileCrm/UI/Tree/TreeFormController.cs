/*
 * Wraps a tree view in a form of its own. The constructor creates the tree view controller over
 * the form and copies its primary command to the form each time it changes. Initialize sets the
 * caption, inserts the view and then loads the tree page for the config id. Load marks the tree as
 * loaded, application events are passed through, and Dispose unhooks the command handler.
 */
using System;

namespace MobileCrm.UI.Tree
{
    public class TreeFormController : FormController
    {
        private readonly string treeConfigId;
        private readonly TreeViewController treeViewController;

        public TreeFormController(string treeConfigId)
        {
            this.treeConfigId = treeConfigId;
            this.DisposeOnClose = false;
            treeViewController = new TreeViewController(m_form);
            treeViewController.CommandChanged += TreeViewController_CommandChanged;
        }

        private void TreeViewController_CommandChanged(object sender, EventArgs e)
        {
            m_form.PrimaryCommand = treeViewController.PrimaryCommand;
        }

        protected override void Initialize()
        {
            m_form.Caption = treeConfigId;
            m_form.CanMaximize = true;

            // The view is created and inserted into the form before the controller loads its page
            // into it.
            var view = treeViewController.CreateView(m_form, treeConfigId, treeConfigId);
            m_form.InsertView(-1, view);

            treeViewController.Initialize(treeConfigId);
        }

        protected override void Load()
        {
            base.Load();
            // Set after the base load finishes, and reset to false on dispose.
            treeViewController.IsLoaded = true;
        }

        public override void OnApplicationEvent(ApplicationEvent e)
        {
            base.OnApplicationEvent(e);
            treeViewController.OnApplicationEvent(e);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Unhooked so that a disposed form is no longer given commands by the controller.
                treeViewController.CommandChanged -= TreeViewController_CommandChanged;
                treeViewController.IsLoaded = false;
            }
            base.Dispose(disposing);
        }
    }
}
