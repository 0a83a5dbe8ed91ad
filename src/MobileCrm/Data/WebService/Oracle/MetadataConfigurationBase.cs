/*
 * Holds two providers for loading the Oracle mapping: one opens the configuration text as a
 * StreamReader, the other returns the local entity metadata dictionary. The constructor uses a
 * default for any provider it is given as null. The static helpers split a delimited line:
 * LoadSeparatorIndexes records where the separators sit, and GetValue or GetValues then cut out
 * the field that starts at one recorded position.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace MobileCrm.Data.WebService.Oracle
{
	public abstract class MetadataConfigurationBase
	{
		private readonly Func<Dictionary<string, MetaEntity>> _renvarenEntitiesProvider;

        protected Func<StreamReader> ConfigStreamProvider { get; private set; }
        /// <summary>
        /// The provider runs on every read, so the default returns whatever Metadata.Entities holds
        /// at that moment, not its value at construction.
        /// </summary>
        protected Dictionary<string, MetaEntity> RenvarenEntities { get { return _renvarenEntitiesProvider(); } }

        /// <summary>
        /// GetDefaultConfigStreamProvider is an abstract call made from the base constructor, so a
        /// derived override runs before the derived constructor body and cannot rely on fields that
        /// body sets.
        /// </summary>
        protected MetadataConfigurationBase(Func<StreamReader> configStreamProvider = null, Func<Dictionary<string, MetaEntity>> renvarenEntitiesProvider = null)
        {
            ConfigStreamProvider = configStreamProvider ?? GetDefaultConfigStreamProvider();
            _renvarenEntitiesProvider = renvarenEntitiesProvider ?? GetDefaultRenvarenEntitiesProvider();
        }

        protected static StreamReader GetConfigFileReader(string fileName)
        {
            var config = Configuration.Instance;
            var configDir = config.ExternalConfiguration;
            
            // A missing file yields null rather than an exception, so callers must check the
            // reader before using it.
            if (!config.DataConfigExists(fileName)) return null;
            
            return config.OpenDataConfig(configDir, fileName);
        }

        protected static Func<Dictionary<string, MetaEntity>> GetDefaultRenvarenEntitiesProvider()
        {
            return () => Metadata.Entities;
        }

        protected abstract Func<StreamReader> GetDefaultConfigStreamProvider();

        /// <summary>
        /// Fills targetArray with the position of each separator, pads the remaining slots with -1
        /// and returns the count. For example, "a;b;c" with ';' and a 4-slot array gives
        /// {1,3,-1,-1} and returns 2. An expectedCount of -1 turns the minimum check off. A line
        /// with more separators than the array has slots throws IndexOutOfRangeException.
        /// </summary>
        internal static int LoadSeparatorIndexes(string line, char separator, int[] targetArray, int expectedCount = -1)
        {
            int countFound = 0;
            for (int i = 0; i < line.Length; i++)
            {
                if (line[i] == separator)
                {
                    targetArray[countFound++] = i;
                }
            }
            
            if(expectedCount >= 0 && countFound < expectedCount)
            {
                throw new InvalidOperationException("The line '" + line + "' contains less than expected number of separators (" + expectedCount + ").");
            }
            
            for(int i=countFound; i < targetArray.Length; i++)
            {
                targetArray[i] = -1;
            }
            
            return countFound;
        }

        internal static string GetValue(string line, int startIndex, int endIndex = -1, string expectedExtensionProperty = null)
        {
            // A -1 start matches the padding slots written by LoadSeparatorIndexes, so an absent
            // field reads as null.
            if(startIndex == -1) return null;
            // This lets callers pass a separator's own index. In "a;bc;d" a start of 1 moves to 2,
            // the next ';' is at 4, and the result is "bc". Only ';' is recognised here, whatever
            // separator the indexes were built with.
            if(line[startIndex] == ';') ++startIndex;

            if (endIndex == -1) endIndex = line.IndexOf(';', startIndex);
            if(endIndex == -1) endIndex = line.Length;

            if (expectedExtensionProperty == null)
            {
                return line.Substring(startIndex, endIndex - startIndex);
            }
            else
            {
                // The field must begin with the exact prefix (ordinal comparison), which is then
                // stripped. For example, prefix "Key:" on the field "Key:abc" returns "abc".
                if (!string.Equals(expectedExtensionProperty, line.Substring(startIndex, expectedExtensionProperty.Length), StringComparison.Ordinal))
                {
                    throw new FormatException("Invalid metadata format. The extension property " + expectedExtensionProperty + " not found where expected.");
                }

                startIndex += expectedExtensionProperty.Length;

                return line.Substring(startIndex, endIndex - startIndex);
            }
        }

        /// <summary>
        /// Splits the field on commas and drops empty parts, so "a,,b" gives {"a","b"}. startIndex
        /// must not be -1, because Split is called on GetValue's result.
        /// </summary>
        internal static string[] GetValues(string line, int startIndex, int endIndex = -1, string expectedExtensionProperty = null)
        {
            return GetValue(line, startIndex, endIndex, expectedExtensionProperty).Split(",".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
        }
	}
}
