/*
 * Adds an Rx operator that forwards CAL blocks unchanged except for one status combination. A
 * block whose Status is EX_TERROR and whose ExtendedStatus is EX_PENDING ends the stream with a
 * CALBlockException that points to a ScanLimit registry setting. Errors and completion from the
 * source pass through, and disposing the returned subscription disposes the source subscription.
 */
using System;
using System.Reactive.Linq;
using QuadaRo.MarketData.Common;
using QuadaRo.MarketData.Common.Exceptions;
using QuadaRo.MarketData.Interop.CAL;
using System.Diagnostics.CodeAnalysis;

namespace QuadaRo.MarketData.Interop.CALSymbolListProviderExtensions
{
    internal static class SymbolListExtensions
    {

        internal static IObservable<CAL.DataGroup.Types.Block> HandleScanLimitErrors(this IObservable<CAL.DataGroup.Types.Block> source)
        {

            return Observable.Create<CAL.DataGroup.Types.Block>(o =>
            {
                return source.Subscribe(block =>
                {
                    if (block.Status == (uint) CAL.TransactionStatus.EX_TERROR &&
                        block.ExtendedStatus == CAL.ExtendedTransactionStatus.EX_PENDING)
                    {
                        o.OnError( new CALBlockException(
                            "ScanLimit error. Please set or increase your ScanLimit Registry setting. (HKEY_USERS\\{host-account-user}\\Software\\QuadaRo Technologies\\QuadaRo\\Versions\\9.05.00\\CAL\\Client\\ScanLimit)",
                            (CAL.TransactionStatus) block.Status, block.ExtendedStatus));
                    }
                    else
                    {
                    o.OnNext(block);
                    }
               
                }, o.OnError, o.OnCompleted);

            });
        }
    }

}
