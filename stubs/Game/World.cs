// Stand-in for the game's zone system, save folders, platform user and skills (ZoneSystem,
// SaveSystem, FileHelpers, Splatform, Skills), which can't be had here: the zone system keeps the
// world's global keys, the worlds folder is the one the host names, and the local user's ID is
// the one the host sets.
using System.Collections.Generic;
using UnityEngine;

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    private readonly HashSet<string> _globalKeys = new HashSet<string>();

    private void Awake() { instance = this; }

    public void SetGlobalKey(string name) => _globalKeys.Add(name.ToLowerInvariant());
    public bool GetGlobalKey(string name) => _globalKeys.Contains(name.ToLowerInvariant());
}

public static class FileHelpers
{
    public enum FileSource { Local, Cloud }
}

public static class SaveSystem
{
    /// <summary>The folder that holds the worlds; the host sets it to the world's folder.</summary>
    public static string WorldsRoot = "worlds";

    public static string GetWorldsSaveRootPath(FileHelpers.FileSource source) => WorldsRoot;
}

public class Skills : MonoBehaviour
{
    public enum SkillType
    {
        None, Swords, Knives, Clubs, Polearms, Spears, Blocking, Axes, Bows, ElementalMagic, BloodMagic,
        Unarmed, Pickaxes, WoodCutting, Crossbows, Jump, Sneak, Run, Swim, Fishing, Cooking, Farming, Crafting, Ride,
    }
}

namespace Splatform
{
    public sealed class PlatformUserID
    {
        private readonly string _id;
        public PlatformUserID(string id) { _id = id; }
        public override string ToString() => _id;
    }

    public sealed class LocalUser
    {
        public PlatformUserID PlatformUserID = new PlatformUserID("Steam_1");
    }

    public sealed class DistributionPlatform
    {
        public LocalUser LocalUser = new LocalUser();
    }

    public static class PlatformManager
    {
        public static DistributionPlatform DistributionPlatform = new DistributionPlatform();
    }
}
