/*
 * Gives Lua a global Message table whose Send forwards a destination name, a message string and
 * any further arguments to the event hub held by the Message object. It returns whatever the hub
 * leaves on the stack.
 */
using LuaApi = KeraLua.Lua;

namespace LORMETRO
{
    public partial class Lua
    {
        public class Message : GlobalAPI
        {
            Event.CHub hub = Event.CHub.CreateRoot(string.Empty);

            public Message() : base("Message", typeof(Message)) {}

            public override void PushMetatable(KeraLua.LuaState luaState)
            {
                if (Metatable.NeedsInit(luaState, "ND.Message"))
                {
                    Table.SetFunction(luaState, "__index", Metatable.OnIndex);
                    Table.SetFunction(luaState, "Send", Send);
                }
            }
            [MonoPInvokeCallback(typeof(LuaCallback))]
            static int Send(System.IntPtr luaState)
            {
                var mailbox = Param.GetUD(luaState, "ND.Message") as Message;

                var to = Param.GetString(luaState, 2);
                var msg = Param.GetString(luaState, 3);
                // Removing index 1 three times drops self, to and msg, so TrySend sees only the
                // extra arguments. GetTop then returns every value left on the stack as results.
                LuaApi.LuaRemove(luaState, 1);
                LuaApi.LuaRemove(luaState, 1);
                LuaApi.LuaRemove(luaState, 1);

                ErrHand.ASSERT(mailbox.hub != null);
                mailbox.hub.TrySend(to, msg, luaState);
                return LuaApi.LuaGetTop(luaState);
            }
        }
    }
}
