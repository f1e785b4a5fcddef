using UnityEngine;
using System;
using System.Text;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using KeraLua;

namespace LORMETRO
{
    public partial class Lua
    {
        /**
         * Helpers for Lua::Table
         */
        public static partial class Table
        {
            /**
             * Table iterator
             */
            public class Iter
            {
                private LuaState luaState;
                private int idx;
                private bool done;
                private bool removeTable;
                /**
                 * Initializes a table iterator.
                 * \param argLuaState The state that holds the table
                 * \param argIdx Where on the stack the table is
                 * \param argRemoveTable set to true if this is a temporary table that should be removed from the stack
                 */
                public Iter(LuaState argLuaState, int argIdx, bool argRemoveTable)
                {
                    idx = argIdx;
                    luaState = argLuaState;
                    removeTable = argRemoveTable;
                    done = false;

                    if (idx < 0)
                    {
                        // A relative index is turned into an absolute one because LuaNext pushes
                        // keys and values, which would shift it. For example, with top 5, -1
                        // becomes 5.
                        idx = KeraLua.Lua.LuaGetTop(luaState) + idx + 1;
                    }

                    // A non-table ends iteration at once. It is still removed when the caller
                    // handed over a temporary.
                    if (!KeraLua.Lua.LuaIsTable(luaState, idx))
                    {
                        if (removeTable)
                        {
                            KeraLua.Lua.LuaRemove(luaState, idx);
                        }
                        done = true;
                        return;
                    }

                    // A nil key starts the traversal. While the iterator is not done, the current
                    // key is at -2 and the value at -1.
                    KeraLua.Lua.LuaPushNil(luaState);

                    if (KeraLua.Lua.LuaNext(luaState, idx) == 0)
                    {
                        if (removeTable)
                        {
                            KeraLua.Lua.LuaRemove(luaState, idx);
                        }
                        done = true;
                    }
                }
                /**
                 * Check if the iterator is done.
                 * \return true when iteration is done
                 */
                public bool IsDone()
                {
                    return done;
                }
                /**
                 * Next iteration step.
                 */
                public void Iterate()
                {
                    if (done)
                    {
                        return;
                    }
                    //remove value
                    KeraLua.Lua.LuaPop(luaState, 1);
                    // LuaNext pops the key. When it returns 0 it pushes nothing, so after the end
                    // only the table (or nothing, if it was removed) remains.
                    if (KeraLua.Lua.LuaNext(luaState, idx) == 0)
                    {
                        if (removeTable)
                        {
                            KeraLua.Lua.LuaRemove(luaState, idx);
                        }
                        done = true;
                    }
                }
            }

            /**
             * Get rect out of a table
             * \param key Table key - lua name
             * \param val Where to place the result
             * \param stackIdx Table position on stack
             * \return true if successfull
             */
            public static bool GetRect(LuaState luaState, Int32 key, ref NancyRect val, Int32 stackIdx)
            {
                KeraLua.Lua.LuaPushInteger(luaState, key);
                // The pushed key moves relative indices by one, so FixIndex is applied to
                // stackIdx. The string-key getters pass stackIdx directly, because GetField reads
                // the table before pushing.
                KeraLua.Lua.LuaGetTable(luaState, FixIndex(stackIdx));
                //get type
                if (!_ConfirmType(luaState, KeraLua.LuaType.UserData))
                {
                    return false;
                }
                val = ToRect(luaState, -1);
                KeraLua.Lua.LuaPop(luaState, 1);
                return true;
            }
            /**
             * Get point out of a table
             * \param key Table key - lua name
             * \param val Where to place the result
             * \param stackIdx Table position on stack
             * \return true if successfull
             */
            public static bool GetPoint(LuaState luaState, string key, ref NancyVector val, Int32 stackIdx)
            {
                KeraLua.Lua.LuaGetField(luaState, stackIdx, key);
                //get type
                if (!_ConfirmType(luaState, KeraLua.LuaType.UserData))
                {
                    return false;
                }
                val = ToPoint(luaState, -1);
                KeraLua.Lua.LuaPop(luaState, 1);
                return true;
            }
            /**
             * Get point out of a table
             * \param key Table key - lua name
             * \param val Where to place the result
             * \param stackIdx Table position on stack
             * \return true if successfull
             */
            public static bool GetPoint(LuaState luaState, Int32 key, ref NancyVector val, Int32 stackIdx)
            {
                KeraLua.Lua.LuaPushInteger(luaState, key);
                KeraLua.Lua.LuaGetTable(luaState, FixIndex(stackIdx));
                //get type
                if (!_ConfirmType(luaState, KeraLua.LuaType.UserData))
                {
                    return false;
                }
                val = ToPoint(luaState, -1);
                KeraLua.Lua.LuaPop(luaState, 1);
                return true;
            }
            /**
             * Get table out of a table
             * \param key Table key - lua name
             * \param stackIdx Table position on stack
             * \return true if successfull
             */
            public static bool GetTable(LuaState luaState, string key, Int32 stackIdx)
            {
                KeraLua.Lua.LuaGetField(luaState, stackIdx, key);
                // Missing fields are popped and yield false. A present non-table raises an
                // argument error.
                if (KeraLua.Lua.LuaIsNoneOrNil(luaState, -1))
                {
                    KeraLua.Lua.LuaPop(luaState, 1);
                    return false;
                }
                KeraLua.Lua.LuaLArgCheck(luaState, KeraLua.Lua.LuaIsTable(luaState, -1), stackIdx, "Expected table at field " + key);
                // The subtable is left on top of the stack for the caller, who must pop it.
                return true;
            }
            /**
             * Get table out of a table
             * \param key Table key - lua name
             * \param stackIdx Table position on stack
             * \return true if successfull
             */
            public static bool GetTable(LuaState luaState, Int32 key, Int32 stackIdx)
            {
                KeraLua.Lua.LuaPushInteger(luaState, key);
                KeraLua.Lua.LuaGetTable(luaState, FixIndex(stackIdx));
                if (KeraLua.Lua.LuaIsNoneOrNil(luaState, -1))
                {
                    KeraLua.Lua.LuaPop(luaState, 1);
                    return false;
                }
                KeraLua.Lua.LuaLArgCheck(luaState, KeraLua.Lua.LuaIsTable(luaState, -1), stackIdx, "Expected table at field " + key);
                return true;
            }
            /**
             * Get matrix out of a table
             * \param key Table key - lua name
             * \param val Where to place the result
             * \param stackIdx Table position on stack
             * \return true if successfull
             */
            public static bool GetMatrix(LuaState luaState, string key, ref NancyTRS val, Int32 stackIdx)
            {
                KeraLua.Lua.LuaGetField(luaState, stackIdx, key);
                //get type
                if (!_ConfirmType(luaState, KeraLua.LuaType.UserData))
                {
                    return false;
                }
                val = ToMatrix(luaState, -1);
                KeraLua.Lua.LuaPop(luaState, 1);
                return true;
            }
            /**
             * Get matrix out of a table
             * \param key Table key - lua name
             * \param val Where to place the result
             * \param stackIdx Table position on stack
             * \return true if successfull
             */
            public static bool GetMatrix(LuaState luaState, Int32 key, ref NancyTRS val, Int32 stackIdx)
            {
                KeraLua.Lua.LuaPushInteger(luaState, key);
                KeraLua.Lua.LuaGetTable(luaState, FixIndex(stackIdx));
                //get type
                if (!_ConfirmType(luaState, KeraLua.LuaType.UserData))
                {
                    return false;
                }
                val = ToMatrix(luaState, -1);
                KeraLua.Lua.LuaPop(luaState, 1);
                return true;
            }


