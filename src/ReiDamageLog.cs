/*
 * Keeps per-player damage totals on the server and logs them as a ranked summary at the end of
 * each stage and at game over. OnDamage credits each hit to the player's master, with a minion's
 * hit going to its owner. It picks a source bucket for the hit and adds the damage to both the
 * stage table and the run table. Dump formats a table and can clear it. Hook must run once to wire
 * the events, and Reset empties both tables when a run starts and after the run total is logged.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using R2API;
using RoR2;
using UnityEngine;

namespace EvriNia.Survivors.Rei
{
    // Logs the damage each player (minions included) deals per stage and for the
    // whole run. Players on Rei get their share broken down by source underneath.
    public static class ReiDamageLog
    {
        private class Tally
        {
            public string name;
            public bool rei;
            public double total;
            public readonly Dictionary<string, double> parts = new Dictionary<string, double>();
            /// <summary>
            /// Adds d to the total and to the named bucket; a missing bucket reads as 0 from
            /// TryGetValue, so the first hit creates it.
            /// </summary>
            public void Add(string part, double d) { total += d; parts.TryGetValue(part, out var v); parts[part] = v + d; }
        }

        /// <summary>
        /// Keyed by CharacterMaster, so a player keeps one entry even when their body changes; Dump
        /// empties it after each stage.
        /// </summary>
        private static readonly Dictionary<CharacterMaster, Tally> stage = new Dictionary<CharacterMaster, Tally>();
        /// <summary>
        /// Lives until game over or the start of a new run.
        /// </summary>
        private static readonly Dictionary<CharacterMaster, Tally> run = new Dictionary<CharacterMaster, Tally>();
        /// <summary>
        /// Pre-incremented in the stage hook, so the first dump reads "Stage 1".
        /// </summary>
        private static int stageNum;

        public static void Hook()
        {
            GlobalEventManager.onServerDamageDealt += OnDamage;
            Stage.onServerStageComplete += s => { Dump($"Stage {++stageNum} ({(SceneCatalog.mostRecentSceneDef ? SceneCatalog.mostRecentSceneDef.baseSceneName : "?")})", stage, true); };
            // The run total is logged before Reset, because Reset clears the run table.
            Run.onServerGameOver += (r, end) => { Dump("Run total", run, false); Reset(); };
            Run.onRunStartGlobal += r => Reset();
        }

        private static void Reset()
        {
            stage.Clear();
            run.Clear();
            stageNum = 0;
        }

        private static void OnDamage(DamageReport r)
        {
            if (!ReiConfig.DamageLog.Value || r == null || r.damageInfo == null || r.damageDealt <= 0f) return;
            // Minion hits are credited to the owning master; without an owner the attacker's own
            // master is used.
            var m = r.attackerOwnerMaster ? r.attackerOwnerMaster : r.attackerMaster;
            if (!m || !m.playerCharacterMasterController) return;
            // Any owner master marks the hit as a minion's.
            bool minion = r.attackerOwnerMaster;
            // Rei if the current body, or without one the body prefab, carries the skate controller.
            bool rei = (m.GetBody() ? m.GetBody().GetComponent<ReiSkateController>() : null)
                || (!m.GetBody() && m.bodyPrefab && m.bodyPrefab.GetComponent<ReiSkateController>());
            // Bucket order matters: minions first, then echo, then damage-over-time, then the
            // skill slot. A minion's echo or dot hit therefore counts as "minions".
            string part;
            if (minion) part = "minions";
            // Echo hits are tagged with their own damage type so they aren't folded
            // into the dot bucket.
            else if (R2API.DamageAPI.HasModdedDamageType(r.damageInfo, ReiEcho.EchoDamage)) part = "echo";
            else if (r.dotType != DotController.DotIndex.None) part = "dot";
            else switch (r.damageInfo.damageType.damageSource)
            {
                case DamageSource.Primary: part = "primary"; break;
                case DamageSource.Secondary: part = "secondary"; break;
                case DamageSource.Utility: part = "utility"; break;
                case DamageSource.Special: part = "special"; break;
                case DamageSource.Equipment: part = "equipment"; break;
                default: part = "items"; break; // on-hit items, proc chains
            }
            foreach (var dict in new[] { stage, run })
            {
                // The same hit goes into both tables; the display name is captured only when the
                // entry is created.
                if (!dict.TryGetValue(m, out var t)) dict[m] = t = new Tally { name = m.playerCharacterMasterController.GetDisplayName() };
                t.rei |= rei; // once seen on Rei, the entry stays flagged
                t.Add(part, r.damageDealt);
            }
        }

        private static void Dump(string title, Dictionary<CharacterMaster, Tally> t, bool clear)
        {
            // With logging off or an empty table, the stage table is still cleared so its data
            // doesn't carry into the next stage.
            if (!ReiConfig.DamageLog.Value || t.Count == 0) { if (clear) t.Clear(); return; }
            double sum = t.Values.Sum(x => x.total);
            var sb = new StringBuilder();
            sb.Append("[Rei damage] ").Append(title).Append(" - total ").Append(Fmt(sum));
            foreach (var x in t.Values.OrderByDescending(x => x.total))
            {
                sb.Append("\n  ").Append(x.name).Append(x.rei ? " (Rei)" : "").Append(": ")
                  .Append(Fmt(x.total)).Append(" (").Append((sum > 0 ? 100.0 * x.total / sum : 0).ToString("0")).Append("%)");
                if (x.rei)
                {
                    sb.Append("\n    ");
                    // Each bucket's share is taken of this player's own total, which is above zero
                    // because only positive damage is ever added.
                    sb.Append(string.Join(", ", x.parts.OrderByDescending(p => p.Value).Select(p => p.Key + " " + Fmt(p.Value) + " (" + (100 * p.Value / x.total).ToString("0") + "%)")));
                }
            }
            Log.Info(sb.ToString());
            if (clear) t.Clear();
        }

        /// <summary>
        /// 2,500,000 prints as 2.50M, 12,345 as 12.3k, and 999 as 999.
        /// </summary>
        private static string Fmt(double d) => d >= 1e6 ? (d / 1e6).ToString("0.00") + "M"
            : d >= 1e3 ? (d / 1e3).ToString("0.0") + "k" : d.ToString("0");
    }
}
