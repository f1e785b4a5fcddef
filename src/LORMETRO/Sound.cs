/*
 * Declares the Sound AR's state fields: sound, channel ids, volume, looping, timer and completion
 * flags; no methods here.
 */
namespace LORMETRO
{
	public partial class Lever
	{
		public partial class CAR
		{
			public partial class Sound : CAR.Base
			{
				string playingSound;
				int ccID;
				int channel;
				int channelType;

				// Optional params
				double volume;
				bool loop;
				bool useCC;
				bool restarted;
				double startTime;
				FrequencyTimer timer;
				bool preempted;
				bool isDone;
			}
		}
	}
}