            /**
             * Set bool to a table
             * \param key Table key - stack id
             * \param val What to place here
             * \param stackIdx Table position on stack
             */
            public static void SetBool(LuaState luaState, string key, bool val, Int32 stackIdx)
            {
                KeraLua.Lua.LuaPushBoolean(luaState, val ? 1 : 0);
                KeraLua.Lua.LuaSetField(luaState, FixIndex(stackIdx), key);
            }
            /**
             * Set bool to a table
             * \param key Table key - stack id
             * \param val What to place here
             * \param stackIdx Table position on stack
             */
            public static void SetBool(LuaState luaState, Int32 key, bool val, Int32 stackIdx)
            {
                KeraLua.Lua.LuaPushInteger(luaState, key);
                KeraLua.Lua.LuaPushBoolean(luaState, val ? 1 : 0);
                // The key and value are two pushes, so the index is fixed by 2. SetTable pops
                // both.
                KeraLua.Lua.LuaSetTable(luaState, FixIndex(stackIdx, 2));
            }
            /**
             * Set number (integer) to a table
             * \param key Table key - string
             * \param val What to place here
             * \param stackIdx Table position on stack
             */
            public static void SetInt(LuaState luaState, string key, int val, Int32 stackIdx = -1)
            {
                KeraLua.Lua.LuaPushInteger(luaState, val);
                KeraLua.Lua.LuaSetField(luaState, FixIndex(stackIdx), key);
            }
            /**
             * Set number (integer) to a table
             * \param key Table key - stack id
             * \param val What to place here
             * \param stackIdx Table position on stack
             */
            public static void SetInt(LuaState luaState, Int32 key, int val, Int32 stackIdx)
            {
                KeraLua.Lua.LuaPushInteger(luaState, key);
                KeraLua.Lua.LuaPushInteger(luaState, val);
                KeraLua.Lua.LuaSetTable(luaState, FixIndex(stackIdx, 2));
            }
            /**
             * Set number (float) to a table
             * \param key Table key - string
             * \param val What to place here
             * \param stackIdx Table position on stack
             */
            public static void SetDouble(LuaState luaState, string key, double val, Int32 stackIdx)
            {
                KeraLua.Lua.LuaPushNumber(luaState, val);
                KeraLua.Lua.LuaSetField(luaState, FixIndex(stackIdx), key);
            }
            /**
             * Set number (float) to a table
             * \param key Table key - stack id
             * \param val What to place here
             * \param stackIdx Table position on stack
             */
            public static void SetDouble(LuaState luaState, Int32 key, double val, Int32 stackIdx)
            {
                KeraLua.Lua.LuaPushInteger(luaState, key);
                KeraLua.Lua.LuaPushNumber(luaState, val);
                KeraLua.Lua.LuaSetTable(luaState, FixIndex(stackIdx, 2));
            }
            /**
             * Set string to a table
             * \param key Table key - string
             * \param val What to place here
             * \param stackIdx Table position on stack
             */
            public static void SetString(LuaState luaState, string key, string val, Int32 stackIdx = -1)
            {
                KeraLua.Lua.LuaPushString(luaState, val);
                KeraLua.Lua.LuaSetField(luaState, FixIndex(stackIdx), key);
            }
            /**
             * Set string to a table
             * \param key Table key - stack id
             * \param val What to place here
             * \param stackIdx Table position on stack
             */
            public static void SetString(LuaState luaState, Int32 key, string val, Int32 stackIdx = -1)
            {
                KeraLua.Lua.LuaPushInteger(luaState, key);
                KeraLua.Lua.LuaPushString(luaState, val);
                KeraLua.Lua.LuaSetTable(luaState, FixIndex(stackIdx, 2));
            }
            /**
             * Set function to a table
             * \param key Table key - string
             * \param val What to place here
             * \param stackIdx Table position on stack
             */
            public static void SetFunction(LuaState luaState, string key, LuaNativeFunction val, Int32 stackIdx = -1)
            {
                PushFunction(luaState, val);
                KeraLua.Lua.LuaSetField(luaState, FixIndex(stackIdx), key);
            }
            /**
             * Set function to a table
             * \param key Table key - stack id
             * \param val What to place here
             * \param stackIdx Table position on stack
             */
            public static void SetFunction(LuaState luaState, Int32 key, LuaNativeFunction val, Int32 stackIdx)
            {
                KeraLua.Lua.LuaPushInteger(luaState, key);
                PushFunction(luaState, val);
                KeraLua.Lua.LuaSetTable(luaState, FixIndex(stackIdx, 2));
            }
            /**
             * Set color to a table
             * \param key Table key - string
             * \param val What to place here
             * \param stackIdx Table position on stack
             */
            public static void SetColor(LuaState luaState, string key, NancyColor val, Int32 stackIdx)
            {
                PushColor(luaState, val); //push, does top maintenance
                KeraLua.Lua.LuaSetField(luaState, FixIndex(stackIdx), key);
            }
            /**
             * Set color to a table
             * \param key Table key - stack id
             * \param val What to place here
             * \param stackIdx Table position on stack
             */
            public static void SetColor(LuaState luaState, Int32 key, NancyColor val, Int32 stackIdx)
            {
                KeraLua.Lua.LuaPushInteger(luaState, key);
                PushColor(luaState, val); //push, does top maintenance
                KeraLua.Lua.LuaSetTable(luaState, FixIndex(stackIdx, 2));
            }
            /**
             * Set rectangle to a table
             * \param key Table key - string
             * \param val What to place here
             * \param stackIdx Table position on stack
             */
            public static void SetRect(LuaState luaState, string key, NancyRect val, Int32 stackIdx)
            {
                PushRect(luaState, val); //push, does top maintenance
                KeraLua.Lua.LuaSetField(luaState, FixIndex(stackIdx), key);
            }
            /**
             * Set rectangle to a table
             * \param key Table key - stack id
             * \param val What to place here
             * \param stackIdx Table position on stack
             */
            public static void SetRect(LuaState luaState, Int32 key, NancyRect val, Int32 stackIdx)
            {
                KeraLua.Lua.LuaPushInteger(luaState, key);
                PushRect(luaState, val); //push, does top maintenance
                KeraLua.Lua.LuaSetTable(luaState, FixIndex(stackIdx, 2));
            }
            /**
             * Set point to a table
             * \param key Table key - string
             * \param val What to place here
             * \param stackIdx Table position on stack
             */
            public static void SetPoint(LuaState luaState, string key, NancyVector val, Int32 stackIdx)
            {
                PushPoint(luaState, val); //push, does top maintenance
                KeraLua.Lua.LuaSetField(luaState, FixIndex(stackIdx), key);
            }
            /**
             * Set point to a table
             * \param key Table key - stack id
             * \param val What to place here
             * \param stackIdx Table position on stack
             */
            public static void SetPoint(LuaState luaState, Int32 key, NancyVector val, Int32 stackIdx)
            {
                KeraLua.Lua.LuaPushInteger(luaState, key);
                PushPoint(luaState, val); //push, does top maintenance
                KeraLua.Lua.LuaSetTable(luaState, FixIndex(stackIdx, 2));
            }
            /**
             * Set a new table as a new field
             * \param key Table key - string
             * \param stackIdx Table position on stack
             */
            public static void SetNewTable(LuaState luaState, string key, Int32 stackIdx)
            {
                KeraLua.Lua.LuaNewTable(luaState);
                Int32 idx = FixIndex(stackIdx);
                // SetField pops the new table, so it is fetched again from the table, back at
                // stackIdx. The caller gets it on top and must pop it.
                KeraLua.Lua.LuaSetField(luaState, idx, key);  //will pop the stack
                KeraLua.Lua.LuaGetField(luaState, stackIdx, key);  //get the new value
            }
            /**
             * Set a new table as a new field
             * \param key Table key - stack id
             * \param stackIdx Table position on stack
             */
            public static void SetNewTable(LuaState luaState, Int32 key, Int32 stackIdx)
            {
                KeraLua.Lua.LuaPushInteger(luaState, key);
                KeraLua.Lua.LuaNewTable(luaState);
                // Two values sit above the table here, but only one after SetTable, which is why
                // the fix amounts differ between this call and the lookup below.
                KeraLua.Lua.LuaSetTable(luaState, FixIndex(stackIdx, 2));//will pop the stack
                KeraLua.Lua.LuaPushInteger(luaState, key);
                KeraLua.Lua.LuaGetTable(luaState, FixIndex(stackIdx));  //get the new value
            }
            /**
             * Set matrix to a table
             * \param key Table key - string
             * \param val What to place here
             * \param stackIdx Table position on stack
             */
            public static void SetMatrix(LuaState luaState, string key, NancyTRS val, Int32 stackIdx)
            {
                PushMatrix(luaState, val); //push, does top maintenance
                KeraLua.Lua.LuaSetField(luaState, FixIndex(stackIdx), key);
            }
            /**
             * Set matrix to a table
             * \param key Table key - stack id
             * \param val What to place here
             * \param stackIdx Table position on stack
             */
            public static void SetMatrix(LuaState luaState, Int32 key, NancyTRS val, Int32 stackIdx)
            {
                KeraLua.Lua.LuaPushInteger(luaState, key);
                PushMatrix(luaState, val); //push, does top maintenance
                KeraLua.Lua.LuaSetTable(luaState, FixIndex(stackIdx, 2));
            }

