/*
 * Adjusts monster spawning in dungeon rooms through two Harmony hooks that share the preferences
 * built at load. When a mimic leaves a room, the room's last-mimic-spawn timestamp is pushed
 * later, so the next spawn waits a per-difficulty cooldown. Before a room manages its spawn data,
 * the room's mimic maximum and remaining count are scaled once by party size, after a settle
 * delay. All access to the game's private fields goes through reflection handles resolved once,
 * and each reader falls back to a default when a field is missing or a read throws.
 */
using MelonLoader;
using HarmonyLib;
using System;
using System.Collections;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace BetterSpawn
{
    public class BetterSpawnMod : MelonMod
    {
        internal const string PrefCategory = "BetterSpawn";

        internal static MelonLogger.Instance Log;

        internal static MelonPreferences_Entry<bool> Enabled;
        internal static MelonPreferences_Entry<bool> CooldownEnabled;
        internal static MelonPreferences_Entry<float>[] Cooldown;
        internal static MelonPreferences_Entry<bool> ScaleEnabled;
        internal static MelonPreferences_Entry<int> BasePlayers;
        internal static MelonPreferences_Entry<float> ExtraPerPlayer;
        internal static MelonPreferences_Entry<float> MaxScale;
        internal static MelonPreferences_Entry<float> ScaleDelay;
        internal static MelonPreferences_Entry<bool> VerboseLog;

        private HarmonyLib.Harmony _harmony;

        public override void OnInitializeMelon()
        {
            // Log is assigned first because EnsureReady and the patched methods write through it.
            Log = LoggerInstance;

            BuildPrefs();

            // Runs before patching, so missing hook targets or fields are reported even if
            // PatchAll throws afterwards.
            SpawnRuntime.EnsureReady();

            try
            {
                _harmony = new HarmonyLib.Harmony("mimesis.rationalspawn.v1");
                // PatchAll picks up every [HarmonyPatch] class in this assembly, so it installs
                // both the exit hook and the spawn-data hook.
                _harmony.PatchAll(typeof(BetterSpawnMod).Assembly);

                Log.Msg("合理化刷新 v1.0.0 已加载，补丁已应用");
            }
            catch (Exception ex)
            {
                Log.Error("补丁安装失败（模组不会生效）：" + ex);
            }
        }

        /// <summary>
        /// Every entry lives in one category, and the static fields are read live on each hook
        /// call, so edited values take effect without re-patching.
        /// </summary>
        private static void BuildPrefs()
        {
            var category = MelonPreferences.CreateCategory(PrefCategory, "合理化刷新");

            Enabled = category.CreateEntry(
                "Enabled", true,
                "总开关",
                "关闭后本模组完全不介入，游戏回到原版行为");

            CooldownEnabled = category.CreateEntry(
                "CooldownEnabled", true,
                "击杀冷却",
                "伪人被打死后，按当前地牢难度推迟下一次刷新");

            // Index i holds the cooldown for hazard level i+1, and CooldownSeconds relies on
            // exactly five slots. Defaults fall from 150 s at level 1 to 70 s at level 5.
            Cooldown = new MelonPreferences_Entry<float>[5];
            string[] diff = { "难度 1", "难度 2", "难度 3", "难度 4", "难度 5" };
            string[] hints =
            {
                "发车时选到难度 1 的地牢：伪人死后至少等这么久才会再刷",
                "发车时选到难度 2 的地牢：伪人死后至少等这么久才会再刷",
                "发车时选到难度 3 的地牢：伪人死后至少等这么久才会再刷",
                "发车时选到难度 4 的地牢：伪人死后至少等这么久才会再刷",
                "发车时选到难度 5 的地牢：伪人死后至少等这么久才会再刷"
            };
            float[] defaults = { 150f, 130f, 110f, 90f, 70f };

            for (var i = 0; i < Cooldown.Length; i++)
            {
                Cooldown[i] = category.CreateEntry(
                    "CooldownH" + (i + 1), defaults[i],
                    diff[i] + " 击杀冷却（秒）",
                    hints[i] + "。填 0 表示不干预。");
            }

            ScaleEnabled = category.CreateEntry(
                "ScaleEnabled", true,
                "人数缩放",
                "按队伍人数放大伪人总量，抵消多人局的人均稀释");

            BasePlayers = category.CreateEntry(
                "BasePlayers", 4,
                "基准人数",
                "队伍人数等于这个值时倍率为 1.0（原版上限是 4 人）");

            ExtraPerPlayer = category.CreateEntry(
                "ExtraPerPlayer", 0.25f,
                "每多一人增幅",
                "每多 1 人，伪人总量增加的比例。0.25 表示 +25%");

            MaxScale = category.CreateEntry(
                "MaxScale", 2.0f,
                "最大倍率",
                "倍率上限，避免人数很多时伪人泛滥");

            ScaleDelay = category.CreateEntry(
                "ScaleDelay", 5.0f,
                "缩放延迟（秒）",
                "进图后等这么久再读取人数，避免队友还在加载时数少了");

            VerboseLog = category.CreateEntry(
                "VerboseLog", false,
                "详细日志",
                "在控制台打印每次冷却与缩放的计算结果，排查时用");
        }

        public override void OnDeinitializeMelon()
        {
            // Unpatching errors are swallowed so shutdown never fails because of this mod.
            try
            {
                if (_harmony != null) _harmony.UnpatchSelf();
            }
            catch (Exception)
            {
            }
        }
    }

    [HarmonyPatch(typeof(DungeonRoom), "OnActorExit")]
    internal static class Patch_OnActorExit
    {
        /// <summary>
        /// Runs after the original OnActorExit, so the game's own bookkeeping for the departure has
        /// already happened when the timestamp is adjusted.
        /// </summary>
        private static void Postfix(DungeonRoom __instance, VActor actor)
        {
            SpawnRuntime.HandleActorExit(__instance, actor);
        }
    }

    [HarmonyPatch(typeof(DungeonRoom), "ManageSpawnData")]
    internal static class Patch_ManageSpawnData
    {
        /// <summary>
        /// A prefix, so any change to the mimic counts is visible to the same ManageSpawnData call
        /// that follows.
        /// </summary>
        private static void Prefix(DungeonRoom __instance)
        {
            SpawnRuntime.MaybeApplyScaling(__instance);
        }
    }

    internal static class SpawnRuntime
    {
        /// <summary>
        /// Keyed weakly by room, so per-room state disappears with the room and never keeps it
        /// alive.
        /// </summary>
        private static readonly ConditionalWeakTable<DungeonRoom, RoomState> States =
            new ConditionalWeakTable<DungeonRoom, RoomState>();

        /// <summary>
        /// Static is included so the same flags also find TimeUtil's static tick field.
        /// DeclaredOnly is why Find has to walk base types itself.
        /// </summary>
        private const BindingFlags AllFlags = BindingFlags.Instance | BindingFlags.Public |
                                              BindingFlags.NonPublic | BindingFlags.DeclaredOnly |
                                              BindingFlags.Static;

        private sealed class RoomState
        {
            /// <summary>
            /// Real time of the first spawn-data call for the room, the start of the scaling delay.
            /// </summary>
            internal float FirstSeen;
            /// <summary>
            /// Set once scaling has run. It is cleared again only when no players were counted, so
            /// that case is retried.
            /// </summary>
            internal bool Applied;
        }

        private static readonly FieldInfo FLastMimicSpawn = Find(typeof(DungeonRoom), "_lastMimicSpawnTime");
        private static readonly FieldInfo FMimicMax = Find(typeof(DungeonRoom), "_mimicSpawnCountMax");
        private static readonly FieldInfo FMimicRemain = Find(typeof(DungeonRoom), "_mimicSpawnCountRemain");
        private static readonly FieldInfo FMimicInit = Find(typeof(DungeonRoom), "_mimicInitialSpawnEvaluated");
        private static readonly FieldInfo FMasterInfo = Find(typeof(DungeonRoom), "_dungeonMasterInfo");
        private static readonly FieldInfo FPlayerDict = Find(typeof(DungeonRoom), "_vPlayerDict");

        private static readonly FieldInfo FHazard = Find(typeof(DungeonMasterInfo), "HazardLevel");
        private static readonly FieldInfo FPeriod = Find(typeof(DungeonMasterInfo), "MimicSpawnPeriod");
        private static readonly FieldInfo FInitPeriod = Find(typeof(DungeonMasterInfo), "MimicInitialSpawnPeriod");

        private static readonly FieldInfo FTickBase = Find(typeof(TimeUtil), "m_TickBase");

        private static bool _warned;

        /// <summary>
        /// The _warned guard limits this report to a single run. FMimicInit is not checked because
        /// PeriodOf falls back to the regular period without it.
        /// </summary>
        internal static void EnsureReady()
        {
            if (_warned) return;
            _warned = true;

            if (typeof(DungeonRoom).GetMethod("OnActorExit", AllFlags) == null)
            {
                BetterSpawnMod.Log?.Error(
                    "[合理化刷新] 找不到 DungeonRoom.OnActorExit，击杀冷却不会生效。");
            }

            if (typeof(DungeonRoom).GetMethod("ManageSpawnData", AllFlags) == null)
            {
                BetterSpawnMod.Log?.Error(
                    "[合理化刷新] 找不到 DungeonRoom.ManageSpawnData，人数缩放不会生效。");
            }

            if (FLastMimicSpawn == null || FMimicMax == null || FMimicRemain == null ||
                FMasterInfo == null || FPlayerDict == null || FHazard == null ||
                FPeriod == null || FInitPeriod == null || FTickBase == null)
            {
                BetterSpawnMod.Log?.Error(
                    "[合理化刷新] 反射失败，功能不会生效。缺失字段：" +
                    (FLastMimicSpawn == null ? "_lastMimicSpawnTime " : "") +
                    (FMimicMax == null ? "_mimicSpawnCountMax " : "") +
                    (FMimicRemain == null ? "_mimicSpawnCountRemain " : "") +
                    (FMasterInfo == null ? "_dungeonMasterInfo " : "") +
                    (FPlayerDict == null ? "_vPlayerDict " : "") +
                    (FHazard == null ? "HazardLevel " : "") +
                    (FPeriod == null ? "MimicSpawnPeriod " : "") +
                    (FInitPeriod == null ? "MimicInitialSpawnPeriod " : "") +
                    (FTickBase == null ? "m_TickBase " : ""));
            }
        }

        /// <summary>
        /// Searches the type and then each base type in turn, since DeclaredOnly hides inherited
        /// fields. Returns null when no class in the chain declares the name.
        /// </summary>
        private static FieldInfo Find(Type type, string name)
        {
            for (var t = type; t != null; t = t.BaseType)
            {
                var f = t.GetField(name, AllFlags);
                if (f != null) return f;
            }
            return null;
        }

        private static bool PrefOn(MelonPreferences_Entry<bool> entry)
        {
            return entry != null && entry.Value;
        }

        private static float Pref(MelonPreferences_Entry<float> entry, float fallback)
        {
            return entry == null ? fallback : entry.Value;
        }

        private static int Pref(MelonPreferences_Entry<int> entry, int fallback)
        {
            return entry == null ? fallback : entry.Value;
        }

        /// <summary>
        /// Milliseconds from the game's static Stopwatch. Returns 0 when it can't be read, and
        /// HandleActorExit treats 0 as "do nothing".
        /// </summary>
        private static long NowMs()
        {
            try
            {
                var sw = FTickBase != null ? FTickBase.GetValue(null) as System.Diagnostics.Stopwatch : null;
                if (sw != null) return sw.ElapsedMilliseconds;
            }
            catch (Exception)
            {
            }
            return 0L;
        }

        /// <summary>
        /// Hazard level in the range 1–5. A missing field or a value of 0 or below gives 3, and a
        /// value above 5 is clamped, so 7 becomes 5.
        /// </summary>
        private static int HazardOf(DungeonRoom room)
        {
            try
            {
                var info = FMasterInfo != null ? FMasterInfo.GetValue(room) : null;
                if (info != null && FHazard != null)
                {
                    int h = (int)FHazard.GetValue(info);
                    return h <= 0 ? 3 : Mathf.Clamp(h, 1, 5);
                }
            }
            catch (Exception)
            {
            }
            return 3;
        }

        /// <summary>
        /// Spawn period in milliseconds. The initial period is used while
        /// _mimicInitialSpawnEvaluated is true, otherwise the regular one. Any missing,
        /// non-positive or unreadable value gives 90000.
        /// </summary>
        private static int PeriodOf(DungeonRoom room)
        {
            try
            {
                var info = FMasterInfo != null ? FMasterInfo.GetValue(room) : null;
                if (info == null) return 90000;

                var field = FMimicInit != null && (bool)FMimicInit.GetValue(room)
                    ? FInitPeriod : FPeriod;
                if (field == null) return 90000;

                int p = (int)field.GetValue(info);
                return p > 0 ? p : 90000;
            }
            catch (Exception)
            {
                return 90000;
            }
        }

        private static float CooldownSeconds(int hazard)
        {
            var arr = BetterSpawnMod.Cooldown;
            if (arr == null || arr.Length < 5) return 0f;

            // Hazard 1–5 maps to index 0–4. The clamp keeps out-of-range levels inside the array.
            var entry = arr[Mathf.Clamp(hazard - 1, 0, 4)];
            if (entry == null) return 0f;
            // Negative settings act as 0, which the caller treats as "no cooldown".
            return Mathf.Max(0f, entry.Value);
        }

        /// <summary>
        /// Counts entries of the player dictionary through ICollection, so the dictionary's generic
        /// type is never needed. Returns 0 on any failure.
        /// </summary>
        private static int PlayerCount(DungeonRoom room)
        {
            try
            {
                var dict = FPlayerDict != null ? FPlayerDict.GetValue(room) : null;
                var col = dict as ICollection;
                if (col != null) return col.Count;
            }
            catch (Exception)
            {
            }
            return 0;
        }

        private static bool IsMimic(VMonster monster)
        {
            try
            {
                var data = monster.GetCreatureAIData();
                return data != null && data.IsMimic();
            }
            catch (Exception)
            {
                return false;
            }
        }

        internal static void HandleActorExit(DungeonRoom room, VActor actor)
        {
            if (room == null || actor == null) return;
            // Actors with spawn point index 0 are skipped.
            if (actor.SpawnPointIndex == 0) return;
            if (!PrefOn(BetterSpawnMod.Enabled)) return;
            if (!PrefOn(BetterSpawnMod.CooldownEnabled)) return;

            var monster = actor as VMonster;
            if (monster == null) return;
            if (!IsMimic(monster)) return;

            int hazard = HazardOf(room);
            float seconds = CooldownSeconds(hazard);
            if (seconds <= 0f) return;

            long now = NowMs();
            if (now <= 0) return;

            int period = PeriodOf(room);
            // Backdating by one period makes target + period equal now + cooldown. Example: now
            // 500000, 110 s cooldown, period 90000 gives target 520000, and 520000 + 90000 =
            // 610000 = now + 110000.
            long target = now + (long)(seconds * 1000f) - period;

            var cur = FLastMimicSpawn.GetValue(room);
            if (cur == null) return;

            long curMs = (long)cur;
            // The timestamp only ever moves later. A cooldown that would end sooner than the
            // existing schedule leaves it untouched.
            if (target <= curMs) return;

            FLastMimicSpawn.SetValue(room, target);

            if (PrefOn(BetterSpawnMod.VerboseLog))
            {
                BetterSpawnMod.Log.Msg("[合理化刷新] 难度 " + hazard + " 伪人已离开，冷却 " +
                                       seconds.ToString("0.#") + " 秒（原周期 " +
                                       (period / 1000f).ToString("0.#") + " 秒）");
            }
        }

        internal static void MaybeApplyScaling(DungeonRoom room)
        {
            if (room == null) return;

            RoomState st;
            // Rooms already scaled leave right away, so the cost on each spawn-data call stays
            // small.
            if (States.TryGetValue(room, out st) && st.Applied) return;

            if (!PrefOn(BetterSpawnMod.Enabled)) return;
            if (!PrefOn(BetterSpawnMod.ScaleEnabled)) return;
            if (FMimicMax == null || FMimicRemain == null || FPlayerDict == null) return;

            // The first call only records when the room was first seen. Scaling waits for a later
            // call, after the delay has passed.
            if (st == null)
            {
                st = new RoomState { FirstSeen = Time.realtimeSinceStartup };
                States.Add(room, st);
                return;
            }

            float delay = Pref(BetterSpawnMod.ScaleDelay, 5f);
            // A delay of 0 or less skips the wait.
            if (delay > 0f && Time.realtimeSinceStartup - st.FirstSeen < delay) return;

            // Set before any read, so a failed or zero-max room is not processed again.
            st.Applied = true;

            int players = PlayerCount(room);
            if (players <= 0)
            {
                st.Applied = false;
                return;
            }

            float scale = ComputeScale(players);

            int oldMax = (int)FMimicMax.GetValue(room);
            // Rooms with no mimic budget are left alone, and Applied stays true.
            if (oldMax <= 0) return;

            // Example: 6 players at default settings give a scale of 1.5, so oldMax 4 becomes 6.
            // At least one mimic is always kept.
            int newMax = Mathf.Max(1, Mathf.RoundToInt(oldMax * scale));
            int delta = newMax - oldMax;
            if (delta == 0)
            {
                if (PrefOn(BetterSpawnMod.VerboseLog))
                {
                    BetterSpawnMod.Log.Msg("[合理化刷新] " + players + " 人，倍率 " + scale.ToString("0.##") +
                                           "，伪人数量保持 " + oldMax);
                }
                return;
            }

            int remain = (int)FMimicRemain.GetValue(room);
            FMimicMax.SetValue(room, newMax);
            // Remain shifts by the same delta as max, so mimics already spawned still count.
            // Example: a delta of -3 with remain 1 gives 0, not -2.
            FMimicRemain.SetValue(room, Mathf.Max(0, remain + delta));

            if (PrefOn(BetterSpawnMod.VerboseLog))
            {
                BetterSpawnMod.Log.Msg("[合理化刷新] " + players + " 人，倍率 " + scale.ToString("0.##") +
                                       "，伪人数量 " + oldMax + " → " + newMax);
            }
        }

        private static float ComputeScale(int players)
        {
            // Each setting is clamped: base players 1–32, extra per player at least 0, and the cap
            // at least 1.
            int basePlayers = Mathf.Clamp(Pref(BetterSpawnMod.BasePlayers, 4), 1, 32);
            float extra = Mathf.Max(0f, Pref(BetterSpawnMod.ExtraPerPlayer, 0.25f));
            float max = Mathf.Max(1f, Pref(BetterSpawnMod.MaxScale, 2.0f));

            float scale = 1f + (players - basePlayers) * extra;
            // Example: 8 players with base 4 and 0.25 give 1 + 4 × 0.25 = 2.0. 10 players would
            // give 2.5, capped at 2.0. Small parties bottom out at 0.5.
            return Mathf.Clamp(scale, 0.5f, max);
        }
    }
}
