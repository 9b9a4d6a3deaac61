/*
 * Defines the fixed log topics that shared map features report under, one per area.
 */
namespace HeimKit.Features.SharedMap;

using HeimKit.Core.Diagnostics;

public static class SharedMapLogTopics
{
    public static readonly LogTopic Exploration = new("exploration"), Portals = new("portals"), Resources = new("resources"), Dungeons = new("dungeons"), Landmarks = new("landmarks"), Tables = new("tables"), Save = new("save");
}
