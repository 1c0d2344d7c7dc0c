/*
 * Keeps each player's hexes and the timed state they drive, and applies their effects through
 * stat, damage, heal, skill and death hooks. Picks are stored per CharacterMaster, so they outlive
 * body respawns; short-lived buffs, cooldowns and trigger windows are keyed by CharacterBody or by
 * (attacker, victim) pairs. Any change to picks raises Changed and then refreshes every live body,
 * so model scale and stats follow at once. The damage, death and skill hooks do their work only on
 * the server and send the visible parts (Get Excited, Tap Dancer, Shrink and Tank Engine stacks)
 * to clients as messages. Reset clears everything at run start and end, and OnStageBegin clears
 * only the Tooth Fairy state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections;
using R2API;
using R2API.Networking;
using R2API.Networking.Interfaces;
using UnityEngine.Networking;
using BepInEx;
using UnityEngine;
using RoR2;




namespace HexedRisk
{
    /// <summary>
    /// All members are static, so state is shared across every player in the run until Reset or
    /// ClearRuntimeEffects empties it.
    /// </summary>
    internal static class HexRunState
    {
        /// <summary>
        /// Both proc casts are set on a ProcChainMask before an on-hit event is replayed, so the
        /// replayed hit is recognised and cannot start another replay.
        /// </summary>
        private const ProcType DoubleTapProc = (ProcType)15;
        private const ProcType EtherealWeaponProc = (ProcType)26;
        /// <summary>
        /// A hit whose damage source has any bit of this mask in common is rerolled for a crit
        /// under Vulnerability.
        /// </summary>
        private const DamageSource VulnerabilitySourceMask = (DamageSource)64;
        /// <summary>
        /// Owned hexes per player master; every stored count is 1, so code treats any value above 0
        /// as "owned".
        /// </summary>
        private static readonly Dictionary<CharacterMaster, Dictionary<HexId, int>> PlayerStacks = new Dictionary<CharacterMaster, Dictionary<HexId, int>>();
        /// <summary>
        /// Fixed-time moment when the Get Excited speed buff ends; FixedUpdate removes the entry
        /// once that time passes.
        /// </summary>
        private static readonly Dictionary<CharacterBody, float> ExcitedUntil = new Dictionary<CharacterBody, float>();
        /// <summary>
        /// Tap Dancer stack count plus expiry time per body; the stacks are dropped to zero once
        /// EndTime passes.
        /// </summary>
        private static readonly Dictionary<CharacterBody, TimedStackState> TapDancerStates = new Dictionary<CharacterBody, TimedStackState>();
        /// <summary>
        /// Earliest fixed time at which a burn tick may next refund Infernal Conduit cooldowns.
        /// </summary>
        private static readonly Dictionary<CharacterBody, float> InfernalNextRecharge = new Dictionary<CharacterBody, float>();
        /// <summary>
        /// Counts Circle of Death triggers inside a one-second window per body.
        /// </summary>
        private static readonly Dictionary<CharacterBody, TriggerWindow> CircleTriggerWindows = new Dictionary<CharacterBody, TriggerWindow>();
        /// <summary>
        /// Elite-kill stacks kept per master so a new body keeps its size and cooldown bonuses.
        /// </summary>
        private static readonly Dictionary<CharacterMaster, int> ShrinkEngineStacks = new Dictionary<CharacterMaster, int>();
        private static readonly Dictionary<CharacterMaster, int> TankEngineStacks = new Dictionary<CharacterMaster, int>();
        /// <summary>
        /// Armor-bypass stacks per master, capped at 10 and cleared each stage.
        /// </summary>
        private static readonly Dictionary<CharacterMaster, int> ToothStacks = new Dictionary<CharacterMaster, int>();
        /// <summary>
        /// Damage summed against one victim within a 4-second window, plus whether that window
        /// already granted a stack.
        /// </summary>
        private static readonly Dictionary<(CharacterMaster, HealthComponent), ToothProgress> ToothProgresses = new Dictionary<(CharacterMaster, HealthComponent), ToothProgress>();
        /// <summary>
        /// Fixed time at which Near-Death Insight can save the player again.
        /// </summary>
        private static readonly Dictionary<CharacterMaster, float> NearDeathReadyAt = new Dictionary<CharacterMaster, float>();
        /// <summary>
        /// Per attacker-victim cooldown for the Ethereal Weapon replay.
        /// </summary>
        private static readonly Dictionary<(CharacterBody, HealthComponent), float> EtherealReadyAt = new Dictionary<(CharacterBody, HealthComponent), float>();
        /// <summary>
        /// Counts Mystic Punch triggers inside a one-second window per body.
        /// </summary>
        private static readonly Dictionary<CharacterBody, TriggerWindow> MysticPunchWindows = new Dictionary<CharacterBody, TriggerWindow>();
        /// <summary>
        /// Victims being executed right now, so the kill and the blast it fires cannot start a
        /// second execution.
        /// </summary>
        private static readonly HashSet<HealthComponent> DropkickExecuting = new HashSet<HealthComponent>();
        /// <summary>
        /// Loaded on first use and then reused for every Magic Missile volley.
        /// </summary>
        private static GameObject _missileProjectilePrefab;
        /// <summary>
        /// Raised after any change to a player's hex set, before bodies are refreshed.
        /// </summary>
        internal static event Action Changed;
        /// <summary>
        /// Returns 0 for a null master, an unknown master or a hex not taken, so callers can pass
        /// unchecked masters.
        /// </summary>
        internal static int GetStacks(CharacterMaster master, HexId id) { return master != null && PlayerStacks.TryGetValue(master, out var stacks) && stacks.TryGetValue(id, out var count) ? count : 0; }
        /// <summary>
        /// Returns the stored dictionary itself, not a snapshot.
        /// </summary>
        internal static IEnumerable<KeyValuePair<HexId,int>> Enumerate(CharacterMaster master) { return PlayerStacks.TryGetValue(master, out var stacks) ? stacks : Array.Empty<KeyValuePair<HexId,int>>(); }
        /// <summary>
        /// Yields lazily from PlayerStacks, so adding a player while the caller is still iterating
        /// throws.
        /// </summary>
        internal static IEnumerable<KeyValuePair<CharacterMaster, IEnumerable<KeyValuePair<HexId,int>>>> EnumeratePlayers()
        { foreach (var entry in PlayerStacks) if (entry.Key != null) yield return new KeyValuePair<CharacterMaster, IEnumerable<KeyValuePair<HexId,int>>>(entry.Key, entry.Value); }
        /// <summary>
        /// Runtime effects are cleared first so the final refresh rebuilds bodies with no scale
        /// markers or bonuses.
        /// </summary>
        internal static void Reset() { ClearRuntimeEffects(); PlayerStacks.Clear(); Changed?.Invoke(); RefreshAllBodies(); }
        /// <summary>
        /// Records one pick for a master; a few ids are consumed as one-shot rewards that add other
        /// hexes instead of storing themselves.
        /// </summary>
        internal static void Add(CharacterMaster master, HexId id)
        {
            var stacks = GetOrCreateStacks(master);
            if (id == HexId.PandorasBox)
            {
                // Pandora's Box clears the set and rolls as many prismatic hexes as were held
                // before; for example, three held hexes become three random prismatic ones, and an
                // empty set gains nothing.
                int excluded = stacks.Count;
                stacks.Clear();
                AddRandomUnique(stacks, HexCatalog.PrismaticPool, excluded);
            }
            else if (id == HexId.TransmuteChaos)
            {
                // Each call draws separately, so the two rewards can come from different pools but
                // never repeat an id.
                AddChaosReward(stacks);
                AddChaosReward(stacks);
            }
            else if (id == HexId.TransmutePrismatic) AddRandomUnique(stacks, HexCatalog.PrismaticPool, 1);
            else if (id == HexId.TransmuteGold) AddRandomUnique(stacks, HexCatalog.GoldPool, 1);
            else stacks[id] = 1;
            // Listeners are notified before bodies are refreshed, so both see the updated set.
            Changed?.Invoke(); RefreshAllBodies();
        }
        private static void AddChaosReward(Dictionary<HexId,int> stacks)
        {
            int roll = UnityEngine.Random.Range(0, 100); // Inclusive min, exclusive max.
            // Rolls 80 to 99 give a prismatic hex (20 percent) and the rest a gold one.
            AddRandomUnique(stacks, roll >= 80 ? HexCatalog.PrismaticPool : HexCatalog.GoldPool, 1);
        }
        /// <summary>
        /// Draws up to count distinct hexes from the pool that the player does not already own; it
        /// stops early when the pool runs out, so a fully owned pool adds nothing.
        /// </summary>
        private static void AddRandomUnique(Dictionary<HexId,int> stacks, IReadOnlyList<HexId> pool, int count)
        {
            List<HexId> available = new List<HexId>();
            foreach (var candidate in pool) if (!stacks.ContainsKey(candidate)) available.Add(candidate);
            while (count-- > 0 && available.Count > 0)
            {
                // Each drawn index is removed from the list, so one call never picks the same hex
                // twice.
                int index = UnityEngine.Random.Range(0, available.Count);
                stacks[available[index]] = 1;
                available.RemoveAt(index);
            }
        }
        /// <summary>
        /// Overwrites a master's set wholesale; any positive count is stored as 1, and ids that are
        /// not defined in HexId are dropped.
        /// </summary>
        internal static void Replace(CharacterMaster master, IEnumerable<KeyValuePair<HexId,int>> values)
        {
            var stacks = GetOrCreateStacks(master); stacks.Clear();
            foreach (var item in values) if (item.Value > 0 && Enum.IsDefined(typeof(HexId), item.Key)) stacks[item.Key] = 1;
            Changed?.Invoke(); RefreshAllBodies();
        }
        private static Dictionary<HexId,int> GetOrCreateStacks(CharacterMaster master)
        {
            // Creates and registers the inner dictionary on first use, so later calls for the same
            // master share it.
            if (!PlayerStacks.TryGetValue(master, out var stacks)) { stacks = new Dictionary<HexId,int>(); PlayerStacks[master] = stacks; }
            return stacks;
        }
        /// <summary>
        /// Adds hex stat modifiers during stat recalculation; timed buffs count only while their
        /// end time is later than the current fixed time, which is why FixedUpdate forces a
        /// recalculation when they expire.
        /// </summary>
        internal static void ApplyStats(CharacterBody body, RecalculateStatsAPI.StatHookEventArgs args)
        {
            if (body == null) return;
            var master = body.master;
            if (IsPlayerBody(body))
            {
                if (GetStacks(master, HexId.GlassCannon) > 0) { args.healthMultAdd -= .30f; args.damageMultAdd += .25f; }
                // Get Excited gives +40% move speed and +20% attack speed until its timer passes.
                if (ExcitedUntil.TryGetValue(body, out float end) && end > Time.fixedTime) { args.moveSpeedMultAdd += .40f; args.attackSpeedMultAdd += .20f; }
                if (TapDancerStates.TryGetValue(body, out var tapDance) && tapDance.EndTime > Time.fixedTime)
                {
                    // Each Tap Dancer stack adds one flat unit of base move speed. Speed above
                    // base then converts to attack speed at 0.75 per 100 percent: base 7 with 7
                    // stacks gives 14/7 − 1 = 1, so +0.75 attack speed. body.moveSpeed holds the
                    // value from the previous recalculation.
                    float speed = 1f * tapDance.Stacks;
                    args.baseMoveSpeedAdd += speed;
                    float effectiveSpeed = Mathf.Max(body.moveSpeed, body.baseMoveSpeed + speed);
                    args.attackSpeedMultAdd += Mathf.Max(0f, effectiveSpeed / Mathf.Max(1f,body.baseMoveSpeed)-1f)*.75f;
                }
                if (GetStacks(master, HexId.ShowYourSword) > 0) { args.healthMultAdd += .24f; args.damageMultAdd += .24f; args.attackSpeedMultAdd += .20f; args.moveSpeedMultAdd += .20f; }
                // Each Shrink Engine stack cuts all cooldowns by 5%, capped at 80% from 16 stacks,
                // with no cap on the 5% move speed per stack.
                if (master != null && ShrinkEngineStacks.TryGetValue(master, out int shrink)) { args.allSkills.cooldownMultAdd -= Mathf.Min(.8f, shrink*.05f); args.moveSpeedMultAdd += shrink*.05f; }
                if (GetStacks(master, HexId.Goliath) > 0) { args.healthMultAdd += .50f; args.damageMultAdd += .25f; args.moveSpeedMultAdd -= .10f; }
                // Each Tank Engine stack adds 10% max health.
                if (master != null && TankEngineStacks.TryGetValue(master, out int tank)) args.healthMultAdd += tank * .10f;
                if (GetStacks(master, HexId.Vulnerability) > 0) args.critAdd += 25f;
                // Primary, secondary and utility cooldowns are cut by 40%; the special is blocked
                // outright in OnSkillExecute.
                if (GetStacks(master, HexId.BackToBasics) > 0) { args.primarySkill.cooldownMultAdd -= .40f; args.secondarySkill.cooldownMultAdd -= .40f; args.utilitySkill.cooldownMultAdd -= .40f; }
                if (GetStacks(master, HexId.GiantSlayer) > 0) args.moveSpeedMultAdd += .20f;
            }
            // Applies to any body whose owner master holds Minionmancer and is a player, whether
            // or not the minion body itself is a player body.
            if (GetStacks(body.master?.minionOwnership?.ownerMaster, HexId.Minionmancer) > 0 && IsPlayerMinion(body)) { args.healthMultAdd += .40f; args.damageMultAdd += .40f; }
        }
        /// <summary>
        /// Runs on every character death; kill rewards go to the player killer, and stack loss
        /// falls on a player who dies.
        /// </summary>
        internal static void OnCharacterDeath(DamageReport report)
        {
            if (!NetworkServer.active) return;
            CharacterBody killer = report.attackerBody;
            // A kill by a minion or other owned body is credited to the owning master's current
            // body.
            if (!IsPlayerBody(killer)) killer = report.attackerOwnerMaster?.GetBody();
            if (IsPlayerBody(killer))
            {
                if (GetStacks(killer.master, HexId.GetExcited) > 0)
                {
                    // Elite or boss kills give 8 seconds of Get Excited and others 4; the server
                    // applies it and then sends the same duration to clients.
                    float duration = report.victimIsElite || report.victimIsBoss ? 8f : 4f;
                    ActivateGetExcited(killer, duration);
                    new GetExcitedMessage(killer.gameObject, duration).Send(NetworkDestination.Clients);
                }
                // Shrink Engine grows only on elite kills, while Tank Engine also counts bosses.
                if (GetStacks(killer.master, HexId.ShrinkEngine) > 0 && report.victimIsElite && killer.master != null)
                    SetAndBroadcastShrinkStacks(killer.master, GetShrinkStacks(killer.master) + 1);
                if (GetStacks(killer.master, HexId.TankEngine) > 0 && (report.victimIsElite || report.victimIsBoss) && killer.master != null)
                    SetAndBroadcastTankStacks(killer.master, GetTankStacks(killer.master) + 1);
            }
            // If the victim is a player, both engines keep 35% of their stacks rounded down; for
            // example, 10 stacks become 3.
            CharacterMaster dyingOwner = IsPlayerBody(report.victimBody) ? report.victimBody.master : null;
            if (GetStacks(dyingOwner, HexId.ShrinkEngine) > 0 && dyingOwner != null)
                SetAndBroadcastShrinkStacks(dyingOwner, Mathf.FloorToInt(GetShrinkStacks(dyingOwner) * .35f));
            if (GetStacks(dyingOwner, HexId.TankEngine) > 0 && dyingOwner != null)
                SetAndBroadcastTankStacks(dyingOwner, Mathf.FloorToInt(GetTankStacks(dyingOwner) * .35f));
        }
        /// <summary>
        /// Wraps skill activation: Back to Basics stops the special before the original runs, and
        /// the other effects fire only after a successful server-side activation.
        /// </summary>
        internal static bool OnSkillExecute(On.RoR2.GenericSkill.orig_ExecuteIfReady orig, GenericSkill self)
        {
            CharacterBody body = self.characterBody;
            if (GetStacks(body?.master, HexId.BackToBasics) > 0 && IsPlayerBody(body) && body.skillLocator != null && self == body.skillLocator.special)
                return false;
            // Earthwake and Archmage are skipped when the skill did not fire, for example while it
            // is still on cooldown.
            bool executed = orig(self);
            if (!executed || !NetworkServer.active) return executed;
            // The blast runs on the plugin's coroutine because it waits one second after the
            // utility is used.
            if (GetStacks(body?.master, HexId.Earthwake) > 0 && IsPlayerBody(body) && body.skillLocator != null && self == body.skillLocator.utility)
                Plugin.Instance.StartManagedCoroutine(DetonateEarthwake(body));
            // Refunds 30% of the used skill's base cooldown to one other skill still cooling down;
            // for example, a 10-second skill refunds 3 seconds.
            if (GetStacks(body?.master, HexId.Archmage) > 0 && IsPlayerBody(body))
                RechargeRandomOtherSkill(body, self, self.baseRechargeInterval*.30f);
            return executed;
        }
        /// <summary>
        /// Server-side entry for player hits; each handler checks its own hex, so the order here is
        /// the order the effects apply.
        /// </summary>
        internal static void OnServerDamageDealt(DamageReport report)
        {
            if (!NetworkServer.active || report.attackerBody == null || report.victim == null || report.victimBody == null) return;
            var attacker = report.attackerBody;
            if (!IsPlayerBody(attacker)) return;
            HandleTapDancer(report, attacker);
            HandleDoubleTap(report, attacker);
            HandleMagicMissile(report, attacker);
            HandleInfernalConduit(report, attacker);
            HandleDropkick(report, attacker);
            HandleShowYourSword(report, attacker);
            HandleToothFairy(report, attacker);
            HandleEtherealWeapon(report, attacker);
            HandleFirebrand(report, attacker);
            HandleMysticPunch(report, attacker);
        }

        /// <summary>
        /// Each primary hit adds one stack and resets the 4-second timer; an expired state starts
        /// again from 0, and the count is capped by the stage-based limit.
        /// </summary>
        private static void HandleTapDancer(DamageReport report, CharacterBody attacker)
        {
            if (GetStacks(attacker.master, HexId.TapDancer) == 0 || report.damageInfo.damageType.damageSource != DamageSource.Primary) return;
            int current = TapDancerStates.TryGetValue(attacker, out var state) && state.EndTime > Time.fixedTime ? state.Stacks : 0;
            int next = Mathf.Min(GetTapDancerStackLimit(), current + 1);
            ActivateTapDancer(attacker, next, 4f);
            new TapDancerMessage(attacker.gameObject, next, 4f).Send(NetworkDestination.Clients);
        }
        private static void HandleDoubleTap(DamageReport report, CharacterBody attacker)
        {
            // ProcChainMask is copied here, so the marked copy only applies once it is assigned to
            // the damage info.
            ProcChainMask mask = report.damageInfo.procChainMask;
            // Each crit replays the on-hit item effects once; the marker bit set on the replay
            // stops it from chaining.
            if (GetStacks(attacker.master, HexId.DoubleTap) == 0 || !report.damageInfo.crit || mask.HasProc(DoubleTapProc)) return;
            mask.AddProc(DoubleTapProc);
            var again = report.damageInfo; var before = again.procChainMask;
            again.procChainMask = mask;
            GlobalEventManager.instance.OnHitEnemy(again, report.victimBody.gameObject);
            // The original mask is put back so the remaining handlers see the hit as it came in.
            again.procChainMask = before;
        }
        private static void HandleMagicMissile(DamageReport report, CharacterBody attacker)
        {
            ProcChainMask mask = report.damageInfo.procChainMask;
            // Only secondary, utility and special damage fires missiles, and missile hits carry
            // the Missile proc, so they never fire more.
            if (GetStacks(attacker.master, HexId.MagicMissile) == 0 || !IsNonPrimarySkillDamage(report.damageInfo) || mask.HasProc(ProcType.Missile)) return;
            _missileProjectilePrefab ??= LegacyResourcesAPI.Load<GameObject>("Prefabs/Projectiles/MissileProjectile");
            if (_missileProjectilePrefab == null) return;
            mask.AddProc(ProcType.Missile);
            // Each of the three missiles deals 1% of the victim's max health; against bosses this
            // is capped at three times the attacker's damage, so a 5000-health boss against 12
            // damage gives min(50, 36) = 36 per missile.
            float flatDamage = report.victimBody.maxHealth * .01f;
            if (report.victimIsBoss) flatDamage = Mathf.Min(flatDamage, attacker.damage * 3f);
            for (int i = 0; i < 3; i++) MissileUtils.FireMissile(attacker.corePosition, attacker, mask, report.victimBody.gameObject, flatDamage, Util.CheckRoll(attacker.crit, attacker.master), _missileProjectilePrefab, DamageColorIndex.Item, true);
        }
        private static void HandleInfernalConduit(DamageReport report, CharacterBody attacker)
        {
            // Burn ticks refund cooldowns and return early, while direct skill hits apply burn, so
            // a burn cannot refund and then re-apply itself.
            if (GetStacks(attacker.master, HexId.InfernalConduit) == 0) return;
            var dot = report.damageInfo.dotIndex;
            if (dot == DotController.DotIndex.Burn || dot == DotController.DotIndex.StrongerBurn)
            {
                // The 0.25-second gate limits refunds to at most four per second however many
                // burns tick.
                if (!InfernalNextRecharge.TryGetValue(attacker, out float next) || next <= Time.fixedTime)
                {
                    InfernalNextRecharge[attacker] = Time.fixedTime + .25f;
                    RechargeAllSkills(attacker, .20f);
                }
                return;
            }
            // Missile hits are excluded so Magic Missile volleys do not also ignite.
            if (IsSkillDamage(report.damageInfo) && !report.damageInfo.procChainMask.HasProc(ProcType.Missile))
            {
                var dotInfo = new InflictDotInfo { victimObject = report.victimBody.gameObject, attackerObject = attacker.gameObject, dotIndex = DotController.DotIndex.Burn, duration = 3f, damageMultiplier = .5f };
                DotController.InflictDot(ref dotInfo);
            }
        }
        private static void HandleDropkick(DamageReport report, CharacterBody attacker)
        {
            // The execute threshold starts at 10% and rises one point per full 200 max health: 450
            // health gives floor(2.25) = 2, so 12%.
            float threshold = .10f + Mathf.Floor(attacker.maxHealth / 200f) * .01f;
            // HashSet.Add returns false if the victim is already being executed, so a re-entrant
            // call from the kill or blast bails out here.
            if (GetStacks(attacker.master, HexId.Dropkick) == 0 || report.victimIsBoss || !report.victim.alive || report.victim.combinedHealthFraction > threshold || !DropkickExecuting.Add(report.victim)) return;
            try
            {
                // The position is read before the kill so the blast lands where the victim stood.
                var victim = report.victimBody; Vector3 position = victim.corePosition;
                if (victim.characterMotor != null)
                {
                    Vector3 away = (victim.corePosition - attacker.corePosition).normalized;
                    // The victim is knocked away from the attacker and upward before being killed.
                    victim.characterMotor.ApplyForce(away * 2800f + Vector3.up * 900f, true, false);
                }
                report.victim.Suicide(attacker.gameObject, attacker.gameObject);
                FireBlast(attacker, position, 2f, 8f, 0f);
            }
            finally { DropkickExecuting.Remove(report.victim); }
        }
        /// <summary>
        /// Heals 5% of the damage actually dealt.
        /// </summary>
        private static void HandleShowYourSword(DamageReport report, CharacterBody attacker)
        { if (GetStacks(attacker.master, HexId.ShowYourSword) > 0 && report.damageDealt > 0) attacker.healthComponent?.Heal(report.damageDealt*.05f,default,true); }
        /// <summary>
        /// A stack is earned by dealing 25% of a victim's full combined health within 4 seconds of
        /// the first hit; each window awards at most once, and a new window starts after expiry.
        /// </summary>
        private static void HandleToothFairy(DamageReport report, CharacterBody attacker)
        {
            if (GetStacks(attacker.master, HexId.ToothFairy) == 0 || attacker.master == null || report.victim == null || report.damageDealt <= 0) return;
            var key = (attacker.master, report.victim); float now = Time.fixedTime;
            ToothProgress progress = ToothProgresses.TryGetValue(key, out var existing) && existing.EndTime > now ? existing : new ToothProgress(0f, now + 4f, false);
            if (progress.Awarded) return;
            float damage = progress.Damage + report.damageDealt;
            // For example, against 800 combined health, hits of 120 and 90 total 210, which is
            // over 200 and awards a stack, capped at 10 in all.
            if (damage < report.victim.fullCombinedHealth * .25f) ToothProgresses[key] = new ToothProgress(damage, progress.EndTime, false);
            else { ToothProgresses[key] = new ToothProgress(damage, progress.EndTime, true); ToothStacks[attacker.master] = Mathf.Min(10, (ToothStacks.TryGetValue(attacker.master, out int count)?count:0)+1); }
        }
        /// <summary>
        /// Replays on-hit effects for skill hits at most once per attacker-victim pair every half
        /// second, with the proc coefficient raised to at least 1.
        /// </summary>
        private static void HandleEtherealWeapon(DamageReport report, CharacterBody attacker)
        {
            if (GetStacks(attacker.master, HexId.EtherealWeapon) == 0 || !IsSkillDamage(report.damageInfo) || report.damageInfo.procChainMask.HasProc(EtherealWeaponProc)) return;
            var key = (attacker, report.victim); if (EtherealReadyAt.TryGetValue(key, out float next) && next > Time.fixedTime) return;
            EtherealReadyAt[key] = Time.fixedTime + .5f;
            // The mask and coefficient are saved and restored after the replay so later handlers
            // read the original values.
            var again = report.damageInfo; var mask = again.procChainMask; var (before, coefficient) = (mask, again.procCoefficient); mask.AddProc(EtherealWeaponProc); again.procChainMask = mask; again.procCoefficient = Mathf.Max(1f, again.procCoefficient);
            GlobalEventManager.instance.OnHitEnemy(again, report.victimBody.gameObject);
            again.procChainMask = before; again.procCoefficient = coefficient;
        }
        private static void HandleFirebrand(DamageReport report, CharacterBody attacker)
        {
            // Any direct hit with a nonzero proc coefficient ignites; burn ticks carry a dot
            // index, so they cannot re-ignite.
            if (GetStacks(attacker.master, HexId.Firebrand) == 0 || report.damageInfo.procCoefficient <= 0 || report.damageInfo.dotIndex != DotController.DotIndex.None) return;
            // The burn deals 0.5% of the victim's full combined health over 5 seconds.
            var info = new InflictDotInfo { victimObject = report.victimBody.gameObject, attackerObject = attacker.gameObject, dotIndex = DotController.DotIndex.Burn, duration = 5f, totalDamage = report.victim.fullCombinedHealth*.005f };
            DotController.InflictDot(ref info);
        }
        private static void HandleMysticPunch(DamageReport report, CharacterBody attacker)
        {
            // A hit counts as coming from an on-hit effect if any proc bit is set, or if it has no
            // damage source and a proc coefficient below 1.
            bool fromOnHitEffect = report.damageInfo.procChainMask.mask != 0 || (report.damageInfo.procCoefficient < 1f && report.damageInfo.damageType.damageSource == DamageSource.NoneSpecified);
            if (GetStacks(attacker.master, HexId.MysticPunch) == 0 || !fromOnHitEffect) return;
            // Up to four triggers per one-second window, each refunding 0.25 seconds to all
            // skills; the window is fixed from its first trigger and does not slide.
            float now = Time.fixedTime; var entry = MysticPunchWindows.TryGetValue(attacker, out var active) && active.EndTime > now ? active : new TriggerWindow(0, now + 1f);
            if (entry.Count >= 4) return;
            MysticPunchWindows[attacker] = new TriggerWindow(entry.Count+1, entry.EndTime);
            RechargeAllSkills(attacker, .25f);
        }
        /// <summary>
        /// Adjusts damage before the original processing runs; returning without calling orig drops
        /// the hit entirely.
        /// </summary>
        internal static void OnTakeDamageProcess(On.RoR2.HealthComponent.orig_TakeDamageProcess orig, HealthComponent self, DamageInfo damageInfo)
        {
            if (NetworkServer.active)
            {
                var attacker = ResolveAttackerBody(damageInfo.attacker);
                if (IsPlayerBody(attacker))
                {
                    var source = damageInfo.damageType.damageSource;
                    // Rerolls the crit with the attacker's own crit chance for matching sources
                    // and for all DoT ticks, which can also turn an existing crit off.
                    if (GetStacks(attacker.master, HexId.Vulnerability) > 0 && ((source & VulnerabilitySourceMask) != 0 || damageInfo.dotIndex != DotController.DotIndex.None))
                    {
                        damageInfo.crit = Util.CheckRoll(attacker.crit, attacker.master);
                    }
                    if (GetStacks(attacker.master, HexId.BackToBasics) > 0 && (source == DamageSource.Primary || source == DamageSource.Secondary || source == DamageSource.Utility)) damageInfo.damage *= 1.5f;
                    if (GetStacks(attacker.master, HexId.GiantSlayer) > 0 && self.body != null)
                    {
                        // Bonus from target size: ratio × 10%, clamped to between 10% and 30%,
                        // only when the target is larger; a target twice the attacker's radius
                        // takes 1.2× damage, and five times takes 1.3×.
                        float ratio = self.body.bestFitRadius / Mathf.Max(.1f, attacker.bestFitRadius); if (ratio > 1f) damageInfo.damage *= 1f + Mathf.Clamp(ratio * .1f, .1f, .3f);
                    }
                    // Direct hits from more than 15 units away do nothing at all; DoT ticks still
                    // land.
                    if (GetStacks(attacker.master, HexId.ShowYourSword) > 0 && damageInfo.dotIndex == DotController.DotIndex.None && self.body != null && Vector3.Distance(attacker.corePosition, self.body.corePosition) > 15f)
                        return;
                    // Each Tooth Fairy stack gives a 10% chance to ignore armor, so 10 stacks
                    // always bypass it.
                    if (GetStacks(attacker.master, HexId.ToothFairy) > 0 && attacker.master != null && ToothStacks.TryGetValue(attacker.master, out int stacks) && Util.CheckRoll(stacks * 10f, attacker.master))
                        damageInfo.damageType |= DamageType.BypassArmor;
                }
                var target = self.body;
                // A hit that would take all combined health is rejected once every 240 seconds,
                // and the player is topped up to 35% of full combined health.
                if (GetStacks(target?.master, HexId.NearDeathInsight) > 0 && IsPlayerBody(target) && target.master != null && damageInfo.damage >= self.combinedHealth)
                {
                    if (!NearDeathReadyAt.TryGetValue(target.master, out float next) || next <= Time.fixedTime)
                    {
                        NearDeathReadyAt[target.master] = Time.fixedTime + 240f;
                        damageInfo.rejected = true;
                        // orig still runs on the rejected hit so the game handles it as a blocked
                        // hit.
                        orig(self, damageInfo);
                        // Heals only the gap to 35%: with 1000 full and 100 current, it heals 250.
                        self.Heal(Mathf.Max(0f,self.fullCombinedHealth*.35f-self.combinedHealth), default, true);
                        return;
                    }
                }
            }
            orig(self, damageInfo);
        }
        /// <summary>
        /// Back to Basics raises incoming heals by 50% before they apply; Circle of Death then
        /// turns the amount actually healed into damage on the nearest enemy.
        /// </summary>
        internal static float OnHeal(On.RoR2.HealthComponent.orig_Heal orig, HealthComponent self, float amount, ProcChainMask procChainMask, bool nonRegen)
        {
            if (GetStacks(self.body?.master, HexId.BackToBasics) > 0 && IsPlayerBody(self.body)) amount *= 1.5f;
            float healed = orig(self, amount, procChainMask, nonRegen);
            if (!NetworkServer.active || healed <= 0f || GetStacks(self.body?.master, HexId.CircleOfDeath) == 0 || !IsPlayerBody(self.body)) return healed;
            var owner = self.body; float now = Time.fixedTime;
            // At most four triggers per one-second window, which keeps constant regeneration from
            // hitting every tick.
            var window = CircleTriggerWindows.TryGetValue(owner, out var state) && state.EndTime > now ? state : new TriggerWindow(0, now+1f); if (window.Count >= 4) return healed;
            CircleTriggerWindows[owner] = new TriggerWindow(window.Count+1,window.EndTime);
            var target = FindClosestEnemy(owner.corePosition);
            // Deals 1.5× the amount healed, so healing 20 deals 30. The proc coefficient is 0, so
            // this damage does not trigger item or hex on-hit effects that need a proc.
            target?.healthComponent?.TakeDamage(new DamageInfo { attacker=owner.gameObject, inflictor=owner.gameObject, damage=healed*1.5f, position=target.corePosition, procCoefficient=0f, damageType=DamageTypeCombo.Generic, damageColorIndex=DamageColorIndex.Item });
            return healed;
        }
        /// <summary>
        /// New bodies pick up their model scale straight away, since stored stacks outlive the
        /// previous body.
        /// </summary>
        internal static void OnBodyStart(CharacterBody body)
        {
            UpdateMinionScale(body);
            UpdatePlayerScale(body);
        }
        /// <summary>
        /// Removes expired Get Excited and Tap Dancer entries and recalculates their bodies so
        /// ApplyStats drops the bonus. Entries are collected first because a dictionary cannot be
        /// changed while it is enumerated.
        /// </summary>
        internal static void FixedUpdate()
        {
            // Skips the allocation on ticks with nothing to expire.
            if (ExcitedUntil.Count == 0 && TapDancerStates.Count == 0) return;
            var expired = new List<CharacterBody>();
            foreach (var entry in ExcitedUntil)
                if (entry.Key == null || entry.Value <= Time.fixedTime) expired.Add(entry.Key);
            foreach (var body in expired)
            {
                ExcitedUntil.Remove(body);
                if (body != null) body.RecalculateStats();
            }
            expired.Clear();
            foreach (var entry in TapDancerStates)
                if (entry.Key == null || entry.Value.EndTime <= Time.fixedTime) expired.Add(entry.Key);
            foreach (var body in expired)
            {
                TapDancerStates.Remove(body);
                if (body != null) body.RecalculateStats();
            }
        }
        internal static void ActivateGetExcited(CharacterBody body, float duration) { ExcitedUntil[body] = Time.fixedTime + duration; body.RecalculateStats(); }
        /// <summary>
        /// Stacks are clamped to between 1 and the limit, so a value received from the server
        /// cannot go over it.
        /// </summary>
        internal static void ActivateTapDancer(CharacterBody body, int stacks, float duration) { TapDancerStates[body] = new TimedStackState(Mathf.Clamp(stacks, 1, GetTapDancerStackLimit()), Time.fixedTime + duration); body.RecalculateStats(); }
        private static int GetTapDancerStackLimit()
        {
            // The Tap Dancer cap starts at 20 and rises 10 per cleared stage; with no run it stays
            // 20.
            return 20 + (Run.instance?.stageClearCount ?? 0) * 10;
        }
        /// <summary>
        /// Tooth Fairy progress and stacks last one stage only.
        /// </summary>
        internal static void OnStageBegin() { ToothStacks.Clear(); ToothProgresses.Clear(); RefreshAllBodies(); }

        // Growth belongs to the player master (run scope) so later bodies inherit the count.
        internal static void SetShrinkEngineStacks(CharacterMaster master, int stacks)
        {
            // Negative stacks are stored as 0; if a body exists, its scale and stats update now,
            // and otherwise on its next start.
            ShrinkEngineStacks[master] = Mathf.Max(0, stacks);
            var body = master.GetBody();
            if (body != null) { UpdatePlayerScale(body); body.RecalculateStats(); }
        }
        private static int GetShrinkStacks(CharacterMaster master) { return ShrinkEngineStacks.TryGetValue(master, out int stacks) ? stacks : 0; }
        /// <summary>
        /// Applies the value on the server, then sends the same absolute count to clients so they
        /// do not have to compute deltas.
        /// </summary>
        private static void SetAndBroadcastShrinkStacks(CharacterMaster master, int stacks)
        {
            SetShrinkEngineStacks(master, stacks);
            new ShrinkEngineMessage(master.gameObject, stacks).Send(NetworkDestination.Clients);
        }
        internal static void SetTankEngineStacks(CharacterMaster master, int stacks)
        {
            TankEngineStacks[master] = Mathf.Max(0, stacks);
            var body = master.GetBody();
            if (body != null) { UpdatePlayerScale(body); body.RecalculateStats(); }
        }
        private static int GetTankStacks(CharacterMaster master) { return TankEngineStacks.TryGetValue(master, out int stacks) ? stacks : 0; }
        /// <summary>
        /// Same set-then-send pattern as the Shrink Engine path.
        /// </summary>
        private static void SetAndBroadcastTankStacks(CharacterMaster master, int stacks)
        {
            SetTankEngineStacks(master, stacks);
            new TankEngineMessage(master.gameObject, stacks).Send(NetworkDestination.Clients);
        }
        private static IEnumerator DetonateEarthwake(CharacterBody body)
        {
            // The position is taken when the utility is used, so the blast lands there even if the
            // player has moved.
            var owner = body.gameObject; Vector3 position = body.corePosition;
            yield return new WaitForSeconds(1f);
            // The blast is skipped if the body was destroyed or died during the one-second delay.
            if (owner != null && body != null && body.healthComponent != null && body.healthComponent.alive) FireBlast(body, position, 3f, 8f, .5f);
        }
        /// <summary>
        /// Fires a player-team blast with no falloff; damage is the attacker's damage times the
        /// coefficient, and crit is rolled once for the whole blast.
        /// </summary>
        private static void FireBlast(CharacterBody attacker, Vector3 position, float damageCoefficient, float radius, float procCoefficient)
        {
            new BlastAttack { attacker=attacker.gameObject, inflictor=attacker.gameObject, teamIndex=TeamIndex.Player, position=position, radius=radius, falloffModel=BlastAttack.FalloffModel.None, baseDamage=attacker.damage*damageCoefficient, baseForce=1200f, crit=Util.CheckRoll(attacker.crit,attacker.master), damageType=DamageTypeCombo.Generic, procCoefficient=procCoefficient }.Fire();
        }
        /// <summary>
        /// Counts only the four skill slots; hits with no source or from items return false.
        /// </summary>
        private static bool IsSkillDamage(DamageInfo damageInfo) { var source = damageInfo.damageType.damageSource; return source == DamageSource.Primary || source == DamageSource.Secondary || source == DamageSource.Utility || source == DamageSource.Special; }
        private static bool IsNonPrimarySkillDamage(DamageInfo damageInfo) { var source = damageInfo.damageType.damageSource; return source == DamageSource.Secondary || source == DamageSource.Utility || source == DamageSource.Special; }
        private static void RechargeAllSkills(CharacterBody body, float seconds)
        {
            var skills = body.skillLocator; if (skills == null) return;
            skills.primary?.RunRecharge(seconds); skills.secondary?.RunRecharge(seconds); skills.utility?.RunRecharge(seconds); skills.special?.RunRecharge(seconds);
        }
        /// <summary>
        /// Chooses uniformly among the other non-null skills still on cooldown; nothing happens if
        /// none qualify or if the refund is not positive.
        /// </summary>
        private static void RechargeRandomOtherSkill(CharacterBody body, GenericSkill usedSkill, float seconds)
        {
            var skills = body.skillLocator;
            if (skills == null || seconds <= 0f) return;
            var candidates = new List<GenericSkill>();
            foreach (var skill in new[] { skills.primary, skills.secondary, skills.utility, skills.special })
                if (skill != null && skill != usedSkill && skill.cooldownRemaining > 0f) candidates.Add(skill);
            if (candidates.Count > 0) candidates[UnityEngine.Random.Range(0, candidates.Count)].RunRecharge(seconds);
        }
        /// <summary>
        /// Scans all bodies for the nearest living member of a team hostile to the player team,
        /// comparing squared distances to avoid square roots.
        /// </summary>
        private static CharacterBody FindClosestEnemy(Vector3 origin)
        {
            CharacterBody result = null; float best = float.PositiveInfinity; var teams = TeamMask.GetEnemyTeams(TeamIndex.Player);
            foreach (var candidate in CharacterBody.readOnlyInstancesList)
                if (candidate != null && candidate.healthComponent != null && candidate.healthComponent.alive && candidate.teamComponent != null && teams.HasTeam(candidate.teamComponent.teamIndex))
                { float distance = (candidate.corePosition-origin).sqrMagnitude; if (distance < best) { result = candidate; best = distance; } }
            return result;
        }
        /// <summary>
        /// A body counts as a player only if its master has a player controller, so minions and AI
        /// do not.
        /// </summary>
        private static bool IsPlayerBody(CharacterBody body) => body != null && body.master != null && body.master.playerCharacterMasterController != null;
        /// <summary>
        /// Resolves the body from the attacker object itself, then its parents, then the body of a
        /// master on the object; returns null if none are found.
        /// </summary>
        private static CharacterBody ResolveAttackerBody(GameObject attackerObject)
        {
            if (attackerObject == null)
                return null;
            var body = attackerObject.GetComponent<CharacterBody>();
            if (body == null)
            {
                body = attackerObject.GetComponentInParent<CharacterBody>();
                if (body == null)
                {
                    var master = attackerObject.GetComponent<CharacterMaster>();
                    if (master == null)
                        return null;
                    body = master.GetBody();
                }
            }
            return body;
        }
        /// <summary>
        /// True when the body's minion owner is a player master.
        /// </summary>
        private static bool IsPlayerMinion(CharacterBody body) { var owner = body.master?.minionOwnership?.ownerMaster; return owner != null && owner.playerCharacterMasterController != null; }
        /// <summary>
        /// Rebuilds scale markers and stats for every live body; used after any change to picks.
        /// </summary>
        private static void RefreshAllBodies() { foreach (var body in CharacterBody.readOnlyInstancesList) if (body != null) { UpdateMinionScale(body); UpdatePlayerScale(body); body.RecalculateStats(); } }
        /// <summary>
        /// Adds the minion scale marker when the owner holds Minionmancer and removes it once that
        /// no longer holds, so calling this again never stacks markers.
        /// </summary>
        private static void UpdateMinionScale(CharacterBody body)
        { var model = body.modelLocator?.modelTransform; if (model == null) return; var marker = model.GetComponent<MinionScaleMarker>(); bool shouldBeBig = GetStacks(body.master?.minionOwnership?.ownerMaster, HexId.Minionmancer) > 0 && IsPlayerMinion(body); if (shouldBeBig && marker == null) model.gameObject.AddComponent<MinionScaleMarker>(); else if (!shouldBeBig && marker != null) UnityEngine.Object.Destroy(marker); }
        /// <summary>
        /// Multiplies the scale factors together, so Goliath with Giant Slayer gives 1.5 × 0.75 =
        /// 1.125. Shrink Engine uses 0.95 per stack with a floor of 0.35, and Tank Engine adds 10%
        /// per stack.
        /// </summary>
        private static void UpdatePlayerScale(CharacterBody body)
        {
            if (!IsPlayerBody(body)) return; var model = body.modelLocator?.modelTransform; if (model == null) return;
            float scale = 1f;
            if (GetStacks(body.master, HexId.Goliath) > 0) scale *= 1.5f;
            if (body.master != null && ShrinkEngineStacks.TryGetValue(body.master, out int shrink)) scale *= Mathf.Max(.35f, Mathf.Pow(.95f, shrink));
            if (body.master != null && TankEngineStacks.TryGetValue(body.master, out int tank)) scale *= 1f + tank * .10f;
            if (GetStacks(body.master, HexId.GiantSlayer) > 0) scale *= .75f;
            var marker = model.GetComponent<PlayerScaleMarker>();
            // A neutral scale removes the marker instead of keeping one set to 1.
            if (Mathf.Approximately(scale, 1f)) { if (marker != null) UnityEngine.Object.Destroy(marker); return; }
            marker ??= model.gameObject.AddComponent<PlayerScaleMarker>(); marker.SetScale(scale);
        }
        /// <summary>
        /// Empties every timed and per-stage table but leaves PlayerStacks alone; Reset clears that
        /// separately.
        /// </summary>
        private static void ClearRuntimeEffects()
        {
            ExcitedUntil.Clear();
            TapDancerStates.Clear(); InfernalNextRecharge.Clear(); CircleTriggerWindows.Clear(); ShrinkEngineStacks.Clear(); TankEngineStacks.Clear();
            ToothStacks.Clear(); ToothProgresses.Clear(); NearDeathReadyAt.Clear(); EtherealReadyAt.Clear(); MysticPunchWindows.Clear(); DropkickExecuting.Clear();
            // Markers are removed from live models so no scaling stays behind once state is gone.
            foreach (var instance in CharacterBody.readOnlyInstancesList)
            {
                var model = instance?.modelLocator?.modelTransform;
                var minion = model?.GetComponent<MinionScaleMarker>(); if (minion != null) UnityEngine.Object.Destroy(minion);
                var player = model?.GetComponent<PlayerScaleMarker>(); if (player != null) UnityEngine.Object.Destroy(player);
            }
        }
    }
}
