/*
 * Answers the quest checker's questions about names against the loaded game. Prefab names come
 * from ZNetScene and ObjectDB, each tagged with flags for the components it carries. Skill names
 * come from the Skills.SkillType enum, NPC ids and roles from the NpcDirectory passed in, and
 * objective kinds from ServeRules. PrefabsAvailable tells the caller whether the lists are filled
 * yet. The prefab map is cached on the first IsPrefab call and not rebuilt, so it shows the lists
 * as they were at that moment.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace QuestMod.Quests.Server
{
    using QuestMod.Quests.Engine;

    /// <summary>
    /// <see cref="IGameIndex"/> against the world that just loaded: the prefabs the game registered,
    /// and the skills and NPCs of this world.
    ///
    /// The prefab map is built once, the first time a quest asks.
    /// </summary>
    internal sealed class GameIndex : IGameIndex
    {
        private readonly NpcDirectory _npcs;
        /// <summary>
        /// Null until EnsurePrefabs runs. Each name maps to the OR of every kind seen for it.
        /// </summary>
        private Dictionary<string, PrefabKind> _prefabs;

        internal GameIndex(NpcDirectory npcs) { _npcs = npcs; }

        public bool PrefabsAvailable
        {
            get
            {
                return ZNetScene.instance != null && ObjectDB.instance != null
                    && ObjectDB.instance.m_items != null && ObjectDB.instance.m_items.Count > 0;
            }
        }

        public bool IsPrefab(string name, PrefabKind kind)
        {
            if (name == null) return false;
            EnsurePrefabs();

            PrefabKind seen;
            // kind is a mask, and any shared flag matches: asking for Character|ItemDrop accepts a
            // prefab that is only an ItemDrop.
            return _prefabs.TryGetValue(name, out seen) && (seen & kind) != 0;
        }

        /// <summary>
        /// The whole list, from both lists the game keeps apart: <c>ZNetScene</c>'s prefabs and
        /// <c>ObjectDB</c>'s items.
        /// </summary>
        private void EnsurePrefabs()
        {
            if (_prefabs != null) return;

            // Ordinal keys are case sensitive, so a quest must spell a prefab exactly as the game
            // does.
            var map = new Dictionary<string, PrefabKind>(StringComparer.Ordinal);
            if (ZNetScene.instance != null && ZNetScene.instance.m_prefabs != null)
                foreach (GameObject prefab in ZNetScene.instance.m_prefabs)
                    Add(map, prefab);
            // A name present in both lists gets its flags merged by Add rather than replaced.
            if (ObjectDB.instance != null && ObjectDB.instance.m_items != null)
                foreach (GameObject prefab in ObjectDB.instance.m_items)
                    Add(map, prefab);

            _prefabs = map;
        }

        private static void Add(Dictionary<string, PrefabKind> map, GameObject go)
        {
            if (go == null) return;

            PrefabKind kind = PrefabKind.None;
            if (go.GetComponent<Character>() != null) kind |= PrefabKind.Character;
            if (go.GetComponent<ItemDrop>() != null) kind |= PrefabKind.ItemDrop;
            if (go.GetComponent<Piece>() != null) kind |= PrefabKind.Piece;
            if (go.GetComponent<Pickable>() != null) kind |= PrefabKind.Pickable;
            // Objects with none of the four components are left out, so IsPrefab answers false for
            // them under any kind.
            if (kind == PrefabKind.None) return;

            PrefabKind current;
            // For a new name TryGetValue leaves current at None, so the OR below simply stores
            // kind.
            map.TryGetValue(go.name, out current);
            map[go.name] = current | kind;
        }

        public bool SkillsAvailable { get { return true; } }

        public bool IsSkill(string name)
        {
            if (string.IsNullOrEmpty(name)) return false;
            Skills.SkillType skill;
            // TryParse also accepts numbers and comma lists such as "1" or "Swords,Axes", and
            // IsDefined then rejects values that are not a single named member. None is excluded
            // on its own.
            return Enum.TryParse(name, true, out skill) && skill != Skills.SkillType.None && Enum.IsDefined(typeof(Skills.SkillType), skill);
        }

        /// <summary>
        /// Never: the directory only knows what has been seen, so a missing NPC is not proof
        /// that the reference is wrong.
        /// </summary>
        public bool NpcListIsComplete { get { return false; } }

        public bool HasNpc(string id) { return _npcs.Find(id) != null; }

        public bool HasRole(string role, string town)
        {
            // True on the first known NPC that RoleRef.Matches accepts; an empty directory gives
            // false.
            var wanted = new RoleRef { Role = role, Town = town };
            foreach (NpcInfo npc in _npcs.All())
                if (wanted.Matches(npc)) return true;
            return false;
        }

        /// <summary>No place or area registry on the server: these always answer false.</summary>
        public bool HasPlace(string name) { return false; }
        public bool HasArea(string name) { return false; }

        public bool IsKindActive(ObjectiveKind kind) { return ServeRules.IsKindActive(kind); }
    }
}