            private static bool _ConfirmType(LuaState luaState, KeraLua.LuaType type)
            {
                //get type
                KeraLua.LuaType gotType = (KeraLua.LuaType)KeraLua.Lua.LuaType(luaState, -1);
                //handle typecheck success
                if (gotType == type)
                {
                    return true;
                }
                //handle nil
                if (gotType == KeraLua.LuaType.Nil)
                {
                    KeraLua.Lua.LuaPop(luaState, 1);
                    return false;
                }
                //unknown thing
                KeraLua.Lua.LuaLError(luaState, "Did not get expected type from a field");
                return false;
            }
        };
        /**
         * _____________________________________________________________________________________
         *
         * Helpers for Lua::Persist - a table for per-script persistent storage keyed by a light userdata
         */
        public static class Persist
        {
            /// <summary>
            /// This is the Lua 5.1 pseudo-index of the registry, which is shared by all scripts in
            /// one state.
            /// </summary>
            private const Int32 LUA_REGISTRYINDEX = -10000;

            /**
             * Stores the value that is on top of the stack using the masterKey as a key. Additional, but optional key is in the second place from the top of the stack.
             * \param lightUD Lightuserdata pointer key to which the object gets stored
             * \param name Key to which the value or table gets stored
             */
            public static void Store(LuaState luaState, IntPtr lightUD, string name)
            {
                KeraLua.Lua.LuaPushString(luaState, name);
                // The name is slid under the value on top, giving the key/value layout that the
                // other overload expects.
                KeraLua.Lua.LuaInsert(luaState, -2);
                Lua.Persist.Store(luaState, lightUD);
            }
            /**
             * Stores the value that is on top of the stack using the masterKey as a key.
             * \param lightUD Lightuserdata pointer key to which the object gets stored
             */
            public static void Store(LuaState luaState, IntPtr lightUD)
            {
                // The per-script table lives in the registry under the light userdata key and is
                // created the first time something is stored. On entry the key must be at -2 and
                // the value at -1.
                PushTable(luaState, lightUD);
                if (!KeraLua.Lua.LuaIsTable(luaState, -1))
                {
                    KeraLua.Lua.LuaPop(luaState, 1);
                    KeraLua.Lua.LuaPushLightUserData(luaState, lightUD);
                    KeraLua.Lua.LuaNewTable(luaState);
                    KeraLua.Lua.LuaSetTable(luaState, LUA_REGISTRYINDEX);
                    PushTable(luaState, lightUD);
                }
                // This moves the per-script table below the key and value. SetTable(-3) pops both
                // and stores them, and the pop then removes the table, so the key and value are
                // consumed.
                KeraLua.Lua.LuaInsert(luaState, -3);
                KeraLua.Lua.LuaSetTable(luaState, -3);
                KeraLua.Lua.LuaPop(luaState, 1);
            }
            /**
             * Retrieves a value from persistent thingie.
             * \param lightUD Lightuserdata pointer key to which the object gets stored
             * \param name Additional key in the retrieved table
             */
            public static void Retrieve(LuaState luaState, IntPtr lightUD, string name)
            {
                KeraLua.Lua.LuaPushString(luaState, name);
                Lua.Persist.Retrieve(luaState, lightUD);
            }
            /**
             * Retrieves a value from persistent thingie.
             * \param lightUD Lightuserdata pointer key to which the object gets stored
             */
            public static void Retrieve(LuaState luaState, IntPtr lightUD)
            {
                // The key must be on top. It is replaced by the stored value, so the stack height
                // is unchanged.
                PushTable(luaState, lightUD);
                if (!KeraLua.Lua.LuaIsTable(luaState, -1))
                {
                    // No per-script table exists yet. The key is removed and the nil pushed by
                    // PushTable stays as the result.
                    KeraLua.Lua.LuaRemove(luaState, -2);
                    return;
                }
                // This puts the table under the key so that GetTable can swap the key for its
                // value. The table is then removed.
                KeraLua.Lua.LuaInsert(luaState, -2);
                KeraLua.Lua.LuaGetTable(luaState, -2);
                KeraLua.Lua.LuaRemove(luaState, -2);
            }
            /**
             * Clears the persistent thingie.
             * \param lightUD Lightuserdata pointer key to which the object gets stored
             */
            public static void Clear(LuaState luaState, IntPtr lightUD)
            {
                // The whole per-script table is dropped from the registry, so every value stored
                // under this key is gone. Retrieve then yields nil.
                KeraLua.Lua.LuaPushLightUserData(luaState, lightUD);
                KeraLua.Lua.LuaPushNil(luaState);
                KeraLua.Lua.LuaSetTable(luaState, LUA_REGISTRYINDEX);
            }
            /**
             * Pushes the master table on the stack
             * \param lightUD Lightuserdata pointer key to which the object gets stored
             */
            public static void PushTable(LuaState luaState, IntPtr lightUD)
            {
                KeraLua.Lua.LuaPushLightUserData(luaState, lightUD);
                KeraLua.Lua.LuaGetTable(luaState, LUA_REGISTRYINDEX);
            }
        }
        /**
         * _____________________________________________________________________________________
         *
         * State creation / destruction
         */
        public static class State
        {
            private const int LOAD_OK = 0;
            private const int LOAD_ERRSYNTAX = 3;
            private const int LOAD_ERRFILE = 5;

