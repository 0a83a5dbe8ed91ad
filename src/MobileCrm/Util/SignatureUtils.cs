using System;
using System.Linq;
using MobileCrm.Data;
using MobileCrm.Data.FetchXml;
using MobileCrm.Model;

namespace MobileCrm.Util
{
    static class SignatureUtils
    {
        /// <summary>
        /// True when the appointment has a signature of the type with this name whose signature
        /// file was captured.
        /// </summary>
        public static bool HasValidSignature(Guid appointmentId, string signatureTypeName)
        {
            var type = signature.GetSignatureTypeByName(signatureTypeName);
            if (type == null)
                return false;
            var fetch = new Fetch("signature");
            fetch.Entity.AddAttributes();
            fetch.Entity.Filter.Where("appointmentid", appointmentId);
            fetch.Entity.Filter.Where("signaturetypeid", type.id);
            return DynamicRepository.ExecuteFetch<signature>(fetch, false).Any(s => !string.IsNullOrEmpty(s.signaturefile));
        }
    }
}
