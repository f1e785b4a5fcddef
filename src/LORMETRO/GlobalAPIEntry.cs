/*
 * Holds one GlobalAPI together with the name and System.Type it is paired with.
 */
namespace LORMETRO
{
    class GlobalAPIEntry
    {
        public GlobalAPI api;
        public string name;
        public System.Type type;

        public GlobalAPIEntry(GlobalAPI api, string name, System.Type type)
        {
            this.api = api;
            this.name = name;
            this.type = type;
        }
    }
}