            /*
             * Creates a new lua interpreter with mild environment sanitation. Changes string.compare, string.comparenocase and table.sort to a more io.sort-like behaviour.
             */
            public static LuaState Create()
            {
                LuaState luaState;

                //increase counter over instances of dream script states
                s_count++;

                //create a new state
                luaState = KeraLua.Lua.LuaLNewState();
                ErrHand.ASSERT(luaState != null);

                //open up std lib functions
                KeraLua.Lua.LuaLOpenLibs(luaState);

                //re-set some std functions
                //string.compare - get rid of the magic return in the case a third arg is given
                KeraLua.Lua.LuaGetGlobal(luaState, "string");
                KeraLua.Lua.LuaPushCFunction(luaState, StrCmp);
                KeraLua.Lua.LuaSetField(luaState, 1, "compare");
                KeraLua.Lua.LuaPushCFunction(luaState, StrCmpI);
                KeraLua.Lua.LuaSetField(luaState, 1, "comparenocase");
                //string.dump - remove
                KeraLua.Lua.LuaPushNil(luaState);
                KeraLua.Lua.LuaSetField(luaState, 1, "dump");
                KeraLua.Lua.LuaPop(luaState, 1);

                //table.sort - ability to provide a callback arg
                KeraLua.Lua.LuaGetGlobal(luaState, "table");
                KeraLua.Lua.LuaPushCFunction(luaState, TableSort);
                KeraLua.Lua.LuaSetField(luaState, 1, "sort");
                KeraLua.Lua.LuaPop(luaState, 1);

                //math.isnan
                KeraLua.Lua.LuaGetGlobal(luaState, "math");
                KeraLua.Lua.LuaPushCFunction(luaState, IsNan);
                KeraLua.Lua.LuaSetField(luaState, 1, "isnan");
                KeraLua.Lua.LuaPop(luaState, 1);

                //remove various untrusted/undesirable functions
                UnsetGlobal(luaState, "collectgarbage");
                UnsetGlobal(luaState, "dofile");
                UnsetGlobal(luaState, "load");
                UnsetGlobal(luaState, "loadfile");
                UnsetGlobal(luaState, "print");
                UnsetGlobal(luaState, "require");
                UnsetGlobal(luaState, "module");
                //io not yet wanted
                //os wanted for time
                UnsetGlobal(luaState, "setfenv");

                //seed random number
                if (!initializedLuaDll)
                {
                    initializedLuaDll = true;
                    string error = String.Empty;
                    bool ok = false;
                    //make sure we have a seedable math
                    KeraLua.Lua.LuaGetGlobal(luaState, "math");
                    // Argument checks raise a Lua error if math or randomseed has been replaced.
                    // math is at 1 and the function at 2 for the calls below.
                    KeraLua.Lua.LuaLArgCheck(luaState, KeraLua.Lua.LuaIsTable(luaState, 1), 1, "Math table must be exposed for random number seeding to work");
                    KeraLua.Lua.LuaGetField(luaState, 1, "randomseed");
                    KeraLua.Lua.LuaLArgCheck(luaState, KeraLua.Lua.LuaIsFunction(luaState, 2), 2, "math.randomseed must be a function for random number seeding to work");
                    // The time value is truncated to int before it is used as the seed.
                    KeraLua.Lua.LuaPushInteger(luaState, (int)ExternalInterface.GetTime());
                    // The call pops the function and its argument and returns nothing, so math
                    // stays alone at index 1 for the loop.
                    ok = Lua.Call.Function(luaState, 1, 0, ref error);
                    ErrHand.ASSERT(ok);
                    //spin up a generator a few times (how many times needed is unclear, adapted from BZFlag)
                    const int preSpins = 4;
                    for (int i = 0; i < preSpins; ++i)
                    {
                        // Each pass pushes random at index 2, and the call pops it again. The
                        // results are discarded.
                        KeraLua.Lua.LuaGetField(luaState, 1, "random");
                        KeraLua.Lua.LuaLArgCheck(luaState, KeraLua.Lua.LuaIsCFunction(luaState, 2), 2, "math.random must be a function for random number seeding to work");
                        ok = Lua.Call.Function(luaState, 0, 0, ref error);
                        ErrHand.ASSERT(ok);
                    }
                    KeraLua.Lua.LuaPop(luaState, 1);
                }

                //attach the elements that depend on our state
                GlobalAPI.Init(luaState);

                return luaState;
            }
            /*
             * Creates a new lua interpreter with mild environment sanitation. Changes string.compare, string.comparenocase and table.sort to a more io.sort-like behaviour.
             * \param fileName Name of the virtual directory that contains the file (for error reporting)
             */
            public static LuaState Create(string fileName)
            {
                //create a new state
                LuaState luaState = Create();

                //attach the elements that depend on our state
                InstanceAPI.Init(luaState, fileName);

                return luaState;
            }
            /**
             * Checks, if a script is loadable
             * \param fileName File or directory name relative to game environment
             * \return True, iff the script can be loaded by AddFile()
             */
            public static bool IsLoadable(string fileName)
            {
                return ExternalInterface.DoesFileExist(fileName);
            }

