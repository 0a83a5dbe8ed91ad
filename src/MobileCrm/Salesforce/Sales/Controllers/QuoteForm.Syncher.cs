/*
 * Keeps an opportunity and its synced quote consistent. SyncQuoteWithOppty applies a quote's
 * syncing flag to the opportunity. SaveSyncedOpportunityAsync then saves the opportunity and,
 * offline, clears the syncing flag on the previously synced quote. RefreshDependentForms reloads
 * open edit dialogs for the records that were touched. Each asynchronous step reports its outcome
 * through a continueWith callback.
 */
using MobileCrm.Salesforce.Sales.Model;
using MobileCrm.Data;
using MobileCrm.UI;
using Renvaren.UI;
using System;

namespace MobileCrm.Salesforce.Sales.Controllers
{
    static class SalesEntitySynchronizer
    {
        public static bool SyncQuoteWithOppty(Quote quote, Opportunity oppty, IForm form)
        {
            try
            {
                // Only an explicit false unsyncs the opportunity; otherwise it syncs with the
                // quote and is told whether the quote is offline.
                if (quote.IsSyncing == false)
                    oppty.UnsyncWithQuote(quote);
                else
                    oppty.SyncWithQuote(quote, !quote.IsOnline);

                return true;
            }
            catch (Exception e)
            {
                // An exception from either call is shown on the form and reported as false instead
                // of being thrown.
                form.SayError(e);
                return false;
            }
        }

        public static void SaveSyncedOpportunityAsync(Opportunity oppty, IReference oldSyncedQuoteId, EntityManager entityManager, Action<bool> continueWith)
        {
            entityManager.SaveEntityAsync(oppty, resultSaveOppty =>
            {
                if (!resultSaveOppty.CheckSuccess())
                {
                    continueWith(false);
                    return;
                }

                // Cleanup is skipped in three cases: the opportunity is online, no quote was
                // synced before, or the synced quote did not change. For example, if old quote A
                // is replaced by quote B offline, A is loaded and unsynced.
                if (oppty.IsOnline || oldSyncedQuoteId == null || Reference.Compare(oldSyncedQuoteId, oppty.SyncedQuoteID))
                {
                    continueWith(true);
                    return;
                }

                CleanupOldSyncedQuoteAsync(oldSyncedQuoteId, entityManager, continueWith, false);
            });
        }

        public static void CleanupOldSyncedQuoteAsync(IReference oldSyncedQuoteId, EntityManager entityManager, Action<bool> continueWith,
                                                        bool isOnline)
        {
            entityManager.LoadReferencedEntityAsync<Quote>(isOnline, oldSyncedQuoteId, resultLoadOldQuote =>
            {
                // An old quote that fails to load or no longer exists counts as success, so the
                // caller carries on.
                if (resultLoadOldQuote.CheckSuccess() && resultLoadOldQuote.HasValue)
                {
                    var oldSyncedQuote = resultLoadOldQuote.GetValue<Quote>();
                    oldSyncedQuote.IsSyncing = false;

                    entityManager.SaveEntityAsync(oldSyncedQuote, resultSaveOldQuote =>
                        continueWith(resultSaveOldQuote.CheckSuccess()));
                }
                else
                    continueWith(true);
            });
        }

        /// <summary>
        /// A null array and null references are skipped, and only records with an open edit dialog
        /// are reloaded.
        /// </summary>
        public static void RefreshDependentForms(params IReference[] relatedEntities)
        {
            if (relatedEntities != null)
            {
                foreach (var entityRef in relatedEntities)
                {
                    if (entityRef != null)
                    {
                        var form = FormManager.Instance.FindEditDialog(entityRef);
                        if (form != null)
                            form.ReloadForm();
                    }
                }
            }
        }
    }
}
