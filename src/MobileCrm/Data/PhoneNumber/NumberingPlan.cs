/*
 * Turns phone strings into three integers (full with country code, national, and local) and
 * compares PhoneNumber values by them. Default picks its parser lazily from the mobile country
 * code set by Initialize or by InitializeNumberingPlan: the NANP subclass for North America, the
 * generic plan otherwise. PhoneNumber parses its string on first hash or equality use and caches
 * the results.
 */
using System;
using System.Text;

namespace MobileCrm.Data.PhoneNumber
{
    class NumberingPlan
	{
		static MCC _MCC = MCC.International;

		static public void Initialize(MCC mcc)
		{
			_MCC = mcc;
		}

		/// <summary>
		/// Cached on first read and not cleared by Initialize, so Initialize must run before
		/// Default is first used.
		/// </summary>
		static NumberingPlan _Default = null;
		static public NumberingPlan Default
		{
			get
			{
				if (_Default == null)
					_Default = _MCC == MCC.International ? Invariant : Create(_MCC);
				return _Default;
			}
			set { _Default = value; }
		}

		static NumberingPlan _Invariant = null;
		static public NumberingPlan Invariant
		{
			get
			{
				if (_Invariant == null)
					_Invariant = new NumberingPlan(new MobileCountryDetails(MCC.International, string.Empty, CountryCode.Unknown, 0, string.Empty));
				return _Invariant;
			}
		}

		static NumberingPlan _NorthAmerican = null;
		static public NumberingPlan NorthAmerican
		{
			get
			{
				if (_NorthAmerican == null)
					_NorthAmerican = new NanpNumberingPlan();
				return _NorthAmerican;
			}
		}

		private MobileCountryDetails _Details;

		internal NumberingPlan(MobileCountryDetails details)
		{
			_Details = details;
		}

		static public NumberingPlan Create(MCC mcc)
		{
			MobileCountryDetails details = new MobileCountryDetails(mcc);

			switch (details.CountryCode)
			{
				case CountryCode.NorthAmerica:
					return new NanpNumberingPlan(details);
				default:
                    return new NumberingPlan(details);
			}
		}

		/// <summary>
		/// Keeps only digits and '+', so letters and separators are lost here, unlike in the NANP
		/// parser.
		/// </summary>
		static string GetNumbers(string number)
		{
			int length = number.Length;
			StringBuilder sb = new StringBuilder(length);
			for (int i = 0; i < length; i++)
			{
				char ch = number[i];
				if (((ch >= '0') && (ch <= '9')) || (ch == '+'))
					sb.Append(ch);
			}
			return sb.ToString();
		}

		protected const string IntenationalAccessCode = "00";

        // gets the length of the international prefix 'cc' in 0cc 00cc or +cc
		static int GetIntPrefLen(string n, int pos)
		{
			// Returns 1, 2 or 3 from the first two digits, or 0 when pos is past the end or
			// n[pos] is '0' or not a digit.
			if (pos >= n.Length)
				return 0;
			char nc0 = n[pos];
			char nc1 = (pos + 1 < n.Length) ? n[pos + 1] : '\0';
			// E.g. "44..." returns 2 and "353..." returns 3, because '3' followed by '5' takes the
			// three-digit branch.
			switch (nc0)
			{
				case '1':
				case '7':
					return 1;
				case '2':
					if (nc1 == '0')
						return 2;
					else
						return 3;
				case '3':
					if ((nc1 == '5') || (nc1 == '8'))
						return 3;
					else
						return 2;
				case '4':
					if (nc1 == '2')
						return 3;
					else
						return 2;
				case '5':
					if ((nc1 == '0') || (nc1 == '9'))
						return 3;
					else
						return 2;
				case '6':
					if ((nc1 == '7') || (nc1 == '8') || (nc1 == '9'))
						return 3;
					else
						return 2;
				case '8':
					if ((nc1 == '0') || (nc1 == '5') || (nc1 == '7') || (nc1 == '8'))
						return 3;
					else
						return 2;
				case '9':
					if ((nc1 == '6') || (nc1 == '7') || (nc1 == '9'))
						return 3;
					else
						return 2;
			}
			return 0;
		}

