using HeimKit.Core.Diagnostics;
namespace HeimKit.Features.SharedMap; public static class SharedMapLogTopics { public static readonly LogTopic Exploration=new("exploration"),Portals=new("portals"),Resources=new("resources"),Dungeons=new("dungeons"),Landmarks=new("landmarks"),Tables=new("tables"),Save=new("save"); }
