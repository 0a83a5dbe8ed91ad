/*
 * Holds option classes for tagged images. TagEntityConfig reads the field names a tag entity uses
 * from a loosely typed options dictionary. TagConfig pairs a target reference with a tag entity
 * and a Position holding decimal X and Y.
 */
using MobileCrm.Data;
using System.Collections.Generic;

namespace MobileCrm.UI.TaggedImage
{
    public class TagEntityConfig
    {
        public string Name { get; set; }
        public string XField { get; set; }
        public string YField { get; set; }
        public string TargetIDField { get; set; }
        public string ObjectIDField { get; set; }

        /// <summary>
        /// Each of the five keys name, xfield, yfield, targetid and objectid is copied only when it
        /// is present and holds a string. Other values are ignored, so {"xfield": 5} leaves XField
        /// null, and a null dictionary leaves every property null. Key matching follows the
        /// comparer of the dictionary passed in.
        /// </summary>
        public TagEntityConfig(IDictionary<string, object> options)
        {
            if (options != null)
            {
                object nameObj;
                if (options.TryGetValue("name", out nameObj))
                {
                    string name = nameObj as string;
                    if (name != null)
                    {
                        Name = name;
                    }
                }

                object xffo;
                if (options.TryGetValue("xfield", out xffo))
                {
                    string name = xffo as string;
                    if (name != null)
                    {
                        XField = name;
                    }
                }

                object yffo;
                if (options.TryGetValue("yfield", out yffo))
                {
                    string name = yffo as string;
                    if (name != null)
                    {
                        YField = name;
                    }
                }

                object targetidObj;
                if (options.TryGetValue("targetid", out targetidObj))
                {
                    string name = targetidObj as string;
                    if (name != null)
                    {
                        TargetIDField = name;
                    }
                }

                object objectidObj;
                if (options.TryGetValue("objectid", out objectidObj))
                {
                    string name = objectidObj as string;
                    if (name != null)
                    {
                        ObjectIDField = name;
                    }
                }
            }
        }
    }

    /// <summary>
    /// The constructor doesn't set Position, so it stays null until assigned; Reference is stored
    /// through the IReference interface.
    /// </summary>
    public class TagConfig
    {
        public TagConfig(Reference targetReference, DynamicEntity tagEntity)
        {
            this.Reference = targetReference;
            this.TagEntity = tagEntity;
        }

        public Position Position { get; set; }
        public IReference Reference { get; set; }
        public DynamicEntity TagEntity { get; set; }
    }

    public class Position
    {
        public decimal X { get; set; }
        public decimal Y { get; set; }
    }
}
