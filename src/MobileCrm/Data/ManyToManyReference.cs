using Renvaren.Data;
using System;
using System.Linq;

namespace MobileCrm.Data
{
    /// <summary>
    /// Support for manipulating n-n entities.
    /// </summary>
    public static class ManyToManyReference
    {
        /// <summary>
        /// Creates a new reference.
        /// </summary>
        /// <param name="entityName">Name of the n-n entity containing the reference.</param>
        /// <param name="ref2Property">Name of the property matching the second reference.</param>
        /// <param name="ref1">First target of the reference.</param>
        /// <param name="ref2">Second target of the reference.</param>
        public static void Create(string entityName, string ref2Property, IReference ref1, IReference ref2)
        {
            AddRecord(entityName, ref2Property, ref1, ref2, true);
        }


        static void AddRecord(string entityName, string ref2Property, IReference ref1, IReference ref2, bool create)
        {
            if (InternalAddRecord(Database.Instance, entityName, ref2Property, ref1, ref2, create))
            {
                // Listeners are notified only when a row was actually added or removed.
                DynamicEntity.OnModified(entityName, null, EntityOperation.Associated);
            }
        }

        internal static bool InternalAddRecord(IDatabase db, string entityName, string ref2Property, IReference ref1, IReference ref2, bool create)
        {
            if (string.IsNullOrEmpty(entityName)) throw new ArgumentNullException("entityName");
            if (ref1 == null) throw new ArgumentNullException("ref1");
            if (ref2 == null) throw new ArgumentNullException("ref2");

            MetaEntity e = Metadata.Entities[entityName];
            if ((e.Attributes & MetaEntityAttributes.Intersect) == 0) throw new ArgumentException("Not a N-N entity:'" + entityName + "'");
            // Both references are given in caller order. When ref2Property names the first
            // intersect column, ref2 belongs in column 0, so the two are swapped and from here on
            // ref1 always maps to e[0] and ref2 to e[1].
            if (e[0].Name == ref2Property)
            {
                var temp = ref1;
                ref1 = ref2;
                ref2 = temp;
            }
            // The targets are checked after the swap, so each reference is validated against the
            // column it will be stored in.
            if (!e[0].Targets.Contains(ref1.EntityName)) throw new ArgumentException("Target '" + ref1.EntityName + "' not valid for entity '" + entityName + "'");
            if (!e[1].Targets.Contains(ref2.EntityName)) throw new ArgumentException("Target '" + ref2.EntityName + "' not valid for entity '" + entityName + "'");


            bool changed = false;
            using (var dw = db.OpenTable(entityName, e[0].Name, e[1].Name))
            {
                Guid fk1 = ref1.Id, fk2 = ref2.Id;
                // This only acts when the stored state differs from the request. Linking an
                // existing pair or unlinking a missing one does nothing, returns false and raises
                // no notification.
                if (dw.RecordExists(fk1, fk2) != create)
                {
                    using (var tran = db.BeginTransaction())
                    {
                        // Any earlier log entry for this pair is removed first, so the pair keeps
                        // a single entry carrying the latest operation type (0 create, 1 delete).
                        db.ExecuteNonQuery("DELETE FROM rs_changelognn WHERE entityname=? AND fk1=? AND fk2=?", entityName, fk1, fk2);
                        db.ExecuteNonQuery("INSERT INTO rs_changelognn (entityname, fk1, fk2, type) VALUES (?,?,?,?)", entityName, fk1, fk2, create ? 0 : 1);

                        if (create)
                        {
                            var rec = dw.CreateInsertRecord();
                            rec.SetValue(0, fk1);
                            rec.SetValue(1, fk2);
                            // Columns 2 and 3 hold the entity names of the two targets, in the
                            // same order as the ids.
                            rec.SetValue(2, ref1.EntityName);
                            rec.SetValue(3, ref2.EntityName);
                            rec.Update();
                        }
                        else
                        {
                            dw.DeleteRecord(fk1, fk2);
                        }
                        // The log entry and the row change are committed together. If anything
                        // throws before this, changed stays false.
                        tran.Commit();
                        changed = true;
                    }
                }
            }
            return changed;
        }

        /// <summary>
        /// Creates/deletes a N-N entity reference. This method executes the operation online or offline.
        /// When online, the update action is added to the request queue and sent to server.
        /// When offline, the update is processed within a single transaction.
        /// </summary>
        /// <param name="online">True if executing the operation online.</param>
        /// <param name="ref2Property">Name of the property representing ref2.</param>
        /// <param name="entityName">Name of the n-n entity containing the reference.</param>
        /// <param name="ref1">First target of the reference.</param>
        /// <param name="ref2">Second target of the reference.</param>
        /// <param name="create">True if creating the reference, false when removing.</param>
        /// <param name="pleaseWait">An optional function returning a wait dialog.</param>
        /// <param name="completed">If not <c>null</c>, the request will be processed through the domain request queue and the callback method
        /// will be invoked when the response is processed.</param>
        public static void UpdateRecord(bool online, string entityName, string ref2Property, IReference ref1, IReference ref2, bool create, Action<Exception> completed, Func<IDisposable> pleaseWait)
        {
            // With AsyncOffline set, the change goes through the request queue even when offline.
            // The online flag is then passed on to the queue.
            if (Configuration.AsyncOffline || online)
            {
                var request = new Online.UpdateManyToManyReferenceRequest
                {

                    IntersectEntity = entityName,
                    IntersectProperty = ref2Property,
                    Entity = ref1
                };
                var refs = new[] { ref2 };
                if (create)
                {
                    request.Added = refs;
                }
                else
                {
                    request.Removed = refs;
                }
                if (pleaseWait != null)
                    request.WaitWindow = pleaseWait();
                if (completed != null)
                {
                    request.Callback = ctx =>
                    {
                        var r = (Online.UpdateManyToManyReferenceRequest)ctx;
                        completed(r.Exception);
                    };
                }
                Online.OnlineRepository.AddRequest(request, online);
            }
            else
            {
                Exception error = null;
                try
                {
                    AddRecord(entityName, ref2Property, ref1, ref2, create);
                }
                catch (Exception x)
                {
                    error = x;
                }
                // Errors from the local write reach only the callback. Without one, a failure is
                // not reported to the caller.
                if (completed != null)
                    completed(error);
            }
        }

        [JavascriptCallback("addManyToManyReference")]
        public static void AddFromJSON(string jsonData, Action<string> successCallback, Action<string> failureCallback)
        {
            if (ManyToManyReferenceSerializer.DeserializeFromJSON(jsonData, out var entityName, out var otherProperty, out var ref1, out var ref2, out var create))
            {
                if (otherProperty == null)
                {
                    var e = Data.Metadata.Entities[entityName];
                    // If ref1's entity is a valid target of the first property, the second
                    // property is the one matching ref2, and the reverse otherwise.
                    otherProperty = e.Properties[0].Targets.Contains(ref1.EntityName) ? e.Properties[1].Name : e.Properties[0].Name;
                }
                UpdateRecord(Configuration.Instance.IsOnline, entityName, otherProperty, ref1, ref2, create, (exc) =>
                {
                    if (exc != null)
                    {
                        failureCallback(exc.Message);
                    }
                    else
                    {
                        // Success is reported with the literal string "null" as the script result.
                        successCallback("null");
                    }
                }, null);
            }
            else
            {
                failureCallback("Invalid data");
            }
        }
    }
}
