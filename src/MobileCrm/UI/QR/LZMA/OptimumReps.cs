/*
 * Stores four uint values in fields x0 to x3 and exposes them through an indexer taking 0 to 3.
 * Any other index throws InvalidOperationException on both get and set.
 */
namespace MobileCrm.UI.QR.LZMA
{
	using System;

	internal class OptimumReps
	{
		public uint x0, x1, x2, x3;

		public uint this[long Index]
		{
			get
			{
				switch (Index)
				{
					case 0: return x0;
					case 1: return x1;
					case 2: return x2;
					case 3: return x3;
					default: throw new InvalidOperationException();
				}
			}
			set
			{
				switch (Index)
				{
					case 0: x0 = value; break;
					case 1: x1 = value; break;
					case 2: x2 = value; break;
					case 3: x3 = value; break;
					default: throw new InvalidOperationException();
				}
			}
		}
	}
}
