/*
 * Hooks the game's Character.OnDeath with a Harmony prefix and turns a creature's death into a
 * KillReport naming the online players that the creature's ZDO marks as attackers. OnCreatureDeath
 * leaves out players, tamed creatures, machines that do not own the creature and machines with no
 * quest server to report to, and it sends nothing when no attacker is found. On a server the
 * report goes to QuestServer.ReportKillLocal; on a client it goes through
 * QuestSources.Server.ReportKill.
 */
using System;
using System.Runtime.CompilerServices;
using HarmonyLib;
using QuestMod.Quests.Engine;
using UnityEngine;

namespace QuestMod.Quests.Server
{
    /// <summary>
    /// Reports a creature's death, with the players the game recorded as its attackers, to the
    /// quest server: directly on a server, through the server source on a client.
    /// </summary>
    internal static class KillGame
    {
        /// <summary>
        /// Reports the creature Character.OnDeath is called for, when this machine owns it and at
        /// least one online player is recorded as having attacked it.
        /// </summary>
        private static void OnCreatureDeath(Character c)
        {
            if (c == null || c.IsPlayer() || c.IsTamed())
            {
                return;
            }
            ZNetView zn = c.GetComponent<ZNetView>();
            // Only the owner of the creature's network view reports, so machines that merely see
            // the death send nothing.
            if (zn == null || !zn.IsValid() || !zn.IsOwner())
            {
                return;
            }
            ZNet net = ZNet.instance;
            if (net == null || ZNetScene.instance == null)
            {
                return;
            }
            bool server = net.IsServer();
            // On a server the engine book must be the one in use; on a client the server source
            // must be available.
            if (server ? !(QuestServer.Book is EngineQuestBook)
                       : !QuestSources.Server.Available)
            {
                return;
            }
            ZDO zdo = zn.GetZDO();
            // The name comes from the prefab registered under the ZDO's prefab hash, so the report
            // names that prefab.
            GameObject prefab = ZNetScene.instance.GetPrefab(zdo.GetPrefab());
            if (prefab == null)
            {
                return;
            }
            // Level is the game's raw level, not stars; ZdoUser and ZdoId are the creature's
            // ZDOID, from which the server's ServerKillWorld.Look finds the creature or its kept
            // copy.
            KillReport report = new KillReport
            {
                Prefab = prefab.name,
                Level = c.GetLevel(),
                X = c.transform.position.x,
                Y = c.transform.position.y,
                Z = c.transform.position.z,
                ZdoUser = zdo.m_uid.UserID,
                ZdoId = zdo.m_uid.ID,
            };
            foreach (ZNet.PlayerInfo player in net.GetPlayerList())
            {
                // The game's own record of this player having attacked the creature, read off
                // the creature's ZDO.
                ZNet.PlayerInfo info = player;
                // A player with an empty name is skipped, since the attacker key is the text of
                // ZDOVars.s_attackers followed by the player's name.
                if (string.IsNullOrEmpty(info.m_name)
                    || !zdo.GetBool(ZDOVars.s_attackers.ToString() + info.m_name, false))
                {
                    continue;
                }
                report.Attackers.Add(new KillAttacker
                {
                    Name = info.m_name,
                    CharacterUser = info.m_characterID.UserID,
                    CharacterId = info.m_characterID.ID,
                });
            }
            if (report.Attackers.Count == 0)
            {
                // Nobody to credit.
                return;
            }
            if (server)
            {
                QuestServer.ReportKillLocal(report);
            }
            else
            {
                QuestSources.Server.ReportKill(report);
            }
        }

        [HarmonyPatch(typeof(Character), "OnDeath")]
        internal static class DeathPatch
        {
            private static bool _failed;

            /// <summary>
            /// Low priority puts this prefix after higher-priority ones, and __runOriginal tells
            /// whether one of them has cancelled the death; a cancelled death is not reported.
            /// </summary>
            [HarmonyPrefix]
            [HarmonyPriority(Priority.Low)]
            private static void Prefix(Character __instance, bool __runOriginal)
            {
                if (!__runOriginal)
                {
                    return;
                }
                // Any exception is caught here, so a failing report never stops the game's own
                // OnDeath.
                try
                {
                    OnCreatureDeath(__instance);
                }
                catch (Exception e)
                {
                    // _failed is never reset, so only the first failure in the session is logged.
                    if (!_failed)
                    {
                        Plugin.Log?.LogWarning(
                            "quests: the kill report failed (non-fatal, logged once). Reason: " + e.Message);
                    }
                    _failed = true;
                }
            }
        }
    }
}
