/*
 * OAuth resource flags; each is one bit, so they combine.
 */
using System;

namespace MobileCrm.Data.WebService
{
    [Flags]
    public enum OAuthResource
    {
        Exchange = 2,
        SharePoint = 4,
    }
}