            private static bool LoadBytes(LuaState luaState, byte[] bytes, String fileName, ref string error)
            {
                int status = 0;

                //load the bytes as chunk, with its length
                status = KeraLua.Lua.LuaLLoadBuffer(luaState, bytes, bytes.Length, "dummy");

                //was there some error by chance?
                if (status != 0)
                {
                    error = "Bad load of COMPILED file " + fileName;
                    return false;
                }
                return true;
            }

            /**
             * Loads a .lua file into a defined lua state, but does not run it.
             * \param fileName File or directory name relative to game environment
             * \param luaState Lua state to add the file to
             * \param error Error string to put errors into lua file reading
             * \param treeName directory to compare against for distinguishing private files from true global files (for logging)
             * \return True, iff file was found and was without errors
             */
            public static bool AddFile(string fileName, LuaState luaState, ref string error, string treeName)
            {
                string fileContent = ExternalInterface.GetFileContents(fileName);
                int status = 0;
                // If there is no text content, the file is taken as precompiled bytes. If neither
                // form exists, the load fails with a message and nothing is pushed.
                if (fileContent == null)
                {
                    byte[] bytes = ExternalInterface.GetFileByteContents(fileName);
                    if (bytes == null)
                    {
                        error = String.Empty + fileName + " not loaded (RAW or COMPILED)";
                        return false;
                    }
                    return LoadBytes(luaState, bytes, fileName, ref error);
                }
                else
                {
                    // A successful compile is loaded as bytes. Only a null result falls back to
                    // loading the source text below.
                    byte[] bytes = ProtocolDumper.Compile(luaState, fileName); //never calls lua.load()
                    if (bytes != null)
                    {
                        return LoadBytes(luaState, bytes, fileName, ref error);
                    }
                    //load into lua, if the compile version is not loaded
                    byte[] rawBytes = Encoding.UTF8.GetBytes(fileContent);
                    // On success the chunk is pushed as a function but not run. AddAndRunFile runs
                    // it.
                    status = KeraLua.Lua.LuaLLoadBuffer(luaState, rawBytes, rawBytes.Length, fileName);
                    if (status != LOAD_OK)
                    {
                        if (status == LOAD_ERRFILE)
                        {
                            error = "Cannot find or read file " + fileName;
                            return false;
                        }
                        else if (status == LOAD_ERRSYNTAX)
                        {
                            // The syntax message is read from the top of the stack, where the load
                            // leaves it.
                            error = "Syntax error: " + KeraLua.Lua.LuaToString(luaState, -1);
                            return false;
                        }
                        else
                        {
                            error = "Unknown error in file  '" + fileName + "'";
                            return false;
                        }
                    }
                }
                return true;
            }
            /**
             * Loads a .lua file into a defined lua state.
             * \param fileName File or directory name relative to game environment
             * \param luaState Lua state to add the file to
             * \param error Error string to put errors into lua file reading
             * \param treeName directory to compare against for distinguishing private files from true global files (for logging)
             * \return True, iff file was found and was without errors
             */
            public static bool AddAndRunFile(string fileName, LuaState luaState, ref string error, string treeName)
            {
                if (!AddFile(fileName, luaState, ref error, treeName))
                {
                    return false;
                }
                //run the file
                return Lua.Call.Function(luaState, 0, 0, ref error);
            }
            /**
             * Creates a state with a passed in file. Returns null if the state was not able to be created.
             * \param fileName File or directory name relative to game environment
             * \return null or a loaded luaState
             */
            public static LuaState CreateAndInit(string fileName, ref string error, string treeName)
            {
                //create the state
                LuaState luaState = Create(fileName);
                if (luaState == null)
                {
                    ErrHand.ASSERT(false);
                    return null;
                }
                //add scripts to state
                if (!AddAndRunFile(fileName, luaState, ref error, treeName))
                {
                    KeraLua.Lua.LuaClose(luaState);
                    luaState = null;
                }
                return luaState;
            }
            /**
             * Loads standard community scripts for use with scripts.
             * \param luaState Lua state to add to
             * \param error Loadstring to put errors in
             * \param tree Tree that is loaded from, only for error reporting)
             */
            public static bool AddStandardFiles(LuaState luaState, ref string error, string tree)
            {
                // The files load in this fixed order, and later files may use what earlier ones
                // define. The first failure stops the sequence, but files that already ran stay in
                // effect.
                if (!AddAndRunFile("Math_SC", luaState, ref error, tree))
                {
                    return false;
                }
                if (!AddAndRunFile("Fader_SC", luaState, ref error, tree))
                {
                    return false;
                }
                if (!AddAndRunFile("string_SC", luaState, ref error, tree))
                {
                    return false;
                }
                if (!AddAndRunFile("ScriptingShortcuts_SC", luaState, ref error, tree))
                {
                    return false;
                }
                return true;
            }

