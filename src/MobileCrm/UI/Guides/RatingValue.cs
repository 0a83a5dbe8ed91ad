/*
 * Three rating levels numbered from 1, so zero matches no member.
 */
using Renvaren.UI;
using MobileCrm.Data;

namespace MobileCrm.UI.Guides
{
	internal enum RatingValue
    {
        No = 1,
        Partially = 2,
        Yes = 3,
    }
}
