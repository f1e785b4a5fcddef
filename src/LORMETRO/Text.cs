/*
 * Exposes a TextHub to Lua scripts as a text object. The constructor creates the hub and hooks the
 * base run step. LoadFromLua copies the initial fields from the Lua table into the hub. OnIndex
 * and OnNewIndex then serve later reads and writes by comparing the key's hash with hashes of the
 * field names computed per instance. Unknown keys return false so the caller can handle them.
 */
using System;
using KeraLua;

namespace LORMETRO {
public partial class Lever {
public partial class CAR {

public class Text : Base {
   private TextHub text;
   /// <summary>
   /// Field-name hashes use the same string.GetHashCode that the lookup methods apply to incoming
   /// keys, so equal names match within a process.
   /// </summary>
   private int textHash = "text".GetHashCode();
   private int renderStartIdxHash = "renderStartIdx".GetHashCode();
   private int renderLenHash = "renderLen".GetHashCode();
   private int onScreenHash = "onScreen".GetHashCode();
   private int boundsHash = "bounds".GetHashCode();
   private int useAutotextHash = "useAutotext".GetHashCode();
   private int modColorHash = "modColor".GetHashCode();
   private int overrideFontColorHash = "overrideFontColor".GetHashCode();
   private int allowRenderHash = "allowRender".GetHashCode();


   public Text(LuaState luaState, string localName, Lever.CScene.CInstance parent, Event.CHub parentHub) :
       base("ND.TextAR", luaState, localName, parent, parentHub) {
       text = TextHub.ForTextAR_Create(hub);
       hub.SetRun(BaseRun);
   }

   /// <summary>
   /// Releases the TextHub and drops the reference before base teardown, so the object must not be
   /// indexed after this.
   /// </summary>
   public override void ManualDestructor() {
       text.ManualDestructor();
       text = null;
       base.ManualDestructor();
   }

   public override void LoadFromLua() {
       // bounds is produced by the text hub, not supplied by scripts, so it is marked unloadable
       // before BaseLoad runs.
       cantLoadFields.Add("bounds");
       BaseLoad();
       // These defaults remain when a field is missing, since each getter receives its target by
       // ref, for example renderLen -1 and opaque white modColor.
       NancyRect onScreen    = new NancyRect();
       string textString    = string.Empty;
       bool useAutotext       = true;
       bool allowRender        = true;
       int renderStartIdx     = 0;
       int renderLen          = -1;
       int overrideFontColor = 0;
       bool hasOverrideFontColor = false;
       NancyColor color = NancyColor.WhiteOpaque;
       Lua.Table.GetRect(luaState, "onScreen", ref onScreen);
       Lua.Table.GetString(luaState, "text", ref textString);
       Lua.Table.GetBool(luaState, "useAutotext", ref useAutotext);
       Lua.Table.GetInt(luaState, "renderStartIdx", ref renderStartIdx);
       Lua.Table.GetInt(luaState, "renderLen", ref renderLen);
       Lua.Table.GetColor(luaState, "modColor", ref color);
       Lua.Table.GetBool(luaState, "allowRender", ref allowRender);
       // GetInt's result records whether overrideFontColor was present; only then is the override
       // applied, otherwise the hub keeps its own value.
       hasOverrideFontColor = Lua.Table.GetInt(luaState, "overrideFontColor", ref overrideFontColor);
       text.SetUseAutotext(useAutotext);
       text.SetAllowRender(allowRender);
       text.SetRenderStartIdx(renderStartIdx);
       text.SetRenderLen(renderLen);
       text.SetDest(onScreen);
       text.SetText(textString);
       text.SetModColor(color);
       if (hasOverrideFontColor) {
           text.SetOverrideFontColor(overrideFontColor);
       }
   }

   /// <summary>
   /// The value being assigned is read from stack slot 3. Returns true when the key was handled
   /// here.
   /// </summary>
   public override bool OnNewIndex(string key) {
       int hash = key.GetHashCode();
       if (hash == onScreenHash) { text.SetDest(Lua.RectHelper.Pull(luaState, 3));
       } else if (hash == textHash) {
           text.SetText(Lua.Param.GetString(luaState, 3));
       } else if (hash == useAutotextHash) {
           text.SetUseAutotext(Lua.Param.GetBool(luaState,3));
       } else if (hash == renderStartIdxHash) {
           text.SetRenderStartIdx(KeraLua.Lua.LuaLCheckInteger(luaState, 3));
       } else if (hash == renderLenHash) {
           text.SetRenderLen(KeraLua.Lua.LuaLCheckInteger(luaState, 3));
       } else if (hash == boundsHash) {
           // bounds is read-only; LuaLError raises a Lua error instead of assigning.
           KeraLua.Lua.LuaLError(luaState, "Cannot set 'bounds' field of text AR");
       } else if (hash == modColorHash) {
           text.SetModColor(Lua.ColorHelper.Pull(luaState, 3));
       } else if (hash == overrideFontColorHash) {
           // nil clears the override by storing -1, the value OnIndex turns back into nil.
           if (KeraLua.Lua.LuaIsNil(luaState, 3)) { text.SetOverrideFontColor(-1);
           } else { text.SetOverrideFontColor(KeraLua.Lua.LuaLCheckInteger(luaState, 3)); }
       } else if (hash == allowRenderHash) {
           text.SetAllowRender(Lua.Param.GetBool(luaState, 3));
       } else {
           return false;
       }
       return true;
   }

   public override bool OnIndex(string key) {
       int hash = key.GetHashCode();
       if (hash == onScreenHash) {
           Lua.RectHelper.Push(luaState, text.Dest());
       } else if (hash == textHash) {
           Lua.Return.String(luaState, text.Text());
       } else if (hash == useAutotextHash) {
           Lua.Return.Bool(luaState, text.UseAutotext());
       } else if (hash == renderStartIdxHash) {
           Lua.Return.Int(luaState, text.RenderStartIdx());
       } else if (hash == renderLenHash) {
           Lua.Return.Int(luaState, text.RenderLen());
       } else if (hash == boundsHash) {
           Lua.RectHelper.Push(luaState, text.Bounds());
       } else if (hash == modColorHash) {
           Lua.ColorHelper.Push(luaState, text.ModColor());
       } else if (hash == overrideFontColorHash) {
           // -1 means no override and is reported to Lua as nil.
           if (text.OverrideFontColor() == -1) { KeraLua.Lua.LuaPushNil(luaState);
           } else { KeraLua.Lua.LuaPushInteger(luaState, text.OverrideFontColor()); }
       } else if (hash == allowRenderHash) {
           Lua.Return.Bool(luaState, text.AllowRender());
       } else {
           return false;
       }
       return true;
   }

   /// <summary>
   /// Lets C# code set the tint directly without going through Lua.
   /// </summary>
   public void SetModColor(NancyColor col) {
       text.SetModColor(col);
   }
}//class Text : Base
}//class CAR
}//class Lever
}//namespace LORMETRO
