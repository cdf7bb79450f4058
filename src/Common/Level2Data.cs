/*
 * Plain data record for one level 2 book entry: participant id, name and type, status, size,
 * price, time, depth, reference string and order flag.
 */
using System;


namespace QuadaRo.MarketData.Common
{
    public class Level2Data
    {
        public int ID { get; set; }
        public string Name { get; set; }
        public MarketMakerType Type { get; set; }
        public Level2DataStatus Status { get; set; }
        public int Size { get; set; }
        public decimal Price { get; set; }
        public DateTime DateTime { get; set; }
        public int Depth { get; set; }
        public string Reference { get; set; }
        public OrderFlag Flag { get; set; }
    }
}
