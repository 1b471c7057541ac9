/*
 * The engine's small shared types: the enums its definitions, states and frames use, and the
 * interfaces through which it asks for time, randomness, facts, the game's index, labels, grant
 * application and the wire.
 */
using System;

namespace QuestMod.Quests.Engine
{
    internal enum Severity { Info, Warning, Error }
    internal enum ObjectiveMode { All, Any }
    internal enum Visibility { Locked, Hidden, Always }
    internal enum Handoff { Offer, Auto, None }
    internal enum AutoAccept { None, FirstSpawn, EnterArea }
    internal enum OnChange { Keep, Restart, Complete, Abandon }
    internal enum OfferMode { List, Random }
    internal enum OfferState { Offer, Active, Cooldown, Locked, Hidden, Closed }
    internal enum RepeatState { NeverDone, Available, Waiting, Closed }
    internal enum PendingAction { None, Clear, Resend }

    internal enum ObjectiveKind { Talk, Kill, Collect, Deliver, Loot, Craft, Harvest, Build, Reach, Skill, Escort, Outside }

    internal enum ActionKind
    {
        Message, Notice, AddPin, Ping, GiveQuest, SetFlag, ClearFlag, PlayerKeyAdd, PlayerKeyRemove,
        GiveItem, TakeItem, CompleteQuest, AbandonQuest, Spawn, Teleport
    }

    internal enum RequirementKind
    {
        All, Any, Completed, NotCompleted, Active, NotActive, OnCooldown, NotOnCooldown, ObjectivesDone,
        NotObjectivesDone, Flag, NoFlag, WorldKey, NoWorldKey, PlayerKey, NoPlayerKey, Skill, SkillBelow,
        HasItem, NoItem, Title, Season
    }

    // Item is the zero value: RewardDef.HasItems relies on it.
    internal enum RewardKind { Item, SkillXp, SkillBoost, Flag, PlayerKey, RandomOne, ChooseOne, OneOf, PickN }

    // Fixed numbers: they travel on the wire (Protocol reads 0 to 4).
    internal enum GrantKind { Item = 0, SkillXp = 1, KeyAdd = 2, KeyRemove = 3, Message = 4 }

    // Bit flags: a prefab may be of several kinds at once.
    [Flags]
    internal enum PrefabKind { None = 0, ItemDrop = 1, Character = 2, Pickable = 4, Piece = 8 }

    // One stack in a simulated pack; Elsewhere marks a stack that takes no slot.
    internal struct PackStack
    {
        internal string Name;
        internal int Quality;
        internal int Stack;
        internal int MaxStack;
        internal bool Elsewhere;
    }

    internal interface IClock
    {
        DateTime UtcNow { get; }
    }

    internal interface IRandom
    {
        double NextDouble();
        int Next(int maxExclusive);
    }

    // Facts the engine cannot know itself; null means unknown.
    internal interface IFacts
    {
        bool? WorldKey(string key);
        int? SkillLevel(string skill);
        bool? PlayerKey(string key);
        int? ItemCount(string prefab);
        string Season { get; }
    }

    internal interface IGameIndex
    {
        bool PrefabsAvailable { get; }
        bool SkillsAvailable { get; }
        bool NpcListIsComplete { get; }
        bool IsPrefab(string name, PrefabKind kind);
        bool IsSkill(string name);
        bool HasNpc(string id);
        bool HasRole(string role, string town);
        bool HasPlace(string name);
        bool HasArea(string name);
        bool IsKindActive(ObjectiveKind kind);
    }

    internal interface ILabeler
    {
        string Creature(string prefab);
        string Item(string prefab);
        string Pickable(string prefab);
        string Piece(string prefab);
        string Skill(string name);
        string Place(string name);
    }

    internal interface IGrantApplier
    {
        bool Apply(Grant grant);
    }

    internal interface IPackageWriter
    {
        void Write(int value);
        void Write(long value);
        void Write(bool value);
        void Write(float value);
        void Write(string value);
    }

    internal interface IPackageReader
    {
        int ReadInt();
        long ReadLong();
        bool ReadBool();
        float ReadFloat();
        string ReadString();
    }
}
