/*
 * Keeps a time-sorted list of waypoints, each a time with named numeric fields, and exposes it to
 * Lua as ND.Path userdata with count and time properties and AddWaypoint and GetInterpolants
 * methods. AddWaypoint slots a waypoint in by time. GetInterpolants finds the pair around a given
 * time, optionally wrapped for looping, and blends their fields linearly. The static callbacks
 * fetch the path from the stack and convert between Lua tables and Dictionary<string, double> for
 * the instance methods.
 */
using System.Collections.Generic;
using System.Linq;
using LuaApi = KeraLua.Lua;

namespace LORMETRO
{
    public partial class Lua
    {
        public class Path
        {
            public class Waypoint
            {
                public Dictionary<string, double> fields;
                public double time;

                public Waypoint(double argTime) { time = argTime; }
            }

            /// <summary>
            /// Kept in ascending time order by AddWaypoint; GetTime and GetInterpolants treat the
            /// last entry as the latest.
            /// </summary>
            public List<Waypoint> waypoints = new List<Waypoint>();

            static Path LoadFromUD(KeraLua.LuaState luaState, int stackIdx)
            {
                return Param.GetUD(luaState, "ND.Path", stackIdx) as Path;
            }

            public int PushSelf(System.IntPtr luaState)
            {
                Lua.Param.PushUD(luaState, this);
                if (Lua.Metatable.NeedsInit(luaState, "ND.Path"))
                {
                    Table.SetFunction(luaState, "__gc", OnGc);
                    Table.SetFunction(luaState, "__index", OnIndex);
                    Table.SetFunction(luaState, "__newindex", OnNewIndex);
                    Table.SetFunction(luaState, "AddWaypoint", Path.AddWaypoint);
                    Table.SetFunction(luaState, "GetInterpolants", Path.GetInterpolants);
                }
                // NeedsInit pushes the ND.Path metatable above the new userdata, filled only on
                // first use. LuaSetMetatable(-2) attaches it and pops it, leaving just the path.
                LuaApi.LuaSetMetatable(luaState, -2);
                return 1;
            }

            [MonoPInvokeCallback(typeof(LuaCallback))]
            static int OnGc(System.IntPtr luaState)
            {
                return 0;
            }
            [MonoPInvokeCallback(typeof(LuaCallback))]
            static int OnIndex(System.IntPtr luaState)
            {
                var path = LoadFromUD(luaState, 1);
                var field = Param.GetString(luaState, 2);
                // path.count is the number of waypoints and path.time is the last waypoint's time,
                // or 0 when the path is empty. Other keys go to Return.StaticData.
                if (field.CompareTo("count") == 0)
                    return Return.Int(luaState, path.waypoints.Count());
                else if (field.CompareTo("time") == 0)
                    return Return.Double(luaState, path.GetTime());

                return Return.StaticData(luaState, true);
            }
            [MonoPInvokeCallback(typeof(LuaCallback))]
            static int OnNewIndex(System.IntPtr luaState)
            {
                return LuaApi.LuaLError(luaState, "Path does not have assignable fields");
            }

            double GetTime()
            {
                if (waypoints.Count() == 0)
                    return 0;// Time is at 0 in an empty path (waypoint as well)
                return waypoints.Last().time;
            }