            /**
             * Copy elements between states.
             * \param srcState Source state
             * \param stackIdx Where on stack to start the copy (until end of top)
             * \param destState Destination state
             */
            public static void Copy(LuaState srcState, Int32 stackIdx, LuaState destState)
            {
                // Every value from stackIdx up to the current top is pushed onto destState in the
                // same order. For example, with stackIdx 2 and top 4, three values are pushed. The
                // source stack is not changed.
                Int32 i, top;

                // Copying within one state would read values while pushing onto the same stack.
                ErrHand.ASSERT(srcState != destState);

                top = KeraLua.Lua.LuaGetTop(srcState);
                for (i = stackIdx; i <= top; i++)
                {
                    CopyOne(srcState, i, destState);
                }
            }

            /// <summary>
            /// This pushes one copy of src[srcIdx] onto destState and leaves srcState as it was. It
            /// returns false without pushing anything for userdata without a metatable, a
            /// __metatable name or a helper for that name, and for functions, threads and light
            /// userdata.
            /// </summary>
            private static bool CopyOne(LuaState srcState, Int32 srcIdx, LuaState destState)
            {
                KeraLua.LuaType gotType;

                gotType = (KeraLua.LuaType)KeraLua.Lua.LuaType(srcState, srcIdx);    //get element type

                switch (gotType)
                {
                    case KeraLua.LuaType.Number:
                        {
                            // Numbers pass through as doubles, so integers are kept exactly up to
                            // 2^53.
                            KeraLua.Lua.LuaPushNumber(destState, KeraLua.Lua.LuaToNumber(srcState, srcIdx));
                        }
                        break;

                    case KeraLua.LuaType.String:
                        {
                            KeraLua.Lua.LuaPushString(destState, KeraLua.Lua.LuaToString(srcState, srcIdx));
                        }
                        break;

                    case KeraLua.LuaType.Boolean:
                        {
                            KeraLua.Lua.LuaPushBoolean(destState, KeraLua.Lua.LuaToBoolean(srcState, srcIdx));
                        }
                        break;

                    case KeraLua.LuaType.Nil:
                        {
                            KeraLua.Lua.LuaPushNil(destState);
                        }
                        break;

                    case KeraLua.LuaType.Table:
                        {
                            // Tables are copied deeply by recursing on every key and value. Nested
                            // tables reach Iter with a relative index, which Iter converts before
                            // it pushes.
                            KeraLua.Lua.LuaNewTable(destState);

                            //copy all elements of the table
                            Lua.Table.Iter iter = new Lua.Table.Iter(srcState, srcIdx, false);
                            //for all srcTable elements, do:
                            while (!iter.IsDone())
                            {
                                //index and value on the dest stack; a pair with a part that cannot
                                //be copied is left out
                                int destTop = KeraLua.Lua.LuaGetTop(destState);
                                if (CopyOne(srcState, -2, destState) && CopyOne(srcState, -1, destState))
                                {
                                    // The new table is at -3 under the copied key and value. SetTable
                                    // pops those two, leaving the table on top for the next pair.
                                    KeraLua.Lua.LuaSetTable(destState, -3);
                                }
                                else
                                    KeraLua.Lua.LuaSetTop(destState, destTop);

                                iter.Iterate();
                            }
                        }
                        break;

                    case KeraLua.LuaType.UserData:
                        {
                            //check if has pseudometatable __metatable and what it says
                            if (KeraLua.Lua.LuaGetMetatable(srcState, srcIdx) == 0)
                            {
                                return false;
                            }
                            string metaName = String.Empty;
                            bool haveMeta = Lua.Table.GetString(srcState, "__metatable", ref metaName, -1);
                            KeraLua.Lua.LuaPop(srcState, 1);
                            if (!haveMeta)
                            {
                                return false;
                            }
                            // The userdata is rebuilt through its helper's Pull and Push, so the
                            // destination gets its own value rather than a pointer into the source
                            // state.
                            switch (metaName)
                            {
                                case "ND.Matrix":
                                    Lua.MatrixHelper.Push(destState, Lua.MatrixHelper.Pull(srcState, srcIdx));
                                    break;

                                case "ND.Rect":
                                    Lua.RectHelper.Push(destState, Lua.RectHelper.Pull(srcState, srcIdx));
                                    break;

                                case "ND.Color":
                                    Lua.ColorHelper.Push(destState, Lua.ColorHelper.Pull(srcState, srcIdx));
                                    break;

                                case "ND.Vector":
                                    Lua.VectorHelper.Push(destState, Lua.VectorHelper.Pull(srcState, srcIdx));
                                    break;

                                case "ND.Point":
                                    Lua.PointHelper.Push(destState, Lua.PointHelper.Pull(srcState, srcIdx));
                                    break;

                                default:
                                    return false;
                            }
                        }
                        break;

                    default:
                        return false;
                }
                return true;
            }

