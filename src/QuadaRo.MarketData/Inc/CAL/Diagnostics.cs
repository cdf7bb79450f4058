using System;
using System.Runtime.InteropServices;
using DataGroup.Types;
using Google.ProtocolBuffers;
using XCAL.Diagnostics.Writer;

namespace QuadaRo.MarketData.Interop.CAL
{
    public class Diagnostics
    {
        [DllImport("kernel32.dll")]
        static extern bool SetConsoleOutputCP(uint wCodePageID);

        [DllImport("kernel32.dll")]
        static extern bool SetConsoleCP(uint wCodePageID);

        public static string BlockToText(Block block)
        {
            return TextFormat.PrintToString(block);
        }

        public static void DumpBlocks(Block data)
        {
            SetConsoleCP(65001); //UTF-8 in DOS Window
            SetConsoleOutputCP(65001); //UTF-8 Code Page
            var str = TextFormatter.PrintToString(data);
            Console.WriteLine(str);
        }
    }
}
