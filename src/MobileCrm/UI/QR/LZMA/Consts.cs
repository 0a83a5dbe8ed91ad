/*
 * Holds fixed settings for the LZMA coder as constants, some derived from others.
 */
using System;

namespace MobileCrm.UI.QR.LZMA
{
    internal static class Consts
    {
        /// <summary>
        /// 1 &lt;&lt; 17 gives 131072.
        /// </summary>
        public const UInt32 DictSize = 1 << 17;

        public const uint MC = 16;

        public const int LC = 3;
        public const int LP = 0;
        public const int PB = 2;


        public const int FastBytes = 32;
        public const uint BitModelTotalBitCnt = 11;
        public const int BitModelTotal = (1 << (int)BitModelTotalBitCnt);
        public const int MoveBitCnt = 5;



        public const int PB_STATES_MAX = 16;

        /// <summary>
        /// Half of BitModelTotal: 1 &lt;&lt; 11 = 2048, halved to 1024.
        /// </summary>
        public const ushort ProbInitValue = BitModelTotal / 2;


        public const int MoveReducingBits = 4;
    }
}
