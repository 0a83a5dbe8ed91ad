/*
 * Holds a display name together with an integer value.
 */
namespace MobileCrm.Model
{
    public class EnumEntity
    {
        public string Name { get; set; }

        public int Value { get; set; }
    }
}
