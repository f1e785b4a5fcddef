/*
 * Holds a static item catalogue loaded from a Lua init script, the items the player holds and the
 * item in hand. Public calls normalise names with AcroToUpper before lookup. Add and Remove
 * persist the held list and the hand through InternalSave under SaveKey, and LoadSaveData restores
 * them; LoadDefinitions must fill items first. Change counters let other code notice edits by
 * comparing numbers.
 */
using System.Collections.Generic;
using System.Linq;

namespace LORMETRO
{
	public partial class Lever
	{
		public partial class CInventory
		{
			public CForController ForController;
			public CForGame ForGame;
			public CInventory()
			{
				ForController = new CForController(this);
				ForGame = new CForGame(this);
			}

			public static Dictionary<string, string> items = new Dictionary<string, string>();// key = item name, data = scene to visit and lock. if scene is default it cannot be viewed
			public static List<string> current = new List<string>();
			public static string inHand = string.Empty;
			public static string NoItem = string.Empty;
			/// <summary>
			/// Raised on each successful add, each matched removal and each clear;
			/// inHandChangeCount rises on every hand update, so pollers can compare against a
			/// stored value.
			/// </summary>
			public static int currentChangeCount = 0;
			public static int inHandChangeCount = 0;
			public static string SaveKey = "Inventory";

			#region Private Helper Methods for pubilc static functions
			public static bool ItemExists(string name)
			{
				return items.ContainsKey(name);
			}

			/// <summary>
			/// Exact comparison, so callers must pass an already normalised name.
			/// </summary>
			public static bool CurrentContains(string name)
			{
				foreach (string item in current)
				{
					if (item == name)
					{
						return true;
					}
				}
				return false;
			}

			// when called current and inHand should both be consistent with the save data
			public static void InternalSave()
			{
				// Record layout: in-hand name, item count, then the names; LoadSaveData reads them
				// back in this order.
				OutputBuffer buffer = new OutputBuffer(SaveKey);
				buffer.Write(inHand);
				buffer.Write(current.Count());
				foreach (string item in current)
				{
					buffer.Write(item);
				}
				Systems.Lever.Storage.Add(SaveKey, buffer);
			}

			public static void LoadDefinitions()
			{
				Lua.InventoryInit init = new Lua.InventoryInit("InventoryInit_SC");
				if (Systems.Lever.Log.LoadAndCheck("Inventory", "InventoryInit_SC") == false)
				{
					ErrHand.ASSERT(false);
					return;
				}

				// Keys are compared after AcroToUpper; a repeated key is logged and the first
				// definition is kept.
				foreach (KeyValuePair<string, string> item in init.invItems)
				{
					if (ItemExists(item.Key.AcroToUpper()))
					{
						Systems.Lever.Log.Error("Inventory", "Item " + item.Key + " is defined twice");
					}
					else
					{
						items.Add(item.Key.AcroToUpper(), item.Value);
					}
				}
			}

			public static void LoadSaveData()
			{
				// Definitions must already be loaded, otherwise every saved item would be dropped
				// as undefined.
				ErrHand.ASSERT(items.Count != 0);
				OutputBuffer buffer = Systems.Lever.Storage.Find(SaveKey);
				if (buffer == null)
				{
					return;
				}
				buffer.InitIterator();
				inHand = buffer.GetNextString();
				int count = buffer.GetNextInt();
				for (int i = 0; i < count; i++)
				{
					string item = buffer.GetNextString();
					if (ItemExists(item))
					{
						current.Add(item);
					}
					else
					{
						Systems.Lever.Log.Info("Inventory::Load", "Item " + item + " loaded but is not defined");
					}
				}
				// A saved in-hand item that did not make it into the restored list is reset to
				// NoItem.
				if (CurrentContains(inHand) == false)
				{
					inHand = NoItem;
				}
			}

			public static void InternalSetInHand(string name)
			{
				// Callers must pass a held item or NoItem; the counter rises even if the value is
				// unchanged.
				ErrHand.ASSERT(CurrentContains(name) || name == NoItem);
				inHandChangeCount++;
				inHand = name;
			}

			#endregion


			#region public static functions
			public static bool Exists(string name)
			{
				return ItemExists(name.AcroToUpper());
			}

			public static bool IsViewable(string name)
			{
				string sname = name.AcroToUpper();
				if (items.ContainsKey(sname) && items[sname] != string.Empty)
				{
					return true;
				}
				return false;
			}

			public static string Scene(string name)
			{
				string sname = name.AcroToUpper();
				if (items.ContainsKey(sname) && items[sname] != string.Empty)
				{
					return items[sname];
				}
				return NoItem;
			}

			public static List<string> All()
			{
				List<string> allItems = new List<string>();
				foreach (KeyValuePair<string, string> item in items)
				{
					allItems.Add(item.Key);
				}
				return allItems;
			}

			public static void Add(string name)
			{
				string sname = name.AcroToUpper();
				// Items already held or not defined are ignored, with no counter change or save.
				if (CurrentContains(sname))
				{
					return;
				}

				if (!ItemExists(sname))
				{
					return;
				}

				currentChangeCount++;
				current.Add(sname);
				InternalSave();
			}

			public static void Remove(string name)
			{
				// Matches are collected and removed after the loop because a List cannot be
				// changed while enumerated; break keeps this to one entry. An item in hand is
				// dropped from the hand first, and the save runs even when nothing matched.
				List<string> toRemove = new List<string>();
				string sname = name.AcroToUpper();
				foreach (string item in current)
				{
					if (item == sname)
					{
						currentChangeCount++;
						if (inHand == item)
						{
							InternalSetInHand(NoItem);
						}
						toRemove.Add(item);
						break;
					}
				}
				foreach (string item in toRemove)
				{
					current.Remove(item);
				}
				InternalSave();
			}

			/// <summary>
			/// Unlike Add and Remove this does not call InternalSave, so the stored record keeps
			/// the old list until a later save.
			/// </summary>
			public static void ClearCurrent()
			{
				InternalSetInHand(NoItem);
				current.Clear();
				currentChangeCount++;
			}

			public static bool Contains(string name)
			{
				return CurrentContains(name.AcroToUpper());
			}

			/// <summary>
			/// Returns the shared list itself; edits made through it skip the counters and saving.
			/// </summary>
			public static List<string> Current()
			{
				return current;
			}

			public static int CurrentChangeCount()
			{
				return currentChangeCount;
			}

			private bool HasInHand()
			{
				return inHand != NoItem;
			}

			public static string InHand()
			{
				return inHand;
			}

			public static void SetInHand(string name)
			{
				string sname = name.AcroToUpper();
				if (inHand == sname)
				{
					return;
				}

				// Names that are not held are ignored silently.
				if (CurrentContains(sname) || name == NoItem)
				{
					InternalSetInHand(sname);
				}
			}
			#endregion

		}
	}
}
