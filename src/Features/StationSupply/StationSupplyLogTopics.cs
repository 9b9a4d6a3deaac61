/*
 * Defines the "supply" log topic for station supply messages.
 */
using HeimKit.Core.Diagnostics;

namespace HeimKit.Features.StationSupply
{
    public static class StationSupplyLogTopics
    {
        public static readonly LogTopic Supply = new LogTopic("supply");
    }
}
