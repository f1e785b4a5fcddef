/*
 * Turns Lua values into OutputBuffer records and back, so scripts can store data under a key with
 * Save and read it back with Load. Save.Data and Save.Attic build a buffer from the value in slot
 * 3 and hand it to Lever.Storage. Load.Data and Load.Attic fetch the buffer for the key, check its
 * header and rebuild the value on the Lua stack. Each value is a type code followed by its
 * payload, and tables end with an EOT code. Userdata with a registered metatable name go through
 * paired serializer and deserializer maps.
 */
using System.Collections.Generic;
using static KeraLua.Lua;

namespace LORMETRO
{
	public partial class Lua
	{
		/// <summary>
		/// Type codes in a save buffer; Save writes the raw Lua type codes, with None as end of table.
		/// </summary>
		public enum LoadSaveType { EOT = -1, NIL = 0, BOOLEAN = 1, NUMBER = 3, STRING = 4, TABLE = 5, SERIAL = 7 }

		public class Load : GlobalAPI
		{
			/// <summary>
			/// Maps a metatable name read from a buffer to the function that rebuilds that
			/// userdata; the five names match the ones Save registers.
			/// </summary>
			private Dictionary<string, DeserializeCallback> deserializationMap = new Dictionary<string, DeserializeCallback>();

			public Load() : base("Load", typeof(Lua.Load))
			{
				deserializationMap.Add("ND.Matrix", MatrixHelper.Deserialize);
				deserializationMap.Add("ND.Rect", RectHelper.Deserialize);
				deserializationMap.Add("ND.Color", ColorHelper.Deserialize);
				deserializationMap.Add("ND.Vector", VectorHelper.Deserialize);
				deserializationMap.Add("ND.Point", PointHelper.Deserialize);
			}

			public override void PushMetatable(KeraLua.LuaState luaState)
			{
				if (Lua.Metatable.NeedsInit(luaState, "ND.Load"))
				{
					Table.SetFunction(luaState, "__index", Metatable.OnIndex);
					Table.SetFunction(luaState, "Data", Data);
					Table.SetFunction(luaState, "Attic", Attic);
				}
			}

			[MonoPInvokeCallback(typeof(LuaCallback))]
			static int Data(System.IntPtr luaState)
			{
				Lua.Load load = Param.GetUD(luaState, "ND.Load", 1) as Lua.Load;
				string key = Param.GetString(luaState, 2);
				// Data and Attic differ only in which Storage lookup supplies the buffer.
				return load.PushBuffer(luaState, key, Systems.Lever.Storage.Find(key));
			}

			[MonoPInvokeCallback(typeof(LuaCallback))]
			static int Attic(System.IntPtr luaState)
			{
				Lua.Load load = Param.GetUD(luaState, "ND.Load", 1) as Lua.Load;
				string key = Param.GetString(luaState, 2);
				return load.PushBuffer(luaState, key, Systems.Lever.Storage.FindAttic(key));
			}

			/// <summary>
			/// Pushes nil when the key has no buffer or its first string is not LOADSAVEHEADER;
			/// otherwise decodes one value and returns it as the sole result.
			/// </summary>
			int PushBuffer(KeraLua.LuaState luaState, string key, OutputBuffer input)
			{
				if(input == null) return Return.Nil(luaState);
				input.InitIterator();
				string header = input.GetNextString();
				if(header != Lua.LOADSAVEHEADER)
				{
					ExternalInterface.WriteDebug("Bad load header! This is sewwious!");
					return Return.Nil(luaState);
				}
				// Clears the arguments so the decoded value is the only item on the stack; load
				// and key are already held in locals.
				LuaSetTop(luaState, 0);
				Recurse(luaState, input);
				return 1;
			}

			/// <summary>
			/// Reads one type code and pushes its value. It returns true only for EOT, which pushes
			/// nothing and marks the end of a table.
			/// </summary>
			bool Recurse(KeraLua.LuaState luaState, OutputBuffer input)
			{
				int type = input.GetNextInt();
				switch(type)
				{
					case (int)LoadSaveType.NIL:
						LuaPushNil(luaState);
						break;
					case (int)LoadSaveType.BOOLEAN:
						LuaPushBoolean(luaState, input.GetNextBool() ? 1 : 0);
						break;
					case (int)LoadSaveType.NUMBER:
						// Numbers are stored as text and parsed with the invariant culture, so the
						// decimal point reads the same on every locale.
						LuaPushNumber(luaState, double.Parse(input.GetNextString(), System.Globalization.CultureInfo.InvariantCulture));
						break;
					case (int)LoadSaveType.STRING:
						LuaPushString(luaState, input.GetNextString());
						break;
					case (int)LoadSaveType.TABLE:
						LuaNewTable(luaState);
						// Each pass reads a key; if that was EOT the table is complete, otherwise
						// the next value is read and both go into the table at -3. For example,
						// codes 5, 4 "a", 3 "1.5", -1 rebuild {a = 1.5}.
						while(!Recurse(luaState, input))
						{
							Recurse(luaState, input);
							LuaSetTable(luaState, -3);
						}
						break;
					case (int)LoadSaveType.EOT:
						return true;
					case (int)LoadSaveType.SERIAL:
						// SERIAL is followed by a metatable name; a name with no registered
						// deserializer raises a Lua error.
						if(!Deserialize(luaState, input)) LuaLError(luaState, "Can't deserialize THAT type of custom data");
						break;
					default:
						LuaLError(luaState, "Load:Data can only load tables, numbers, booleans, strings and nils");
						break;
				}
				return false;
			}

