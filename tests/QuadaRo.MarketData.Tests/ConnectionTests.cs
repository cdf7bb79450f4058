/*
 * Exercises a connection obtained from a StandIn through its raw transactions, its status stream
 * and its metrics, then the entitlement reader and the console example built on it. Each test owns
 * its StandIn in a using block, so the connection is disposed when the test ends and no state
 * carries over between tests. Results are awaited with StandIn.Wait as the upper bound, so an
 * answer that never comes fails the test instead of hanging it.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Reactive.Linq;
using System.Threading;
using QuadaRo.MarketData.Common;
using QuadaRo.MarketData.Examples;
using QuadaRo.MarketData.Interop;
using QuadaRo.MarketData.Interop.CAL;
using QuadaRo.MarketData.Interop.CAL.Extensions;
using Xunit;

namespace QuadaRo.MarketData.Tests
{
    public class ConnectionTests
    {
        [Fact]
        public void StartTransactionReturnsTheRowsAndCountsThem()
        {
            using (var s = new StandIn())
            {
                // Take(1) ends the wait after the first block, and Timeout turns a silent
                // transaction into a failure instead of a hang.
                var block = s.Connection.StartTransaction("REQUEST 31,62,431 FROM SYMBOL_DATA WHERE 31=\"MSFT\"")
                    .Timeout(StandIn.Wait).Take(1).Wait();

                // Single() also checks that the request produced exactly one row, and the cells
                // come back in the order the fields were requested.
                var cells = block.TableList[0].RowList.Single().CellList;
                Assert.Equal(new uint[] { 31, 62, 431 }, cells.Select(c => c.FieldId));
                Assert.Equal("Microsoft Corp", cells[1].Value());
                Assert.Equal(423.55m, cells[2].Value());
                var metrics = s.Connection.Metrics;
                // The completion may be counted after Wait has already returned the block, so the
                // counter is polled up to StandIn.Wait rather than read once.
                Assert.True(SpinWait.SpinUntil(() => metrics.TotalTransactionCompletions == 1, StandIn.Wait));
                Assert.Equal(1, metrics.TotalTransactionsStarted);
                Assert.Equal(1, metrics.TotalBlocksReceived);
                Assert.True(metrics.TotalBytesReceived > 0);
                Assert.Equal(0, metrics.CurrentTransactionCount);

                // A rejected query surfaces as CALInteropException out of Wait. The next two
                // checks show it still counts as a completion and leaves no open transaction
                // behind.
                Assert.Throws<CALInteropException>(() => s.Connection.StartTransaction("NOT A QUERY").Timeout(StandIn.Wait).Wait());
                Assert.True(SpinWait.SpinUntil(() => metrics.TotalTransactionCompletions == 2, StandIn.Wait));
                Assert.Equal(0, metrics.CurrentTransactionCount);
            }
        }

        [Fact]
        public void UnknownSymbolAnswersANonFatalErrorBlock()
        {
            using (var s = new StandIn())
            {
                var block = s.Connection.StartTransaction("REQUEST 31 FROM SYMBOL_DATA WHERE 31=\"NOPE\"").Timeout(StandIn.Wait).Take(1).Wait();

                Assert.True(block.HasNonFatalError());
                Assert.Equal(ExtendedTransactionStatus.EX_INVALID_SYMBOL, block.ExtendedStatus);
            }
        }

        [Fact]
        public void StatusFollowsTheFeed()
        {
            using (var s = new StandIn())
            {
                var statuses = new BlockingCollection<ConnectionStatus>();
                using (s.Connection.Status.Subscribe(statuses.Add))
                {
                    // The first value arrives on subscription, before any feed change, so a
                    // subscriber sees the current state without waiting for one.
                    Assert.Equal(ConnectionStatus.Connected, StandIn.Next(statuses));
                    s.Server.Change("FEED_STATUS", 207, "57", "616=u:2");
                    Assert.Equal(ConnectionStatus.Disconnected, StandIn.Next(statuses));
                }
            }
        }

        [Fact]
        public void EntitlementsKeepOnlyKnownAppsAndIds()
        {
            using (var s = new StandIn())
            {
                var entitlements = new CALUserEntitlements(s.Connection).GetEntitlements();

                Assert.Equal(2, entitlements.Count);
                Assert.Equal("ConnectionId", entitlements[0].Name);
                Assert.Equal(4711, entitlements[0].Value);
                Assert.Equal(Entitlements.EntitlementValueTypes.Numeric, entitlements[0].ValueType);
                Assert.Equal(19u, entitlements[1].AppId);
                Assert.Equal("tok-19", entitlements[1].ValueStr);
            }
        }

        [Fact]
        public void ReadmeExamplePrintsAQuoteOrItsError()
        {
            var output = new StringWriter();
            // Run returns 0 after printing the quote. It returns 1 after printing only the error
            // line, for example "NOPE: Error, INVALID SYMBOL".
            Assert.Equal(0, Program.Run("MSFT", output));
            Assert.StartsWith("MSFT Microsoft Corp (NASDAQ, STOCK)" + Environment.NewLine + "Last 423.55 USD  Change 5.55", output.ToString());

            output = new StringWriter();
            Assert.Equal(1, Program.Run("NOPE", output));
            Assert.Equal("NOPE: Error, INVALID SYMBOL" + Environment.NewLine, output.ToString());
        }
    }
}
