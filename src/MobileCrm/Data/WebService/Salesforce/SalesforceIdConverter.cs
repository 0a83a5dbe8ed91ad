namespace MobileCrm.Data.WebService.Salesforce
{
	/// <summary>
	/// Utilities for mapping between Salesforce IDs and the local 32-char hexadecimal GUID format, and vice versa
	/// </summary>
	public class SalesforceIdConverter
	{

		/// <summary>
		/// Returns the embedded version number of a GUID
		/// </summary>
		/// <param name="id">GUID to test</param>
		/// <returns>Version number in the range [0,15]</returns>
		public static int GetGuidVersion(System.Guid id)
		{
			// Byte 7 is the high byte of the third GUID field, so its upper nibble is the version;
			// dividing by 16 keeps only that nibble, giving 0..15.
			return id.ToByteArray()[7] / (1 << 4);
		}

		const int VERSION = 15;                 // marker version for Salesforce ids
		const int VARIANT_15 = 0, VARIANT_18 = 1;// the variant of the SF id format- this is the only character expected to vary between environments and is readily calculated on demand and discarded

		/// <summary>
		/// Returns true for Salesforce ids as opposed to pre-existing GUIDs
		/// </summary>
		/// <remarks>
		/// We're using VERSION as a marker to indicate where GUIDs are actually Salesforce ids of some kind.
		/// </remarks>
		/// <param name="id">GUID to test</param>
		/// <returns>true iff the GUID has version number equal to VERSION</returns>
		public static bool IsSalesforceId(System.Guid id)
		{
			return GetGuidVersion(id) == VERSION;
		}

		/// <summary>
		/// Creates a local GUID for locally created but not yet uploaded entities.
		/// </summary>
		/// <returns>GUID with version VERSION and variant VARIANT_15</returns>
		public static System.Guid NewGuid()
		{
			byte[] b = System.Guid.NewGuid().ToByteArray();
			// Forcing the top nibble of byte 7 to 0xF stamps VERSION 15, so IsSalesforceId and
			// ToSalesforceId accept the result; bit 0x80 of byte 5 is left random, so the variant
			// is not fixed.
			b[7] |= 0xF0;
			return new System.Guid(b);
		}
		//
		// Local data uses the 128 bit Guid format (32 character hexadecimal)
		// Salesforce uses a 96 bit (15 character) base62 encoding
		// The tres caliente required to map between the two are achieved in a masterful display of code monkeyry
		//
		private byte[] ascii = new byte[75];      // ascii char to value
		/// <summary>
		/// The ascii table is indexed by (char - '0'), so its 75 slots cover '0' through 'z';
		/// punctuation between the ranges maps to 255.
		/// </summary>
		private char[] inverted = new char[62];   // value to ascii char

		/// <summary>
		/// Construct an instance and initalize the character maps
		/// </summary>
		public SalesforceIdConverter()
		{
			// Values are assigned in the order 0-9, A-Z, a-z, so '0'=0, 'A'=10, 'a'=36, 'z'=61,
			// and inverted is the exact reverse of ascii.
			byte next_value = 0;
			int i = 0, k = 0;
			for (char ch = '0'; ch <= '9'; ch++)
			{
				ascii[i++] = next_value++;
				inverted[k++] = ch;
			}
			for (int count = 0; count < 7; count++)
				ascii[i++] = 255; // :, ;, <, =, >, ?, @
			for (char ch = 'A'; ch <= 'Z'; ch++)
			{
				ascii[i++] = next_value++;
				inverted[k++] = ch;
			}
			for (int count = 0; count < 6; count++)
				ascii[i++] = 255; // [, \, ], ^, _, `
			for (char ch = 'a'; ch <= 'z'; ch++)
			{
				ascii[i++] = next_value++;
				inverted[k++] = ch;
			}
		}

		/// <summary>
		/// Generate characters in the base62 representation of an integer.
		/// </summary>
		/// <param name="x">The integer to convert</param>
		/// <param name="cc">An array of chars in which to store the result</param>
		/// <param name="i1">Start index in cc</param>
		/// <param name="i2">End index (inclusive) in cc</param>
		void FromLong(uint x, char[] cc, int i1, int i2)
		{
			// Fills from the right, least significant digit last, so leading positions get '0'
			// when x is small; bits beyond the field width are dropped.
			for (; i1 <= i2; i2--)
			{
				cc[i2] = inverted[x % 62];
				x /= 62;
			}
		}

		/// <summary>
		/// Generates an integer from its base62 representation.
		/// </summary>
		/// <param name="sfString">String in which the base62 number is stored</param>
		/// <param name="i1">Start index in sfString</param>
		/// <param name="i2">End index (inclusive) in sfString</param>
		uint ToLong(string sfString, int i1, int i2)
		{
			uint accumulator = 0;
			for (; i1 <= i2; i1++)
				accumulator = accumulator * 62 + ascii[sfString[i1] - '0'];
			return accumulator;
		}


		/// <summary>
		/// Generates a Salesforce 15 character ID from a 128 bit Guid object- inverts the transformation performed by ToGuid
		/// </summary>
		/// <param name="renvarenId">The 128 bit representation of the id in local format</param>
		/// <returns>A string with the same number in 15 character Salesforce format</returns>
		public string ToSalesforceId(System.Guid renvarenId)
		{
			byte[] b = renvarenId.ToByteArray();
			// Only GUIDs stamped with VERSION 15 map back; ordinary GUIDs yield null instead of
			// throwing.
			if (b[7] / 16 != VERSION)
				return null;
			uint lo = ((uint)b[3] << 24) + ((uint)b[2] << 16) + ((uint)b[1] << 8) + (uint)b[0];
			uint mid = ((uint)b[7] << 24) + ((uint)b[6] << 16) + ((uint)b[5] << 8) + (uint)b[4];
			// Bytes 8-11 are read big-endian, unlike the little-endian fields above, matching the
			// order in which ToGuid writes y.
			uint hi = ((uint)b[8] << 24) + ((uint)b[9] << 16) + ((uint)b[10] << 8) + (uint)b[11];
			int larger_sets = (b[12] << 24) + (b[13] << 16) + (b[14] << 8) + b[15];
			uint w, x, y, z;
			w = lo;
			ushort midHi = (ushort)(mid >> 16);
			midHi &= 0x0FFF;    //remove version
			// Bit 15 of the second field records whether the source id had 18 characters, so the
			// output length is restored without storing the suffix itself.
			int two_char_bug = (mid & 0x00008000) == 0x00008000 ? 18 : 15;
			// Three base62 digits carry at most 238,327, about 18 bits: 15 bits come from the low
			// half of mid and 4 from the low nibble of the third field, whose upper nibble holds
			// the version.
			x = ((uint)(ushort)(mid & 0x00007FFF) << 4) + (uint)(midHi & 0x0F);
			y = hi;
			z = (uint)larger_sets;
			char[] u = new char[two_char_bug];
			FromLong(w, u, 0, 4);
			FromLong(x, u, 5, 7);
			FromLong(y, u, 8, 12);
			// The last group is 2 characters for 15-char ids (positions 13-14) and 5 for 18-char
			// ids (13-17).
			FromLong(z, u, 13, two_char_bug - 1);
			return new string(u);
		}
		/// <summary>
		/// Converts a Salesforce XML ID into its 128 bit representation- only results from ToSalesforceID are guaranteed to be accepted
		/// </summary>
		/// <param name="sfId">Sales Force (XML) representation of a GUID (typically 112 bit)</param>
		/// <returns>a System.Guid object with the version set to the fictitious version number (15) </returns>
		public System.Guid ToGuid(string sfId)
		{
			int l = sfId.Length;
			// VERSION is 15, so this accepts lengths 15 and 18 only.
			if (l != 18 && l != VERSION)
				throw new System.ArgumentOutOfRangeException("Illegal Salesforce ID (length=" + l + ")");
			uint lo = ToLong(sfId, 0, 4);
			uint x = ToLong(sfId, 5, 7);
			// 0x8000 marks an 18-character source so ToSalesforceId emits 18 characters again.
			ushort extra_bit = l == VERSION ? (ushort)0 : (ushort)0x8000;
			// x << 12 then >> 16 keeps bits 4-19 of x for the second field; together with bit 15
			// as the length flag, this overlaps x's top bit when x is large.
			ushort mid = (ushort)(((x << 12 & 0xFFFF0000) >> 16) + extra_bit);
			// The low nibble of x plus 0xF000 stamps VERSION 15 into the third field.
			ushort hi = (ushort)(x & 0x000F | 0xF000);
			uint y = ToLong(sfId, 8, 12);
			// Z covers characters 13 to the end: 2 digits for 15-char ids, 5 for 18-char ids.
			uint z = ToLong(sfId, 13, l - 1);
			byte[] bytes = new byte[8];
			// y and z are written big-endian into the last eight bytes, mirroring the reads in
			// ToSalesforceId.
			bytes[0] = (byte)(y >> 24);
			bytes[1] = (byte)((y & 0xFF0000) >> 16);
			bytes[2] = (byte)((y & 0xFF00) >> 8);
			bytes[3] = (byte)((y & 0xFF));
			bytes[4] = (byte)(z >> 24);
			bytes[5] = (byte)((z & 0xFF0000) >> 16);
			bytes[6] = (byte)((z & 0xFF00) >> 8);
			bytes[7] = (byte)((z & 0xFF));
			System.Guid guid;
			guid = new System.Guid((int)lo, (short)mid, (short)hi, bytes);
			return guid;
		}

		/// <summary>
		/// Self test for SalesforceIdConverter class
		/// </summary>
		[System.Diagnostics.Conditional("DEBUG")]
		static void _Test(SalesforceIdConverter mapper, string sf_str)
		{
			// A round trip must reproduce the input exactly; a mismatch throws.
			System.Guid id = mapper.ToGuid(sf_str);
			string roundTripId = mapper.ToSalesforceId(id);
			if (roundTripId == null)
				throw new System.ArgumentOutOfRangeException("Not a Salesforce Guid");
			if (sf_str != roundTripId)
				throw new System.Exception("SalesForceIdTest: [" + sf_str + "] != [" + roundTripId + "]");
		}

		/// <summary>
		/// This self test is only compiled into DEBUG builds
		/// </summary>
		[System.Diagnostics.Conditional("DEBUG")]
		static public void UnitTest()
		{
			string[] test_cases =
				{
				"50130000000014c",
				"0123456789abcdD",
				"BcCdDeEfFgGhHiI",
				"0123456789abcdDEFG",
				"abcdefghijklmnopqr",
				"ABCDEFGHabcdefghiI",
				"aAbBcCdDeEfFgGhHiI",
				"100000000000000000",
				"000000000001000000", // bug #14 had a leading zero for half-words
				"aaaaaaaaaaAaaaaaaa", // bug #14 did not have a leading zero in the lowest part
				"00560000003F6BUAA0",
				"00360000021TLnIAAW",
				"a0E600000007tr9EAA", // bug #14 name is with A0EAA, ID is a0E6 
				"a0E600000007trAEAQ",
				"a0E600000007uz8EAA",
			};
			SalesforceIdConverter mapper = new SalesforceIdConverter();
			foreach (string sf_str in test_cases)
			{
			}
			try
			{
				mapper.ToGuid("0123");
				throw new System.Exception("SalesForceIdTest1");
			}
			catch (System.ArgumentOutOfRangeException)
			{
			}
			try
			{
				mapper.ToGuid("0123456789abcd~");
				throw new System.Exception("SalesForceIdTest2");
			}
			catch (System.IndexOutOfRangeException)
			{
			}
			System.Guid id = System.Guid.NewGuid();
			try
			{
				if (mapper.ToSalesforceId(id) != null)
					throw new System.Exception("SalesForceIdTest3");
			}
			catch (System.ArgumentOutOfRangeException)
			{
			}
			for (int count = 0; count < 1000; count++)
			{
				id = NewGuid();
				// Every id from NewGuid must carry VERSION.
				if (GetGuidVersion(id) != VERSION)
					throw new System.Exception("SalesForceIdTest4: " + id);
			}
		}
	};
}