            public void AddWaypoint(double t, Dictionary<string, double> values)
            {
                var newWaypoint = new Waypoint(t);
                newWaypoint.fields = values;

                // insPos ends one past the last waypoint with a strictly smaller time, so a
                // waypoint whose time equals existing ones goes before them. With times 1, 3, 3,
                // 5, adding time 3 gives insPos 1.
                int insPos = 0;
                for (int i = 0; i < waypoints.Count; i++)
                    if (waypoints[i].time < newWaypoint.time)
                        insPos = i + 1;

                waypoints.Insert(insPos, newWaypoint);
            }
            public Dictionary<string, double> GetInterpolants(double time, bool loop)
            {
                // An empty path yields a new empty dictionary. A single waypoint returns its own
                // fields dictionary, whatever the time.
                if (waypoints.Count() == 0)
                    return new Dictionary<string, double>();
                else if (waypoints.Count() == 1)
                    return waypoints.First().fields;

                // The duration is the last waypoint's time, measured from zero rather than from
                // the first waypoint.
                double duration = waypoints.Last().time;
                // Looping wraps the time into the range from zero to duration: with duration 4,
                // time 9 becomes 1 and time -1 becomes 3.
                if (loop && duration > 0)
                    time -= System.Math.Floor(time / duration) * duration;

                // Finds the last waypoint whose time is strictly below the requested time, short of
                // the last one; stays 0 if none is.
                int previousPos = 0;
                for (int i = 0; i < waypoints.Count - 1; i++)
                    if (waypoints[i].time < time)
                        previousPos = i;

                // previousPos is at most Count - 2, so next always exists.
                Waypoint previous = waypoints[previousPos], next = waypoints[previousPos + 1];

                var values = new Dictionary<string, double>();
                // This is the fraction of the way from previous to next. With previous at 2, next
                // at 6 and time 3, it is 0.25. Times outside the waypoints hold the end values.
                double interp = System.Math.Min(1, System.Math.Max(0, (time - previous.time) / (next.time - previous.time)));

                // Names present in both waypoints are blended. A name only in previous keeps its
                // value, and one only in next is added at its full value, so such fields switch at
                // once instead of fading.
                foreach (var field in previous.fields)
                {
                    if (next.fields.ContainsKey(field.Key))
                    {
                        var nextValue = next.fields[field.Key];
                        values.Add(field.Key, field.Value + interp * (nextValue - field.Value));
                    }
                    else
                        values.Add(field.Key, field.Value);
                }
                foreach (var field in next.fields)
                {
                    if (!previous.fields.ContainsKey(field.Key))
                        values.Add(field.Key, field.Value);
                }

                return values;
            }

            [MonoPInvokeCallback(typeof(LuaCallback))]
            static int GetInterpolants(System.IntPtr luaState)
            {
                var path = LoadFromUD(luaState, 1);
                var time = LuaApi.LuaLCheckNumber(luaState, 2);
                // Argument 2 must be a number; argument 3 is read with Param.GetBool as the loop
                // flag.
                var loop = Param.GetBool(luaState, 3);

                var interps = path.GetInterpolants(time, loop);

                LuaApi.LuaNewTable(luaState);
                foreach (var i in interps)
                {
                    // LuaSetTable(-3) stores the pushed key and value in the table below them and
                    // pops both, so the table stays on top as the one result.
                    LuaApi.LuaPushString(luaState, i.Key);
                    LuaApi.LuaPushNumber(luaState, i.Value);
                    LuaApi.LuaSetTable(luaState, -3);
                }

                return 1;
            }
            [MonoPInvokeCallback(typeof(LuaCallback))]
            public static int AddWaypoint(System.IntPtr luaState)
            {
                // The path and the waypoint table are taken from the top two slots rather than
                // from fixed indices. That lets PathHelper.New call this with each element pushed
                // just above the path.
                var path = LoadFromUD(luaState, -2);
                if (!LuaApi.LuaIsTable(luaState, -1))
                    return LuaApi.LuaLError(luaState, "AddWaypoint must be fed a table as its sole parameter");
                double time = 0;
                if (!Table.GetDouble(luaState, "time", ref time, -1))
                    return LuaApi.LuaLError(luaState, "AddWaypoint must be fed a table with a 'time' field");
                // Setting time to nil in the caller's own table keeps it out of the fields: {time
                // = 2, x = 5} becomes a waypoint at 2 with just x = 5.
                LuaApi.LuaPushString(luaState, "time");
                LuaApi.LuaPushNil(luaState);
                LuaApi.LuaSetTable(luaState, -3);

                var fields = new Dictionary<string, double>();
                var iter = new Table.Iter(luaState, -1, false);
                while (!iter.IsDone())
                {
                    // Every remaining value must be a number, or LuaLCheckNumber raises a Lua
                    // error.
                    fields[Param.GetString(luaState, -2)] = LuaApi.LuaLCheckNumber(luaState, -1);
                    iter.Iterate();
                }

                path.AddWaypoint(time, fields);
                return 0;
            }
        }
    }
}
