/*
 * Gives streams the parent hub for their node: the VP hub for viewport streams, the UI hub
 * otherwise.
 */
namespace LORMETRO
{
	public partial class Lever
	{
		public partial class CScene
		{
			public partial class CManager
			{
				public class CForStream
				{
					private CManager manager;
					public CForStream(CManager manager)
					{
						this.manager = manager;
					}

					public Event.CHub Hub(bool vp)
					{
						if (vp)
						{
							return vpHub;
						}
						return uiHub;
					}
				}
			}
		}
	}
}
