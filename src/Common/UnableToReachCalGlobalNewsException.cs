/*
 * Parameterless exception with the default message and no added data.
 */
using System;


namespace QuadaRo.MarketData.Common
{
    public class UnableToReachCalGlobalNewsException:Exception
    {
        public UnableToReachCalGlobalNewsException()
            : base()
        {

        }
    }
}
