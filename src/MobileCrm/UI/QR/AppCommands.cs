using Renvaren.UI;
using MobileCrm.Data;
using Renvaren.Drawing;
using MobileCrm.UI.QR.LZMA;
using Renvaren.Data;

namespace MobileCrm.UI.QR
{
}
