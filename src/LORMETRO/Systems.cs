/*
 * Holds shared Event and Lever instances, which stay null until Init creates them.
 */
namespace LORMETRO
{
    static class Systems
	{
		public static Event Event;
		public static Lever Lever;

		public static void Init()
		{
			Event = new Event();
			Lever = new Lever();
		}
	}
}
