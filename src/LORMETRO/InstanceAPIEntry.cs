/*
 * Pairs one InstanceAPI with a name and a System.Type, kept as public fields that the constructor
 * sets.
 */
namespace LORMETRO
{
    class InstanceAPIEntry
    {
        public InstanceAPI api;
        public string name;
        public System.Type type;

        public InstanceAPIEntry(InstanceAPI api, string name, System.Type type)
        {
            this.api = api;
            this.name = name;
            this.type = type;
        }
    }
}
