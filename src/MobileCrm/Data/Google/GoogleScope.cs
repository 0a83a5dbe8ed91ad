/*
 * Bit flags for Google access scopes; Edit combines the first four into 15.
 */
using System;

namespace MobileCrm.Data.Google;

[Flags]
public enum GoogleScope
{
    Email = 1,
    Drive = 2,
    Contacts = 4,
    Calendar = 8,
    Tasks = 0x10,
    CloudPlatform = 0x20,
    Profile = 0x40,
    Edit = Email | Drive | Contacts | Calendar
}
