/*
 * Builds a REQUEST for six entitlement fields from ENTITLEMENTS, each written as its unsigned
 * integer value. EntitlementValueType follows EntitlementValue, and CALUserEntitlements reads the
 * value type from the cell after the value.
 */
namespace QuadaRo.MarketData.Interop.CAL
{
    internal class EntitlementQuery
    {
        public static string BuildQuery()
        {
            return string.Format("REQUEST {0},{1},{2},{3},{4},{5} FROM ENTITLEMENTS",
                                 (uint)CALField.EntitlementAppName,
                                 (uint)CALField.EntitlementAppId,
                                 (uint)CALField.EntitlementName,
                                 (uint)CALField.EntitlementId,
                                 (uint)CALField.EntitlementValue,
                                 (uint)CALField.EntitlementValueType
                                 );
        }
    }
}
