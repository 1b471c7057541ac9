/*
 * Pairs a catalog file's name and text with a layer number that defaults to 1.
 */
namespace QuestMod.Quests.Engine
{
    // One catalog file as handed to the engine.
    public sealed class QuestSource
    {
        public string Name;
        public string Text;
        public int Layer = 1;

        public QuestSource() { }
        public QuestSource(string name, string text, int layer = 1)
        { Name = name; Text = text; Layer = layer; }
    }
}
