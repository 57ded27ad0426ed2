/*
 * Pairs a validity flag with a subscriber list that the constructor creates empty, so it starts
 * non-null.
 */
using System.Collections.Generic;

namespace Ellalix.Cyrorel.Tools.AWI.DTO
{
    public class AwiSubscribers
    {
        public bool Valid { get; set; }

        public List<SubscriberData> Subscribers { get; set; }

        public AwiSubscribers()
        {
            Subscribers = new List<SubscriberData>();
        }
    }
}
