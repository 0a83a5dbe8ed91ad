/*
 * Holds the dialing details for one mobile country: a display name, a country calling code, an
 * optional area code and the prefix dialed to call abroad. The MCC-only constructor takes these
 * values from a fixed switch over the MCC value and passes them through the private SetDetails
 * helpers. Those helpers fill in a default international prefix whenever a case passes an empty
 * string. The five-argument constructor instead stores exactly what it is given. All properties
 * have private setters, so an instance does not change after construction, and AllowsLeadingZero
 * is computed from CountryCode on each read.
 */
using System;

namespace MobileCrm.Data.PhoneNumber
{
	/// <summary>
	/// Several MCC values can produce instances with the same Country, CountryCode, AreaCode and
	/// IntAccessCode, for example the India, Japan, UK, United Arab Emirates and USA variants. Only
	/// MCC tells those instances apart.
	/// </summary>
	class MobileCountryDetails
	{
		/// <summary>
		/// Both constructors set this. SetDetails never writes it, so in the MCC-only constructor
		/// it is the one property assigned outside the switch.
		/// </summary>
		public MCC MCC { get; private set; }
		/// <summary>
		/// Display name taken from the switch. It stays null for an MCC value that has no case.
		/// Several MCC values share one name, so it cannot serve as a unique key.
		/// </summary>
		public string Country { get; private set; }
		/// <summary>
		/// NorthAmerica is shared by the United States, Canada and every territory given an area
		/// code in the switch. CIS is shared by Kazakhstan and the Russian Federation. For an MCC
		/// value with no case, this keeps the enum's default value.
		/// </summary>
		public CountryCode CountryCode { get; private set; }
		/// <summary>
		/// Non-zero only for NorthAmerica entries created through the four-argument SetDetails,
		/// such as 684 for American Samoa or 264 for Anguilla. Entries built with the
		/// three-argument overload, including Canada and every USA value, get 0, so 0 here means no
		/// area code was given.
		/// </summary>
		public int AreaCode { get; private set; }
		/// <summary>
		/// Indication for calling outside the country (replaces the 0 for area code)
		/// </summary>
		public string IntAccessCode { get; private set; }
		/// <summary>
		/// True for every CountryCode except NorthAmerica. For example, Germany yields true and
		/// Jamaica yields false. Because the getter reads CountryCode on each call, the value needs
		/// no storage and cannot drift from CountryCode.
		/// </summary>
		public bool AllowsLeadingZero
		{
			get
			{
				return this.CountryCode != CountryCode.NorthAmerica;
			}
		}

		/// <summary>
		/// Fills every property except MCC. Only the exact empty string triggers a default prefix,
		/// chosen from countryCode. Any other value is stored unchanged, even when it equals the
		/// default. A null argument does not compare equal to String.Empty and would be stored as
		/// null, but no case in the switch passes null.
		/// </summary>
		private void SetDetails(string country, string intAccessCode, CountryCode countryCode, int areaCode)
		{
			this.Country = country;
			this.CountryCode = countryCode;
			this.AreaCode = areaCode;
			// The string == operator is an ordinal comparison, so an argument of whitespace such
			// as " " is not treated as empty and would be kept as the prefix.
			if (intAccessCode == String.Empty)
			{
				// Example: Canada passes String.Empty with NorthAmerica and gets "011". Germany
				// passes String.Empty with CountryCode.Germany and gets "00".
				this.IntAccessCode = (countryCode == CountryCode.NorthAmerica ? "011" : "00");
			}
			else
				this.IntAccessCode = intAccessCode;
		}

		/// <summary>
		/// Used by every case that has no area code. Passing 0 leaves AreaCode at the same value an
		/// unset int would have, so these entries and unmatched MCC values both read 0.
		/// </summary>
		private void SetDetails(string country, string intAccessCode, CountryCode countryCode)
		{
			SetDetails(country, intAccessCode, countryCode, 0);
		}

		/// <summary>
		/// Assigns every property directly without calling SetDetails, so no default prefix is
		/// filled in: an empty intAccessCode stays empty and a null one stays null. The parameter
		/// order also differs from SetDetails, with mcc first and areaCode before intAccessCode.
		/// </summary>
		public MobileCountryDetails(MCC mcc, string country, CountryCode countryCode, int areaCode, string intAccessCode)
		{
			MCC = mcc;
			Country = country;
			CountryCode = countryCode;
			AreaCode = areaCode;
			IntAccessCode = intAccessCode;
		}

