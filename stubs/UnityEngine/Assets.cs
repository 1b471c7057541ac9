// Stand-in for Unity's asset types (Sprite), which can't be had here: a named object and no pixels.
namespace UnityEngine
{
    public class Sprite : Object
    {
    }
}
