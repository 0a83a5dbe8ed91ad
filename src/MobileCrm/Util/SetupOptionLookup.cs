using System;
using MobileCrm.Data;
using System.Linq;
using MobileCrm.Data.FetchXml;
using MobileCrm.Model;

namespace MobileCrm.Util
{
    public static class SetupOptionLookup
    {
        /// <summary>
        /// Get the value of a setup option setting.
        /// </summary>
        /// <typeparam name="T">The type of the option value.</typeparam>
        /// <param name="setupOptionName">The setup option name.</param>
        /// <param name="defaultValue">The default value.</param>
        public static T GetSetupOptionValue<T>(string setupOptionName, T defaultValue)
        {
            // The default is returned only when no row with this name exists. A row whose value
            // cannot be converted throws instead of falling back.
            var result = defaultValue;

            var optionEntity = GetSetupOptionByName(setupOptionName);
            if (optionEntity != null)
            {
                if (typeof(T).IsEnum)
                {
                    // Enum names match without regard to case.
                    result = (T)Enum.Parse(typeof(T), optionEntity.optionvalue, true);
                }
                else
                {
                    // Conversion uses the current culture, so bool options need "true" or "false"
                    // text.
                    result = (T)Convert.ChangeType(optionEntity.optionvalue, typeof(T));
                }
            }
            return result;
        }


        /// <summary>
        /// Get the DynamicEntity for this setup option name.
        /// </summary>
        /// <param name="name">Setup Option name.</param>
        /// <returns>Returns a valid DynamicEntity, or null, if Setup Option with this name cannot be found.</returns>
        private static setupoption GetSetupOptionByName(string name)
        {
            var fetch = new Fetch("setupoption");
            fetch.Entity.AddAttribute("id", true);
            fetch.Entity.AddAttribute("optionvalue", true);
            fetch.Entity.AddAttribute("name", true);
            fetch.Entity.Filter.Where("name", name);

            // If several rows share a name, the first one returned is used.
            return DynamicRepository.ExecuteFetch<setupoption>(fetch).FirstOrDefault();
        }
    }
}
