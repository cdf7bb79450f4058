/*
 * Exception carrying the id of a news story that was not found, with the default message.
 */
using System;


namespace QuadaRo.MarketData.Common
{
    public class StoryNotFoundException: Exception
    {

        public String StoryId { get; private set; }
        public StoryNotFoundException(String storyid) 
            : base()
        {
            this.StoryId = storyid;
        }
    }
}
