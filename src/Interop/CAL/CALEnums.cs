namespace QuadaRo.MarketData.Interop.CAL
{
    public enum CALDateTimeFormat
    {
        Unknown = 0,
        WowLegacyDate,
        OmegaDateTime,
        UnixTime
    }

    /// <summary>
    /// Names the Cell property that holds a field's value when it is not the default one.
    /// </summary>
    public enum CalDataType
    {
        Unknown = 0,
        FloatValue,
        DoubleValue
    }

    /// <summary>
    /// Unknown is 0, so an unset value reads as Unknown rather than either state.
    /// </summary>
    public enum ConnectionStatus
    {
        Unknown = 0,
        Connected = 1,
        Disconnected = 2
    }

    public enum SortOperatorFields
    {
        SCAN_SORT_BY = 1
    }
}
