/*
 * Plain data holder that keeps an id and a name in private fields and does not derive from
 * DynamicEntity.
 */
using System;

namespace MobileCrm.Model
{
    public class email
    {
        private Guid _id;
        private string _name;

        public Guid id
        {
            get { return _id; }
            set { _id = value; }
        }

        public string name
        {
            get { return _name; }
            set { _name = value; }
        }
    }
}
