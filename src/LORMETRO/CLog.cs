/*
 * Collects diagnostics and writes them to debug output. Error and Warn record an entry and write
 * it out, while Info only writes it. Error then calls the game's crash handler. Recorded entries
 * stay in the list until ShowMessages joins them into one warning and empties the list.
 * LoadAndCheck builds a Lua state from a script file only to learn whether the file loads, and
 * reports a failure through Error.
 */
using System.Collections.Generic;

namespace LORMETRO
{
    public partial class Lever
    {
        public class CLog
        {
            /// <summary>
            /// isError picks the "Error:" or "Warning:" label that ShowMessages puts before the
            /// text.
            /// </summary>
            private struct Entry
            {
                public bool isError;
                public string message;

                public Entry(bool argIsError, string argMessage)
                {
                    isError = argIsError;
                    message = argMessage;
                }

            }
            private List<Entry> entries;

            public CForController ForController;
            public CLog()
            {
                entries = new List<Entry>();
                ForController = new CForController(this);
            }

            private string Format(string location, string message)
            {
                return string.Format("{0}: {1}", location, message);
            }

            public void Output(string entry)
            {
                ExternalInterface.WriteDebug(entry);
            }

            public void Error(string location, string message)
            {
                Entry entry = new Entry(true, Format(location, message));
                entries.Add(entry);
                Output(entry.message);
                // The crash call comes last, so the message is already recorded and written out.
                Systems.Lever.Game.ForLog.Crash();
            }

            public void Warn(string location, string message)
            {
                Entry entry = new Entry(false, Format(location, message));
                entries.Add(entry);

                Output(entry.message);
            }

            /// <summary>
            /// Info is never recorded, so ShowMessages never shows it.
            /// </summary>
            public void Info(string location, string message)
            {
                string formatted = Format(location, message);
                Output(formatted);
            }

            public bool LoadAndCheck(string location, string filename)
            {
                string error = string.Empty;
                // On failure, error is filled through the ref argument. On success, the state is
                // closed at once because only the result of the load matters.
                KeraLua.LuaState state = Lua.State.CreateAndInit(filename, ref error, string.Empty);
                if (state != null)
                {
                    KeraLua.Lua.LuaClose(state);
                    return true;
                }

                // Reporting through Error also runs the game's crash handler.
                Error(location, error);
                return false;
            }

            public class CForController
            {
                private CLog parent;
                public CForController(CLog parent)
                {
                    this.parent = parent;
                }

                public void ShowMessages()
                {
                    string message = string.Empty;
                    string sep = string.Empty;
                    foreach (Entry entry in parent.entries)
                    {
                        // Two entries, an error "a: x" and then a warning "b: y", give "Error: a:
                        // x\r\nWarning: b: y". sep stays empty only for the first entry.
                        message += string.Format("{0}{1} {2}", sep, entry.isError ? "Error:" : "Warning:", entry.message);
                        sep = "\r\n";
                    }

                    // The list is emptied even when nothing was recorded. A warning appears only
                    // if at least one entry existed.
                    parent.entries.Clear();
                    if (message != string.Empty)
                        ErrHand.Warning(message);
                }
            }
        }
    }
}
