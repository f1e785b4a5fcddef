/*
 * Owns the helper objects that expose scene, geometry, key, sound, save/load, inventory and other
 * features to Lua scripts. The constructor creates only the controller. The helpers exist only
 * between the controller's Load, which creates them, and its Clear, which runs their
 * ManualDestructor and drops the references. Clear dereferences the fields without null checks, so
 * calling it before Load, or twice in a row, throws NullReferenceException. A second Load without
 * a Clear in between replaces the helpers without destructing the earlier ones.
 */
namespace LORMETRO
{
    public partial class Lever
    {
        public class CScript
        {
            /// <summary>
            /// The controller alone sets these fields; they are null before Load and after Clear.
            /// </summary>
            private Lua.RectHelper rectInterface;
            private Lua.PointHelper pointInterface;
            private Lua.SceneInterface sceneInterface;
            private Lua.ZHelper zInterface;
            private Lua.Viewport viewportInterface;
            private Lua.VectorHelper vectorInterface;
            private Lua.PathHelper pathInterface;
            private Lua.MatrixHelper matrixInterface;
            private Lua.Log logInterface;
            private Lua.Load loadInterface;
            private Lua.Save saveInterface;
            private Lua.KeyHelper keyInterface;
            private Lua.Game gameInterface;
            private Lua.ColorHelper colorInterface;
            private Lua.Sound soundInterface;
            private SoundChannel soundChannelInterface;
            private Lua.Cursor cursorInterface;
            private Lua.Inventory inventoryInterface;
            private Lua.Achievements achievementsInterface;
            private Lua.Message messageInterface;

            /// <summary>
            /// Gives the controller the lifecycle steps that build and tear down the helpers held
            /// in the parent's fields.
            /// </summary>
            public class CForController
            {
                private CScript parent;
                public CForController(CScript parent)
                {
                    this.parent = parent;
                }

                public void Load()
                {
                    // Each Load builds a new set of helpers; any objects already held are simply
                    // overwritten.
                    parent.rectInterface = new Lua.RectHelper();
                    parent.pointInterface = new Lua.PointHelper();
                    parent.sceneInterface = new Lua.SceneInterface();
                    parent.zInterface = new Lua.ZHelper();
                    parent.viewportInterface = new Lua.Viewport();
                    parent.vectorInterface = new Lua.VectorHelper();
                    parent.pathInterface = new Lua.PathHelper();
                    parent.matrixInterface = new Lua.MatrixHelper();
                    parent.logInterface = new Lua.Log();
                    parent.loadInterface = new Lua.Load();
                    parent.saveInterface = new Lua.Save();
                    parent.keyInterface = new Lua.KeyHelper();
                    parent.gameInterface = new Lua.Game();
                    parent.colorInterface = new Lua.ColorHelper();
                    parent.soundInterface = new Lua.Sound();
                    parent.soundChannelInterface = new SoundChannel();
                    parent.cursorInterface = new Lua.Cursor();
                    parent.inventoryInterface = new Lua.Inventory();
                    parent.achievementsInterface = new Lua.Achievements();
                    parent.messageInterface = new Lua.Message();
                }

                public void Clear()
                {
                    // The teardown calls run while the fields still hold the helpers; nulling
                    // first would leave nothing to call them on.
                    parent.rectInterface.ManualDestructor();
                    parent.pointInterface.ManualDestructor();
                    parent.sceneInterface.ManualDestructor();
                    parent.zInterface.ManualDestructor();
                    parent.viewportInterface.ManualDestructor();
                    parent.vectorInterface.ManualDestructor();
                    parent.pathInterface.ManualDestructor();
                    parent.matrixInterface.ManualDestructor();
                    parent.logInterface.ManualDestructor();
                    parent.loadInterface.ManualDestructor();
                    parent.saveInterface.ManualDestructor();
                    parent.keyInterface.ManualDestructor();
                    parent.gameInterface.ManualDestructor();
                    parent.colorInterface.ManualDestructor();
                    parent.soundInterface.ManualDestructor();
                    parent.cursorInterface.ManualDestructor();
                    parent.inventoryInterface.ManualDestructor();
                    parent.achievementsInterface.ManualDestructor();
                    parent.messageInterface.ManualDestructor();

                    // Nulling makes a later Load start from an empty state and makes use after
                    // Clear fail fast with NullReferenceException.
                    parent.rectInterface = null;
                    parent.pointInterface = null;
                    parent.sceneInterface = null;
                    parent.zInterface = null;
                    parent.viewportInterface = null;
                    parent.vectorInterface = null;
                    parent.pathInterface = null;
                    parent.matrixInterface = null;
                    parent.logInterface = null;
                    parent.loadInterface = null;
                    parent.saveInterface = null;
                    parent.keyInterface = null;
                    parent.gameInterface = null;
                    parent.colorInterface = null;
                    parent.soundInterface = null;
                    parent.soundChannelInterface = null;
                    parent.cursorInterface = null;
                    parent.inventoryInterface = null;
                    parent.achievementsInterface = null;
                    parent.messageInterface = null;
                }
            }
            public CForController ForController;
            /// <summary>
            /// The helpers are not built here; ForController.Load must run before scripts can reach
            /// them.
            /// </summary>
            public CScript()
            {
                ForController = new CForController(this);
            }
        }
    }
}
