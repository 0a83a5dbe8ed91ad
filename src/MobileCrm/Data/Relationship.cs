using System;
using Renvaren.Data;

namespace MobileCrm.Data
{
	/// <summary>
	/// Represents NxN relationship between a suorce entity and a target entity.
	/// </summary>
    public class Relationship
    {
        /// <summary>
        /// Marker value for a source property with no backing attribute.
        /// </summary>
        public const string VirtualRelationshipProperty = "@virtual";

		/// <summary>
		/// Constructs a new Relationship over a given source property
		/// </summary>
		/// <param name="sourceProperty"></param>
        public Relationship(string sourceProperty)
        {
            SourceProperty = sourceProperty;
        }

        public string SourceProperty
        { 
            get; 
            set; 
        }
        /// <summary>
        /// Record on the other side of the relationship.
        /// </summary>
        public IReference Target
        { 
            get; 
            set; 
        }
        /// <summary>
        /// Entity that stores the link rows for the NxN relationship, together with
        /// IntersectProperty.
        /// </summary>
        public string IntersectEntity
        { 
            get; 
            set; 
        }
        public string IntersectProperty
        { 
            get; 
            set; 
        }
        /// <summary>
		/// Source Ui element may be null if there is no aggregate column in case of n by 1 relationship or
		/// if it is ChooseN control, in which case this field is null as well.
		/// </summary>
        public string SourceUIElement
        { 
            get; 
            set; 
        }

        /// <summary>
        /// Optional callback that maps a string to a computed value.
        /// </summary>
        public Func<string, object> CustomMacro
        {
            get;
            set;
        }


    }
}
