/*
 * Derives short names for usage logging from UI objects. GetSourceName gives the runtime type name
 * of any object, and GetEntityName reads an entity name from a form or controller; both return
 * null for a null argument.
 */
using MobileCrm.UI;

namespace MobileCrm.UI.Logging.Usage
{
    public static class UsageLoggerHelper
    {
        public static string GetSourceName(object objectSource)
        {
            return ((objectSource == null)
                ? null
                : objectSource.GetType().Name);
        }
                
        public static string GetEntityName(object target)
        {
            if (target == null)
            {
                return null;
            }
            string entityName;

            // tries to get entity from form's entity
            IEntityController entityController = target as IEntityController;
            IEntityForm entityForm = target as IEntityForm;
            // When the target is both a form and a controller, the form's entity name wins. The
            // controller is consulted only when the form has no entity instance or that instance's
            // EntityName is null.
            var entityFormInstance = (entityForm == null)
                ? null
                : entityForm.EntityInstance;
            entityName = (entityFormInstance == null)
                ? null
                : entityFormInstance.EntityName;

            // maybe entity controller
            if (entityName == null)
            {
                if (entityController == null)
                {
                    return null;
                }
                entityName = entityController.EntityName;
            }

            return entityName;
        }
    }
}
