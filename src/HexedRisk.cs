/*
 * Lets the player pick one of a fixed catalog of hexes through an immediate-mode picker window,
 * and shows an overlay listing the hexes the local player holds. HexCatalog holds every definition
 * and draws up to three distinct choices from those the master has no stacks of, reading stacks
 * through HexRunState. HexPickerUI is opened with an owner and a reroll budget, forces the cursor
 * free while shown, and hands the chosen id to the selection callback before closing and restoring
 * the cursor. Update and Draw are meant to run every frame, and Draw uses GUI calls, so it belongs
 * in an OnGUI pass.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using RoR2;
using UnityEngine;

namespace HexedRisk
{
    /// <summary>
    /// Immutable catalog entry; Accent is dropped into a rich-text color tag, so it must be a color
    /// string that tag accepts.
    /// </summary>
    internal sealed class HexDefinition
    {
        internal HexId Id { get; }
        internal string Name { get; }
        internal string Description { get; }
        internal string Accent { get; }

        internal HexDefinition(HexId id, string name, string description, string accent)
        {
            Id = id;
            Name = name;
            Description = description;
            Accent = accent;
        }
    }

    internal static class HexCatalog
    {
        /// <summary>
        /// Catalog order is the order RollThree filters in, and Get relies on each Id appearing
        /// only once here.
        /// </summary>
        internal static readonly IReadOnlyList<HexDefinition> All = new[]
        {
            new HexDefinition(HexId.GlassCannon, "玻璃大炮", "最大生命值降低 30%，所有伤害提高 25%", "#e879f9"),
            new HexDefinition(HexId.GetExcited, "罪恶快感", "击杀后获得 40% 移速和 20% 攻速，持续 4 秒；击杀精英持续 8 秒", "#facc15"),
            new HexDefinition(HexId.Minionmancer, "仆从大师", "无人机、炮塔和召唤物获得 40% 生命与伤害，体型增大 150%", "#facc15"),
            new HexDefinition(HexId.Earthwake, "大地苏醒", "使用位移技能后在原地留下震点，1 秒后爆炸，造成 300% 基础伤害", "#e879f9"),
            new HexDefinition(HexId.Dropkick, "飞身踢", "处决阈值为 10% 加最大生命值成长：每 200 最大生命值提高 1%；Boss 不会被处决", "#e879f9"),
            new HexDefinition(HexId.TapDancer, "踢踏舞", "普攻获得 1 米/秒移速，持续 4 秒；额外移速的 75% 转为攻速，第一关最多 20 层，此后每关上限增加 10 层", "#e879f9"),
            new HexDefinition(HexId.DoubleTap, "双发快射", "暴击会额外触发一次攻击特效，不会递归触发自身", "#facc15"),
            new HexDefinition(HexId.MagicMissile, "魔法飞弹", "技能命中发射 3 枚追踪弹；每枚造成目标最大生命值 1% 的伤害，Boss 有伤害上限", "#facc15"),
            new HexDefinition(HexId.InfernalConduit, "炼狱导管", "技能命中施加灼烧；灼烧伤害每 0.25 秒最多缩短全部技能冷却 0.2 秒", "#e879f9"),
            new HexDefinition(HexId.CircleOfDeath, "死亡之环", "获得治疗时对最近敌人造成治疗量 150% 的伤害，每秒最多触发 4 次", "#e879f9"),
            new HexDefinition(HexId.ShowYourSword, "亮出你的剑", "攻击距离限制为 15 米；获得 24% 伤害与生命、20% 攻速与移速及 5% 吸血", "#e879f9"),
            new HexDefinition(HexId.ShrinkEngine, "缩小引擎", "击杀精英后体型缩小 5%，获得 5% 冷却缩减和 5% 移速；冷却缩减上限 80%，死亡损失 65% 层数", "#facc15"),
            new HexDefinition(HexId.ToothFairy, "牙仙子", "4 秒内对同一目标造成其 25% 最大生命伤害时自动吸收牙齿；每层增加 10% 无视护甲几率，本关最多 10 层", "#facc15"),
            new HexDefinition(HexId.Goliath, "歌利亚巨人", "体型增大 50%，最大生命值提高 50%，伤害提高 25%，移动速度降低 10%", "#e879f9"),
            new HexDefinition(HexId.NearDeathInsight, "濒死悟道", "受到致命伤时免疫该次伤害并恢复至 35% 生命，冷却 240 秒", "#e879f9"),
            new HexDefinition(HexId.TankEngine, "坦克引擎", "击杀精英或 Boss 获得 1 层：体型和最大生命值各提高 10%；死亡损失 65% 层数", "#facc15"),
            new HexDefinition(HexId.EtherealWeapon, "虚幻武器", "伤害技能额外触发一次攻击特效，同一目标冷却 0.5 秒", "#facc15"),
            new HexDefinition(HexId.Vulnerability, "易损", "获得 25% 暴击率；主动装备伤害和持续伤害可以暴击", "#facc15"),
            new HexDefinition(HexId.BackToBasics, "回归基本功", "封印特殊技能；其他三类技能伤害和治疗提高 50%，冷却缩短 40%", "#e879f9"),
            new HexDefinition(HexId.GiantSlayer, "巨人杀手", "体型缩小 25% 并获得 20% 移速；对更大敌人造成 10%-30% 额外伤害", "#e879f9"),
            new HexDefinition(HexId.Firebrand, "火上浇油", "攻击施加持续 5 秒的灼烧，每次攻击累计目标最大生命值 0.5% 的总伤害", "#facc15"),
            new HexDefinition(HexId.PandorasBox, "潘朵拉的盒子", "消耗自身，将当前全部海克斯随机重铸为不重复的棱彩海克斯", "#e879f9"),
            new HexDefinition(HexId.MysticPunch, "秘术冲拳", "攻击特效命中时使全部技能冷却缩短 0.25 秒，每秒最多 4 次", "#e879f9"),
            new HexDefinition(HexId.Archmage, "大法师", "施放技能时，随机使另一个技能返还本次技能基础冷却的 30%", "#e879f9"),
            new HexDefinition(HexId.TransmuteChaos, "质变：混沌", "消耗自身，按等级权重随机获得 2 个不重复海克斯", "#e879f9"),
            new HexDefinition(HexId.TransmutePrismatic, "质变：棱彩阶", "消耗自身，随机获得 1 个未拥有的棱彩海克斯", "#facc15"),
            new HexDefinition(HexId.TransmuteGold, "质变：黄金阶", "消耗自身，随机获得 1 个未拥有的黄金海克斯", "#c0c0c0"),
        };

        internal static readonly HexId[] PrismaticPool =
        {
            HexId.GlassCannon, HexId.Earthwake, HexId.Dropkick, HexId.TapDancer, HexId.InfernalConduit,
            HexId.CircleOfDeath, HexId.ShowYourSword, HexId.Goliath, HexId.NearDeathInsight,
            HexId.BackToBasics, HexId.GiantSlayer, HexId.MysticPunch, HexId.Archmage
        };

        internal static readonly HexId[] GoldPool =
        {
            HexId.GetExcited, HexId.Minionmancer, HexId.DoubleTap, HexId.MagicMissile, HexId.ShrinkEngine,
            HexId.ToothFairy, HexId.TankEngine, HexId.EtherealWeapon, HexId.Vulnerability, HexId.Firebrand
        };

        /// <summary>
        /// Static initializers run in textual order, so this must stay below All; moved above it,
        /// BuildIndex would read a null list.
        /// </summary>
        private static readonly Dictionary<HexId, HexDefinition> ById = BuildIndex();

        /// <summary>
        /// Throws KeyNotFoundException for an id that has no catalog entry.
        /// </summary>
        internal static HexDefinition Get(HexId id)
        {
            return ById[id];
        }

        /// <summary>
        /// True while at least one catalog hex has zero stacks for this master; checking this
        /// before opening the picker avoids a window with no cards.
        /// </summary>
        internal static bool HasAvailable(CharacterMaster master)
        {
            return All.Any(hex => HexRunState.GetStacks(master, hex.Id) == 0);
        }

        /// <summary>
        /// Partial Fisher–Yates shuffle over the hexes the master does not yet hold, so the picks
        /// never repeat. With 5 available, index 0 swaps with a random slot in 0..4, index 1 with
        /// one in 1..4, index 2 with one in 2..4, and the first three slots are returned. With
        /// fewer than three available it returns all of them in shuffled order, and with none it
        /// returns an empty array.
        /// </summary>
        internal static HexDefinition[] RollThree(CharacterMaster master, System.Random random)
        {
            var available = All.Where(hex => HexRunState.GetStacks(master, hex.Id) == 0).ToArray();
            var indices = new int[available.Length];
            for (int index = 0; index < available.Length; index++)
            {
                indices[index] = index;
            }

            int picks = Math.Min(3, indices.Length);
            for (int index = 0; index < picks; index++)
            {
                // The upper bound of Next is exclusive, so other ranges from index to the last
                // slot inclusive.
                int other = random.Next(index, indices.Length);
                int swap = indices[index];
                indices[index] = indices[other];
                indices[other] = swap;
            }

            var result = new HexDefinition[picks];
            for (int index = 0; index < picks; index++)
            {
                result[index] = available[indices[index]];
            }

            return result;
        }

        /// <summary>
        /// Dictionary.Add throws on a duplicate Id, which would make the type initializer fail the
        /// first time HexCatalog is touched.
        /// </summary>
        private static Dictionary<HexId, HexDefinition> BuildIndex()
        {
            var index = new Dictionary<HexId, HexDefinition>();
            foreach (var hex in All)
            {
                index.Add(hex.Id, hex);
            }

            return index;
        }
    }

    internal sealed class HexPickerUI
    {
        /// <summary>
        /// Receives the owner and chosen id; the picker only closes itself, so applying the hex is
        /// entirely the callback's job.
        /// </summary>
        private readonly Action<CharacterMaster, HexId> _onSelected;
        private readonly ConfigEntry<bool> _showOverlay;
        private readonly System.Random _random = new System.Random();
        private CharacterMaster _owner;
        /// <summary>
        /// Starts empty so Draw's card loop draws nothing before the first Open.
        /// </summary>
        private HexDefinition[] _choices = Array.Empty<HexDefinition>();
        private int _rerollsLeft;
        private bool _visible;
        /// <summary>
        /// Toggled by F7 independently of the config entry; the overlay shows only when both allow
        /// it.
        /// </summary>
        private bool _overlayVisible = true;
        /// <summary>
        /// Saved by Open and restored by Close so the game's cursor state comes back as it was.
        /// </summary>
        private CursorLockMode _previousLockMode;
        private bool _previousCursorVisible;

        private Font _font;
        private GUIStyle _titleStyle;
        private GUIStyle _subtitleStyle;
        private GUIStyle _cardStyle;
        private GUIStyle _buttonStyle;
        private GUIStyle _overlayStyle;

        internal bool IsVisible => _visible;

        internal HexPickerUI(Action<CharacterMaster, HexId> onSelected, ConfigEntry<bool> showOverlay)
        {
            _onSelected = onSelected;
            _showOverlay = showOverlay;
        }

        /// <summary>
        /// Ignored while already open, so a second call cannot overwrite the saved cursor state
        /// with the unlocked one. A negative reroll count is clamped to zero.
        /// </summary>
        internal void Open(CharacterMaster owner, int rerolls)
        {
            if (_visible)
            {
                return;
            }

            _owner = owner;
            _rerollsLeft = Math.Max(0, rerolls);
            _choices = HexCatalog.RollThree(owner, _random);
            _previousLockMode = Cursor.lockState;
            _previousCursorVisible = Cursor.visible;
            _visible = true;
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
        }

        /// <summary>
        /// Clears the owner so a later reroll or click cannot act on a stale master.
        /// </summary>
        internal void Close()
        {
            if (!_visible)
            {
                return;
            }

            _visible = false;
            _owner = null;
            Cursor.lockState = _previousLockMode;
            Cursor.visible = _previousCursorVisible;
        }

        /// <summary>
        /// F7 is read every frame whether or not the picker is open. While open, the cursor is
        /// unlocked again each frame so any change made elsewhere in between is overridden.
        /// </summary>
        internal void Update()
        {
            if (Input.GetKeyDown(KeyCode.F7))
            {
                _overlayVisible = !_overlayVisible;
            }

            if (_visible)
            {
                Cursor.lockState = CursorLockMode.None;
                Cursor.visible = true;
            }
        }

        /// <summary>
        /// Styles are built here on first call because GUI.skin can only be read during a GUI pass.
        /// The overlay is drawn first so the dimmed backdrop and window sit on top of it.
        /// </summary>
        internal void Draw()
        {
            EnsureStyles();
            if (_showOverlay.Value && _overlayVisible)
            {
                DrawActiveHexes();
            }

            if (!_visible)
            {
                return;
            }

            var previousColor = GUI.color;
            GUI.color = new Color(0f, 0f, 0f, 0.72f);
            GUI.DrawTexture(new Rect(0f, 0f, Screen.width, Screen.height), Texture2D.whiteTexture);
            GUI.color = previousColor;

            // Window is capped at 1120×590 and keeps a 30-pixel margin on smaller screens; on a
            // 1920×1080 screen it is 1120×590, centered.
            float width = Mathf.Min(1120f, Screen.width - 60f);
            float height = Mathf.Min(590f, Screen.height - 60f);
            var area = new Rect((Screen.width - width) / 2f, (Screen.height - height) / 2f, width, height);
            GUI.Box(area, GUIContent.none, _overlayStyle);
            GUI.Label(new Rect(area.x + 30f, area.y + 22f, area.width - 60f, 48f), "选择一个海克斯", _titleStyle);
            GUI.Label(new Rect(area.x + 30f, area.y + 69f, area.width - 60f, 30f), "仅对你的角色生效，并持续至本局结束", _subtitleStyle);

            float spacing = 18f;
            // Three equal columns with two gaps: (1120 − 60 − 36) / 3 ≈ 341 pixels each at full
            // width. Card height is the window height minus 205, leaving room for the title and
            // the reroll button.
            float cardWidth = (area.width - 60f - spacing * 2f) / 3f;
            for (int index = 0; index < _choices.Length; index++)
            {
                var hex = _choices[index];
                var content = "<size=26><color=" + hex.Accent + ">" + hex.Name + "</color></size>\n\n<size=18>" + hex.Description + "</size>";
                if (GUI.Button(new Rect(area.x + 30f + index * (cardWidth + spacing), area.y + 118f, cardWidth, area.height - 205f), content, _cardStyle))
                {
                    // With no owner a click still closes the window but selects nothing.
                    if (_owner != null)
                    {
                        _onSelected(_owner, hex.Id);
                    }

                    Close();
                }
            }

            // Disabling the button at zero rerolls is what keeps the counter from going negative.
            // If the owner is null a click still spends a reroll but keeps the current choices.
            GUI.enabled = _rerollsLeft > 0;
            if (GUI.Button(new Rect(area.center.x - 145f, area.yMax - 68f, 290f, 44f), $"刷新选项（剩余 {_rerollsLeft} 次）", _buttonStyle))
            {
                _rerollsLeft--;
                if (_owner != null)
                {
                    _choices = HexCatalog.RollThree(_owner, _random);
                }
            }
            // Reset so GUI drawn after this is not greyed out.
            GUI.enabled = true;
        }

        /// <summary>
        /// Lists the first local user's hexes with stack counts; draws nothing when that user has
        /// no master or holds no hexes.
        /// </summary>
        private void DrawActiveHexes()
        {
            string text = "<b>海克斯</b>  <size=13>[F7 隐藏]</size>";
            int count = 0;
            var master = LocalUserManager.GetFirstLocalUser()?.cachedMaster;
            if (master == null)
            {
                return;
            }

            foreach (var entry in HexRunState.Enumerate(master))
            {
                var hex = HexCatalog.Get(entry.Key);
                text += $"\n<color={hex.Accent}>{hex.Name}</color> ×{entry.Value}";
                count++;
            }

            if (count == 0)
            {
                return;
            }

            // Box grows 24 pixels per listed hex over a 42-pixel base, e.g. three hexes give a
            // 114-pixel box.
            float height = 42f + count * 24f;
            GUI.Box(new Rect(18f, 90f, 245f, height), text, _overlayStyle);
        }

        /// <summary>
        /// Runs once; _titleStyle being non-null marks that every style and the font were created.
        /// The dynamic font is created at size 22, and each style then sets its own size.
        /// </summary>
        private void EnsureStyles()
        {
            if (_titleStyle != null)
            {
                return;
            }

            _font = Font.CreateDynamicFontFromOSFont(new[] { "Microsoft YaHei UI", "Microsoft YaHei", "Arial" }, 22);
            _titleStyle = new GUIStyle(GUI.skin.label)
            {
                font = _font,
                fontSize = 34,
                alignment = TextAnchor.MiddleCenter,
                fontStyle = FontStyle.Bold,
                normal = { textColor = Color.white }
            };
            _subtitleStyle = new GUIStyle(GUI.skin.label)
            {
                font = _font,
                fontSize = 17,
                alignment = TextAnchor.MiddleCenter,
                normal = { textColor = new Color(0.78f, 0.82f, 0.88f) }
            };
            // Rich text lets the card show the accent-colored, larger name built in Draw; word
            // wrap keeps long descriptions inside the card.
            _cardStyle = new GUIStyle(GUI.skin.button)
            {
                font = _font,
                fontSize = 18,
                alignment = TextAnchor.MiddleCenter,
                wordWrap = true,
                richText = true,
                padding = new RectOffset(20, 20, 20, 20)
            };
            _buttonStyle = new GUIStyle(GUI.skin.button)
            {
                font = _font,
                fontSize = 17,
                alignment = TextAnchor.MiddleCenter
            };
            // Shared by the window frame and the active-hex box; rich text is needed for the
            // colored names in the overlay.
            _overlayStyle = new GUIStyle(GUI.skin.box)
            {
                font = _font,
                fontSize = 16,
                alignment = TextAnchor.UpperLeft,
                richText = true,
                padding = new RectOffset(14, 14, 12, 12),
                normal = { textColor = Color.white }
            };
        }
    }
}
