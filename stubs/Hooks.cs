// Stand-in for R2API's RecalculateStatsAPI and the MMHOOK `On.RoR2` hooks: each hook event wraps the game's own
// method, the last one added outermost, and the game's method runs through the chain.
using System;
using RoR2;

namespace R2API
{
    public static class RecalculateStatsAPI
    {
        public delegate void StatHookEventHandler(CharacterBody sender, StatHookEventArgs args);
        public static event StatHookEventHandler GetStatCoefficients;

        public sealed class SkillModifierArgs
        {
            public float cooldownMultAdd;
        }

        public sealed class StatHookEventArgs
        {
            /// <summary>
            /// Only these fields exist; R2API's args carry many more, such as armor and regen.
            /// </summary>
            public float healthMultAdd, damageMultAdd, moveSpeedMultAdd, attackSpeedMultAdd, baseMoveSpeedAdd, critAdd;
            public SkillModifierArgs allSkills = new(), primarySkill = new(), secondarySkill = new(), utilitySkill = new();
        }

        internal static StatHookEventArgs Collect(CharacterBody body)
        {
            var args = new StatHookEventArgs();
            GetStatCoefficients?.Invoke(body, args);
            return args;
        }
    }
}

namespace On.RoR2
{
    internal static class Chain
    {
        internal static TOrig Wrap<THook, TOrig>(THook hooks, TOrig orig, Func<THook, TOrig, TOrig> bind) where THook : Delegate
        {
            if (hooks != null)
                foreach (THook hook in hooks.GetInvocationList()) orig = bind(hook, orig);
            return orig;
        }
    }

    public static class GenericSkill
    {
        public delegate bool orig_ExecuteIfReady(global::RoR2.GenericSkill self);
        public delegate bool hook_ExecuteIfReady(orig_ExecuteIfReady orig, global::RoR2.GenericSkill self);
        public static event hook_ExecuteIfReady ExecuteIfReady;
        /// <summary>
        /// A hook here only runs where the stubbed RoR2 method calls Chained, whereas MMHOOK
        /// detours the method itself, so any call goes through its hooks.
        /// </summary>
        internal static orig_ExecuteIfReady Chained(orig_ExecuteIfReady orig) => Chain.Wrap(ExecuteIfReady, orig, (h, o) => s => h(o, s));
    }

    public static class HealthComponent
    {
        public delegate float orig_Heal(global::RoR2.HealthComponent self, float amount, ProcChainMask procChainMask, bool nonRegen);
        public delegate float hook_Heal(orig_Heal orig, global::RoR2.HealthComponent self, float amount, ProcChainMask procChainMask, bool nonRegen);
        public static event hook_Heal Heal;
        internal static orig_Heal Chained(orig_Heal orig) => Chain.Wrap(Heal, orig, (h, o) => (s, a, p, n) => h(o, s, a, p, n));

        public delegate void orig_TakeDamageProcess(global::RoR2.HealthComponent self, DamageInfo damageInfo);
        public delegate void hook_TakeDamageProcess(orig_TakeDamageProcess orig, global::RoR2.HealthComponent self, DamageInfo damageInfo);
        public static event hook_TakeDamageProcess TakeDamageProcess;
        internal static orig_TakeDamageProcess Chained(orig_TakeDamageProcess orig) => Chain.Wrap(TakeDamageProcess, orig, (h, o) => (s, d) => h(o, s, d));
    }

    public static class Stage
    {
        public delegate void orig_BeginAdvanceStage(global::RoR2.Stage self, SceneDef destinationScene);
        public delegate void hook_BeginAdvanceStage(orig_BeginAdvanceStage orig, global::RoR2.Stage self, SceneDef destinationScene);
        public static event hook_BeginAdvanceStage BeginAdvanceStage;
        internal static orig_BeginAdvanceStage Chained(orig_BeginAdvanceStage orig) => Chain.Wrap(BeginAdvanceStage, orig, (h, o) => (s, d) => h(o, s, d));
    }
}
