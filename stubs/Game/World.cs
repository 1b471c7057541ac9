// Stand-in for the game's zone system, save folders, platform user and skills (ZoneSystem,
// SaveSystem, FileHelpers, Splatform, Skills), which can't be had here: the zone system keeps the
// world's global keys, water level and placed locations, the worlds folder is the one the host names, and the local user's ID is
// the one the host sets.
using System.Collections.Generic;
using UnityEngine;

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    public float m_waterLevel = 30f;
    public Dictionary<Vector2i, LocationInstance> m_locationInstances = new Dictionary<Vector2i, LocationInstance>();
    private readonly HashSet<string> _globalKeys = new HashSet<string>();

    public struct LocationInstance
    {
        public ZoneLocation m_location;
        public Vector3 m_position;
    }

    private void Awake() { instance = this; }

    public void SetGlobalKey(string name) => _globalKeys.Add(name.ToLowerInvariant());
    public bool GetGlobalKey(string name) => _globalKeys.Contains(name.ToLowerInvariant());

    /// <summary>The ground height at a point: the generated ground, where a world generator exists.</summary>
    public bool GetGroundHeight(Vector3 p, out float height)
    {
        height = WorldGenerator.instance != null ? WorldGenerator.instance.GetHeight(p.x, p.z) : 0f;
        return WorldGenerator.instance != null;
    }
}

public struct Vector2i
{
    public int x, y;
    public Vector2i(int x, int y) { this.x = x; this.y = y; }
}

public class ZoneLocation
{
    public string m_prefabName = "";
    public float m_exteriorRadius = 20f, m_interiorRadius;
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

public class Skills
{
    public class SkillDef
    {
        public SkillType m_skill;
    }

    public List<SkillDef> m_skills = new List<SkillDef>();
    private readonly Dictionary<SkillType, float> _raised = new Dictionary<SkillType, float>();

    public Skills()
    {
        foreach (SkillType t in System.Enum.GetValues(typeof(SkillType))) if (t != SkillType.None) m_skills.Add(new SkillDef { m_skill = t });
    }

    public void RaiseSkill(SkillType skill, float value) => _raised[skill] = GetRaised(skill) + value;
    public float GetRaised(SkillType skill) => _raised.TryGetValue(skill, out float v) ? v : 0f;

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
