/*
 * Lets Lua scripts reach C# data and callbacks through KeraLua: Sound callbacks, a string table
 * facade, XML text helpers, and the shared Param, Metatable, Return and Table utilities the
 * bindings use. Every userdata block handed to Lua holds only an int id, and Param maps that id
 * back to a C# object through static dictionaries. Reference objects keep one id across repeated
 * pushes and count their blocks, so the object leaves the store only when the last block is
 * collected; NancyVector, NancyTRS and NancyRect values get a fresh id on each push.
 * Metatable.NeedsInit stores each metatable's own name under __metatable, and Return.StaticData
 * reads it back to name the type in index errors. The Table getters each push a field, check its
 * type, copy the value out and pop it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Xml.Serialization;
using UnityEngine;
using KeraLua;

namespace LORMETRO
{
	public partial class Lua
	{
		public partial class Sound: GlobalAPI
		{
			/// <summary>
			/// Lua arguments are the Sound userdata and a channel. The channel is converted to a
			/// bit value, and when its first and last channel indices differ by exactly one it is
			/// treated as a single channel and its volume is returned as one number. A bit of -1
			/// means the name matched no channel, and the error quotes the raw script argument; any
			/// other span is reported as a channel group.
			/// </summary>
			[MonoPInvokeCallback(typeof(LuaCallback))]
			private static int GetVolume(IntPtr luaState)
			{
				var self = Param.GetUD(luaState, MetatableNames.Sound, 1) as Sound;
				var bit = SoundChannel.PullAndConvert (luaState, 2);
				var mixerIdx = SoundChannel.GetFirstChannel (bit);
				var mixerEndIdx = SoundChannel.GetLastChannel (bit);
				if (NancyMath.Abs(mixerIdx - mixerEndIdx) == 1) {
					return Return.Double (luaState, Globals.SOUND.GetVolume ((short)bit));
				} else {
					if (bit == -1)
						return KeraLua.Lua.LuaLError (luaState, "Channel " + KeraLua.Lua.LuaToString (luaState, 2) + " does not exist!");
					else
						return KeraLua.Lua.LuaLError (luaState, "Passed in Channel Group to GetVolume!");
				}
			}

			/// <summary>
			/// Takes a path string at argument 2 and returns one number from
			/// Globals.SOUND.Duration; a non-string path raises a Lua error from Param.GetString.
			/// </summary>
			[MonoPInvokeCallback(typeof(LuaCallback))]
			private static int Duration(IntPtr luaState)
			{
				var self = Param.GetUD(luaState, MetatableNames.Sound, 1) as Sound;
				var path = Param.GetString (luaState, 2);
				return Return.Double (luaState, Globals.SOUND.Duration(path));
			}

			/// <summary>
			/// GetUD raises a Lua error unless argument 1 carries the Sound metatable, so the call
			/// only goes ahead when invoked on the Sound object. Returns zero results.
			/// </summary>
			[MonoPInvokeCallback(typeof(LuaCallback))]
			private static int PauseAbandoned(IntPtr luaState)
			{
				var self = Param.GetUD(luaState, MetatableNames.Sound, 1) as Sound;
				Globals.SOUND.PauseAbandoned ();
				return 0;
			}

			/// <summary>
			/// Same pattern as PauseAbandoned: argument 1 is checked as Sound userdata, then the
			/// call is forwarded and nothing is returned to Lua.
			/// </summary>
			[MonoPInvokeCallback(typeof(LuaCallback))]
			private static int UnpauseAbandoned(IntPtr luaState)
			{
				var self = Param.GetUD(luaState, MetatableNames.Sound, 1) as Sound;
				Globals.SOUND.UnpauseAbandoned ();
				return 0;
			}
		}

		/// <summary>
		/// Collects strings from a script table into strs through its Create method.
		/// </summary>
		public class StrTableInit: InstanceAPI
		{
			/// <summary>
			/// Grows with each Create call; entries are appended in iteration order and duplicates
			/// are kept.
			/// </summary>
			public List<string> strs = new List<string>();

			public StrTableInit(string argExposeScene) : base("StrTableInit", argExposeScene, typeof(StrTableInit)) {}

			/// <summary>
			/// The functions are written only when the metatable is first created. __index goes to
			/// Metatable.OnIndex, which looks keys up in this same metatable, so scripts reach
			/// Create as a method of the userdata.
			/// </summary>
			public override void PushMetatable(LuaState luaState)
			{
				if (Metatable.NeedsInit(luaState, MetatableNames.StrTableInit)) {
					Table.SetFunction(luaState, EventNames.Index, Metatable.OnIndex, -1);
					Table.SetFunction(luaState, "Create", Create, -1);
				}
			}

			[MonoPInvokeCallback(typeof(LuaCallback))]
			private static int Create(IntPtr luaState)
			{
				var self = Param.GetUD(luaState, MetatableNames.StrTableInit, 1) as StrTableInit;
				KeraLua.Lua.LuaLCheckType (luaState, 2, (int)LuaType.Table);
				// Trimming the stack to exactly the userdata and the table gives the iterator
				// fixed slots to work in; the loop reads each value from slot 4.
				KeraLua.Lua.LuaSetTop (luaState, 2);

				Table.Iter iter = new Table.Iter(luaState, 2, true);

				while (!iter.IsDone()) {
					// Every value must be a string or GetString raises a Lua error; keys are not
					// read.
					self.strs.Add(Param.GetString(luaState, 4));
					iter.Iterate();
				}
				return 0;
			}
		}

		/// <summary>
		/// Exposes Systems.Lever.Strs to scripts as a table that can read and assign existing keys
		/// but never add new ones.
		/// </summary>
		public class StrTable: GlobalAPI
		{
			/// <summary>
			/// Both constructors register under the same name and type.
			/// </summary>
			public StrTable(string argExposeScene) : base("StrTable", typeof(StrTable)) {}
			public StrTable() : base("StrTable", typeof(StrTable)) {}

			public override void PushMetatable(LuaState luaState)
			{
				if (Metatable.NeedsInit(luaState, MetatableNames.StrTable)) {
					Table.SetFunction(luaState, EventNames.Index, OnIndex, -1);
					Table.SetFunction(luaState, EventNames.NewIndex, OnNewIndex, -1);
				}
			}

			/// <summary>
			/// Existing keys return their string. "All" returns the LuaAll function, but only when
			/// no stored key is named "All", because the store is checked first. Any other key
			/// raises a Lua error naming it.
			/// </summary>
			[MonoPInvokeCallback(typeof(LuaCallback))]
			private static int OnIndex(IntPtr luaState)
			{
				var self = Param.GetUD(luaState, MetatableNames.StrTable, 1) as StrTable;
				var key = Param.GetString (luaState, 2);
				if (Systems.Lever.Strs.Contains (key)) {
					return Return.String(luaState, Systems.Lever.Strs.Get (key));
				} else if (key.CompareTo ("All") == 0) {
					return Return.Function (luaState, LuaAll);
				} else {
					return KeraLua.Lua.LuaLError (luaState, "StrTable does not have variable " + key);
				}
			}

			/// <summary>
			/// Assignment only replaces values of keys that already exist, and the new value must
			/// be a string; an unknown key raises a Lua error instead of creating an entry.
			/// </summary>
			[MonoPInvokeCallback(typeof(LuaCallback))]
			private static int OnNewIndex(IntPtr luaState)
			{
				var self = Param.GetUD(luaState, MetatableNames.StrTable, 1) as StrTable;
				var key = Param.GetString (luaState, 2);
				if (Systems.Lever.Strs.Contains (key)) {
					Systems.Lever.Strs.Set (key, Param.GetString(luaState, 3));
					return 0;
				} else {
					return KeraLua.Lua.LuaLError (luaState, "StrTable does not have variable " + key);
				}
			}

			/// <summary>
			/// Checks argument 1 for the StrTable metatable, so scripts must call it with colon
			/// syntax (StrTable:All()). Returns a new Lua table holding a copy of every key and
			/// value; later changes to it do not reach the store.
			/// </summary>
			[MonoPInvokeCallback(typeof(LuaCallback))]
			private static int LuaAll(IntPtr luaState)
			{
				var self = Param.GetUD(luaState, MetatableNames.StrTable, 1) as StrTable;
				KeraLua.Lua.LuaNewTable(luaState);
				foreach (KeyValuePair<string, string> kvp in Systems.Lever.Strs.All()) {
					KeraLua.Lua.LuaPushString (luaState, kvp.Key);
					KeraLua.Lua.LuaPushString (luaState, kvp.Value);
					// After the key and value are pushed, the new table sits at -3; LuaSetTable
					// pops both and stores the pair in it.
					KeraLua.Lua.LuaSetTable (luaState, -3);
				}

				return 1;
			}
		}

		/// <summary>
		/// Serializes the current object to XML text with XmlSerializer; the given type must be one
		/// XmlSerializer can handle and must accept this instance.
		/// </summary>
		public class ISerializeToLua
		{
			public ISerializeToLua() {}

			public string SerializeToString(Type type)
			{
				var serializer = new XmlSerializer(type);
				var stringWriter = new StringWriter();
				serializer.Serialize(stringWriter, this);
				return stringWriter.ToString();
			}
		}

		/// <summary>
		/// Counterpart of SerializeToString: builds a serializer for the given type and returns the
		/// parsed object, which the caller must cast.
		/// </summary>
		public static class IDeserializeFromLua
		{
			// Deserialize string. small little function that should
			// always hold the same regardless of the implementation,
			// so make it statics
			public static object DeserializeFromString(string data, Type type)
			{
				var serializer = new XmlSerializer(type);
				var stringReader = new StringReader(data);
				return serializer.Deserialize(stringReader);
			}
		}

		// Anyone who is passed by Lua should be able to use this
		// Used for Push & Pull on userdata - think user interfaces, saving memory, etc.
		public static class Param
		{
			// Functions designed to append to GetX - Used on function calls
			public static bool GetBool(KeraLua.LuaState luaState, int stackIdx)
			{
				// The type check is strict, so nil or a number raises a Lua error rather than
				// being read with Lua truthiness.
				KeraLua.Lua.LuaLCheckType(luaState, stackIdx, (int)LuaType.Boolean);
				return KeraLua.Lua.LuaToBoolean(luaState, stackIdx) != 0;
			}
			/// <summary>
			/// Shared by every GetString call and replaced with a larger array whenever a longer
			/// string arrives; it never shrinks.
			/// </summary>
			static byte[] get_string_buffer = new byte[1024];
			public static string GetString(KeraLua.LuaState luaState, int stackIdx)
			{
				KeraLua.Lua.LuaLCheckType(luaState, stackIdx, (int)LuaType.String);
				KeraLua.Lua.LuaToUserData(luaState, stackIdx);
				UInt32 length;
				// The byte length comes from Lua, so a string with embedded zero bytes is copied
				// whole. For example, a 1500-byte string replaces the 1024-byte buffer with a
				// 1500-byte one that later calls reuse.
				IntPtr dat = KeraLua.Lua.LuaToLString (luaState, stackIdx, out length);
				if (get_string_buffer.Length < length)
				{
					get_string_buffer  = new byte[length];
				}
				Marshal.Copy(dat, get_string_buffer, 0, (int) length);
				// Only the first length bytes are decoded as UTF-8, so leftover bytes from an
				// earlier, longer string are ignored.
				return System.Text.Encoding.UTF8.GetString(get_string_buffer, 0, (int) length);
			}

			/// <summary>
			/// Accepts a table or userdata with numeric x and y fields, or, when allowTwoNumbers is
			/// true, two numbers at stackIdx and stackIdx + 1; for example both {x = 1, y = 2} and
			/// the pair 1, 2 give x = 1, y = 2. Any other form raises a Lua error.
			/// </summary>
			public static void GetXY(KeraLua.LuaState luaState, ref double x, ref double y, int stackIdx, bool allowTwoNumbers)
			{
				if (KeraLua.Lua.LuaIsTable(luaState, stackIdx) || KeraLua.Lua.LuaIsUserData(luaState, stackIdx))
				{
					// Because of the short-circuit, y is not read when x is missing. x may already
					// be written when a missing y triggers the error.
					if (!Table.GetDouble(luaState, "x", ref x, stackIdx) || !Table.GetDouble(luaState, "y", ref y, stackIdx))
						KeraLua.Lua.LuaLError(luaState, "Table must have 'x' and 'y' fields");
				}
				else if (allowTwoNumbers)
				{
					x = KeraLua.Lua.LuaLCheckNumber(luaState, stackIdx);
					y = KeraLua.Lua.LuaLCheckNumber(luaState, stackIdx + 1);
				}
				else
				{
					KeraLua.Lua.LuaLError(luaState, "Parameter must be a table");
				}
			}

			// unchecked: This assumes you already know this is a userdatum
			public static object UncheckedGetUD(KeraLua.LuaState luaState, int stackIdx)
			{
				// The first four bytes of the block hold the id written by PushUD or
				// PushValueTypeUD.
				var userdataPointer =  KeraLua.Lua.LuaToUserData(luaState, stackIdx);
				int uniqueLuaID = Marshal.ReadInt32(userdataPointer);

				// look up the actual object
				object userdata = null;
				// The reference store is searched first, then the value-type store. An unknown id
				// is logged and gives null, so callers that cast with as end up with null.
				if(!s_UDStore.ContainsKey(uniqueLuaID))
				{
					if(!s_ValueTypeUDStore.ContainsKey(uniqueLuaID)) {
						UnityEngine.Debug.Log("can't find uniqueID" + uniqueLuaID);
						return null;
					}
					userdata = s_ValueTypeUDStore[uniqueLuaID];
				}
				else
					userdata = s_UDStore[uniqueLuaID];

				return userdata;
			}

			/// <summary>
			/// One counter serves both stores, so reference ids and value-type ids never collide.
			/// It grows by one for each new reference object and for each value-type push.
			/// </summary>
			private static int s_uniqueID = 0;
			private static Dictionary<int, object> s_UDStore= new Dictionary<int, object>();
			/// <summary>
			/// Maps objects back to their ids by identity, so objects that override Equals still
			/// keep separate ids.
			/// </summary>
			private static Dictionary<object, int> s_UDStoreReverseLookup= new Dictionary<object, int>(ReferenceEqualityComparer.Instance);
			/// <summary>
			/// Holds one entry per value-type push; entries leave only through DestroyValueTypeUD.
			/// </summary>
			private static Dictionary<int, object> s_ValueTypeUDStore= new Dictionary<int, object>();
			/// <summary>
			/// How many userdata blocks Lua holds for each id of the reference store: a known
			/// object pushed again gets one more block with its id.
			/// </summary>
			private static Dictionary<int, int> s_UDLiveCount= new Dictionary<int, int>();
			/// <summary>
			/// Number of reference objects currently in s_UDStore: incremented when PushUD stores a
			/// new object, decremented when DestroyUD removes one.
			/// </summary>
			private static int s_countNotCountingColors;

			/// <summary>
			/// For the __gc of one userdata: the object leaves the store only with the last block
			/// that carries its id.
			/// </summary>
			public static void CollectUD(object userdata) {
				// Each collected block takes one off the object's count, and the method returns
				// while any remain. For example, an object pushed three times has a count of 3;
				// the first two collections drop it to 2 and 1, and the third reaches 0 and falls
				// through to DestroyUD. Null or unknown objects go straight to DestroyUD.
				if(userdata != null && s_UDStoreReverseLookup.ContainsKey(userdata) && --s_UDLiveCount[s_UDStoreReverseLookup[userdata]] > 0)
					return;
				DestroyUD(userdata);
			}

			/// <summary>
			/// Removes the object from all three reference dictionaries whatever its count, so
			/// blocks still held by Lua then resolve to null in UncheckedGetUD. Unknown objects are
			/// only logged.
			/// </summary>
			public static void DestroyUD(object userdata) {
				if(userdata == null)
					return;
				if(s_UDStoreReverseLookup.ContainsKey(userdata))
				{
					var uniqueID = s_UDStoreReverseLookup[userdata];
					s_UDStoreReverseLookup.Remove(userdata);
					s_UDStore.Remove(uniqueID);
					s_UDLiveCount.Remove(uniqueID);
					--s_countNotCountingColors;
				}
				else {
					UnityEngine.Debug.Log("trouble deleting data");
				}
			}

			/// <summary>
			/// Drops the stored copy for this id; an id not in the value-type store is only logged.
			/// </summary>
			public static void DestroyValueTypeUD(int uniqueLuaID) {
				if(s_ValueTypeUDStore.ContainsKey(uniqueLuaID))
					s_ValueTypeUDStore.Remove(uniqueLuaID);
				else {
					UnityEngine.Debug.Log("trouble deleting vt data");
				}
			}

			public static object GetUD(KeraLua.LuaState luaState, string metatableName, int stackIdx = 1)
			{
				// luaL_checkudata raises a Lua error unless the value is userdata with the named
				// metatable; only then is the id read.
				KeraLua.Lua.LuaLCheckUData(luaState, stackIdx, metatableName);
				return UncheckedGetUD(luaState, stackIdx);
			}

			/// <summary>
			/// Puts a new object behind the id of a reference userdata (a colour a script changed).
			/// </summary>
			public static void UpdateUD(object userdata, object newUserdata) {
				// The id and its block count stay the same while the object behind them is
				// swapped. Dictionary lookup throws if userdata has no id, and Add throws if
				// newUserdata already has one.
				int uniqueID = s_UDStoreReverseLookup[userdata];
				s_UDStoreReverseLookup.Remove(userdata);
				s_UDStore[uniqueID] = newUserdata;
				s_UDStoreReverseLookup.Add(newUserdata, uniqueID);
			}

			/// <summary>
			/// Replaces the stored copy for an id that already exists; any other id goes to
			/// ErrHand.ASSERT and nothing is stored.
			/// </summary>
			public static void UpdateValueTypeUD(int uniqueID, object userdata) {
				if(s_ValueTypeUDStore.ContainsKey(uniqueID))
					s_ValueTypeUDStore[uniqueID] = userdata;
				else
					ErrHand.ASSERT(false);
			}

			/// <summary>
			/// Each push gets a fresh id, even for an equal value. The id is set on a local copy,
			/// which is then stored back into userdata, so the object kept in the store carries its
			/// own id.
			/// </summary>
			static public int PushValueTypeUD(KeraLua.LuaState luaState, object userdata) {
				int uniqueID;
				if (userdata.GetType() == typeof(NancyVector)) {
					NancyVector val = (NancyVector)userdata;
					uniqueID = s_uniqueID++;
					val.uniqueLuaID = uniqueID;
					userdata = val;
				} else if (userdata.GetType() == typeof(NancyTRS)) {
					NancyTRS val = (NancyTRS)userdata;
					uniqueID = s_uniqueID++;
					val.uniqueLuaID = uniqueID;
					userdata = val;
				} else if (userdata.GetType() == typeof(NancyRect)) {
					NancyRect val = (NancyRect)userdata;
					uniqueID = s_uniqueID++;
					val.uniqueLuaID = uniqueID;
					userdata = val;
				} else {
					// Any other type is rejected before anything is pushed onto the Lua stack.
					ErrHand.ASSERT(false);
					return -1;
				}
				// The block is four bytes holding only the id. No metatable is attached here, and
				// GetUD accepts the block only after one is set.
				var userdataPointer = KeraLua.Lua.LuaNewUserData(luaState, sizeof(int));
				Marshal.WriteInt32(userdataPointer,uniqueID);
				s_ValueTypeUDStore.Add(uniqueID, userdata);
				return uniqueID;
			}

			/// <summary>
			/// Pushes one userdata block for every accepted object. Returns the new id for a first
			/// push or a value-type push, and -1 when a known reference object is pushed again.
			/// </summary>
			public static int PushUD(KeraLua.LuaState luaState, object userdata)
			{
				// special case for values types. Will become bottleneck if colors/vectors are allocated very often
				if(userdata.GetType() == typeof(NancyVector) ||
					userdata.GetType() == typeof(NancyTRS) ||
					userdata.GetType() == typeof(NancyRect))
					return PushValueTypeUD(luaState, userdata);

				// see if userdata has been seen before. For non valtypes only
				bool exists = s_UDStoreReverseLookup.ContainsKey(userdata);
				// A known object gets a new userdata block carrying its existing id. The stores
				// are left unchanged; only its count of blocks grows.
				if(exists)
				{
					bool found = false;

					var uniqueID = s_UDStoreReverseLookup[userdata];
					// Each extra block adds one to the count, which matches the single decrement
					// CollectUD makes when that block's __gc runs.
					s_UDLiveCount[uniqueID]++;
					found = true;
					var userdataPointer = KeraLua.Lua.LuaNewUserData(luaState, sizeof(int));
					Marshal.WriteInt32(userdataPointer,uniqueID);

					if(found) {
					}
					else {
						// this should never happen...
						UnityEngine.Debug.Log("found but not found!");
					}

					// A block was pushed, but the existing id is not returned here.
					return -1;
				}

				// A first-time object goes into all three reference dictionaries with a count of
				// 1.
				int newUniqueID = s_uniqueID++;
				var newUserdataPointer = KeraLua.Lua.LuaNewUserData(luaState, sizeof(int));
				Marshal.WriteInt32(newUserdataPointer,newUniqueID);
				s_UDStore.Add(newUniqueID, userdata);
				s_UDStoreReverseLookup.Add(userdata, newUniqueID);
				s_UDLiveCount.Add(newUniqueID, 1);
				++s_countNotCountingColors;

				return newUniqueID;
			}
		}

		// Higher level jazz
		public class MetatableNames
		{
			// This is the UserData that is handed to Lua when it calls AR
			public const string ARLoader = "ND.AR";

			/// <summary>
			/// These strings are the registry keys passed to luaL_newmetatable and luaL_checkudata,
			/// so each one must be unique; two names sharing a value would share one metatable.
			/// </summary>
			public const string Hotspot = "ND.Hotspot";
			public const string Summary = "ND.Summary";
			public const string Overlay = "ND.Overlay";
			public const string Movie = "ND.Movie";

			// AR Components
			public const string SoundAR = "ND.SoundAR";
			public const string XsheetAR = "ND.XsheetAR";
			public const string OverrideAR = "ND.OverrideAR";
			public const string ParticleAR = "ND.ParticleAR";
			public const string PhysicsAR = "ND.PhysicsAR";
			public const string AnimOvlAR = "ND.AnimOvlAR";
			public const string TransformerAR = "ND.TransformerAR";
			public const string TimerAR = "ND.TimerAR";
			public const string TextAR = "ND.TextAR";
			public const string SinkAR = "ND.SinkAR";
			public const string ButtonAR = "ND.ButtonAR";
			public const string EditBoxAR = "ND.EditBoxAR";
			public const string RadioButtonAR = "ND.RadioButton";
			public const string CheckBoxAR = "ND.CheckBox";
			public const string SliderAR = "ND.Slider";

			// Helper Types
			public const string Rect = "ND.Rect";
			public const string RectHelper = "ND.RectHelper"; // Static APIs

			public const string SoundChannel = "ND.SoundChannel"; // Unit type
			public const string SoundChannelEnum = "ND.SoundHelper"; // static enum type

			public const string ZHelper = "ND.ZHelper";

			public const string Point = "ND.Point";
			public const string PointHelper = "ND.PointHelper"; // Static APIs

			public const string Cursor = "ND.Cursor"; // instance of a cursor
			public const string CursorIndex = "ND.CursorIndex"; // Static APIs

			public const string Flags = "ND.Flags";
			public const string Brain = "ND.Brain";
			public const string Scene = "ND.Scene";

			public const string Color = "ND.Color";
			public const string ColorHelper = "ND.ColorHelper";

			public const string Path = "ND.Path";
			public const string PathHelper = "ND.PathHelper";

			public const string PhysicsBody = "ND.PhysicsBody";
			public const string PhysicsShape = "ND.PhysicsShape";
			public const string PhysicsJoint = "ND.PhysicsJoint";

			// Static Instanses
			public const string VarTable = "ND.VarTable";
			public const string StrTable = "ND.StrTable";
			public const string Game = "ND.Game";
			public const string Sound = "ND.Sound";
			public const string Save = "ND.Save";
			public const string Load = "ND.Load";
			public const string VectorHelper = "ND.VectorHelper";
			public const string Vector = "ND.Vector";

			// Matrix
			public const string MatrixHelper = "ND.MatrixHelper";
			public const string Matrix = "ND.Matrix";

			// viewport
			public const string Viewport = "ND.Viewport";

			//Key
			public const string KeyHelper = "ND.KeyHelper";
			public const string Key = "ND.Key";

			// Autotext
			public const string Autotext = "ND.Autotext";
			public const string AutotextID = "ND.AutotextID";

			// Log
			public const string Log = "ND.Log";

			// Ref
			public const string RefHelper = "ND.RefHelper";
			public const string Ref = "ND.Ref";

			// Partner API
			public const string Partner = "ND.Partner";

			// ParticleStage API
			public const string ParticleStage = "ND.ParticleStage";

			// Achievement API
			public const string Inventory = "ND.Inventory";
			public const string Achievements = "ND.Achievements";
			public const string Message = "ND.Message";

			// Init classes
			public const string AutotextBoot = "ND.AutotextBoot";
			public const string BuildNumberInit = "ND.BuildNumberBoot";
			public const string AutotextInit = "ND.AutotextInit";
			public const string FlagsInit = "ND.FlagsInit";
			public const string BrainInit = "ND.BrainInit";
			public const string VarTableInit = "ND.VarTableInit";
			public const string StrTableInit = "ND.StrTableInit";
			public const string CursorInit = "ND.CursorInit";
			public const string EnvInit = "ND.EnvInit";
			public const string InventoryInit = "ND.InventoryInit";
			public const string LoadSaveInit = "ND.LoadSaveInit";
			public const string BootInit = "ND.BootInit";
			public const string ViewportInit = "ND.ViewportInit";
			public const string FontsBoot = "ND.FontsBoot";
			public const string FontsInit = "ND.FontsInit";
			public const string FontColorsInit = "ND.FontColorsInit";
			public const string WindowInit = "ND.WindowInit";
		}

		// Contains the script-viewable names for global static instances
		public class APINames
		{
			/// <summary>
			/// Global names that scripts type, unlike the ND.* registry keys in MetatableNames.
			/// </summary>
			public const string PathHelper = "Path";
			public const string Sound = "Sound";
			public const string Save = "Save";
			public const string Load = "Load";
			public const string Viewport = "Viewport";
			public const string Log = "Log";

			public const string Partner = "Partner";
		}

		// Contains the script-viewable names for called events
		public class EventNames
		{
			/// <summary>
			/// Standard Lua metamethod keys used when filling metatables.
			/// </summary>
			public const string Index = "__index";
			public const string NewIndex = "__newindex";
			public const string Gc = "__gc";
			/// <summary>
			/// NeedsInit stores the metatable's name here. In Lua, getmetatable on such a value
			/// then returns this string instead of the table.
			/// </summary>
			public const string Metatable = "__metatable"; // implemented for Metatable

			// arithmetic
			public const string Add = "__add";
			public const string Multiply = "__mul";
			public const string Subtract = "__sub";
			public const string Divide = "__div";
			public const string Modulus = "__mod";
			public const string Power = "__pow";
			public const string Negate = "__unm";

			// logical
			public const string IsEqual = "__eq";
			public const string IsLess = "__lt";

			// misc
			public const string Length = "__len";
			public const string Concat = "__concat";
			public const string ToString = "__tostring";
		}

		// Metatable names and events
		public static class Metatable
		{
			// Check if a metatable needs to be registered. If return value is true,
			// the key/value pairs will need to be set
			public static bool NeedsInit(KeraLua.LuaState luaState, string name) {
				// LuaLNewMetatable returns 1 only when it creates the table, and in both cases it
				// leaves the metatable on top of the stack, so the callers' SetFunction(..., -1)
				// writes into it. The __metatable name is written only on creation.
				if (KeraLua.Lua.LuaLNewMetatable(luaState, name) == 1) {
					Table.SetString(luaState, EventNames.Metatable, name, -1);

					return true;
				}

				return false;
			}

			// Essentially does GetUserdata security build, but doesn't increment
			// the stack so you can still read from it
			static private void Check(KeraLua.LuaState luaState, string name, int stackIdx) {
				// Raises a Lua error unless the value has the named metatable; the stack is left
				// as it was.
				if (!CheckNoFail(luaState, name, stackIdx))
					KeraLua.Lua.LuaLError(luaState, "Value at " + stackIdx + " does not have metatable " + name);
			}

			// Checks to determine if something has a particular metatable
			static public bool CheckNoFail(KeraLua.LuaState luaState, string name, int stackIdx) {
				// If the value at index has no metatable, return 0
				if (KeraLua.Lua.LuaGetMetatable(luaState, stackIdx) != 0)
				{
					KeraLua.Lua.LuaLGetMetaTable(luaState, name); // Get the metatable known as 'name'
					bool result = KeraLua.Lua.LuaRawEqual(luaState, -1, -2); // Check if they are the same
					KeraLua.Lua.LuaPop(luaState, 2); // Pop both metatables - restore stack
					return result;
				}
				return false;
			}

			[MonoPInvokeCallback(typeof(LuaCallback))]
			static public int OnIndex(IntPtr luaState)
			{
				// Used as __index for metatables whose methods live in the metatable itself; a
				// missing key is an error.
				return Return.StaticData(luaState, true);
			}
		}

		// Functions automatically pass an integer as a return value. This takes your desired data
		// and returns the value format that ND uses. This is for global pushes only
		public static class Return
		{
			/// <summary>
			/// Each helper pushes one value and returns 1, the result count a Lua C function
			/// reports, so callbacks can return Return.X(...) directly.
			/// </summary>
			static public int Bool(KeraLua.LuaState luaState, bool val)
			{
				KeraLua.Lua.LuaPushBoolean(luaState, (val ? 1 : 0));
				return 1;
			}

			public static int Int(KeraLua.LuaState luaState, int val)
			{
				KeraLua.Lua.LuaPushInteger(luaState, val);
				return 1;
			}
			/// <summary>
			/// The float is widened to a Lua number (double).
			/// </summary>
			static public int Float(KeraLua.LuaState luaState, float val)
			{
				KeraLua.Lua.LuaPushNumber(luaState, val);
				return 1;
			}

			static public int Double(KeraLua.LuaState luaState, double val)
			{
				KeraLua.Lua.LuaPushNumber(luaState, val);
				return 1;
			}

			static public int String(KeraLua.LuaState luaState, string val)
			{
				KeraLua.Lua.LuaPushString(luaState, val);
				return 1;
			}

			static public int Function(KeraLua.LuaState luaState, KeraLua.LuaNativeFunction val)
			{
				KeraLua.Lua.LuaPushCFunction(luaState, val);
				return 1;
			}

			static public int Nil(KeraLua.LuaState luaState)
			{
				KeraLua.Lua.LuaPushNil(luaState);
				return 1;
			}

			// NOTE: Might want to consider making this Return.Index, as it does not just function for statics...
			static public int StaticData(KeraLua.LuaState luaState, bool failIfNil)
			{
				// ARG1 is always supposed to be the static class
				KeraLua.Lua.LuaGetMetatable(luaState, 1);
				// The __metatable field holds the name NeedsInit stored, which is used only for
				// error messages; popping it leaves the metatable on top.
				KeraLua.Lua.LuaGetField(luaState, -1, EventNames.Metatable);
				var userdataName = Param.GetString(luaState, -1);
				KeraLua.Lua.LuaPop(luaState, 1);

				// The key from argument 2 is looked up in the metatable, then the metatable is
				// removed, so only the result stays on top.
				KeraLua.Lua.LuaPushValue(luaState, 2);
				KeraLua.Lua.LuaGetTable(luaState, -2);
				KeraLua.Lua.LuaRemove(luaState, -2);

				// A nil result is popped. With failIfNil false the method returns 0 results, which
				// Lua reads as nil; otherwise it raises an error that names the type and, where it
				// can, the key.
				if (KeraLua.Lua.LuaIsNil(luaState, -1))
				{
					KeraLua.Lua.LuaPop(luaState, 1);

					if (!failIfNil)
						return 0;

					// Return different messages depending on the error
					if (KeraLua.Lua.LuaIsString(luaState, 2) != 0)
						KeraLua.Lua.LuaLError(luaState, userdataName + " does not have field " + Param.GetString(luaState, 2));
					else if (KeraLua.Lua.LuaIsNumber(luaState, 2))
						KeraLua.Lua.LuaLError(luaState, userdataName + " does not have field " + KeraLua.Lua.LuaToNumber(luaState, 2));
					else
						KeraLua.Lua.LuaLError(luaState, userdataName + " does not have field requested");
				}

				// One result, the value found in the metatable.
				return 1;
			}
		}

		public static partial class Table
		{
			// Quick & dirty: if pushing things to the table, fix negative indexes
			private static int FixIndex(int stackIdx) {
				// Pushing a key moves a negative index one slot further from the top: a table at
				// -1 is at -2 after the push. Positive indices are absolute and stay as they are.
				return (stackIdx < 0 ? stackIdx - 1 : stackIdx);
			}

			// Quick & dirty: if pushing things to the table, fix negative indexes
			private static int FixIndex(int stackIdx, int pushedValues) {
				// General form for any number of pushes: -1 with two values pushed becomes -3.
				return (stackIdx < 0 ? stackIdx - pushedValues : stackIdx);
			}

			public static bool ToBoolean(KeraLua.LuaState luaState, int stackIdx) {
				return KeraLua.Lua.LuaToBoolean(luaState, stackIdx) != 0;
			}
			public static string ToString(KeraLua.LuaState luaState, int stackIdx) {
				return KeraLua.Lua.LuaToString(luaState, stackIdx);
			}
			/// <summary>
			/// These wrappers defer to the helper types' Pull and Push, which do their own checks.
			/// </summary>
			public static NancyColor ToColor(KeraLua.LuaState luaState, int stackIdx) {
				return Lua.ColorHelper.Pull(luaState, stackIdx);
			}
			public static NancyRect ToRect(KeraLua.LuaState luaState, int stackIdx) {
				return Lua.RectHelper.Pull(luaState, stackIdx);
			}
			public static NancyVector ToPoint(KeraLua.LuaState luaState, int stackIdx) {
				return Lua.PointHelper.Pull(luaState, stackIdx);
			}
			public static NancyTRS ToMatrix(KeraLua.LuaState luaState, int stackIdx) {
				return Lua.MatrixHelper.Pull(luaState, stackIdx);
			}

			public static void PushFunction(KeraLua.LuaState luaState, KeraLua.LuaNativeFunction cFunc) {
				KeraLua.Lua.LuaPushCFunction(luaState, cFunc);
			}
			public static void PushColor(KeraLua.LuaState luaState, NancyColor color) {
				Lua.ColorHelper.Push(luaState, color);
			}
			public static void PushRect(KeraLua.LuaState luaState, NancyRect rect) {
				Lua.RectHelper.Push(luaState, rect);
			}
			public static void PushPoint(KeraLua.LuaState luaState, NancyVector point) {
				Lua.PointHelper.Push(luaState, point);
			}
			public static void PushMatrix(KeraLua.LuaState luaState, NancyTRS matrix) {
				Lua.MatrixHelper.Push(luaState, matrix);
			}

			// Checks if value a has field
			public static bool HasField(KeraLua.LuaState luaState, string key, bool keepOnStack, int stackIdx = -1)
			{
				// lua_getfield pushes only the result, so stackIdx needs no adjustment. A missing
				// value is popped and gives false; with keepOnStack true a found value stays on
				// top for the caller to read and pop.
				KeraLua.Lua.LuaGetField(luaState, stackIdx, key);
				if (KeraLua.Lua.LuaIsNoneOrNil(luaState, -1))
				{
					KeraLua.Lua.LuaPop(luaState, 1);
					return false;
				}
				else
				{
					if (!keepOnStack)
					{
						KeraLua.Lua.LuaPop(luaState, 1);
					}
					return true;
				}
			}
			// Same as above, but for an int
			public static bool HasField(KeraLua.LuaState luaState, int key, bool keepOnStack, int stackIdx = -1)
			{
				// The integer key is pushed before the lookup, so the table index is shifted by
				// FixIndex.
				KeraLua.Lua.LuaPushInteger(luaState, key);
				KeraLua.Lua.LuaGetTable(luaState, FixIndex(stackIdx));
				if (KeraLua.Lua.LuaIsNoneOrNil(luaState, -1))
				{
					KeraLua.Lua.LuaPop(luaState, 1);
					return false;
				}
				else
				{
					if (!keepOnStack)
					{
						KeraLua.Lua.LuaPop(luaState, 1);
					}
					return true;
				}
			}

			// Set an expectation, that a key should be the right type, and push to your value
			public static bool GetBool(KeraLua.LuaState luaState, string key, ref bool val, int stackIdx = -1)
			{
				// Every getter follows this pattern: push the field, confirm its type, copy it
				// into val and pop it. If _ConfirmType fails, the method returns false and val
				// keeps its previous value.
				KeraLua.Lua.LuaGetField(luaState, stackIdx, key); // push key to top
				if (!_ConfirmType(luaState, KeraLua.LuaType.Boolean)) // check to see if data is there & correct
					return false;

				val = ToBoolean(luaState, -1); // assign the value at -1
				KeraLua.Lua.LuaPop(luaState, 1);
				return true;
			}
			public static bool GetBool(KeraLua.LuaState luaState, int key, ref bool val, int stackIdx = -1)
			{
				KeraLua.Lua.LuaPushInteger(luaState, key);
				KeraLua.Lua.LuaGetTable(luaState, FixIndex(stackIdx));
				if (!_ConfirmType(luaState, KeraLua.LuaType.Boolean))
					return false;

				val = ToBoolean(luaState, -1);
				KeraLua.Lua.LuaPop(luaState, 1);
				return true;
			}

			public static bool GetDouble(KeraLua.LuaState luaState, string key, ref double val, int stackIdx = -1)
			{
				KeraLua.Lua.LuaGetField(luaState, stackIdx, key);
				if (!_ConfirmType(luaState, KeraLua.LuaType.Number))
					return false;

				val = KeraLua.Lua.LuaToNumber(luaState, -1);
				KeraLua.Lua.LuaPop(luaState, 1);
				return true;
			}
			/// <summary>
			/// Unlike the string-key version, this overload has no default stackIdx.
			/// </summary>
			public static bool GetDouble(KeraLua.LuaState luaState, int key, ref double val, int stackIdx)
			{
				KeraLua.Lua.LuaPushInteger(luaState, key);
				KeraLua.Lua.LuaGetTable(luaState, FixIndex(stackIdx));
				if (!_ConfirmType(luaState, KeraLua.LuaType.Number))
					return false;

				val = KeraLua.Lua.LuaToNumber(luaState, -1);
				KeraLua.Lua.LuaPop(luaState, 1);
				return true;
			}

			public static bool GetInt(KeraLua.LuaState luaState, string key, ref int val, int stackIdx = -1)
			{
				KeraLua.Lua.LuaGetField(luaState, stackIdx, key);
				if (!_ConfirmType(luaState, KeraLua.LuaType.Number))
					return false;

				// The cast truncates toward zero: 2.9 gives 2 and -2.9 gives -2.
				val = (int) KeraLua.Lua.LuaToNumber(luaState, -1);
				KeraLua.Lua.LuaPop(luaState, 1);
				return true;
			}
			public static bool GetInt(KeraLua.LuaState luaState, int key, ref int val, int stackIdx)
			{
				KeraLua.Lua.LuaPushInteger(luaState, key);
				KeraLua.Lua.LuaGetTable(luaState, FixIndex(stackIdx));
				if (!_ConfirmType(luaState, KeraLua.LuaType.Number))
					return false;

				val = (int) KeraLua.Lua.LuaToNumber(luaState, -1);
				KeraLua.Lua.LuaPop(luaState, 1);
				return true;
			}

			public static bool GetString(KeraLua.LuaState luaState, string key, ref string val, int stackIdx = -1)
			{
				KeraLua.Lua.LuaGetField(luaState, stackIdx, key);
				if (!_ConfirmType(luaState, KeraLua.LuaType.String))
					return false;

				// Read with LuaToString directly rather than through Param.GetString's shared
				// buffer.
				val = ToString(luaState, -1);
				KeraLua.Lua.LuaPop(luaState, 1);
				return true;
			}
			public static bool GetString(KeraLua.LuaState luaState, int key, ref string val, int stackIdx = -1)
			{
				KeraLua.Lua.LuaPushInteger(luaState, key);
				KeraLua.Lua.LuaGetTable(luaState, FixIndex(stackIdx));
				if (!_ConfirmType(luaState, KeraLua.LuaType.String))
					return false;

				val = ToString(luaState, -1);
				KeraLua.Lua.LuaPop(luaState, 1);
				return true;
			}

			/// <summary>
			/// Only the Lua type is checked here; any userdata passes to ColorHelper.Pull, which
			/// decides whether it is a colour.
			/// </summary>
			public static bool GetColor(KeraLua.LuaState luaState, string key, ref NancyColor val, int stackIdx = -1)
			{
				KeraLua.Lua.LuaGetField(luaState, stackIdx, key);
				if (!_ConfirmType(luaState, KeraLua.LuaType.UserData))
					return false;

				val = ToColor(luaState, -1);
				KeraLua.Lua.LuaPop(luaState, 1);
				return true;
			}
			public static bool GetColor(KeraLua.LuaState luaState, int key, ref NancyColor val, int stackIdx)
			{
				KeraLua.Lua.LuaPushInteger(luaState, key);
				KeraLua.Lua.LuaGetTable(luaState, FixIndex(stackIdx));
				if (!_ConfirmType(luaState, KeraLua.LuaType.UserData))
					return false;

				val = ToColor(luaState, -1);
				KeraLua.Lua.LuaPop(luaState, 1);
				return true;
			}

			/// <summary>
			/// Same as GetColor: any userdata is handed to RectHelper.Pull, which decides whether
			/// it is a rectangle.
			/// </summary>
			public static bool GetRect(KeraLua.LuaState luaState, string key, ref NancyRect val, int stackIdx = -1)
			{
				KeraLua.Lua.LuaGetField(luaState, stackIdx, key);
				if (!_ConfirmType(luaState, KeraLua.LuaType.UserData))
					return false;

				val = ToRect(luaState, -1);
				KeraLua.Lua.LuaPop(luaState, 1);
				return true;
			}
		}
	}
}
