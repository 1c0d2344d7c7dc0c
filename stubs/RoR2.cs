// Stand-in for Risk of Rain 2's own code (RoR2): run, stage, teleporter and boss group, network users, masters,
// bodies and skills, and the plain combat rules (stats, damage, armor, crits, death, heals, burns, missiles,
// blasts, on-hit) that src/ hooks into. Its numbers are plain ones, not the game's.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Stubs;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public class SceneDef : ScriptableObject
    {
    }

    public sealed class Run : NetworkBehaviour
    {
        public static Run instance { get; private set; }
        public static event Action<Run> onRunStartGlobal, onRunDestroyGlobal;
        public int stageClearCount;

        private void Awake() => instance = this;

        private void Start()
        {
            onRunStartGlobal?.Invoke(this);
            BeginStage(new SceneDef { name = "stage 1" });
        }

        private void OnDestroy()
        {
            onRunDestroyGlobal?.Invoke(this);
            if (Stage.instance != null) Destroy(Stage.instance.gameObject);
            if (instance == this) instance = null;
        }

        public void AdvanceStage(SceneDef nextScene)
        {
            stageClearCount++;
            // Monsters are destroyed one by one here, whereas the game loads the next scene, which
            // drops the old stage's objects.
            Destroy(Stage.instance.gameObject);
            foreach (var body in CharacterBody.readOnlyInstancesList.ToArray())
                if (body.teamComponent.teamIndex == TeamIndex.Monster)
                {
                    Destroy(body.master.gameObject);
                    Destroy(body.gameObject);
                }
            BeginStage(nextScene);
        }

        private static void BeginStage(SceneDef scene)
        {
            var stage = new GameObject(scene.name).AddComponent<Stage>();
            stage.sceneDef = scene;
            stage.gameObject.AddComponent<TeleporterInteraction>();
            foreach (var user in NetworkUser.readOnlyInstancesList)
                if (user.master != null && (user.master.GetBody() == null || !user.master.GetBody().healthComponent.alive))
                    user.master.SpawnBody(default);
        }
    }

    public sealed class Stage : MonoBehaviour
    {
        public static Stage instance { get; private set; }
        public static event Action<Stage> onServerStageBegin;
        public SceneDef sceneDef;

        private void Awake() => instance = this;

        private void Start()
        {
            Engine.Out.WriteLine($"{sceneDef.name} begins");
            if (NetworkServer.active) onServerStageBegin?.Invoke(this);
        }

        private void OnDestroy()
        {
            if (instance == this) instance = null;
        }

        public void BeginAdvanceStage(SceneDef destinationScene) =>
            On.RoR2.Stage.Chained((self, scene) => Run.instance.AdvanceStage(scene))(this, destinationScene);
    }

    public sealed class TeleporterInteraction : MonoBehaviour
    {
        public static TeleporterInteraction instance { get; private set; }
        public BossGroup bossGroup;

        private void Awake()
        {
            instance = this;
            bossGroup = gameObject.AddComponent<BossGroup>();
        }

        private void OnDestroy()
        {
            if (instance == this) instance = null;
        }
    }

    public sealed class BossGroup : MonoBehaviour
    {
        public static event Action<BossGroup> onBossGroupDefeatedServer;
        public void OnDefeatedServer() => onBossGroupDefeatedServer?.Invoke(this);
    }

    public sealed class NetworkUser : NetworkBehaviour
    {
        private static readonly List<NetworkUser> Instances = new();
        public static IReadOnlyList<NetworkUser> readOnlyInstancesList => Instances;
        public static event Action<NetworkUser> onNetworkUserDiscovered;
        public CharacterMaster master;
        public bool isLocalPlayer;

        private void Awake() => Instances.Add(this);
        private void Start() => onNetworkUserDiscovered?.Invoke(this);
        private void OnDestroy() => Instances.Remove(this);
    }

    public sealed class LocalUser
    {
        public CharacterMaster cachedMaster;
    }

    public static class LocalUserManager
    {
        public static LocalUser GetFirstLocalUser()
        {
            var user = NetworkUser.readOnlyInstancesList.FirstOrDefault(u => u.isLocalPlayer);
            // A new LocalUser is built on each call with the master copied at that moment, whereas
            // the game keeps one LocalUser per local player.
            return user == null ? null : new LocalUser { cachedMaster = user.master };
        }
    }

    public sealed class PlayerCharacterMasterController : MonoBehaviour
    {
    }

    public sealed class MinionOwnership : MonoBehaviour
    {
        public CharacterMaster ownerMaster;
    }

    public sealed class CharacterMaster : NetworkBehaviour
    {
        public TeamIndex teamIndex = TeamIndex.Monster;
        private CharacterBody _body;

        public CharacterBody GetBody() => _body;
        public PlayerCharacterMasterController playerCharacterMasterController => GetComponent<PlayerCharacterMasterController>();
        public MinionOwnership minionOwnership => GetComponent<MinionOwnership>();

        public CharacterBody SpawnBody(Vector3 position)
        {
            if (_body != null) Destroy(_body.gameObject);
            var go = new GameObject(name);
            go.transform.position = position;
            var body = _body = go.AddComponent<CharacterBody>();
            body.master = this;
            if (netId != 0) body.netId = netId + 100;
            body.healthComponent = go.AddComponent<HealthComponent>();
            body.healthComponent.body = body;
            body.teamComponent = go.AddComponent<TeamComponent>();
            body.teamComponent.teamIndex = teamIndex;
            body.characterMotor = go.AddComponent<CharacterMotor>();
            body.modelLocator = go.AddComponent<ModelLocator>();
            body.modelLocator.modelTransform = new GameObject(name + " model").transform;
            var skills = body.skillLocator = go.AddComponent<SkillLocator>();
            skills.primary = AddSkill(body, "primary", 1f);
            skills.secondary = AddSkill(body, "secondary", 4f);
            skills.utility = AddSkill(body, "utility", 6f);
            skills.special = AddSkill(body, "special", 10f);
            return body;
        }

        private static GenericSkill AddSkill(CharacterBody body, string skillName, float cooldown)
        {
            var skill = body.gameObject.AddComponent<GenericSkill>();
            skill.characterBody = body;
            skill.skillName = skillName;
            skill.baseRechargeInterval = skill.finalRechargeInterval = cooldown;
            return skill;
        }
    }

    public sealed class CharacterBody : NetworkBehaviour
    {
        private static readonly List<CharacterBody> Instances = new();
        public static IReadOnlyList<CharacterBody> readOnlyInstancesList => Instances;
        public static event Action<CharacterBody> onBodyStartGlobal;
        public CharacterMaster master;
        public HealthComponent healthComponent;
        public TeamComponent teamComponent;
        public CharacterMotor characterMotor;
        public ModelLocator modelLocator;
        public SkillLocator skillLocator;
        public float baseMaxHealth = 100f, baseDamage = 10f, baseAttackSpeed = 1f, baseMoveSpeed = 7f, baseCrit, armor, bestFitRadius = 1f;
        public float maxHealth, damage, attackSpeed, moveSpeed, crit;
        public bool isElite, isBoss;
        public Vector3 corePosition => transform.position;

        private void Awake() => Instances.Add(this);

        private void Start()
        {
            RecalculateStats();
            onBodyStartGlobal?.Invoke(this);
        }

        private void OnDestroy()
        {
            Instances.Remove(this);
            Destroy(modelLocator.modelTransform.gameObject);
        }

        public void RecalculateStats()
        {
            var args = R2API.RecalculateStatsAPI.Collect(this);
            var oldMax = maxHealth;
            maxHealth = baseMaxHealth * (1f + args.healthMultAdd);
            damage = baseDamage * (1f + args.damageMultAdd);
            attackSpeed = baseAttackSpeed * (1f + args.attackSpeedMultAdd);
            moveSpeed = (baseMoveSpeed + args.baseMoveSpeedAdd) * (1f + args.moveSpeedMultAdd);
            crit = baseCrit + args.critAdd;
            var slots = new[] { args.primarySkill, args.secondarySkill, args.utilitySkill, null };
            var skills = new[] { skillLocator.primary, skillLocator.secondary, skillLocator.utility, skillLocator.special };
            for (var i = 0; i < skills.Length; i++)
                skills[i].finalRechargeInterval = skills[i].baseRechargeInterval * (1f + args.allSkills.cooldownMultAdd) * (1f + (slots[i]?.cooldownMultAdd ?? 0f));
            if (healthComponent.alive || oldMax == 0f)
                healthComponent.health = Mathf.Min(healthComponent.health + Mathf.Max(0f, maxHealth - oldMax), maxHealth);
        }
    }

    public sealed class SkillLocator : MonoBehaviour
    {
        public GenericSkill primary, secondary, utility, special;
    }

    public sealed class GenericSkill : MonoBehaviour
    {
        public CharacterBody characterBody;
        public string skillName;
        public float baseRechargeInterval, finalRechargeInterval, cooldownRemaining;

        /// <summary>
        /// Casting needs only a zero cooldown and uses no stocks, unlike the game's GenericSkill,
        /// which counts stocks.
        /// </summary>
        public bool ExecuteIfReady() => On.RoR2.GenericSkill.Chained(self => self.Execute())(this);

        private bool Execute()
        {
            if (cooldownRemaining > 0f) return false;
            cooldownRemaining = finalRechargeInterval;
            return true;
        }

        public void RunRecharge(float dt) => cooldownRemaining = Mathf.Max(0f, cooldownRemaining - dt);
        private void FixedUpdate() => RunRecharge(Engine.FrameTime);
    }

    public sealed class ModelLocator : MonoBehaviour
    {
        public Transform modelTransform;
    }

    public enum TeamIndex { None = -1, Neutral, Player, Monster }

    public sealed class TeamComponent : MonoBehaviour
    {
        public TeamIndex teamIndex;
    }

    public struct TeamMask
    {
        private int _mask;
        public static TeamMask GetEnemyTeams(TeamIndex team) => new() { _mask = ~(1 << (int)team) };
        public bool HasTeam(TeamIndex team) => team >= 0 && (_mask & (1 << (int)team)) != 0;
    }

    public sealed class CharacterMotor : MonoBehaviour
    {
        public Vector3 velocity;

        public void ApplyForce(Vector3 force, bool alwaysApply = false, bool disableAirControlUntilCollision = false)
        {
            // Force is scaled by a fixed 0.01 instead of being divided by the body's mass, and
            // both flags are ignored.
            velocity = velocity + force * .01f;
            Engine.Out.WriteLine($"knocked: {name} at {velocity} m/s");
        }
    }

    public sealed class HealthComponent : MonoBehaviour
    {
        public CharacterBody body;
        public float health;
        private bool _dead;

        public bool alive => health > 0f;
        /// <summary>
        /// Health alone, without the shield and barrier the game adds in.
        /// </summary>
        public float combinedHealth => health;
        public float fullCombinedHealth => body.maxHealth;
        public float combinedHealthFraction => health / fullCombinedHealth;

        public void TakeDamage(DamageInfo damageInfo) =>
            On.RoR2.HealthComponent.Chained((self, info) => self.Process(info))(this, damageInfo);

        public float Heal(float amount, ProcChainMask procChainMask, bool nonRegen = true) =>
            On.RoR2.HealthComponent.Chained((self, value, mask, regen) => self.Restore(value))(this, amount, procChainMask, nonRegen);

        public void Suicide(GameObject killerOverride = null, GameObject inflictorOverride = null) =>
            TakeDamage(new DamageInfo { attacker = killerOverride, inflictor = inflictorOverride, damage = health, procCoefficient = 0f, damageType = DamageTypeCombo.Generic | DamageType.BypassArmor, position = body.corePosition });

        private float Restore(float amount)
        {
            if (!alive || amount <= 0f) return 0f;
            var before = health;
            health = Mathf.Min(health + amount, body.maxHealth);
            Engine.Out.WriteLine($"heal: {name} +{health - before:0.##}, health {health:0.##}/{body.maxHealth:0.##}");
            return health - before;
        }

        private void Process(DamageInfo info)
        {
            if (!alive || info.rejected) return;
            var bypass = (info.damageType.damageType & DamageType.BypassArmor) != 0;
            var dealt = info.damage * (info.crit ? 2f : 1f) * (bypass ? 1f : 100f / (100f + body.armor));
            health = Mathf.Max(0f, health - dealt);
            Engine.Out.WriteLine($"damage: {(info.attacker != null ? info.attacker.name : "world")} -> {name} {dealt:0.##}"
                + (info.crit ? " crit" : "") + (bypass ? " ignoring armor" : "") + (info.dotIndex != DotController.DotIndex.None ? " burn" : "")
                + $", health {health:0.##}/{body.maxHealth:0.##}");
            var report = new DamageReport(info, this, dealt);
            var killed = !alive && !_dead;
            _dead |= killed;
            if (killed)
            {
                Engine.Out.WriteLine($"death: {name}" + (body.isElite ? " (elite)" : "") + (body.isBoss ? " (boss)" : ""));
                GlobalEventManager.CharacterDeath(report);
            }
            GlobalEventManager.ServerDamageDealt(report);
            if (!killed) return;
            if (body.master != null && body.master.playerCharacterMasterController == null) Engine.DestroyAtFrameEnd(body.master.gameObject);
            Engine.DestroyAtFrameEnd(gameObject);
        }
    }

    [Flags]
    public enum DamageType : uint { Generic = 0, BypassArmor = 2 }

    [Flags]
    public enum DamageSource : byte { NoneSpecified = 0, Primary = 1, Secondary = 2, Utility = 4, Special = 8, Equipment = 64 }

    public struct DamageTypeCombo
    {
        public DamageType damageType;
        public DamageSource damageSource;
        public static DamageTypeCombo Generic => default;

        public static DamageTypeCombo operator |(DamageTypeCombo combo, DamageType type)
        {
            combo.damageType |= type;
            return combo;
        }
    }

    public enum DamageColorIndex { Default, Item }

    public enum ProcType { Missile = 1 }

    public struct ProcChainMask
    {
        public uint mask;
        public bool HasProc(ProcType procType) => (mask & (1u << (int)procType)) != 0;
        public void AddProc(ProcType procType) => mask |= 1u << (int)procType;
    }

    public sealed class DamageInfo
    {
        public GameObject attacker, inflictor;
        public float damage, procCoefficient = 1f;
        public bool crit, rejected;
        public Vector3 position;
        public DamageTypeCombo damageType;
        public DamageColorIndex damageColorIndex;
        public ProcChainMask procChainMask;
        public DotController.DotIndex dotIndex = DotController.DotIndex.None;
    }

    public sealed class DamageReport
    {
        public DamageInfo damageInfo;
        public HealthComponent victim;
        public CharacterBody victimBody, attackerBody;
        public CharacterMaster attackerOwnerMaster;
        public bool victimIsElite, victimIsBoss;
        public float damageDealt;

        public DamageReport(DamageInfo damageInfo, HealthComponent victim, float damageDealt)
        {
            this.damageInfo = damageInfo;
            this.victim = victim;
            this.damageDealt = damageDealt;
            victimBody = victim.body;
            victimIsElite = victimBody.isElite;
            victimIsBoss = victimBody.isBoss;
            attackerBody = damageInfo.attacker != null ? damageInfo.attacker.GetComponent<CharacterBody>() : null;
            attackerOwnerMaster = attackerBody != null ? attackerBody.master?.minionOwnership?.ownerMaster : null;
        }
    }

    public sealed class GlobalEventManager
    {
        public static readonly GlobalEventManager instance = new();
        public static event Action<DamageReport> onCharacterDeathGlobal, onServerDamageDealt;
        internal static void CharacterDeath(DamageReport report) => onCharacterDeathGlobal?.Invoke(report);
        internal static void ServerDamageDealt(DamageReport report) => onServerDamageDealt?.Invoke(report);

        // The game's on-hit item effects, kept to one plain effect: a follow-up hit of 20% of the hit's damage.
        public void OnHitEnemy(DamageInfo damageInfo, GameObject victim)
        {
            if (damageInfo.procCoefficient <= 0f || damageInfo.rejected || victim == null) return;
            Engine.Out.WriteLine($"on-hit: {(damageInfo.attacker != null ? damageInfo.attacker.name : "world")} -> {victim.name}");
            victim.GetComponent<HealthComponent>()?.TakeDamage(new DamageInfo
            {
                attacker = damageInfo.attacker, inflictor = damageInfo.attacker, damage = damageInfo.damage * .2f, crit = damageInfo.crit,
                procCoefficient = .2f, procChainMask = damageInfo.procChainMask, position = victim.transform.position, damageColorIndex = DamageColorIndex.Item
            });
        }
    }

    public struct InflictDotInfo
    {
        public GameObject victimObject, attackerObject;
        public DotController.DotIndex dotIndex;
        public float duration, damageMultiplier;
        public float? totalDamage;
    }

    public sealed class DotController : MonoBehaviour
    {
        public enum DotIndex { None = -1, Burn, StrongerBurn }
        private const float Interval = .5f;
        private readonly List<(GameObject attacker, DotIndex index, float damage, float at)> _ticks = new();

        public static void InflictDot(ref InflictDotInfo info)
        {
            var victim = info.victimObject != null ? info.victimObject.GetComponent<HealthComponent>() : null;
            if (victim == null || !victim.alive) return;
            var controller = info.victimObject.GetComponent<DotController>() ?? info.victimObject.AddComponent<DotController>();
            var ticks = Mathf.Max(1, Mathf.FloorToInt(info.duration / Interval));
            var attacker = info.attackerObject != null ? info.attackerObject.GetComponent<CharacterBody>() : null;
            var total = info.totalDamage ?? info.damageMultiplier * (attacker != null ? attacker.damage : 0f) * info.duration;
            for (var i = 1; i <= ticks; i++) controller._ticks.Add((info.attackerObject, info.dotIndex, total / ticks, Time.fixedTime + i * Interval));
            Engine.Out.WriteLine($"burn: {victim.name} for {info.duration:0.##} s, {total:0.##} in all");
        }

        private void FixedUpdate()
        {
            foreach (var tick in _ticks.Where(t => t.at <= Time.fixedTime).ToArray())
            {
                _ticks.Remove(tick);
                GetComponent<HealthComponent>().TakeDamage(new DamageInfo { attacker = tick.attacker, damage = tick.damage, dotIndex = tick.index, procCoefficient = 0f, position = transform.position });
            }
        }
    }

    public sealed class BlastAttack
    {
        public enum FalloffModel { None, Linear }
        public GameObject attacker, inflictor;
        public TeamIndex teamIndex;
        public Vector3 position;
        public float radius, baseDamage, baseForce, procCoefficient;
        public FalloffModel falloffModel;
        public bool crit;
        public DamageTypeCombo damageType;

        /// <summary>
        /// The falloff model and baseForce are ignored, so every body in the radius takes full
        /// baseDamage and no knockback, unlike the game's BlastAttack.
        /// </summary>
        public void Fire()
        {
            Engine.Out.WriteLine($"blast: {radius:0.#} m at {position}");
            foreach (var body in CharacterBody.readOnlyInstancesList.ToArray())
            {
                if (!body.healthComponent.alive || body.teamComponent.teamIndex == teamIndex || Vector3.Distance(body.corePosition, position) > radius) continue;
                var info = new DamageInfo { attacker = attacker, inflictor = inflictor, damage = baseDamage, crit = crit, damageType = damageType, procCoefficient = procCoefficient, position = body.corePosition };
                body.healthComponent.TakeDamage(info);
                GlobalEventManager.instance.OnHitEnemy(info, body.gameObject);
            }
        }
    }

    public static class MissileUtils
    {
        public static void FireMissile(Vector3 position, CharacterBody attackerBody, ProcChainMask procChainMask, GameObject victim, float missileDamage, bool isCrit, GameObject projectilePrefab, DamageColorIndex damageColorIndex, bool addMissileProc)
        {
            // The missile lands at once as a direct hit: no projectile is spawned, and
            // projectilePrefab only becomes the inflictor, while the game fires a projectile.
            if (victim == null) return;
            if (addMissileProc) procChainMask.AddProc(ProcType.Missile);
            Engine.Out.WriteLine($"missile: {attackerBody.name} -> {victim.name}");
            var info = new DamageInfo { attacker = attackerBody.gameObject, inflictor = projectilePrefab, damage = missileDamage, crit = isCrit, procChainMask = procChainMask, damageColorIndex = damageColorIndex, position = victim.transform.position };
            victim.GetComponent<HealthComponent>()?.TakeDamage(info);
            GlobalEventManager.instance.OnHitEnemy(info, victim);
        }
    }

    public static class Util
    {
        /// <summary>
        /// effectOriginMaster is ignored, so luck does not shift the roll as it does in the game.
        /// </summary>
        public static bool CheckRoll(float percentChance, CharacterMaster effectOriginMaster = null) => percentChance > 0f && UnityEngine.Random.value * 100f < percentChance;
    }

    public static class LegacyResourcesAPI
    {
        /// <summary>
        /// Gives a new empty GameObject named by path, or null when T is not a type GameObject
        /// converts to, instead of loading the asset at that path.
        /// </summary>
        public static T Load<T>(string path) where T : UnityEngine.Object => new GameObject(path) as T;
    }

    public static class Chat
    {
        public sealed class SimpleChatMessage
        {
            public string baseToken;
        }

        /// <summary>
        /// Tags are stripped and the line is printed; nothing reaches players, as the game's
        /// broadcast would.
        /// </summary>
        public static void SendBroadcastChat(SimpleChatMessage message) => Engine.Out.WriteLine("chat: " + Regex.Replace(message.baseToken, "<[^>]*>", ""));
    }
}