		public MobileCountryDetails(MCC mcc)
		{
			// Set before the switch because SetDetails leaves MCC alone. As a result, MCC stays
			// populated even when no case matches.
			MCC = mcc;
			// The switch has no default branch. An MCC value without a case throws nothing and
			// leaves Country and IntAccessCode null, AreaCode 0 and CountryCode at its enum
			// default, so AllowsLeadingZero then depends on that default.
			switch (mcc)
			{
				case MCC.Afghanistan:
					// Each case calls exactly one SetDetails overload: the three-argument form
					// when there is no area code, or the four-argument form for NorthAmerica
					// territories. Every four-argument call in this switch uses
					// CountryCode.NorthAmerica.
					SetDetails("Afganistan", String.Empty, CountryCode.Afghanistan);
					break;
				case MCC.Albania:
					SetDetails("Albania", String.Empty, CountryCode.Albania);
					break;
				case MCC.Algeria:
					SetDetails("Algeria", String.Empty, CountryCode.Algeria);
					break;
				// Traced through SetDetails: the empty prefix with NorthAmerica gives
				// IntAccessCode "011", AreaCode becomes 684, and AllowsLeadingZero reads false.
				case MCC.AmericanSamoa_US:
					SetDetails("American Samoa", String.Empty, CountryCode.NorthAmerica, 684);
					break;
				case MCC.Andorra:
					SetDetails("Andorra", String.Empty, CountryCode.Andorra);
					break;
				case MCC.Angola:
					SetDetails("Angola", String.Empty, CountryCode.Angola);
					break;
				case MCC.Anguilla:
					SetDetails("Anguilla", String.Empty, CountryCode.NorthAmerica, 264);
					break;
				case MCC.AntiguaAndBarbuda:
					SetDetails("Antigua and Barbuda", String.Empty, CountryCode.NorthAmerica, 268);
					break;
				case MCC.Argentina:
					SetDetails("Argentina", String.Empty, CountryCode.Argentina);
					break;
				case MCC.Armenia:
					SetDetails("Armenia", String.Empty, CountryCode.Armenia);
					break;
				case MCC.Aruba_Netherlands:
					SetDetails("Aruba", String.Empty, CountryCode.Aruba_Netherlands);
					break;
				// "0011" is non-empty, so SetDetails stores it unchanged and the "00" default for
				// non-NorthAmerica entries never applies.
				case MCC.Australia:
					SetDetails("Australia", "0011", CountryCode.Australia);
					break;
				case MCC.Austria:
					SetDetails("Austria", String.Empty, CountryCode.Austria);
					break;
				case MCC.AzerbaijaniRepublic:
					SetDetails("Azerbaijan", String.Empty, CountryCode.AzerbaijaniRepublic);
					break;
				// Passing "011" explicitly stores the same value that String.Empty would produce
				// for a NorthAmerica entry. Swapping the two forms here or for Barbados would not
				// change IntAccessCode.
				case MCC.Bahamas:
					SetDetails("Bahamas", "011", CountryCode.NorthAmerica, 242);
					break;
				case MCC.Bahrain:
					SetDetails("Bahrain", String.Empty, CountryCode.Bahrain);
					break;
				case MCC.Bangladesh:
					SetDetails("Bangladesh", String.Empty, CountryCode.Bangladesh);
					break;
				case MCC.Barbados:
					SetDetails("Barbados", "011", CountryCode.NorthAmerica, 246);
					break;
				case MCC.Belarus:
					SetDetails("Belarus", String.Empty, CountryCode.Belarus);
					break;
				case MCC.Belgium:
					SetDetails("Belgium", String.Empty, CountryCode.Belgium);
					break;
				case MCC.Belize:
					SetDetails("Belize", String.Empty, CountryCode.Belize);
					break;
				case MCC.Benin:
					SetDetails("Benin", String.Empty, CountryCode.Benin);
					break;
				case MCC.Bermuda_UK:
					SetDetails("Bermuda", String.Empty, CountryCode.NorthAmerica, 441);
					break;
				case MCC.Bhutan:
					SetDetails("Bhutan", String.Empty, CountryCode.Bhutan);
					break;
				case MCC.Bolivia:
					SetDetails("Bolivia", String.Empty, CountryCode.Bolivia);
					break;
				// SetDetails does not check a prefix's length or content. The table holds
				// one-digit ("0"), two-digit ("99"), three-digit ("001") and four-digit ("0011")
				// prefixes, and all of them are stored as passed.
				case MCC.BosniaAndHerzegovina:
					SetDetails("Bosnia and Herzegovina", "99", CountryCode.BosniaAndHerzegovina);
					break;
				case MCC.Botswana:
					SetDetails("Botswana", String.Empty, CountryCode.Botswana);
					break;
				case MCC.Brazil:
					SetDetails("Brazil", String.Empty, CountryCode.Brazil);
					break;
				case MCC.BritishVirginIslands:
					SetDetails("British Virgin Islands", String.Empty, CountryCode.NorthAmerica, 284);
					break;
				case MCC.BruneiDarussalam:
					SetDetails("Brunei Darussalam", String.Empty, CountryCode.BruneiDarussalam);
					break;
				case MCC.Bulgaria:
					SetDetails("Bulgaria", String.Empty, CountryCode.Bulgaria);
					break;
				case MCC.BurkinaFaso:
					SetDetails("Burkina Faso", String.Empty, CountryCode.BurkinaFaso);
					break;
				case MCC.Burundi:
					SetDetails("Burundi", String.Empty, CountryCode.Burundi);
					break;
				case MCC.Cambodia:
					SetDetails("Cambodia", String.Empty, CountryCode.Cambodia);
					break;
				case MCC.Cameroon:
					SetDetails("Cameroon", String.Empty, CountryCode.Cameroon);
					break;
				// Canada uses NorthAmerica without an area code, so its AreaCode, CountryCode and
				// IntAccessCode match the USA entries, and only Country and MCC differ.
				case MCC.Canada:
					SetDetails("Canada", String.Empty, CountryCode.NorthAmerica);
					break;
				case MCC.CapeVerde:
					SetDetails("Cape Verde", String.Empty, CountryCode.CapeVerde);
					break;
				case MCC.CaymanIslands:
					SetDetails("Cayman Islands", String.Empty, CountryCode.NorthAmerica, 345);
					break;
				case MCC.CentralAfricanRepublic:
					SetDetails("Central African Republic", String.Empty, CountryCode.CentralAfricanRepublic);
					break;
				case MCC.Chad:
					SetDetails("Chad", String.Empty, CountryCode.Chad);
					break;
				case MCC.Chile:
					SetDetails("Chile", String.Empty, CountryCode.Chile);
					break;
				case MCC.China:
					SetDetails("China", String.Empty, CountryCode.China);
					break;
				// This second MCC value shares CountryCode.China, but its Country string differs
				// from the China entry. Grouping by CountryCode merges the two entries, while
				// grouping by Country keeps them apart.
				case MCC.China2:
					SetDetails("China2", String.Empty, CountryCode.China);
					break;
				case MCC.Colombia:
					SetDetails("Colombia", "90", CountryCode.Colombia);
					break;
				case MCC.Comoros:
					SetDetails("Comoros and Mayotte", String.Empty, CountryCode.Comoros);
					break;
				case MCC.RepublicOfTheCongo:
					SetDetails("Republic of Congo", String.Empty, CountryCode.RepublicOfTheCongo);
					break;
				case MCC.CookIslands_NZ:
					SetDetails("Cook Islands", String.Empty, CountryCode.CookIslands_NZ);
					break;
				case MCC.CostaRica:
					SetDetails("Costa Rica", String.Empty, CountryCode.CostaRica);
					break;
				case MCC.CoteDIvoire:
					SetDetails("Cote dIvoire", String.Empty, CountryCode.CoteDIvoire);
					break;
				case MCC.Croatia:
					SetDetails("Croatia", "99", CountryCode.Croatia);
					break;
				case MCC.Cuba:
					SetDetails("Cuba", String.Empty, CountryCode.Cuba);
					break;
				case MCC.Cyprus:
					SetDetails("Cyprus", String.Empty, CountryCode.Cyprus);
					break;
				case MCC.CzechRepublic:
					SetDetails("Czech Rep.", String.Empty, CountryCode.CzechRepublic);
					break;
				case MCC.DemocraticRepublicOfTheCongo:
					SetDetails("Democratic Republic of the Congo", String.Empty, CountryCode.DemocraticRepublicOfTheCongo);
					break;
				case MCC.Denmark:
					SetDetails("Denmark", String.Empty, CountryCode.Denmark);
					break;
				case MCC.Djibouti:
					SetDetails("Djibouti", String.Empty, CountryCode.Djibouti);
					break;
				case MCC.Dominica:
					SetDetails("Dominica", String.Empty, CountryCode.NorthAmerica, 767);
					break;
				case MCC.DominicanRepublic:
					SetDetails("Dominican Republic", String.Empty, CountryCode.NorthAmerica, 809);
					break;
				case MCC.EastTimor:
					SetDetails("East Timor", String.Empty, CountryCode.EastTimor);
					break;
				case MCC.Ecuador:
					SetDetails("Ecuador", String.Empty, CountryCode.Ecuador);
					break;
				case MCC.Egypt:
					SetDetails("Egypt", String.Empty, CountryCode.Egypt);
					break;
				// The single-digit "0" counts as non-empty, so it replaces the "00" default
				// instead of triggering it.
				case MCC.ElSalvador:
					SetDetails("El Salvador", "0", CountryCode.ElSalvador);
					break;
				case MCC.EquatorialGuinea:
					SetDetails("Equatorial Guinea", String.Empty, CountryCode.EquatorialGuinea);
					break;
				case MCC.Eritrea:
					SetDetails("Eritrea", String.Empty, CountryCode.Eritrea);
					break;
				case MCC.Estonia:
					SetDetails("Estonia", String.Empty, CountryCode.Estonia);
					break;
				case MCC.Ethiopia:
					SetDetails("Ethiopia", String.Empty, CountryCode.Ethiopia);
					break;
				case MCC.FalklandIslands_Malvinas:
					SetDetails("Falkland Islands", "01", CountryCode.FalklandIslands_Malvinas);
					break;
				case MCC.FaroeIslands_Denmark:
					SetDetails("Faroe Islands", "009", CountryCode.FaroeIslands_Denmark);
					break;
				case MCC.Fiji:
					SetDetails("Fiji", String.Empty, CountryCode.Fiji);
					break;
				case MCC.Finland:
					SetDetails("Finland", String.Empty, CountryCode.Finland);
					break;
				case MCC.France:
					SetDetails("France", String.Empty, CountryCode.France);
					break;
				case MCC.FrenchGuiana:
					SetDetails("French Guiana", String.Empty, CountryCode.FrenchGuiana);
					break;
				case MCC.FrenchPolynesia:
					SetDetails("French Polynesia", String.Empty, CountryCode.FrenchPolynesia);
					break;
				case MCC.GaboneseRepublic:
					SetDetails("Gabon", String.Empty, CountryCode.GaboneseRepublic);
					break;
				case MCC.Gambia:
					SetDetails("Gambia", String.Empty, CountryCode.Gambia);
					break;
				case MCC.Georgia:
					SetDetails("Georgia", String.Empty, CountryCode.Georgia);
					break;
				case MCC.Germany:
					SetDetails("Germany", String.Empty, CountryCode.Germany);
					break;
				case MCC.Ghana:
					SetDetails("Ghana", String.Empty, CountryCode.Ghana);
					break;
				case MCC.Gibraltar:
					SetDetails("Gibraltar", String.Empty, CountryCode.Gibraltar);
					break;
				case MCC.Greece:
					SetDetails("Greece", String.Empty, CountryCode.Greece);
					break;
				case MCC.Greenland:
					SetDetails("Greenland", "009", CountryCode.Greenland);
					break;
				case MCC.Grenada:
					SetDetails("Grenada", String.Empty, CountryCode.NorthAmerica, 473);
					break;
				case MCC.Guam_US:
					SetDetails("Guam (US)", String.Empty, CountryCode.NorthAmerica, 671);
					break;
				case MCC.Guatemala:
					SetDetails("Guatemala", String.Empty, CountryCode.Guatemala);
					break;
				case MCC.Guinea:
					SetDetails("Guinea", String.Empty, CountryCode.Guinea);
					break;
				case MCC.GuineaBissau:
					SetDetails("Guinea-Bissau", String.Empty, CountryCode.GuineaBissau);
					break;
				case MCC.Guyana:
					SetDetails("Guyana", "001", CountryCode.Guyana);
					break;
				case MCC.Haiti:
					SetDetails("Haiti", String.Empty, CountryCode.Haiti);
					break;
				case MCC.Honduras:
					SetDetails("Honduras", String.Empty, CountryCode.Honduras);
					break;
				case MCC.HongKong_PRC:
					SetDetails("Hongkong, China", "001", CountryCode.HongKong_PRC);
					break;
				case MCC.Hungary:
					SetDetails("Hungary", String.Empty, CountryCode.Hungary);
					break;
				case MCC.Iceland:
					SetDetails("Iceland", "90", CountryCode.Iceland);
					break;
				case MCC.India:
					SetDetails("India", String.Empty, CountryCode.India);
					break;
				// India2 and India3 produce the same Country, CountryCode, AreaCode and
				// IntAccessCode as India. Only MCC differs.
				case MCC.India2:
					SetDetails("India", String.Empty, CountryCode.India);
					break;
				case MCC.India3:
					SetDetails("India", String.Empty, CountryCode.India);
					break;
				case MCC.Indonesia:
					SetDetails("Indonesia", String.Empty, CountryCode.Indonesia);
					break;
				case MCC.Iran:
					SetDetails("Iran", String.Empty, CountryCode.Iran);
					break;
				case MCC.Iraq:
					SetDetails("Iraq", String.Empty, CountryCode.Iraq);
					break;
				case MCC.Ireland:
					SetDetails("Ireland", String.Empty, CountryCode.Ireland);
					break;
				case MCC.Israel:
					SetDetails("Israel", String.Empty, CountryCode.Israel);
					break;
				case MCC.Italy:
					SetDetails("Italy", String.Empty, CountryCode.Italy);
					break;
				case MCC.Jamaica:
					SetDetails("Jamaica", String.Empty, CountryCode.NorthAmerica, 876);
					break;
				case MCC.Japan:
					SetDetails("Japan", "001", CountryCode.Japan);
					break;
				// Japan and Japan2 both pass "001" and CountryCode.Japan, so they differ only in
				// MCC.
				case MCC.Japan2:
					SetDetails("Japan", "001", CountryCode.Japan);
					break;
				case MCC.Jordan:
					SetDetails("Jordan", String.Empty, CountryCode.Jordan);
					break;
				// Kazakhstan and the Russian Federation both map to CountryCode.CIS with the
				// default "00" prefix, so CountryCode alone cannot tell these two apart.
				case MCC.Kazakhstan:
					SetDetails("Kazakhstan", String.Empty, CountryCode.CIS);
					break;
				case MCC.Kenya:
					SetDetails("Kenya", String.Empty, CountryCode.Kenya);
					break;
				case MCC.Kiribati:
					SetDetails("Kiribati", String.Empty, CountryCode.Kiribati);
					break;
				case MCC.KoreaNorth:
					SetDetails("Korea (North)", String.Empty, CountryCode.KoreaNorth);
					break;
				case MCC.KoreaSouth:
					SetDetails("Korea (South)", "001", CountryCode.KoreaSouth);
					break;
				case MCC.Kuwait:
					SetDetails("Kuwait", String.Empty, CountryCode.Kuwait);
					break;
				case MCC.KyrgyzRepublic:
					SetDetails("Kyrqyz Republic", String.Empty, CountryCode.KyrgyzRepublic);
					break;
				case MCC.Laos:
					SetDetails("Laos", String.Empty, CountryCode.Laos);
					break;
				case MCC.Latvia:
					SetDetails("Latvia", String.Empty, CountryCode.Latvia);
					break;
				case MCC.Lebanon:
					SetDetails("Lebanon", String.Empty, CountryCode.Lebanon);
					break;
				case MCC.Lesotho:
					SetDetails("Lesotho", String.Empty, CountryCode.Lesotho);
					break;
				case MCC.Liberia:
					SetDetails("Liberia", String.Empty, CountryCode.Liberia);
					break;
				case MCC.Libya:
					SetDetails("Libya", String.Empty, CountryCode.Libya);
					break;
				case MCC.Liechtenstein:
					SetDetails("Liechtenstein", String.Empty, CountryCode.Liechtenstein);
					break;
				case MCC.Lithuania:
					SetDetails("Lithuania", String.Empty, CountryCode.Lithuania);
					break;
				case MCC.Luxembourg:
					SetDetails("Luxembourg", String.Empty, CountryCode.Luxembourg);
					break;
				case MCC.Macau_PRC:
					SetDetails("Macao China", String.Empty, CountryCode.Macau_PRC);
					break;
				case MCC.Macedonia:
					SetDetails("Macedonia", String.Empty, CountryCode.Macedonia);
					break;
				case MCC.Madagascar:
					SetDetails("Madagascar", "16", CountryCode.Madagascar);
					break;
				case MCC.Malawi:
					SetDetails("Malawi", "101", CountryCode.Malawi);
					break;
				case MCC.Malaysia:
					SetDetails("Malaysia", String.Empty, CountryCode.Malaysia);
					break;
				case MCC.Maldives:
					SetDetails("Maldives", String.Empty, CountryCode.Maldives);
					break;
				case MCC.Mali:
					SetDetails("Mali", String.Empty, CountryCode.Mali);
					break;
				case MCC.Malta:
					SetDetails("Malta", String.Empty, CountryCode.Malta);
					break;
				case MCC.MarshallIslands:
					SetDetails("Marshall Islands", String.Empty, CountryCode.MarshallIslands);
					break;
				case MCC.Martinique_Guadeloupe:
					SetDetails("Martinique & Guadeloupe", String.Empty, CountryCode.Martinique_Guadeloupe);
					break;
				case MCC.Mauritania:
					SetDetails("Mauritania", String.Empty, CountryCode.Mauritania);
					break;
				case MCC.Mauritius:
					SetDetails("Mauritius", String.Empty, CountryCode.Mauritius);
					break;
				case MCC.Mexico:
					SetDetails("Mexico", "98", CountryCode.Mexico);
					break;
				case MCC.Micronesia:
					SetDetails("Micronesia", String.Empty, CountryCode.Micronesia);
					break;
				case MCC.Moldova:
					SetDetails("Moldova", String.Empty, CountryCode.Moldova);
					break;
				case MCC.Monaco:
					SetDetails("Monaco", String.Empty, CountryCode.Monaco);
					break;
				case MCC.Mongolia:
					SetDetails("Mongolia", String.Empty, CountryCode.Mongolia);
					break;
				case MCC.Montenegro:
					SetDetails("Montenegro", String.Empty, CountryCode.Montenegro);
					break;
				case MCC.Montserrat_UK:
					SetDetails("Montserrat", String.Empty, CountryCode.NorthAmerica, 664);
					break;
				case MCC.Morocco:
					SetDetails("Morocco", String.Empty, CountryCode.Morocco);
					break;
				case MCC.Mozambique:
					SetDetails("Mozambique", String.Empty, CountryCode.Mozambique);
					break;
				case MCC.Myanmar:
					SetDetails("Myanmar", String.Empty, CountryCode.Myanmar);
					break;
				case MCC.Namibia:
					SetDetails("Namibia", String.Empty, CountryCode.Namibia);
					break;
				case MCC.Nauru:
					SetDetails("Nauru", String.Empty, CountryCode.Nauru);
					break;
				case MCC.Nepal:
					SetDetails("Nepal", String.Empty, CountryCode.Nepal);
					break;
				case MCC.Netherlands:
					SetDetails("Netherlands", String.Empty, CountryCode.Netherlands);
					break;
				case MCC.NetherlandsAntilles:
					SetDetails("Netherlands Antilles", String.Empty, CountryCode.NetherlandsAntilles);
					break;
				case MCC.NewCaledonia_FR:
					SetDetails("New Caledonia", String.Empty, CountryCode.NewCaledonia_FR);
					break;
				case MCC.NewZealand:
					SetDetails("New Zealand", String.Empty, CountryCode.NewZealand);
					break;
				case MCC.Nicaragua:
					SetDetails("Nicaragua", String.Empty, CountryCode.Nicaragua);
					break;
				case MCC.Niger:
					SetDetails("Niger", String.Empty, CountryCode.Niger);
					break;
				case MCC.Nigeria:
					SetDetails("Nigeria", String.Empty, CountryCode.Nigeria);
					break;
				case MCC.NorthernMarianaIslands_US:
					SetDetails("Northern Mariana Islands (US)", String.Empty, CountryCode.NorthAmerica, 670);
					break;
				case MCC.Norway:
					SetDetails("Norway", "095", CountryCode.Norway);
					break;
				case MCC.Oman:
					SetDetails("Oman", String.Empty, CountryCode.Oman);
					break;
				case MCC.Pakistan:
					SetDetails("Pakistan", String.Empty, CountryCode.Pakistan);
					break;
				case MCC.Palau:
					SetDetails("Palau", String.Empty, CountryCode.Palau);
					break;
				case MCC.Palestine:
					SetDetails("Palestine", String.Empty, CountryCode.Palestine);
					break;
				case MCC.Panama:
					SetDetails("Panama", String.Empty, CountryCode.Panama);
					break;
				case MCC.PapuaNewGuinea:
					SetDetails("Papua New Guinea", "31", CountryCode.PapuaNewGuinea);
					break;
				case MCC.Paraguay:
					SetDetails("Paraguay", String.Empty, CountryCode.Paraguay);
					break;
				case MCC.Peru:
					SetDetails("Peru", String.Empty, CountryCode.Peru);
					break;
				case MCC.Philippines:
					SetDetails("Philippines", String.Empty, CountryCode.Philippines);
					break;
				case MCC.Poland:
					SetDetails("Poland", String.Empty, CountryCode.Poland);
					break;
				case MCC.Portugal:
					SetDetails("Portugal", String.Empty, CountryCode.Portugal);
					break;
				case MCC.PuertoRico_US:
					SetDetails("Puerto Rico (US)", String.Empty, CountryCode.NorthAmerica, 787);
					break;
				case MCC.Qatar:
					SetDetails("Qatar", String.Empty, CountryCode.Qatar);
					break;
				case MCC.Reunion_FR:
					SetDetails("Reunion", String.Empty, CountryCode.Reunion_FR);
					break;
				case MCC.Romania:
					SetDetails("Romania", String.Empty, CountryCode.Romania);
					break;
				case MCC.RussianFederation:
					SetDetails("Russian Federation", String.Empty, CountryCode.CIS);
					break;
				case MCC.RwandeseRepublic:
					SetDetails("Rwanda", String.Empty, CountryCode.RwandeseRepublic);
					break;
				case MCC.SaintKittsAndNevis:
					// The explicit "011" gives the same value that NorthAmerica entries get by
					// default.
					SetDetails("Saint Kitts and Nevis", "011", CountryCode.NorthAmerica, 869);
					break;
				case MCC.SaintLucia:
					SetDetails("Saint Lucia", String.Empty, CountryCode.NorthAmerica, 758);
					break;
				case MCC.SaintPierreAndMiquelon_FR:
					SetDetails("Saint Pierre and Miquelon", String.Empty, CountryCode.SaintPierreAndMiquelon_FR);
					break;
				case MCC.SaintVincentAndTheGrenadines:
					SetDetails("Saint Vincent and the Grenadines", String.Empty, CountryCode.NorthAmerica, 784);
					break;
				case MCC.Samoa:
					SetDetails("Samoa", String.Empty, CountryCode.Samoa);
					break;
				case MCC.SanMarino:
					SetDetails("San Marino", String.Empty, CountryCode.SanMarino);
					break;
				case MCC.SaoTomeAndPrincipe:
					SetDetails("Sao Tome and Principe", String.Empty, CountryCode.SaoTomeAndPrincipe);
					break;
				case MCC.SaudiArabia:
					SetDetails("Saudi Arabia", String.Empty, CountryCode.SaudiArabia);
					break;
				case MCC.Senegal:
					SetDetails("Senegal", String.Empty, CountryCode.Senegal);
					break;
				case MCC.Serbia:
					SetDetails("Serbia & Montenegro", String.Empty, CountryCode.Serbia);
					break;
				case MCC.Seychelles:
					SetDetails("Seychelles", String.Empty, CountryCode.Seychelles);
					break;
				case MCC.SierraLeone:
					SetDetails("Sierra Leone", String.Empty, CountryCode.SierraLeone);
					break;
				case MCC.Singapore:
					SetDetails("Singapore", "005", CountryCode.Singapore);
					break;
				case MCC.Slovakia:
					SetDetails("Slovakia", String.Empty, CountryCode.Slovakia);
					break;
				case MCC.Slovenia:
					SetDetails("Slovenia", "99", CountryCode.Slovenia);
					break;
				case MCC.SolomonIslands:
					SetDetails("Solomon Islands", String.Empty, CountryCode.SolomonIslands);
					break;
				case MCC.Somalia:
					SetDetails("Somalia", String.Empty, CountryCode.Somalia);
					break;
				case MCC.SouthAfrica:
					// South Africa and Tonga both pass "09". Nothing links IntAccessCode to
					// CountryCode, so equal prefixes across different countries are accepted as
					// they are.
					SetDetails("South Africa", "09", CountryCode.SouthAfrica);
					break;
				case MCC.Spain:
					SetDetails("Spain", "07", CountryCode.Spain);
					break;
				case MCC.SriLanka:
					SetDetails("Sri Lanka", String.Empty, CountryCode.SriLanka);
					break;
				case MCC.Sudan:
					SetDetails("Sudan", String.Empty, CountryCode.Sudan);
					break;
				case MCC.Suriname:
					SetDetails("Suriname", "002", CountryCode.Suriname);
					break;
				case MCC.Swaziland:
					SetDetails("Swaziland", String.Empty, CountryCode.Swaziland);
					break;
				case MCC.Sweden:
					SetDetails("Sweden", "009", CountryCode.Sweden);
					break;
				case MCC.Switzerland:
					SetDetails("Switzerland", String.Empty, CountryCode.Switzerland);
					break;
				case MCC.Syria:
					SetDetails("Syrian Arab Republic", String.Empty, CountryCode.Syria);
					break;
				case MCC.Taiwan:
					SetDetails("Taiwan", "002", CountryCode.Taiwan);
					break;
				case MCC.Tajikistan:
					SetDetails("Tajikistan", String.Empty, CountryCode.Tajikistan);
					break;
				case MCC.Tanzania:
					SetDetails("Tanzania", String.Empty, CountryCode.Tanzania);
					break;
				case MCC.Thailand:
					SetDetails("Thailand", "001", CountryCode.Thailand);
					break;
				case MCC.TogoleseRepublic:
					SetDetails("Togo", String.Empty, CountryCode.TogoleseRepublic);
					break;
				case MCC.Tonga:
					SetDetails("Tonga", "09", CountryCode.Tonga);
					break;
				case MCC.TrinidadTobago:
					SetDetails("Trinidad and Tobago", String.Empty, CountryCode.NorthAmerica, 868);
					break;
				case MCC.Tunisia:
					SetDetails("Tunisia", String.Empty, CountryCode.Tunisia);
					break;
				case MCC.Turkey:
					SetDetails("Turkey", "99", CountryCode.Turkey);
					break;
				case MCC.Turkmenistan:
					SetDetails("Turkmenistan", String.Empty, CountryCode.Turkmenistan);
					break;
				case MCC.TurksAndCaicosIslands_UK:
					SetDetails("Turks and Caicos Islands (UK)", String.Empty, CountryCode.NorthAmerica, 649);
					break;
				case MCC.Uganda:
					SetDetails("Uganda", String.Empty, CountryCode.Uganda);
					break;
				case MCC.Ukraine:
					SetDetails("Ukraine", String.Empty, CountryCode.Ukraine);
					break;
				case MCC.UnitedArabEmirates:
					SetDetails("United Arab Emirates", String.Empty, CountryCode.UnitedArabEmirates);
					break;
				case MCC.UnitedArabEmirates2:
					SetDetails("United Arab Emirates", String.Empty, CountryCode.UnitedArabEmirates);
					break;
				case MCC.UnitedArabEmirates3:
					SetDetails("United Arab Emirates", String.Empty, CountryCode.UnitedArabEmirates);
					break;
				case MCC.UnitedKingdom:
					SetDetails("UK", String.Empty, CountryCode.UnitedKingdom);
					break;
				case MCC.UnitedKingdom2:
					SetDetails("UK", String.Empty, CountryCode.UnitedKingdom);
					break;
				// USA and USA2 through USA7 make seven MCC values that all map to "United States",
				// NorthAmerica, area code 0 and the default "011". Only MCC distinguishes the
				// resulting objects.
				case MCC.USA:
					SetDetails("United States", String.Empty, CountryCode.NorthAmerica);
					break;
				case MCC.USA2:
					SetDetails("United States", String.Empty, CountryCode.NorthAmerica);
					break;
				case MCC.USA3:
					SetDetails("United States", String.Empty, CountryCode.NorthAmerica);
					break;
				case MCC.USA4:
					SetDetails("United States", String.Empty, CountryCode.NorthAmerica);
					break;
				case MCC.USA5:
					SetDetails("United States", String.Empty, CountryCode.NorthAmerica);
					break;
				case MCC.USA6:
					SetDetails("United States", String.Empty, CountryCode.NorthAmerica);
					break;
				case MCC.USA7:
					SetDetails("United States", String.Empty, CountryCode.NorthAmerica);
					break;
				// The US Virgin Islands entry is separate from the USA values and passes area code
				// 340. Its AreaCode is therefore non-zero, although its CountryCode matches the
				// United States entries.
				case MCC.UnitedStates_VirginIslands:
					SetDetails("US Virgin Islands", String.Empty, CountryCode.NorthAmerica, 340);
					break;
				case MCC.Uruguay:
					SetDetails("Uruguay", String.Empty, CountryCode.Uruguay);
					break;
				case MCC.Uzbekistan:
					SetDetails("Uzbekistan", String.Empty, CountryCode.Uzbekistan);
					break;
				case MCC.Vanuatu:
					SetDetails("Vanuatu", String.Empty, CountryCode.Vanuatu);
					break;
				case MCC.Vatican:
					SetDetails("Vatican City State", String.Empty, CountryCode.Vatican);
					break;
				case MCC.Venezuela:
					SetDetails("Venezuela", String.Empty, CountryCode.Venezuela);
					break;
				case MCC.VietNam:
					SetDetails("Vietnam", String.Empty, CountryCode.VietNam);
					break;
				case MCC.WallisAndFutuna_FR:
					SetDetails("Wallis and Futuna (France)", String.Empty, CountryCode.WallisAndFutuna_FR);
					break;
				case MCC.Yemen:
					SetDetails("Yemen", String.Empty, CountryCode.Yemen);
					break;
				case MCC.Zambia:
					SetDetails("Zambia", String.Empty, CountryCode.Zambia);
					break;
				// Last case in the table. Zimbabwe's "110" is stored as given. An MCC value added
				// to the enum without a matching case here gets the unset properties that follow
				// from having no default branch.
				case MCC.Zimbabwe:
					SetDetails("Zimbabwe", "110", CountryCode.Zimbabwe);
					break;
			}
		}
	}
}
