/*
 * Defines the three orders a tame can hold: follow, stay or wait.
 */
using BepInEx.Configuration;
using HeimKit.Configuration;
using HeimKit.Core.Diagnostics;
using HeimKit.Core.Players.Models;
using HeimKit.Core.Scheduling;

namespace HeimKit.Features.TameTravel.Models;

internal enum TameOrder { Follow, Stay, Wait }
