/*
 * Turns COM exceptions into readable summaries by matching code strings inside the message, and
 * flags two HRESULT values as fatal.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;

namespace QuadaRo.MarketData.Interop.CAL
{
    static class CALErrors
    {
        public static string Lookup(COMException ex)
        {
            string errorMessage = ex.Message;
            string summary = "UNKNOWN";

            // Checks run in this order and the first match wins, so a message containing both
            // E0000001 and E000000C yields "Invalid symbol.".
            if (errorMessage.Contains("E0000001"))
            {
                summary = "Invalid symbol.";
            }
            else if (errorMessage.Contains("E0000002"))
            {
                summary = "User not entitled for requested data.";
            }
            else if (errorMessage.Contains("E0000003"))
            {
                summary = "User requests too many symbols for the TS account level.";
            }
            else if (errorMessage.Contains("E0000005"))
            {
                summary = "User needs to pay realtime exchange fee to get tick hist.";
            }
            else if (errorMessage.Contains("E000000C"))
            {
                summary = "Unable to open connection to Router/Server.";
            }
            else if (errorMessage.Contains("E000000D"))
            {
                summary = "Router/Server not responding – timed out (30 seconds).";
            }
            else if (errorMessage.Contains("TIMEOUT") || errorMessage.Contains("TIMED OUT"))
            {
                summary = "Data request timed out.";
            }
            else
            {
                // Unmatched messages keep their raw text in the summary.
                summary = "Data request failed - COMException:" + ex.Message;
            }

            return summary;
        }


        /// <summary>
        /// Extension method comparing the HRESULT in ErrorCode against two fixed values; every
        /// other code returns false.
        /// </summary>
        public static bool IsFatal(this COMException ex)
        {
            return ex.ErrorCode == -2147023174
                || ex.ErrorCode == -2147024894;
        }
    }
}