			/// <summary>
			/// Calls the deserializer registered for the name read from the buffer, passing the
			/// buffer on for its payload; returns false when the name is unknown.
			/// </summary>
			bool Deserialize(KeraLua.LuaState luaState, OutputBuffer input)
			{
				string metatableName = input.GetNextString();
				if(deserializationMap.ContainsKey(metatableName))
				{
					deserializationMap[metatableName](luaState, input);
					return true;
				}
				return false;
			}
		}

		public partial class Save : GlobalAPI
		{
			/// <summary>
			/// Serializers keyed by the same five metatable names as Load's deserializationMap, so
			/// each registered type can make the round trip.
			/// </summary>
			private Dictionary<string, SerializeCallback> serializationMap = new Dictionary<string, SerializeCallback>();

			public Save() : base("Save", typeof(Lua.Save))
			{
				serializationMap.Add("ND.Matrix", MatrixHelper.Serialize);
				serializationMap.Add("ND.Rect", RectHelper.Serialize);
				serializationMap.Add("ND.Color", ColorHelper.Serialize);
				serializationMap.Add("ND.Vector", VectorHelper.Serialize);
				serializationMap.Add("ND.Point", PointHelper.Serialize);
			}

			public override void PushMetatable(KeraLua.LuaState luaState)
			{
				if (Lua.Metatable.NeedsInit(luaState, "ND.Save"))
				{
					Table.SetFunction(luaState, "__index", Metatable.OnIndex);
					Table.SetFunction(luaState, "Data", Data);
					Table.SetFunction(luaState, "Attic", Attic);
					Table.SetFunction(luaState, "Screenshot", Screenshot);
					Table.SetFunction(luaState, "IsNameAcceptable", IsNameAcceptable);
				}
			}

			[MonoPInvokeCallback(typeof(LuaCallback))]
			static int Data(System.IntPtr luaState)
			{
				Lua.Save save = Param.GetUD(luaState, "ND.Save", 1) as Lua.Save;
				string key = Param.GetString(luaState, 2);
				// Stores the encoded value from slot 3 under the key in slot 2; Attic below does
				// the same through AddAttic.
				Systems.Lever.Storage.Add(key, save.GetBuffer(luaState, key));
				return 0;
			}

			[MonoPInvokeCallback(typeof(LuaCallback))]
			static int Attic(System.IntPtr luaState)
			{
				Lua.Save save = Param.GetUD(luaState, "ND.Save", 1) as Lua.Save;
				string key = Param.GetString(luaState, 2);
				Systems.Lever.Storage.AddAttic(key, save.GetBuffer(luaState, key));
				return 0;
			}

			[MonoPInvokeCallback(typeof(LuaCallback))]
			static int Screenshot(System.IntPtr luaState)
			{
				ExternalInterface.WriteDebug("DL_LoadSave Save.Screenshot not implemented");
				return Return.String(luaState, "PORTME screenshot filename");
			}

			[MonoPInvokeCallback(typeof(LuaCallback))]
			static int IsNameAcceptable(System.IntPtr luaState)
			{
				ExternalInterface.WriteDebug("DL_LoadSave Save.IsNameAcceptable not implemented");
				return Return.Bool(luaState, true);
			}

			/// <summary>
			/// Returns null when there is no third argument or it is nil, so Storage receives null
			/// for that key. Otherwise it trims extra arguments, writes LOADSAVEHEADER first and
			/// then encodes the value in slot 3.
			/// </summary>
			OutputBuffer GetBuffer(KeraLua.LuaState luaState, string key)
			{
				if(LuaGetTop(luaState) < 3 || LuaIsNil(luaState, 3)) return null;
				LuaSetTop(luaState, 3);
				OutputBuffer output = new OutputBuffer(key);
				output.Write(LOADSAVEHEADER);
				Recurse(luaState, output, 3);
				return output;
			}

			/// <summary>
			/// Returns true only when the value has a metatable whose __metatable string has a
			/// registered serializer, which then writes the value.
			/// </summary>
			bool Serialize(KeraLua.LuaState luaState, int stackIdx, OutputBuffer output)
			{
				if(LuaGetMetatable(luaState, stackIdx) != 0)
				{
					string metatableName = string.Empty;
					bool named = Table.GetString(luaState, "__metatable", ref metatableName, stackIdx);
					// Pops the metatable pushed by LuaGetMetatable before any return, so the stack
					// ends as it began.
					LuaPop(luaState, 1);
					if(!named) return false;
					if(serializationMap.ContainsKey(metatableName))
					{
						serializationMap[metatableName](luaState, stackIdx, output);
						return true;
					}
				}
				return false;
			}
		}
	}
}
