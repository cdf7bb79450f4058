/*
 * Serves news headlines and stories from CAL through an ICalConnection. Each call builds a query
 * text, starts a transaction and reads the returned blocks until a stop condition is met, with a
 * timeout on the first block. The whole call is timed under the NewsStoryTimeTaken metric.
 * Headlines are filtered, converted, sorted newest first and capped at criteria.Max. A story
 * request uses a single data block, and each failure case is turned into a specific exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using QuadaRo.MarketData.Common;
using QuadaRo.MarketData.Common.Interfaces;
using QuadaRo.MarketData.Common.Metrics;
using QuadaRo.MarketData.Interop.CAL;
using static QuadaRo.MarketData.Interop.CAL.DataGroup.Types;
using QuadaRo.MarketData.Interop.CAL.Extensions;
using QuadaRo.MarketData.Interop.CAL.News;

namespace QuadaRo.MarketData.Interop
{
    /// <summary>
    /// A Cal Backed <see cref="INewsProvider"/> implementation.
    /// </summary>
    public class CALNewsProvider : INewsProvider
    {
        /// <summary>
        /// Shared by every query; the provider does not open or close it.
        /// </summary>
        ICalConnection connection;

        /// <summary>
        /// Initializes a new cal backed <see cref="INewsProvider"/>
        /// </summary>
        /// <param name="connection">
        /// A <see cref="ICalConnection"/> to use for connecting to cal.
        /// </param>
        /// <param name="timeoutSeconds">
        /// The amount of time in seconds to wait for cal before timing out
        /// and returning a failure condition.  Default 15 Seconds.
        /// </param>
        public CALNewsProvider(ICalConnection connection, int? timeoutSeconds = null)
        {
            Initialize(timeoutSeconds);
            this.connection = connection;
        }

        private void Initialize(int? timeoutSeconds = null)
        {
            // A null or non-positive value gives 15 seconds, so 30 stays 30 s while 0 or -5 become
            // 15 s.
            defaultTimeout = TimeSpan.FromSeconds(0 < timeoutSeconds 
                                                  && null != timeoutSeconds ? (int) timeoutSeconds : 15);
            
        }

        private TimeSpan defaultTimeout;

        public IEnumerable<NewsHeadline> GetHeadlines(NewsQueryCriteria criteria)
        {
            // Assigned inside the timed delegate and returned after TsMetrics.Time completes.
            IEnumerable<NewsHeadline> result = null;
            TsMetrics.Time<CalNewsProviderMetrics>(
                x => x.NewsStoryTimeTaken,
                delegate
                {
                    var query = CalNewsHeadline.CQLQuery(criteria);
                    // Reading stops at history complete, error, no data or offline blocks, and the
                    // Where filters then drop no-data and history-complete blocks so that status
                    // blocks are not turned into headlines.
                    var blocks =
                        connection.StartTransaction(query)
                            .TimeoutFirst(defaultTimeout)
                            .TakeWhileInclusive(ContinueReadingHeadlineBlocks)
                            .HandleBlockErrors(true).ToEnumerable()
                            .Where(block => !block.HasNoData()) //filter out offline and no data blocks
                            .Where(block => !block.HistoryComplete()) //filter history complete block lastly bacause its not "StreamingFields"
                            .ToList();

                    // Sorting happens before Take, so if Max is 10 and 25 blocks arrive, the 10
                    // newest headlines are kept.
                    result = blocks.Select(block => new CalNewsHeadline().ApplyBlock(block).ToNewsHeadline())
                        .OrderByDescending(h => h.DateTime)
                        .Take(criteria.Max).ToList();
                });

            return result;
        }

        public NewsStory GetStory(string storyid)
        {
            NewsStory result = null;
            
            TsMetrics.Time<CalNewsProviderMetrics>(
                x => x.NewsStoryTimeTaken
                , () =>
                  {
                      var newsStoryQueryCriteria = new NewsStoryQueryCriteria(storyid);
                      var query = CalNewsStory.CQLQuery(newsStoryQueryCriteria);
                      
                      // The first block of a story transaction is skipped, and only the next one
                      // is read.
                      var block = connection.StartTransaction(query)
                                              .TimeoutFirst(defaultTimeout)
                                              .TakeWhileInclusive(ContinueReadingBlocks)
                                              .HandleBlockErrors(true)
                                              .Skip(1) //Skip the initial block
                                              .Take(1) // news stories only return 1 message, we dont even need the 2nd part of the equation
                                              .FirstOrDefault();

                      // No block after the first means nothing usable arrived, which is reported
                      // as CAL news being unreachable.
                      if (null == block)
                      {
                          throw new UnableToReachCalGlobalNewsException();
                      }

                      if (block.HasOfflineNotification())
                      {
                          throw new UnableToReachCalGlobalNewsException();
                      }

                      // A block that was reached but holds no data means the story id was not
                      // found.
                      if (block.HasNoData() || block.IsEmpty())
                      {
                          throw new StoryNotFoundException(storyid);
                      }

                      result = new CalNewsStory().ApplyBlock(block).ToNewsStory();
                  });

            return result;
        }

        bool ContinueReadingBlocks(Block block)
        {
            // A block with no data, an error or an offline notification ends the read.
            bool stopRead = block.HasNoData() || block.HasError() || block.HasOfflineNotification();
            return !stopRead;
        }

        bool ContinueReadingHeadlineBlocks(Block block)
        {
            // Headline reads also stop at the history complete block.
            return !block.HistoryComplete() && ContinueReadingBlocks(block);
        }
    }
}
