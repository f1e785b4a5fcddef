/*
 * Holds the state of a Lua-scripted radio button element. That state is a hotspot, overlays for
 * the base, up, down, over and selected looks, a text element, base and disabled colours, a group
 * name and a selected flag. The constructor clears every element reference, applies the default
 * colours and registers the hub defaults before installing the NewFrame, Render and Receive
 * handlers. ManualDestructor drops the element references before handing over to the base
 * destructor.
 */
using LuaState=KeraLua.LuaState;

namespace LORMETRO {
  public partial class Lever {
    public partial class CAR {
      public partial class RadioButton : CAR.Base {
        //Public to bypass mono minimum API features
        public HotspotHub hotspot;
        private CAR.Hotspot hs;

        private CAR.Overlay baseOvl;
        private CAR.Overlay upOvl;
        private CAR.Overlay downOvl;
        private CAR.Overlay overOvl;
      
        private CAR.Overlay selectedOvl;
      
        private CAR.Text text;
        private NancyColor baseColor;
        private readonly NancyColor DefaultBaseColor     = new NancyColor( 255, 255, 255, 255 );
        /// <summary>
        /// With the a, r, g, b argument order used when a NancyColor is built in the draw code,
        /// this is fully opaque mid grey; the base default is opaque white.
        /// </summary>
        private readonly NancyColor DefaultDisabledColor = new NancyColor( 255, 127, 127, 127 );
        private NancyColor disabledColor;

        private string groupName;
        private bool isSelected;

        //Fields
        private int hsHash            = "hs".GetHashCode();
        /// <summary>
        /// Hashes of the Lua-visible field names, computed once per instance.
        /// </summary>
        private int baseOvlHash       = "baseOvl".GetHashCode();
        private int upOvlHash         = "upOvl".GetHashCode();
        private int downOvlHash       = "downOvl".GetHashCode();
        private int overOvlHash       = "overOvl".GetHashCode();
        private int selectedOvlHash   = "selectedOvl".GetHashCode();
        private int textHash          = "text".GetHashCode();
        private int baseColorHash     = "baseColor".GetHashCode();
        private int disabledColorHash = "disabledColor".GetHashCode();
        private int groupNameHash     = "groupName".GetHashCode();
        private int isSelectedHash    = "isSelected".GetHashCode();


        //Messages
        private int DISABLEHash = "DISABLE".GetHashCode();
        /// <summary>
        /// Hashes of the message names, computed once per instance.
        /// </summary>
        private int ENABLEHash  = "ENABLE".GetHashCode();
        private int SHOWHash    = "SHOW".GetHashCode();
        private int HIDEHash    = "HIDE".GetHashCode();
        private int SELECTHash  = "SELECT".GetHashCode();
        private int DESELECTHash= "DESELECT".GetHashCode();
        

        public RadioButton (
              LuaState luaState
          ,   string localName
          ,   LORMETRO.Lever.CScene.CInstance parent
          ,   LORMETRO.Event.CHub parentHub
        ) : base( "ND.RadioButton", luaState, localName, parent, parentHub ) {
          //CONSTRUCT
          hs = null;
          baseOvl = null;
          upOvl = null;
          downOvl = null;
          overOvl = null;
          selectedOvl = null;
          text = null;
          baseColor = DefaultBaseColor;
          disabledColor = DefaultDisabledColor;
          isSelected = false;

          // RegisterAllDefaults runs before the three Set calls, so those three handlers are
          // installed last.
          hub.RegisterAllDefaults();
          hub.SetNewFrame( NewFrame ); 
          hub.SetRender( Render );
          hub.SetReceive( Receive );
        }

      public override void ManualDestructor () {
        hs = null;
        baseOvl = null;
        upOvl = null;
        downOvl = null;
        overOvl = null;
        selectedOvl = null;
        text = null;
        // The element references are cleared before the base destructor runs.
        base.ManualDestructor();
      }
     
    }
  }
}
}
