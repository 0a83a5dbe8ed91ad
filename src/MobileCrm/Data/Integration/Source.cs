/*
 * Integration source options numbered from 473220000, so CRM is 473220002.
 */
namespace MobileCrm.Data.Integration;

public enum Source
{
    Exchange = 473220000,
    Google,
    CRM
}
