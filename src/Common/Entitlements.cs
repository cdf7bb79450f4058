/*
 * Entitlement record whose properties are filled from CAL fields through their attributes. Nested
 * enums name known application ids, entitlement ids and value kinds.
 */
using QuadaRo.MarketData.Interop.CAL;

namespace QuadaRo.MarketData.Common
{
    public class Entitlements
    {
        public enum EntitlementAppIdentifier : int
        {
            DataServices = 1,
            OptionAnalysis = 19,
            Tde = 22,
            Maestro = 23
        }

        public enum EntitlementIdentifier : int
        {
            OptionStationPtaEnabled = 130,
            ConnectionId = 133,
            ConnectionToken = 134,
            ApplicationAvailability = 200
        }

        public enum EntitlementValueTypes : int
        {
            Numeric = 0,
            String = 1
        }

        [CALField(CALField.EntitlementAppName)]
        public string AppName { get; set; }

        [CALField(CALField.EntitlementAppId)]
        public uint AppId { get; set; }

        [CALField(CALField.EntitlementName)]
        public string Name { get; set; }

        [CALField(CALField.EntitlementId)]
        public uint Id { get; set; }

        /// <summary>
        /// Value and ValueStr share the EntitlementValue field id, giving an int and a string view
        /// of one value. EntitlementValueTypes has matching Numeric and String members.
        /// </summary>
        [CALField(CALField.EntitlementValue)]
        public int Value { get; set; }

        [CALField(CALField.EntitlementValue)]
        public string ValueStr { get; set; }

        [CALField(CALField.EntitlementValueType)]
        public EntitlementValueTypes ValueType { get; set; }
    }
}
