/*
 * Debugging helpers that render a protobuf Block as text, or print that text to the console after
 * switching the console to the UTF-8 code page.
 */
using System;
using System.Runtime.InteropServices;
using static QuadaRo.MarketData.Interop.CAL.DataGroup.Types;
using Google.Protobuf;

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
            return block.ToString();
        }

        public static void DumpBlocks(Block data)
        {
            // The return values of both calls are ignored, so the dump is still written when the
            // code page cannot be changed.
            SetConsoleCP(65001); //UTF-8 in DOS Window
            SetConsoleOutputCP(65001); //UTF-8 Code Page
            var str = data.ToString();
            Console.WriteLine(str);
        }
    }
}
