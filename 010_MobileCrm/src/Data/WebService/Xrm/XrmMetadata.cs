using MobileCrm.DynamicsCrm;
using Renvaren.Data;
using MobileCrm.Data.WebService;
using Renvaren.Logging;

namespace MobileCrm.Data.WebService.Xrm
{
}
