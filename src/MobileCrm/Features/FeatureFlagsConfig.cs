using Renvaren.Common.Features;
using System;
using System.Collections.Generic;
using System.Linq;

namespace MobileCrm.Features
{
    /// <summary>
    /// Immutable settings for feature-flag retrieval; IsIdenticalTo lets callers skip a reload when
    /// nothing changed.
    /// </summary>
    internal sealed class FeatureFlagsConfig
    {
        /// <summary>
        /// Creates an instance of <see cref="FeatureFlagsConfig"/>
        /// </summary>
        /// <param name="environmentKey">The public key over the environment.</param>
        /// <param name="identityKey">An unique static identifier for identifying an end user.</param>
        /// <param name="identityTraits">Key-value pairs of additional properties of an end user (optional).</param>
        /// <param name="cachingPolicy">Caching policy of the flag values.</param>
        public FeatureFlagsConfig(string environmentKey, string identityKey, IList<Tuple<string, string>> identityTraits, FeatureFlagsCachingPolicy cachingPolicy)
        {
            EnvironmentKey = environmentKey;
            IdentityKey = identityKey;
            // A null trait list becomes empty so comparisons never dereference null.
            IdentityTraits = identityTraits ?? Array.Empty<Tuple<string, string>>();
            CachingPolicy = cachingPolicy;
        }

        public string EnvironmentKey { get; }
        public string IdentityKey { get; }
        public IList<Tuple<string, string>> IdentityTraits { get; }
        public FeatureFlagsCachingPolicy CachingPolicy { get; }

        public bool IsIdenticalTo(FeatureFlagsConfig otherConfig)
        {
            return
                otherConfig != null &&
                EnvironmentKey == otherConfig.EnvironmentKey &&
                IdentityKey == otherConfig.IdentityKey &&
                CachingPolicy == otherConfig.CachingPolicy &&
                IdentityTraits.Count == otherConfig.IdentityTraits.Count &&
                IdentityTraits.All(t => otherConfig.IdentityTraits.Contains(t));
        }
    }
}