            private static void UnsetGlobal(LuaState luaState, string varName)
            {
                KeraLua.Lua.LuaPushNil(luaState);
                KeraLua.Lua.LuaSetGlobal(luaState, varName);
            }
            /**
             * Table.sort C callback.
             * \param luaState The state that called us
             * \return number of return values (the sorted table)
             */
            [MonoPInvokeCallback(typeof(LuaCallback))]
            private static int TableSort(IntPtr luaState)
            {
                int i;
                int n;
                List<int> tempArray;      //where we put positions of stuff

                KeraLua.Lua.LuaLCheckType(luaState, 1, (int)KeraLua.LuaType.Table);
                KeraLua.Lua.LuaLCheckType(luaState, 2, (int)KeraLua.LuaType.Function);
                // Extra arguments are dropped so that every later absolute index (1 = table, 2 =
                // callback) holds.
                KeraLua.Lua.LuaSetTop(luaState, 2);

                // Only the array part 1..n is sorted. Other keys are not copied into the result.
                n = KeraLua.Lua.LuaObjLen(luaState, 1);

                //get positions of cells
                tempArray = new List<int>();
                for (i = 0; i < n; i++)
                {
                    tempArray.Add(i + 1);
                }

                //global variable used by the comparer
                ErrHand.ASSERT(sortLuaState == null);
                // Sorting is done on 1-based positions rather than on the values, so the values
                // never leave the Lua stack. For example, {"b","a"} with a less-than callback
                // sorts the positions [1,2] into [2,1].
                sortLuaState = luaState;
                Lua.State.FieldComp comp = new Lua.State.FieldComp();
                tempArray.Sort(comp);
                sortLuaState = null;

                //and create return values
                ErrHand.ASSERT(KeraLua.Lua.LuaGetTop(luaState) == 2);
                // This drops the callback. The new result table is then created at index 2, and
                // the original table at 1 is left unchanged.
                KeraLua.Lua.LuaSetTop(luaState, 1);

                KeraLua.Lua.LuaNewTable(luaState);
                for (i = 0; i < n; i++)
                {
                    KeraLua.Lua.LuaPushInteger(luaState, i + 1);
                    KeraLua.Lua.LuaPushInteger(luaState, tempArray[i]);
                    // This replaces the pushed position with table[position]. SetTable then stores
                    // it at key i+1 of the result table.
                    KeraLua.Lua.LuaGetTable(luaState, 1);
                    KeraLua.Lua.LuaSetTable(luaState, 2);
                }
                // The caller receives a new table. The table passed in is not reordered.
                return 1;
            }

