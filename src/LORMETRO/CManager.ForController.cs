/*
 * Controller-side operations on the manager's shared static stream list. Load rebuilds streams
 * from the manager's save record and runs a maintenance pass that does not run new scenes. Clear
 * tears every stream down, and StoreStartGameInfo writes the starting-stream records plus the
 * manager record that Load later reads.
 */
using System.Collections.Generic;
using UnityEngine;

namespace LORMETRO
{
	public partial class Lever
	{
		public partial class CScene
		{
			public partial class CManager
			{
				public class CForController
				{
					private CManager manager;
					public CForController(CManager manager)
					{
						this.manager = manager;
					}

					public void Load()
					{
						Debug.Log("Manager trying to find " + saveKey);
						OutputBuffer buffer = Systems.Lever.Storage.Find(saveKey);
						ErrHand.ASSERT(buffer != null);
						buffer.InitIterator();
						int count = buffer.GetNextInt();
						// The loop only counts; keys are read and streams appended in saved order.
						for (int i = count - 1; i >= 0; i--)
						{
							string strmSaveKey = buffer.GetNextString();
							CStream strm = CStream.ForManager_Load(strmSaveKey);
							streams.Add(strm);
						}
						manager.InternalMaintenance(false);
					}

					public void Clear()
					{
						// unload all active streams
						foreach (CStream strm in streams)
						{
							// Unloading and then one maintenance pass releases each scene and, for
							// saving streams, clears its stored record.
							strm.ForManager_Unload();
							strm.ForManager_Maintenance(false);
						}

						// kill all the streams so that nodes get destroyed before we kill the managing nodes
						foreach (CStream strm in streams)
						{
							strm.ManualDestructor();
						}

						streams.Clear();
						currentEnv = string.Empty;
						delayedStarts.Clear();
					}

					public void StoreStartGameInfo()
					{
						List<string> saveKeys = new List<string>();
						CStream.ForManager_SaveStartingStreams(saveKeys);
						manager.Save(saveKeys);
					}
				}
			}
		}
	}
}
