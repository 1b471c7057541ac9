// Stand-in for Unity's asset types (Sprite), which can't be had here: a named object and no pixels.
namespace UnityEngine
{
    public class Sprite : Object
    {
        public Texture2D texture;
    }

    /// <summary>Unity's packed art: its format can't be read here, so no data opens as a bundle.</summary>
    public class AssetBundle : Object
    {
        public static AssetBundle LoadFromMemory(byte[] binary) => null;
        public string[] GetAllAssetNames() => new string[0];
        public T LoadAsset<T>(string name) where T : Object => null;
    }
}