            /**
             * String comparison without magic where a 3rd parameter is present
             * \param luaState The state that called us
             * \return strings compared
             */
            [MonoPInvokeCallback(typeof(LuaCallback))]
            private static int StrCmp(IntPtr luaState)
            {
                string s0 = Lua.Param.GetString(luaState, 1);
                string s1 = Lua.Param.GetString(luaState, 2);
                bool returnCmp = false;
                // Without a true third argument only equality is returned as a boolean. With one,
                // the signed result of String.CompareTo is returned, which follows the current
                // culture.
                if (KeraLua.Lua.LuaGetTop(luaState) > 2)
                {
                    returnCmp = Lua.Param.GetBool(luaState, 3);
                }
                // do it actually
                if (returnCmp)
                {
                    return Lua.Return.Int(luaState, s0.CompareTo(s1));
                }
                return Lua.Return.Bool(luaState, s0.CompareTo(s1) == 0);
            }
            /**
             * Case insensitive string comparison without magic where a 3rd parameter is present
             * \param luaState The state that called us
             * \return strings compared
             */
            [MonoPInvokeCallback(typeof(LuaCallback))]
            private static int StrCmpI(IntPtr luaState)
            {
                string s0 = Lua.Param.GetString(luaState, 1);
                string s1 = Lua.Param.GetString(luaState, 2);
                bool returnCmp = false;
                if (KeraLua.Lua.LuaGetTop(luaState) > 2)
                {
                    returnCmp = Lua.Param.GetBool(luaState, 3);
                }
                // do it actually
                if (returnCmp)
                {
                    // Both strings go through AcroToUpper before comparing, so only case
                    // differences made by that method are ignored.
                    return Lua.Return.Int(luaState, s0.AcroToUpper().CompareTo(s1.AcroToUpper()));
                }
                return Lua.Return.Bool(luaState, s0.AcroToUpper().CompareTo(s1.AcroToUpper()) == 0);
            }
            /**
             * Checks if a number isNan
             * \param luaState The state that called us
             * \return value is NaN
             */
            [MonoPInvokeCallback(typeof(LuaCallback))]
            private static int IsNan(IntPtr luaState)
            {
                // A non-number argument raises a Lua argument error instead of returning false.
                double val = KeraLua.Lua.LuaLCheckNumber(luaState, 1);
                if (Double.IsNaN(val))
                {
                    return Lua.Return.Bool(luaState, true);
                }
                return Lua.Return.Bool(luaState, false);
            }

            /// <summary>
            /// Only one table.sort can run at a time, because the comparer reads the state from
            /// this static field. A comparison callback that calls table.sort again trips the
            /// assert in TableSort.
            /// </summary>
            private static LuaState sortLuaState;
            private static bool initializedLuaDll = false;
            private static int s_count = 0;
            /// <summary>
            /// comparison helper for table.sort
            /// </summary>
            public class FieldComp : System.Collections.Generic.IComparer<Int32>
            {
                /**
                 * compares two records with a lua-defined comparison
                 */
                public int Compare(Int32 key1, Int32 key2)
                {
                    // Identical positions return 0 without calling into Lua, so the callback is
                    // never asked to compare an element with itself.
                    if (key1 == key2)
                    {
                        return 0;
                    }

                    string error = String.Empty;
                    ErrHand.ASSERT(Lua.State.sortLuaState != null);
                    ErrHand.ASSERT(KeraLua.Lua.LuaGetTop(Lua.State.sortLuaState) == 2);

                    // The stack must hold exactly the table at 1 and the callback at 2 on entry.
                    // The callback is copied so that the original stays in place for the next
                    // comparison.
                    KeraLua.Lua.LuaPushValue(Lua.State.sortLuaState, 2);	//callback function is on stack

                    //arguments: callback(table, k1, table[k1], k2, table[k2])
                    KeraLua.Lua.LuaPushValue(Lua.State.sortLuaState, 1);   //original table
                    KeraLua.Lua.LuaPushInteger(Lua.State.sortLuaState, key1);                  //element 1
                    KeraLua.Lua.LuaPushInteger(Lua.State.sortLuaState, key1);                  //get it on the stack
                    KeraLua.Lua.LuaGetTable(Lua.State.sortLuaState, 1);
                    KeraLua.Lua.LuaPushInteger(Lua.State.sortLuaState, key2);                  //element 2
                    KeraLua.Lua.LuaPushInteger(Lua.State.sortLuaState, key2);                  //get it on the stack
                    KeraLua.Lua.LuaGetTable(Lua.State.sortLuaState, 1);

                    // Five arguments and one result are requested, so after a successful call the
                    // result sits at index 3, above the table and the callback.
                    if (!Lua.Call.Function(Lua.State.sortLuaState, 5, 1, ref error))
                    {
                        KeraLua.Lua.LuaLError(Lua.State.sortLuaState, error);
                    }

                    ErrHand.ASSERT(KeraLua.Lua.LuaGetTop(Lua.State.sortLuaState) == 3);

                    bool ret = KeraLua.Lua.LuaToBoolean(Lua.State.sortLuaState, -1) != 0;
                    KeraLua.Lua.LuaSetTop(Lua.State.sortLuaState, 2);	//discard result of callback function, keep function for next comparison

                    // A truthy callback result places key1 first. Distinct positions never compare
                    // equal, so the callback must be a strict ordering. Equal elements may come
                    // out in either order, because List.Sort is not stable.
                    return ret ? -1 : 1;
                }
            }
        }
        /**
         * _____________________________________________________________________________________
         *
         * Helpers for calling lua functions
         */
        public static class Call
        {
            /**
             * Calls a function (stack contains first the function, followed by its parameters). On failure the error message is read from the top of the stack.
             */
            public static bool Function(LuaState luaState, Int32 args, Int32 rets, ref string error)
            {
                // The stack must hold the function followed by args values. They are all popped,
                // and rets results are pushed on success.
                if (KeraLua.Lua.LuaPCall(luaState, args, rets, 0) != 0)
                {
                    // On failure the error message stays on the stack and the caller must remove
                    // it. error holds a copy of it.
                    error = KeraLua.Lua.LuaToString(luaState, -1);
                    return false;
                }
                return true;
            }
        }

        public partial class VarTableInit : InstanceAPI
        {
            public List<string> vars = new List<string>(); //this will get filled in when we register the new lua with the var table

            public VarTableInit(string argExposeScene) : base("VarTableInit", argExposeScene, typeof(Lua.VarTableInit))
            {
            }

            /**
             * Queries external metatable, pushes to the stack if it exists.
             */
            public override void PushMetatable(LuaState luaState)
            {
                // The fields are filled only the first time the metatable is created. It is
                // expected at -1 for the SetFunction calls.
                if (Lua.Metatable.NeedsInit(luaState, "ND.VarTableInit"))
                {
                    Lua.Table.SetFunction(luaState, "__index", Lua.Metatable.OnIndex, -1);

                    Lua.Table.SetFunction(luaState, "Create", Create, -1);
                }
            }
        }
    }
}
