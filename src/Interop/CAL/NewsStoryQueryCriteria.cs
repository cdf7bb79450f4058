using System;

using QuadaRo.MarketData.Interop.CAL.News;

namespace QuadaRo.MarketData.Interop.CAL
{
    /// <summary>
    /// Convenience class that encapsulates the creation of a CQL criteria clause compatible with the
    /// StoryId (which is actually made up of both a ProviderId and ItemId).    
    /// 
    /// <remarks>
    /// The EDD and CAL convention is to convert the unique key into a string delimted series of fields
    /// 
    /// #provider_id#item_#
    /// </remarks>
    /// </summary>
    class NewsStoryQueryCriteria
    {
        /// <summary>
        /// FormatStoryId uses this separator, and the constructor splits on a literal pipe, so the
        /// two must stay the same.
        /// </summary>
        private const string Delimiter = "|";

        public string ProviderId { get; private set; }
        public string StoryId { get; private set; }

        /// <summary>
        /// Accepts exactly two pipe-separated parts, e.g. "12|345". Null, no pipe or more than one
        /// pipe throws ArgumentException. Empty parts such as "|" are accepted.
        /// </summary>
        public NewsStoryQueryCriteria(string storyid)
        {
            var parts = (storyid ?? "").Split("|".ToCharArray());
            if (parts.Length != 2)
                throw new ArgumentException("Invalid story id: " + storyid, "storyid");

            ProviderId = parts[0];
            StoryId = parts[1];
        }

        public static string FormatStoryId(CalNewsHeadline headline)
        {
            return FormatStoryId(headline.ProviderId, headline.StoryId);
        }

        public static string FormatStoryId(CalNewsStory story)
        {
            return FormatStoryId(story.ProviderId, story.StoryId);
        }

        /// <summary>
        /// Craft a StoryId out of a provider and item id
        /// </summary>
        /// <param name="providerId">The provider id</param>
        /// <param name="storyId">The story id</param>
        /// <returns>A string version of the a compound key represented by provider and item ids</returns>
        private static string FormatStoryId(uint providerId, ulong storyId)
        {
            // e.g. provider 12 and story 345 give "12|345".
            return string.Format("{0}{1}{2}", providerId, NewsStoryQueryCriteria.Delimiter, storyId);
        }
    }
}
