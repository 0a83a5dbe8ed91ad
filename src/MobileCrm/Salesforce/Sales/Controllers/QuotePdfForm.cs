/*
 * Edit form for a quote document attachment. It owns a lazily created EntityManager, exposes it
 * through IEntityManagerSupport together with the form's dirty flag, and disposes it when the form
 * is cleared. Before saving, it reloads the quote named by quoteid and refills the document from
 * it.
 */
using MobileCrm.Controllers.Common;
using MobileCrm.Salesforce.Common.Controllers;
using MobileCrm.Salesforce.Sales.Model;
using MobileCrm.Data;
using MobileCrm.UI;
using Renvaren.UI;
using System;
using System.Collections.Generic;

namespace MobileCrm.Salesforce.Sales.Controllers
{
    public class QuotePdfForm : AttchmentForm<QuotePdf>, IEntityManagerSupport
    {
        /// <summary>
        /// Default command mask, used only when the caller's options do not set one.
        /// </summary>
        private const DocumentAction AllowedCommands = (DocumentAction)13606920;
        private readonly object _entityManagerLock = new object();

        private EntityManager _entityManager;

        bool IEntityManagerSupport.IsDirty
        {
            get { return IsDirty; }
            set { IsDirty = value; }
        }

        public EntityManager EntityManager
        {
            get
            {
                // Double-checked lock, so concurrent callers get a single manager. Clear disposes
                // it, and the next access creates a fresh one.
                if (_entityManager == null)
                    lock (_entityManagerLock)
                        if (_entityManager == null)
                            _entityManager = new EntityManager(Form);

                return _entityManager;
            }
        }

        private void DisposeEntityManager()
        {
            if (_entityManager != null)
                lock (_entityManagerLock)
                    if (_entityManager != null)
                    {
                        _entityManager.Dispose();
                        _entityManager = null;
                    }
        }

        protected override void Load(Dictionary<string, object> options)
        {
            // Null options are replaced so that the default mask can be added.
            options = options ?? new Dictionary<string, object>();

            if (!options.ContainsKey("CommandsMask"))
                options["CommandsMask"] = AllowedCommands;

            base.Load(options);
        }

        protected override void Save(Action continueWith)
        {
            EntityManager.LoadReferencePropertyAsync<Quote>(this, "quoteid", Entity, null,
                quote =>
                {
                    // Quote data is copied just before the base save.
                    Entity.FillFromQuote(quote);
                    base.Save(continueWith);
                });
        }

        protected override void Clear()
        {
            DisposeEntityManager();
            base.Clear();
        }
    }
}
