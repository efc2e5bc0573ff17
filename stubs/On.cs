// Stand-in for the game: the MMHOOK hooks (On.RoR2.*) the plug-in subscribes to. Each hook wraps the
// game's method; the handler added last runs first and calls the one before it through orig.
using System;

namespace On.RoR2
{
    static class Hooks
    {
        internal static T Wrap<T, H>(H hooks, T body, Func<H, T, T> wrap) where H : Delegate
        {
            // The chain holds the handlers subscribed when Chain runs, so later subscribing or
            // unsubscribing only changes chains built afterwards, unlike MMHOOK, where it takes
            // effect on the next call.
            if (hooks != null) foreach (H hook in hooks.GetInvocationList()) body = wrap(hook, body);
            return body;
        }
    }

    public static class HealthComponent
    {
        public delegate void orig_TakeDamage(global::RoR2.HealthComponent self, global::RoR2.DamageInfo damageInfo);
        public delegate void hook_TakeDamage(orig_TakeDamage orig, global::RoR2.HealthComponent self, global::RoR2.DamageInfo damageInfo);
        public static event hook_TakeDamage TakeDamage;
        internal static orig_TakeDamage Chain(orig_TakeDamage body) => Hooks.Wrap(TakeDamage, body, (hook, inner) => (s, d) => hook(inner, s, d));
    }

    public static class Inventory
    {
        public delegate int orig_GetItemCountEffective_ItemIndex(global::RoR2.Inventory self, global::RoR2.ItemIndex itemIndex);
        public delegate int hook_GetItemCountEffective_ItemIndex(orig_GetItemCountEffective_ItemIndex orig, global::RoR2.Inventory self, global::RoR2.ItemIndex itemIndex);
        public static event hook_GetItemCountEffective_ItemIndex GetItemCountEffective_ItemIndex;
        internal static orig_GetItemCountEffective_ItemIndex Chain(orig_GetItemCountEffective_ItemIndex body)
            => Hooks.Wrap(GetItemCountEffective_ItemIndex, body, (hook, inner) => (s, i) => hook(inner, s, i));
    }

    public static class CharacterBody
    {
        public delegate void orig_RecalculateStats(global::RoR2.CharacterBody self);
        public delegate void hook_RecalculateStats(orig_RecalculateStats orig, global::RoR2.CharacterBody self);
        public static event hook_RecalculateStats RecalculateStats;
        internal static orig_RecalculateStats Chain(orig_RecalculateStats body) => Hooks.Wrap(RecalculateStats, body, (hook, inner) => s => hook(inner, s));
    }
}
