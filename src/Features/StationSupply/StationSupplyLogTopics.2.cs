/*
 * Shared log topic, named "supply", for station supply diagnostics.
 */
using HeimKit.Core.Diagnostics;

namespace HeimKit.Features.StationSupply
{
  public static class StationSupplyLogTopics
  {
    public static readonly LogTopic Supply = new("supply");
  }
}
