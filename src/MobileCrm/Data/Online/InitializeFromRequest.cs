/*
 * Asks the service for the values the SourceEntity record would map onto a new record of Entity's
 * type, and copies each onto Entity; a failure whose extended message holds either listed error
 * code ends the call quietly, and any other is rethrown.
 */
using System;
using System.Collections.Generic;
using MobileCrm.Data.WebService;
using MobileCrm.DynamicsCrm;

namespace MobileCrm.Data.Online
{
    /// <summary>
    /// Pre-fills Entity from SourceEntity using the server's InitializeFrom. It does not save
    /// anything itself.
    /// </summary>
    public class InitializeFromRequest : SaveRequest
    {
        public IReference SourceEntity { get; set; }
        public Dictionary<string, object> Options { get; set; }

        /// <summary>
        /// Does not call base.Execute, so m_operation stays unset and Completed raises no
        /// modification event for Entity.
        /// </summary>
        public override void Execute(ICrmService service)
        {
            ICrmWritableEntity instanceFrom;

            try
            {
                // Entity must be a DynamicEntity, or this cast throws.
                DynamicEntity entity = (DynamicEntity)Entity;
                IReference sourceEntity = SourceEntity;
                // SourceEntity must be non-null here, or the call fails with a
                // NullReferenceException.
                instanceFrom = service.InitializeFrom(sourceEntity.Id, sourceEntity.EntityName, entity.EntityName);
                // A null result leaves Entity unchanged.
                if (instanceFrom != null)
                {
                    foreach (var p in instanceFrom.Enumerate())
                    {
                        object val = p.Value;
                        IReference reference = val as IReference;
                        // A lookup equal to the source is replaced with the SourceEntity instance
                        // the caller supplied.
                        if (reference != null && reference.Equals(SourceEntity))
                        {
                            val = SourceEntity;
                        }
                        entity.TrySetValue(p.Key, val);
                    }
                }
            }
            catch (Exception e)
            {
                var msg = e.GetExtendedMessage(true);

                //ignore unsupported InitializeFrom exception
                if (!string.IsNullOrEmpty(msg) && (msg.IndexOf("-2147217919") >= 0 || msg.IndexOf("0x80040e01") >= 0))
                { 
                }
                else 
                {
                    // A bare throw keeps the original stack trace.
                    throw;
                }                
            }
        }
    }
}