		virtual public void ParseNumber(string number, out long fullNumber, out long nationalNumber, out long localNumber)
		{
			fullNumber = nationalNumber = localNumber = 0;
			string digits = GetNumbers(number);
			int len = digits.Length;
			if (len == 0)
				return;

            // the starting position after the international access code
			int pos = ((digits[0] == '+') ? 1 : ((!string.IsNullOrEmpty(_Details.IntAccessCode) && digits.StartsWith(_Details.IntAccessCode)) ?
				_Details.IntAccessCode.Length : (digits.StartsWith(IntenationalAccessCode) ?
				IntenationalAccessCode.Length : 0)));

			int prefLen;
			if (pos > 0)
			{
				prefLen = GetIntPrefLen(digits, pos);
				// A 00 or access-code prefix followed by '0' or a non-digit counts as no prefix,
				// and parsing restarts at the first digit. Otherwise the country-code digits go
				// into fullNumber only.
				if ((prefLen == 0) && (digits[0] != '+'))
					pos = 0;
				else
					while ((prefLen > 0) && (pos < len))
					{
						fullNumber = fullNumber * 10 + (digits[pos++] - '0');
						prefLen--;
					}
			}
			// Drops one trunk 0. E.g. "+44 020 1234" gives country code 44, then skips the 0,
			// ending with full 44201234 and national 201234.
			if ((pos < len) && (digits[pos] == '0'))
				pos++;
			while (pos < len)
			{
				int code = digits[pos] - '0';
				fullNumber = fullNumber * 10 + code;
				nationalNumber = nationalNumber * 10 + code;
				pos++;
			}
			// This plan keeps no separate local part, so PhoneNumber treats every number it parses
			// as local.
			localNumber = nationalNumber;
		}
	}

	public class PhoneNumber : IEquatable<PhoneNumber>, IEquatable<string>, ICloneable
	{
		string _Number;
		/// <summary>
		/// All three are -1 until the first hash or equality call parses _Number through
		/// NumberingPlan.Default.
		/// </summary>
		long _FullNumber;
		long _NationalNumber;
		long _LocalNumber;

		public PhoneNumber(string number)
		{
			_Number = number;
			_FullNumber = _NationalNumber = _LocalNumber = -1;
		}

		public PhoneNumber(PhoneNumber number)
		{
			_Number = number._Number;
			_FullNumber = number._FullNumber;
			_NationalNumber = number._NationalNumber;
			_LocalNumber = number._LocalNumber;
		}

		/// <summary>
		/// Takes the first three IMSI characters as the mobile country code. If conversion fails,
		/// the error is ignored and the current code stays.
		/// </summary>
		static public void InitializeNumberingPlan(string imsi)
		{
			if ((imsi != null) && (imsi.Length >= 3))
				try
				{
					NumberingPlan.Initialize((MCC)Convert.ToInt32(imsi.Substring(0, 3)));
				}
				catch
				{
				}
		}

		bool Parsed
		{
			get { return _FullNumber != -1; }
		}

		int FullHash
		{
			get
			{
				if (Parsed == false)
					NumberingPlan.Default.ParseNumber(_Number, out _FullNumber, out _NationalNumber, out _LocalNumber);
				return _FullNumber.GetHashCode();
			}
		}

		int LocalHash
		{
			get
			{
				if (Parsed == false)
					NumberingPlan.Default.ParseNumber(_Number, out _FullNumber, out _NationalNumber, out _LocalNumber);
				return _NationalNumber.GetHashCode();
			}
		}

		bool IsLocal
		{
			get
			{
				if (Parsed == false)
					NumberingPlan.Default.ParseNumber(_Number, out _FullNumber, out _NationalNumber, out _LocalNumber);
				// True for 7-digit NANP numbers and for every generic-plan result, since that plan
				// sets local equal to national.
				return _NationalNumber == _LocalNumber;
			}
		}

		bool IsNational
		{
			// True for a 10-digit NANP number written without 1 or +1, where full equals national.
			get { return !IsLocal && (_NationalNumber == _FullNumber); }
		}

		bool IsInternational
		{
			get { return !IsNational; }
		}

		/// <summary>
		/// Needs equal national-number hashes, which also parses both sides. It then accepts equal
		/// full numbers, equal local numbers if either side is local, or equal national numbers if
		/// either side is national. Otherwise it falls back to reference equality. E.g.
		/// 425-555-0100 and 1-425-555-0100 differ in full number, but the first is national and
		/// both nationals are 4255550100, so they match.
		/// </summary>
		public bool Equals(PhoneNumber other)
		{
			if (LocalHash != other.LocalHash)
				return false;
			if (_FullNumber == other._FullNumber)
				return true;
			if (IsLocal || other.IsLocal)
				if (_LocalNumber == other._LocalNumber)
					return true;
			if (IsNational || other.IsNational)
				if (_NationalNumber == other._NationalNumber)
					return true;
			return base.Equals(other);
		}

		public bool Equals(string phoneNumber)
		{
			return Equals(new PhoneNumber(phoneNumber));
		}

		public override bool Equals(object obj)
		{
			if (obj is PhoneNumber)
				return Equals(obj as PhoneNumber);
			if (obj is string)
				return Equals(obj as string);
			return base.Equals(obj);
		}

		/// <summary>
		/// Hashing the national number agrees with Equals, which rejects any pair whose national
		/// hashes differ.
		/// </summary>
		public override int GetHashCode()
		{
			return LocalHash;
		}

		#region ICloneable Members

		object ICloneable.Clone()
		{
			return new PhoneNumber(this);
		}

		public PhoneNumber Clone()
		{
			return new PhoneNumber(this);
		}

		#endregion
	}
}
