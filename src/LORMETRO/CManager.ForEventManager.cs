/*
 * Builds and drops the manager's hub nodes. Add creates a GAME node under the given parent, with
 * VP at z 0 and UI at z 1 beneath it; CForStream hands these to new streams. Maintenance runs a
 * pass that also runs new scenes.
 */
namespace LORMETRO
{
	public partial class Lever
	{
		public partial class CScene
		{
			public partial class CManager
			{
				public class CForEventManager
				{
					private CManager manager;
					public CForEventManager(CManager manager)
					{
						this.manager = manager;
					}

					public void Add(double z, Event.CHub parent)
					{
						allHub = parent.CreateNode("GAME", z);
						ErrHand.ASSERT(allHub.LocalName() == "GAME");

						vpHub = allHub.CreateNode("VP", 0);
						ErrHand.ASSERT(vpHub.LocalName() == "VP");

						uiHub = allHub.CreateNode("UI", 1);
						ErrHand.ASSERT(uiHub.LocalName() == "UI");
					}

					public void Remove()
					{
						uiHub = null;
						vpHub = null;
						allHub = null;
					}

					public void Maintenance()
					{
						manager.InternalMaintenance(true);
					}
				}
			}
		}
	}
}
