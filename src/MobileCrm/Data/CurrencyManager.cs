using System;
using System.Collections.Generic;
using System.Globalization;
using Renvaren.Data;

namespace MobileCrm.Data
{
	/// <summary>
	/// Currencies of the local database (transactioncurrency) and money formatting by the user's currency settings.
	/// Reset (Instance = null) after a synchronization.
	/// </summary>
	public class CurrencyManager
	{
		static CurrencyManager s_instance;

		readonly Dictionary<Guid, Currency> m_currencies = new Dictionary<Guid, Currency>();
		Currency m_serverCurrency;

		public static CurrencyManager Instance
		{
			get { return s_instance ?? (s_instance = new CurrencyManager()); }
			set { s_instance = value; }
		}

		/// <summary>
		/// A currency record with the data needed for formatting.
		/// </summary>
		public class Currency : IReference
		{
			public Guid Id { get; set; }
			public string EntityName { get { return "transactioncurrency"; } }
			public string PrimaryName { get; set; }
			public MetaEntity Meta { get { return Metadata.TryGetEntity(EntityName); } }
			public string Symbol { get; set; }
			public string Code { get; set; }
			public int Precision { get; set; }

			public override string ToString()
			{
				return PrimaryName;
			}
		}

		/// <summary>
		/// The organization's base currency (exchange rate 1).
		/// </summary>
		public Currency ServerCurrency
		{
			get
			{
				if (m_serverCurrency == null)
				{
					m_serverCurrency = Load("SELECT transactioncurrencyid, currencyname, currencysymbol, isocurrencycode, currencyprecision FROM transactioncurrency WHERE exchangerate=?", 1)
						?? new Currency
						{
							PrimaryName = RegionInfo.CurrentRegion.CurrencyEnglishName,
							Symbol = CultureInfo.CurrentCulture.NumberFormat.CurrencySymbol,
							Code = RegionInfo.CurrentRegion.ISOCurrencySymbol,
							Precision = Configuration.Instance.Settings.CurrencyDecimalPrecision
						};
				}
				return m_serverCurrency;
			}
		}

		/// <summary>
		/// The user's default currency, else the base currency.
		/// </summary>
		public Currency DefaultCurrency
		{
			get
			{
				var id = Configuration.Instance.Settings.UserDefaultCurrencyId;
				return (id.HasValue ? GetCurrency(id.Value) : null) ?? ServerCurrency;
			}
		}

		public Currency GetCurrency(Guid id)
		{
			Currency c;
			if (!m_currencies.TryGetValue(id, out c))
			{
				c = Load("SELECT transactioncurrencyid, currencyname, currencysymbol, isocurrencycode, currencyprecision FROM transactioncurrency WHERE transactioncurrencyid=?", id);
				m_currencies[id] = c;
			}
			return c;
		}

		static Currency Load(string sql, object key)
		{
			var db = Database.Instance;
			if (!Metadata.IsEntityEnabled("transactioncurrency") || !db.TableExists("transactioncurrency"))
				return null;
			using (var reader = db.ExecuteReader(sql, key))
			{
				if (!reader.Read())
					return null;
				return new Currency
				{
					Id = reader.GetGuid(0),
					PrimaryName = reader.IsDBNull(1) ? null : reader.GetString(1),
					Symbol = reader.IsDBNull(2) ? null : reader.GetString(2),
					Code = reader.IsDBNull(3) ? null : reader.GetString(3),
					Precision = reader.IsDBNull(4) ? Configuration.Instance.Settings.CurrencyDecimalPrecision : Convert.ToInt32(reader.GetValue(4))
				};
			}
		}

		/// <summary>
		/// Rounds an amount to the precision of the base currency.
		/// </summary>
		public static decimal Round(decimal amount)
		{
			return Math.Round(amount, Instance.ServerCurrency.Precision, MidpointRounding.AwayFromZero);
		}

		public static string GetFormatting(IReference currency, MetaProperty property)
		{
			int precision;
			return GetFormatting(currency, property, out precision);
		}

		/// <summary>
		/// A composite format ("{0:N2} €" ...) for amounts of the currency: the symbol (or ISO code, by the
		/// currency display option) placed by the currency format code (0 "$1", 1 "1$", 2 "$ 1", 3 "1 $").
		/// </summary>
		public static string GetFormatting(IReference currency, MetaProperty property, out int precision)
		{
			var mgr = Instance;
			var c = currency == null ? mgr.ServerCurrency : (currency as Currency ?? mgr.GetCurrency(currency.Id) ?? mgr.ServerCurrency);
			precision = c.Precision;
			var settings = Configuration.Instance.Settings;
			string symbol = (settings.CurrencyDisplayOption == 1 ? c.Code : c.Symbol) ?? string.Empty;
			symbol = symbol.Replace("{", "{{").Replace("}", "}}");
			string number = "{0:N" + precision.ToString(CultureInfo.InvariantCulture) + "}";
			switch (settings.CurrencyFormatCode)
			{
				case 1: return number + symbol;
				case 2: return symbol + " " + number;
				case 3: return number + " " + symbol;
				default: return symbol + number;
			}
		}

		public static string Format(IReference currency, MetaProperty property, object value)
		{
			return string.Format(CultureInfo.CurrentCulture, GetFormatting(currency, property), value);
		}
	}
}
