using Renvaren.Logging;
using Renvaren.Json;
using Renvaren.UI;
using Renvaren.UI.ApplicationPackaging;
using Renvaren.UI.SecondaryApps;
using MobileCrm.Data;
using Renvaren.Drawing;
using Color = Renvaren.Drawing.Color;
using Renvaren.UI.Framework;
using Renvaren.ColorCodes;
using MobileCrm.UI.QR.LZMA;
using MobileCrm.Sms;
using Renvaren.Data;

namespace MobileCrm.UI.QR
{
}
