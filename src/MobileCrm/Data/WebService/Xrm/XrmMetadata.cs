using MobileCrm.DynamicsCrm;
using Renvaren.Data;
using MobileCrm.Data.WebService;

namespace MobileCrm.Data.WebService.Xrm
{
}
