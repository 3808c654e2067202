/*
 * Carries a referral code with its share text and progress toward rewards, including yearly counts
 * and whether the cap is reached.
 */
namespace SeltaRel.Core.Models;

public sealed record ReferralInfo(
    bool Available,
    string Code,
    string ShareUrl,
    string ShareText,
    int Goal,
    int MaxRewardsPerYear,
    int InCycle,
    int ToNext,
    int Pending,
    int RewardsDue,
    int RewardsLastYear,
    int MonthsEarned,
    bool CapReached,
    string Message);
