using System;
using QuadaRo.MarketData.Interop.CAL;
using QuadaRo.MarketData.Common;

namespace QuadaRo.MarketData.Common
{
    /// <summary>
    /// Class to encapsulate query criteria.  This class is used to pass
    /// query information from the Market Data service and limits the 
    /// complexity of the Publisher APIs
    /// </summary>
    public class BarQueryCriteria
    {

        // Defaulted to use the query times by default (use session times optional)
        public bool UseSessionTimes { get; set; }
        /// <summary>
        /// The constructor sets this to true and UseSessionTimes to false. The two flags are
        /// separate properties, and nothing shown keeps them opposite to each other.
        /// </summary>
        public bool UseQueryTimes { get; set; }

        //The number of the units for the resolutions
        //Example: Resolution is 5 Minutes
        //So Size is 5, and Unit is Minute
        public int Size { get; private set; }

        //The unit that Size belongs to
        public ChartResolutionUnit Unit { get; private set; }
        public ChartType Type { get; private set; }
        public decimal[] Parameters { get; private set; }

        //The datetime that the query will begin searching for results
        public DateTime? StartDate { get; set; }

        //The datetime that the query will end searching
        //for results
        public DateTime? EndDate { get; set; }

        //The number of bars to include in the query
        public int? BarsBack { get; private set; }

        //To be used in place of BarsBack for DayIntraDay results.
        public int? DaysBack { get; private set; }

        /// <summary>
        /// Stays null unless the constructor got a group above 0.
        /// </summary>
        public int? GroupBy { get; private set; }

        //A set of models that represent when certain exchanges open, 
        //close, and have breaks
        public Sessions SessionTimes { get; internal set; }

        /// <summary>
        /// Stays null when the constructor gets 0, its default, so 0 means no override. The public
        /// setter can still assign it later.
        /// </summary>
        public uint? CustomerId { get; set; }

        /// <summary>
        /// Constructor for BarQueryCriteria
        /// </summary>
        /// <param name="size">The number of units for the resolution</param>
        /// <param name="unit">The Unit that size represents</param>
        /// <param name="type">The Chart Type to display data with</param>
        /// <param name="parameters">Parameters to be passed along to the analytics plugin given</param>
        /// <param name="barsBack">The number of bars back to return</param>
        /// <param name="startDate">The DateTime to start searching for results at</param>
        /// <param name="endDate">The DateTime to stop searching for results at</param>
        /// <param name="sessions">Information about when exchanges are open, close, 
        /// and have breaks</param>
        /// <param name="daysBack">THe number of days of data to return (works with Minute resolution) to be 
        /// used in place of bars back</param>
        /// <param name="group">Group minute bars by this value</param>
        /// <param name="customerId">Override the customer id used for data retrieval.</param>
        public BarQueryCriteria(int size = 1,
                                ChartResolutionUnit unit = ChartResolutionUnit.Daily,
                                ChartType type = ChartType.Default, decimal[] parameters = null,
                                int barsBack = 0, DateTime? startDate = null,
                                DateTime? endDate = null, Sessions sessions = null, int daysBack = 0, int group = 0, uint customerId = 0)
        {
            Size = size;
            Unit = unit;
            Type = type;
            Parameters = parameters;

            //The default is to not use the session times
            UseSessionTimes = false;
            UseQueryTimes = true;

            StartDate = startDate;
            // An Unspecified time is taken to be UTC already and is only relabelled, not shifted.
            // For example, 09:30 Unspecified stays 09:30 and is marked Utc. A Local time is
            // converted instead.
            if (null != StartDate && StartDate.Value.Kind == DateTimeKind.Unspecified)
            {
                StartDate = DateTime.SpecifyKind(StartDate.Value, DateTimeKind.Utc);
            } 
            else if (null != StartDate && StartDate.Value.Kind == DateTimeKind.Local)
            {
                StartDate = StartDate.Value.ToUniversalTime();
            }

            EndDate = endDate;
            // EndDate gets the same UTC rule as StartDate, so both dates share one kind before
            // they are compared.
            if (null != EndDate && EndDate.Value.Kind == DateTimeKind.Unspecified)
            {
                EndDate = DateTime.SpecifyKind(EndDate.Value, DateTimeKind.Utc);
            }
            else if (null != EndDate && EndDate.Value.Kind == DateTimeKind.Local)
            {
                EndDate = EndDate.Value.ToUniversalTime();
            }

            SessionTimes = sessions;

            // Only a positive count is stored. A count of 0 (the default) or below leaves the
            // property null, which ValidateArguments treats as not given.
            if (barsBack > 0)
            {
                BarsBack = barsBack;
            }
            if (daysBack > 0)
            {
                DaysBack = daysBack;
            }

            if (group > 0)
            {
                GroupBy = group;
            }

            if (customerId > 0)
            {
                CustomerId = customerId;
            }
            // Validation runs after the UTC conversion, so the order check compares times of the
            // same kind. StartDate and EndDate have public setters, and values set later are
            // neither converted nor checked.
            ValidateArguments();
        }

        /// <summary>
        /// Throws ArgumentException when no start point is given. An EndDate alone does not count
        /// as one; at least one of StartDate, BarsBack or DaysBack must be set.
        /// </summary>
        private void ValidateArguments()
        {
            //Too few arguments given
            if (null == StartDate && null == BarsBack && null == DaysBack)
            {
                throw new ArgumentException("Missing BarsBack, DaysBack or StartDate criteria.");
            }

            //If both dates are given, StartDate must not be after EndDate
            if (null != EndDate && null != StartDate && StartDate > EndDate)
            {
                throw new ArgumentException("StartDate cannot be greater than EndDate.");
            }

            //if we don't have a start or end date and BarsBack or DaysBack is not greater than 0 throw an argument exception
            if (null == EndDate && null == StartDate)
            {
                if (null != BarsBack && BarsBack <= 0)
                {
                    throw new ArgumentException("BarsBack value not set correctly.");
                }
                if (null != DaysBack && DaysBack <= 0)
                {
                    throw new ArgumentException("DaysBack value not set correctly.");
                }
            }
        }
    }
}
