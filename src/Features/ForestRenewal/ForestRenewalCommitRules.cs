/*
 * Holds the checks that decide when a reserved renewal placement may be committed and when it may
 * be reverted to its earlier pending state.
 */
using System;
using HeimKit.Features.ForestRenewal.Models;
namespace HeimKit.Features.ForestRenewal;
internal static class ForestRenewalCommitRules
{
  /// <summary>
  /// A RequiredRevision of 0 never qualifies. With a required revision of 5, a durable revision of
  /// 4 returns false and 5 returns true.
  /// </summary>
  public static bool Ready(RenewalPlacement placement,long durableRevision)=>placement.RequiredRevision>0&&durableRevision>=placement.RequiredRevision&&placement.Decision.State==RenewalState.Reserved&&!placement.MutationStarted;
  public static void RestorePending(RenewalPlacement placement)
  {
    if(placement.MutationStarted||placement.Decision.State!=RenewalState.Reserved||placement.PendingState!=RenewalState.KnownUnloaded&&placement.PendingState!=RenewalState.NoValidLocation)
      throw new InvalidOperationException("An attempted or invalid renewal cannot return to pending.");
    // The decision ticks are restored along with the state.
    placement.Decision.State=placement.PendingState;placement.Decision.DecisionTicks=placement.PreviousDecisionTicks;
  }
}
