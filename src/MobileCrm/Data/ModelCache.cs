/*
 * Builds, once at construction, a list of key and attachment model pairs from metadata. Each
 * enabled entity with binary content is stored under its own name and then under every entity its
 * parent property can target. The content version model is stored under every target of the
 * content document link's linked entity id, and the default attachment entity under the empty key.
 * Lookups match keys exactly, so one key can yield several models, and the single-model lookup
 * chooses among them.
 */
using System.Collections.Generic;
using System.Linq;

namespace MobileCrm.Data
{
    public sealed class ModelCache
    {
        /// <summary>
        /// A list rather than a dictionary so one key can hold several models; AddModelToCache
        /// keeps each key and entity name pair unique.
        /// </summary>
        private readonly List<KeyValuePair<string, AttachmentModel>> _attachmentModels = new List<KeyValuePair<string, AttachmentModel>>();

        public ModelCache()
        {
            var entitiesWithBinaryContent = Metadata.Entities.Values.Where(e => Metadata.IsEntityEnabled(e) && Metadata.EntityHasBinaryContent(e)).ToArray();
            foreach (var entity in entitiesWithBinaryContent)
            {
                AddModelToCache(entity.Name, new AttachmentModel(entity));
            }

            // Must run after the own-name entries are added, since both helpers read those entries
            // back to find each model.
            AddAttachmentParents(entitiesWithBinaryContent);
            AddContentVersionParents();

            var defaultAttEntity = Metadata.GetDefaultAttachmentEntity(null, false);
            if (defaultAttEntity != null)
            {
                // The empty key answers lookups made with a null or empty name, because
                // GetAttachmentModels turns null into an empty string.
                AddModelToCache(string.Empty, new AttachmentModel(defaultAttEntity));
            }
        }

        private void AddContentVersionParents()
        {
            // Returns null without throwing when content version is not an enabled entity with
            // binary content, so no link targets are added.
            var contentVersionModel = GetAttachmentModel("sf_contentversion", false);
            if (contentVersionModel != null)
            {
                var contentDocumentLinkEntity = Metadata.TryGetEntity("sf_contentdocumentlink");
                if (contentDocumentLinkEntity != null)
                {
                    var linkedEntityIdProp = contentDocumentLinkEntity.FindProperty("linkedentityid");
                    if (linkedEntityIdProp != null && linkedEntityIdProp.Targets != null)
                    {
                        foreach (var target in linkedEntityIdProp.Targets)
                        {
                            AddModelToCache(target, contentVersionModel);
                        }
                    }
                }
            }
        }

        private void AddAttachmentParents(IEnumerable<MetaEntity> entitiesWithBinaryContent)
        {
            // Content version is skipped here because its parents come from the document link
            // entity instead.
            foreach (var attEntity in entitiesWithBinaryContent.Where(be => be.Name != "sf_contentversion"))
            {
                // Earlier iterations may already have stored other models under this name as a
                // parent key, so the match on entity name picks this entity's own model.
                var attModel = GetAttachmentModels(attEntity.Name, false).FirstOrDefault(am => am.EntityName == attEntity.Name);
                if (attModel != null)
                {
                    var parentProp = attModel.Entity.FindProperty(attModel.ParentPropertyName);
                    if (parentProp != null && parentProp.Targets != null)
                    {
                        foreach (var target in parentProp.Targets)
                        {
                            AddModelToCache(target, attModel);
                        }
                    }
                }
            }
        }

        private void AddModelToCache(string cacheKey, AttachmentModel model)
        {
            // A duplicate pair is ignored, so the first insertion keeps its position in the list.
            if (!_attachmentModels.Any(x => x.Key == cacheKey && x.Value.EntityName == model.EntityName))
            {
                _attachmentModels.Add(new KeyValuePair<string, AttachmentModel>(cacheKey, model));
            }
        }

        public AttachmentModel GetAttachmentModel(string parentOrAttachmentEntityName = null, bool failIfNotFound = true)
        {
            var models = GetAttachmentModels(parentOrAttachmentEntityName, failIfNotFound);
            if (models.Length == 0)
            {
                return null;
            }
            if (models.Length == 1)
            {
                return models[0];
            }

            // Example: if "account" maps to models A then B and the default attachment entity for
            // account is B, B is returned; with no default, or one not in the list, A is returned.
            AttachmentModel model = null;
            if (!string.IsNullOrEmpty(parentOrAttachmentEntityName))
            {
                var defaultAttEntity = Metadata.GetDefaultAttachmentEntity(parentOrAttachmentEntityName, false);
                if (defaultAttEntity != null)
                {
                    model = models.FirstOrDefault(am => am.EntityName == defaultAttEntity.Name);
                }
            }

            return model ?? models[0];
        }

        public AttachmentModel[] GetAttachmentModels(string parentOrAttachmentEntityName = null, bool failIfNotFound = true)
        {
            parentOrAttachmentEntityName = parentOrAttachmentEntityName ?? string.Empty;

            var attachmentModels = _attachmentModels.Where(am => parentOrAttachmentEntityName == am.Key).Select(am => am.Value).ToArray();

            // With failIfNotFound false, an unmatched key returns an empty array instead of
            // throwing.
            if (attachmentModels.Length == 0 & failIfNotFound)
            {
                throw new System.ArgumentException(string.IsNullOrEmpty(parentOrAttachmentEntityName)
                        ? "Default attachment entity was not found in metadata."
                        : "Attachment entity for " + parentOrAttachmentEntityName + " was not found in metadata.",
                    "parentEntityName");
            }

            return attachmentModels;
        }
    }
}
