/*
 * Keeps named save buffers in two static lists. Main storage is filled from a given file and freed
 * on Clear. Attic storage is read from a fixed file when the driver loads and written back when it
 * unloads. While locked, adds to main storage are dropped and adds to the attic are not. Because
 * every list is static, constructing another CStorage replaces the lists and the attic metadata
 * for all users.
 */
namespace LORMETRO
{
    public partial class Lever
    {
        public class CStorage
        {
            private const string atticFilename = "Attic.hia";
            private static OutputBufferList atticStorage;
            private static OutputBuffer atticMetadata;

            public CForController ForController;
            public CStorage()
            {
                ForController = new CForController();
                // These are static fields, so each construction discards whatever the earlier
                // instance held.
                mainStorage = new OutputBufferList();
                atticStorage = new OutputBufferList();
                atticMetadata = new OutputBuffer("atticMetadata");
            }

            private static OutputBufferList mainStorage = null;

            public void Add(string name, OutputBuffer buffer)
            {
                // While locked, updates from callers such as SaveToStorage are lost silently
                // rather than queued.
                if (locked) return;

                mainStorage.Add(buffer, name);
            }

            public OutputBuffer Find(string name)
            {
                return mainStorage.Find(name);
            }



            public void AddAttic(string name, OutputBuffer buffer)
            {
                atticStorage.Add(buffer, name);
            }

            public OutputBuffer FindAttic(string name)
            {
                return atticStorage.Find(name);
            }

            /// <summary>
            /// mainStorage starts as null, so calling this before any CStorage is constructed
            /// throws NullReferenceException.
            /// </summary>
            public static bool NeedsSave()
            {
                return mainStorage.NeedsToSave();
            }

            static private bool locked;
            public class CForController
            {
                public CForController()
                {
                }

                public void Clear()
                {
                    mainStorage.FreeBuffers();
                }

                public void Load(string filename)
                {
                    // Freeing first makes the file's contents replace the current buffers instead
                    // of merging with them.
                    mainStorage.FreeBuffers();
                    Globals.CLOADSAVE.LoadFile(filename, mainStorage);
                }

                public void OnDriverLoad()
                {
                    // When no attic file exists, as on a first run, the attic stays empty.
                    if (Globals.CLOADSAVE.SaveFileExists(atticFilename))
                        Globals.CLOADSAVE.LoadFile(atticFilename, atticStorage);
                }

                public void OnDriverUnload()
                {
                    // The attic is written on every unload, even when nothing was added.
                    Globals.CLOADSAVE.SaveFile(atticFilename, atticMetadata, atticStorage);
                }

                public void Lock()
                {
                    locked = true;
                }

                public void Unlock()
                {
                    locked = false;
                }

                public void ClearNeedsSave()
                {
                    // Resets the flag that NeedsSave reports, typically after the list has been
                    // written.
                    mainStorage.ResetNeedsToSave();
                }

                public static OutputBufferList GetList()
                {
                    // Returns the same static list instance, so changes made through it affect
                    // storage directly.
                    return mainStorage;
                }
            }
        }
    }
}
