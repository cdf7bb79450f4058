/*
 * Builds one CAL query string for a bar, tick, conversion or option chart, picking the chart name
 * and data source from the generic bar type T. The query dates are either shifted by the exchange
 * UTC offset or cut to midnight. They are then combined with the symbol, an optional bars-back or
 * days-back limit, optional trading sessions, a customer id and a shared set of archive fields.
 * The statement starts with ADVISE when no end date is given and with REQUEST otherwise, and any
 * GROUP_BY clause is appended last.
 */
#region

using System;
using System.Globalization;
using System.Linq;
using QuadaRo.MarketData.Common;

#endregion

namespace QuadaRo.MarketData.Interop.CAL {
	public static class BarChartQuery<T> where T : Bar {
		#region Interop.CAL Methods

		/// <returns>The CAL request for the bar chart.</returns>
		/// <param name="queryCriteria">The bar chart query.</param>
		/// <param name="symbol">The symbol.</param>
		/// <param name="exchangeUtcOffset">The exchange UTC offset.</param>
		/// <param name="sessions">The trading sessions.</param>
		public static string CqlQuery(BarQueryCriteria queryCriteria, string symbol, TimeSpan exchangeUtcOffset = default(TimeSpan), Sessions sessions = null) {
			DateTimeFormatInfo _formatInfo = DateTimeFormatInfo.InvariantInfo;
			DateTime? _startDate = queryCriteria.StartDate;
			DateTime? _endDate = queryCriteria.EndDate;

			// With session times, only the calendar date is kept, so any HH:mm:ss fragment built
			// from these dates reads 00:00:00.
			if (queryCriteria.UseSessionTimes == false) {
				// adjust the query dates by the exchange offset from UTC
				if (_startDate.HasValue)
					_startDate = _startDate.Value.Add(exchangeUtcOffset);
				if (_endDate.HasValue)
					_endDate = _endDate.Value.Add(exchangeUtcOffset);
			} else {
				if (_startDate.HasValue)
					_startDate = _startDate.Value.Date;
				if (_endDate.HasValue)
					_endDate = _endDate.Value.Date;
			}

			const int _barChartFlag = 1;
			const int _tickChartFlag = 2;
			int _queryType = _barChartFlag;

			string _tsChartType = "BARCHART";
			int _tsDataSource = 201;

			Type _type = typeof (T);

			// The type must match exactly, so a subclass of these types falls back to BARCHART
			// with source 201. TickBar uses the three-argument CHART form, which has no unit.
			if (_type.Equals(typeof (TickBar))) {
				_queryType = _tickChartFlag;
				_tsChartType = "TICKCHART";
			} else if (_type.Equals(typeof (ConversionBar))) {
				_tsChartType = "CONVERSIONCHART";
				_tsDataSource = 521;
			} else if (_type.Equals(typeof (UnderlyingBar))) {
				_tsChartType = "OPTIONCHART";
				_tsDataSource = 485;
			}

			String _tsChart;
			if (_queryType == _barChartFlag)
				_tsChart = string.Format("CHART({0},{1},{2},{3})", _tsChartType, queryCriteria.Size, queryCriteria.Unit, _tsDataSource);
			else
				_tsChart = string.Format("CHART({0},{1},{2})", _tsChartType, queryCriteria.Size, _tsDataSource);

			var _fromSymbol = string.Format(@"FROM SYMBOL_DATA WHERE {0}=""{1}""", (int)CALField.Symbol, symbol);

			// A missing date falls back to the local current time. These fragments are inserted
			// only when UseQueryTimes is set.
			var _dayStartString = string.Format(@"AND {0}=""{1}"" ", (int)CALField.StartTime, (_startDate ?? DateTime.Now).ToString(@"HH:mm:ss", _formatInfo));
			var _dayEndString = string.Format(@"AND {0}=""{1}"" ", (int)CALField.LastTime, (_endDate ?? DateTime.Now).ToString(@"HH:mm:ss", _formatInfo));

			string _barsBackString = null;
			string _query;
			// BarsBack wins when both limits are set. For example, BarsBack=100 with no end date
			// gives an ADVISE that ends today with NumBarsBack="100". The later date-range and
			// ADVISE branches read StartDate.Value, so they require a start date.
			if (queryCriteria.BarsBack != null || queryCriteria.DaysBack != null) {
				_barsBackString = string.Format(@"{0}=""{1}""", (queryCriteria.BarsBack != null) ? (int)CALField.NumBarsBack : (int)CALField.NumTradingDaysBack, queryCriteria.BarsBack ?? queryCriteria.DaysBack);
				_query = string.Format("{0} {1} {2} AND {3}=\"{4}\" {5}AND {6} AND {7}", _endDate == null ? @"ADVISE" : @"REQUEST", _tsChart, _fromSymbol, (int)CALField.LastDate, (_endDate ?? DateTime.Now).ToString(@"MM/dd/yyyy", _formatInfo), queryCriteria.UseQueryTimes ? _dayEndString : "", _barsBackString, GetCommonChartQueryFields());
			} else if (_endDate != null)
				_query = string.Format(@"REQUEST {0} {1} AND {2}=""{3}"" {4}AND {5}=""{6}"" {7}AND {8}", _tsChart, _fromSymbol, (int)CALField.StartDate, _startDate.Value.ToString(@"MM/dd/yyyy", _formatInfo), queryCriteria.UseQueryTimes ? _dayStartString : "", (int)CALField.LastDate, _endDate.Value.ToString(@"MM/dd/yyyy", _formatInfo), queryCriteria.UseQueryTimes ? _dayEndString : "", GetCommonChartQueryFields());
			else
				_query = string.Format(@"ADVISE {0} {1} AND {2}=""{3}"" {4}AND {5}", _tsChart, _fromSymbol, (int)CALField.StartDate, _startDate.Value.ToString(@"MM/dd/yyyy", _formatInfo), queryCriteria.UseQueryTimes ? _dayStartString : "", GetCommonChartQueryFields());

			// Sessions are added only when the collection has at least one entry.
			if (sessions != null && (sessions.Any()))
				_query += string.Format(@" AND {0}=""{1}""", (int)CALField.Sessions, sessions.BuildSessions());

			if (queryCriteria.CustomerId != null)
				_query += string.Format(@" AND {0}=""{1}""", (int)CALField.CustomerID, queryCriteria.CustomerId);

			// this must be at the end of the CAL statement
			if (queryCriteria.GroupBy != null)
				_query += string.Format(" GROUP_BY {0}", queryCriteria.GroupBy);

			return _query;
		}

		private static string GetCommonChartQueryFields() {
			// TimeZone is sent empty and SendEmptyBars as "2". The archive flags OR to 1|4|16 =
			// 21, and because that value has no name in the enum it is formatted as "21".
			return string.Format(@"{0}="""" AND {1}=""2"" AND {2}=""{3}""", (int)CALField.TimeZone, (int)CALField.SendEmptyBars, (int)CALField.ArchiveFlags, ArchiveDataFlag.AlwaysAnswerYes | ArchiveDataFlag.SendArchiveData | ArchiveDataFlag.CollectASAP);
		}

		#region Nested type: ArchiveDataFlag

		/// <summary>
		/// Each value is a distinct bit except the zero value, so members can be combined. Without
		/// a Flags attribute, a combination that matches no single member prints as its number.
		/// </summary>
		private enum ArchiveDataFlag {
			AlwaysAnswerNo = 0,
			AlwaysAnswerYes = 1,
			UserConfigure = 2,
			SendArchiveData = 4,
			SendReset = 8,
			CollectASAP = 16
		}

		#endregion
		#endregion
	}
}
