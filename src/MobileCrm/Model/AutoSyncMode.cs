/*
 * Plain data holder pairing a string Name with an integer Type code, with no logic of its own.
 */
using System;

namespace MobileCrm.Model
{
    public class AutoSyncMode
    {
        public string Name { get; set; }
        public int Type { get; set; }
    }
}
