/*
 * Declares a "doors" log topic for this feature.
 */
using HeimKit.Core.Diagnostics;

namespace HeimKit.Features.DoorKeeper {
public static class DoorKeeperLogTopics {
  public static readonly LogTopic Doors = new LogTopic("doors");
}
}
