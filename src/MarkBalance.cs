using System;

namespace TonySoprano
{
    internal static class FoodBalance
    {
        /// <summary>
        /// Each eat costs 2%, 4%, 8%... of maximum health as the stacks grow. The result may be
        /// zero or below, in which case the caller kills the body.
        /// </summary>
        internal static float HealthAfterCost(float health, float fullHealth, int stacks)
        {
            if (stacks <= 0) return health;
            return (float)(health - fullHealth * 0.02 * Math.Pow(2, stacks - 1));
        }

        /// <summary>
        /// 15% of maximum health as barrier per stack.
        /// </summary>
        internal static float BarrierFraction(int stacks) => 0.15f * Math.Max(0, stacks);

        internal static float DamageBonus(int stacks) => 0.05f * Math.Max(0, stacks);
    }

    internal static class MarkBalance
    {
        const int MaxStacks = 100;

        /// <summary>
        /// Diminishing: 1 stack gives 1%, each further stack 1% of what is left, capped at 100
        /// stacks (63.4%).
        /// </summary>
        internal static float ScaledFraction(int stacks)
        {
            if (stacks <= 0) return 0f;
            return (float)(1 - Math.Pow(0.99, Math.Min(stacks, MaxStacks)));
        }

        /// <summary>
        /// A percent roll: 10 at one stack and 1 more for each extra stack.
        /// </summary>
        internal static float ProcChance(int stacks) => stacks <= 0 ? 0f : 9f + stacks;

        /// <summary>
        /// $1 at one stack and $1 more for each extra stack.
        /// </summary>
        internal static uint CurrencyReward(int stacks) => stacks <= 0 ? 0u : (uint)stacks;
    }
}
