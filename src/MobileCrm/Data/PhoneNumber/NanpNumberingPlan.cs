/*
 * Parses North American phone strings into full, national and local integers, and sends any other
 * shape to the generic NumberingPlan parser. Letters become keypad digits. A leading 1 or +1 is
 * read as the country code, and a leading 0 as an international access code. Text from a lowercase
 * 'x' on is dropped as an extension. Only 10-digit and 7-digit results are handled here.
 */
using System;
using System.Collections.Generic;

namespace MobileCrm.Data.PhoneNumber
{
	class NanpNumberingPlan : NumberingPlan
	{
		protected const string NANPIntenationalAccessCode = "011";
        /// <summary>
        /// Keypad digit for each letter a to z, indexed by ch - 'a'; for example 's' is index 18
        /// and gives '7'.
        /// </summary>
        const string LetterToDigitPattern = "22233344455566677778889999";

		internal NanpNumberingPlan()
			: base(new MobileCountryDetails(MCC.International, string.Empty, CountryCode.NorthAmerica, 0, NANPIntenationalAccessCode))
		{
		}

		internal NanpNumberingPlan(MobileCountryDetails countryDetails)
			: base(countryDetails)
		{
		}

        /// <summary>
        /// Skips separators and returns the position of the first digit, '+' or letter, or
        /// arr.Length if there is none. A letter found there is rewritten in place as its keypad
        /// digit.
        /// </summary>
        static int TrimStart(char[] arr, int index)
		{
            int len = arr.Length;
			while (index < len)
			{
				char ch = arr[index];
				if (((ch >= '0') && (ch <= '9')) || (ch == '+'))
					break;
				else
					if ((ch >= 'a') && (ch <= 'z'))
					{
						arr[index] = ch = LetterToDigitPattern[ch - 'a'];
						break;
					}
					else
						if ((ch >= 'A') && (ch <= 'Z'))
						{
							arr[index] = ch = LetterToDigitPattern[ch - 'A'];
							break;
						}
				index++;
			}
			return index;
		}

		/// <summary>
		/// Collects digits from index to the end, turning letters into keypad digits and dropping
		/// everything else, '+' included.
		/// </summary>
		static char[] GetAllNumbers(char[] arr, int index)
		{
            List<char> chars = new List<char>();

            int len = arr.Length;
			while (index < len)
			{
				char ch = arr[index];
				if ((ch >= '0') && (ch <= '9'))
					chars.Add(ch);
                else if ((ch >= 'a') && (ch <= 'z'))
                    chars.Add(LetterToDigitPattern[ch - 'a']);
                else if ((ch >= 'A') && (ch <= 'Z'))
                    chars.Add(LetterToDigitPattern[ch - 'A']);
                
                index++;
			}

            return chars.ToArray();
		}

		public override void ParseNumber(string number, out long fullNumber, out long nationalNumber, out long localNumber)
		{
			// Starts at the country code 1 so that digits appended below follow it; with no 1 or
			// +1 prefix it is reset to 0 further down.
			fullNumber = 1;
			nationalNumber = localNumber = 0;

			char[] arr = number.ToCharArray();
			int index = TrimStart(arr, 0);
			if (index >= arr.Length)
			{
				base.ParseNumber(number, out fullNumber, out nationalNumber, out localNumber);
				return;
			}
			if (arr[index] == '0')
			{
				// Strips 011, 00 or a single 0 and passes the rest to the generic parser as a
				// +-prefixed number; this reads the original string, not the converted array.
				int pln = (index + 3 <= number.Length && number.Substring(index, 3) == NANPIntenationalAccessCode) ? 3 :
					 (index + 2 <= number.Length && number.Substring(index, 2) == IntenationalAccessCode) ? 2 : 1;
				base.ParseNumber("+" + number.Substring(index + pln), out fullNumber, out nationalNumber, out localNumber);
				return;
			}

			if (arr[index] == '1')
				index = TrimStart(arr, index + 1);
			else if (arr[index] == '+')
			{
				index = TrimStart(arr, index + 1);
				if ((index < arr.Length) && (arr[index] == '1'))
					index = TrimStart(arr, index + 1);
				else
				{
					base.ParseNumber(number, out fullNumber, out nationalNumber, out localNumber);
					return;
				}
			}
			else
				fullNumber = 0;

			// A '(' anywhere from the prefix on sends the whole string to the generic parser.
			if (Array.IndexOf(arr, '(', index) > 0)
			{
				base.ParseNumber(number, out fullNumber, out nationalNumber, out localNumber);
				return;
			}

			int extensionIndex = Array.IndexOf(arr, 'x', index);
			if (extensionIndex > 0)
			{
				char[] arr2 = new char[extensionIndex];
				Array.Copy(arr, arr2, extensionIndex);
				arr = arr2;
			}
			char[] chars = GetAllNumbers(arr, index);
			int count = chars.Length;
			index = 0;
			// E.g. 1-425-555-0100 gives chars 4255550100, so full becomes 14255550100, national
			// 4255550100 and local only the last seven, 5550100. Ten digits starting with 0 or 1
			// go to the generic parser.
			if (count == 10)
			{
				if (chars[0] < '2')
				{
					base.ParseNumber(number, out fullNumber, out nationalNumber, out localNumber);
					return;
				}
				while (index < 3)
				{
					long valueFull = chars[index] - '0';
					fullNumber = fullNumber * 10 + valueFull;
					nationalNumber = nationalNumber * 10 + valueFull;
					index++;
				}
			}
			else if (chars.Length != 7)
			{
				base.ParseNumber(number, out fullNumber, out nationalNumber, out localNumber);
				return;
			}

			while (index < count)
			{
				long value = chars[index] - '0';
				fullNumber = fullNumber * 10 + value;
				nationalNumber = nationalNumber * 10 + value;
				localNumber = localNumber * 10 + value;
				index++;
			}
		}
	}
}
