/*
 * Declares one call returning the user's entitlements as a list.
 */
using System.Collections.Generic;

namespace QuadaRo.MarketData.Common
{
    public interface IUserEntitlements
    {
        IList<Entitlements> GetEntitlements();
    }
}
