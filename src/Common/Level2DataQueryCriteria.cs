/*
 * Holds the options for a level 2 data query on one symbol. ECNBook defaults to an empty array,
 * and LevelIIDataIncluded and AggregateEnabled both default to true.
 */
using System;


namespace QuadaRo.MarketData.Common
{
    public class Level2DataQueryCriteria
    {
        public String Symbol { get; set; }

        /// <summary>
        /// The setter stores whatever it is given, so a caller can still replace this empty default
        /// with null.
        /// </summary>
        private ECNBook[] _ecnBook = new ECNBook[0];
        public ECNBook[] ECNBook
        {
            get
            {
                return _ecnBook;
            }

            set
            {
                _ecnBook = value;
            }
        }
        private bool _levelIIDataIncluded = true;
        public bool LevelIIDataIncluded
        {
            get
            {
                return _levelIIDataIncluded;
            }

            set
            {
                _levelIIDataIncluded = value;
            }
        }

        private bool _aggregateEnabled = true;
        public bool AggregateEnabled
        {
            get
            {
                return _aggregateEnabled;
            }

            set
            {
                _aggregateEnabled = value;
            }
        }
        /// <summary>
        /// Nullable, so an instance left alone carries no customer id at all rather than zero.
        /// </summary>
        public uint? CustomerId { get; set; }
    }
}
