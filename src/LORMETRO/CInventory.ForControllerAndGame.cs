/*
 * The inventory's controller side loads definitions and then save data into an empty inventory,
 * and can wipe it. The game side triggers a save. A static accessor exposes the in-hand change
 * counter.
 */
namespace LORMETRO
{
    public partial class Lever
    {
        public partial class CInventory
        {
            public class CForController
            {
                private CInventory parent;
                public CForController(CInventory parent)
                {
                    this.parent = parent;
                }

                public void Load()
                {
                    // Both asserts require a fresh or just-cleared inventory. Definitions are
                    // loaded before save data.
                    ErrHand.ASSERT(current.Count == 0);
                    ErrHand.ASSERT(items.Count == 0);
                    CInventory.LoadDefinitions();
                    CInventory.LoadSaveData();
                }

                public void Clear()
                {
                    // Emptying the inventory is a change, so both counters advance; a watcher that
                    // kept a count never sees it come back.
                    items.Clear();
                    current.Clear();
                    currentChangeCount++;
                    inHandChangeCount++;
                    // The hand is emptied after the counters advance, so a watcher that sees a new
                    // count also finds NoItem in hand.
                    inHand = NoItem;
                }
            }

            public class CForGame
            {
                private CInventory parent;
                public CForGame(CInventory parent)
                {
                    this.parent = parent;
                }

                public void Save()
                {
                    CInventory.InternalSave();
                }
            }

            /// <summary>
            /// Callers detect a change by comparing this value with a count they kept earlier.
            /// </summary>
            static public int InHandChangeCount()
            {
                return inHandChangeCount;
            }
        }
    }
}
