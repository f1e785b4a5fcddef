/*
 * Builds the game's subsystems and passes host input to the driver. The constructor initialises
 * Systems and registers seven mouse callbacks, each forwarding one event to
 * Systems.Lever.Controller.ForDriver. InitInstance then creates the subsystem objects, publishes
 * them through Globals, reads the title from a Lua state, loads the INI text and sizes the view,
 * returning false at the first step that reports failure. RunDriver is the per-tick entry: it
 * updates sound and active movies before ticking the driver.
 */
using System;

namespace LORMETRO
{
    public class Game
    {
        /// <summary>
        /// devicePlatform keeps one of these as its ToString() text, such as "Google", so any check
        /// against it is a string comparison.
        /// </summary>
        public enum DevicePlatform
        {
            Apple,
            Google,
            Amazon,
            none         // all other devices

        };	

        public CSound SOUND;
        public RenderD3D9 DX;
        public RenderSettings RENDERSETTINGS;
        public Viewport VIEWPORT;
        public Cif CIF;
        public LoadSave CLOADSAVE;
        public ActiveMovies ACTIVEMOVIES;

        /// <summary>
        /// Filled by InitializeTitle from the Lua window settings and shown in the error message
        /// when CreateGameWindow fails.
        /// </summary>
        string gameTitle;

        // flags
        public bool fourByThree;
        public bool showNav;
        public bool onlyShowInvNav;
        public bool hasReachedEndGameSave;
        public bool isAwardsMenuActive;
        public bool isOnboardingActive;
        public bool DebugFlag;
        /// <summary>
        /// Set by CreateGameWindow to the name of DevicePlatform.Google.
        /// </summary>
        public string devicePlatform;
        public bool char3dInView;
        public bool isHeadphoneScreenDone;


        /// <summary>
        /// Starts as true and takes the host's value once CreateGameWindow runs.
        /// </summary>
        public bool uiFrameRight = true;
        public static string CIFTREENAME = "CIFTREE";
        public Game()
        {
            Systems.Init();
            ExternalInterface.Register_Callback_LeftMouseDoubleClick(_LeftMouseDoubleClick);
            ExternalInterface.Register_Callback_LeftMouseDown(_LeftMouseDown);
            ExternalInterface.Register_Callback_LeftMouseUp(_LeftMouseUp);
            ExternalInterface.Register_Callback_MouseMove(_MouseMove);
            ExternalInterface.Register_Callback_RightMouseDoubleClick(_RightMouseDoubleClick);
            ExternalInterface.Register_Callback_RightMouseDown(_RightMouseDown);
            ExternalInterface.Register_Callback_RightMouseUp(_RightMouseUp);
        }

        public void InitAfterWindowCreation()
        {
            Systems.Lever.Controller.ForDriver.OnLoad();
        }

        /// <summary>
        ///     Initializes all Subsystems for the game.
        /// </summary>
        public bool InitInstance()
        {

            DX = new RenderD3D9();
            CLOADSAVE = new LoadSave();
            ACTIVEMOVIES = new ActiveMovies();
            VIEWPORT = new Viewport();
            SOUND = new CSound();
            CIF = new Cif();
            // Globals.Init copies these references, so it must run after every field above has
            // been assigned; a field replaced later is not seen through Globals.
            Globals.Init(this);

            // Read the internal lua file and extract the game title
            InitializeTitle();

            if (!InitGameWindow())
            {
                return false;
            }

            // Loads the .ini file settings
            if (!InitBeforeWindowCreation())
            {
                return false;
            }

            // The failure message uses the title that InitializeTitle read earlier in this method.
            if (!CreateGameWindow())
            {
                ErrHand.DisplayError("Unable to create window ", gameTitle);
                return false;
            }
            return true;
        }

        /// <summary>
        /// gameIsPausedFromIAP goes straight to the driver's tick. Movies are processed with a flag
        /// that is true while the driver reports it is not running.
        /// </summary>
        public void RunDriver(bool gameIsPausedFromIAP = false)
        {
            Globals.SOUND.Update();
            // Epilepsy change: Stop updating movies using the timer below so all movies can be properly paused and controlled in code
            Globals.ACTIVEMOVIES.Process(!Systems.Lever.Controller.ForDriver.IsRunning());
            Systems.Lever.Controller.ForDriver.OnTick(gameIsPausedFromIAP);
        }

        private void InitializeTitle()
        {
            // The WindowInit exists before the Lua state is built and is read only after the state
            // is closed; its title becomes gameTitle, and Destroy is called once the title is
            // copied.
            Lua.WindowInit windowInit = new Lua.WindowInit("Ndtl");
            string errorLogPath = string.Empty;
            // errorLogPath is passed by reference. When no state comes back it becomes the message
            // passed to Fatal, and a state that was created is closed at once.
            KeraLua.LuaState luaState = Lua.State.CreateAndInit("Ndtl", ref errorLogPath, string.Empty);
            if (luaState != null)
            {
                KeraLua.Lua.LuaClose(luaState);
            }
            else
            {
                ErrHand.Fatal("NDTL", errorLogPath);
            }
            gameTitle = windowInit.title;
            ExternalInterface.VisualDebug(gameTitle);
            windowInit.Destroy();
        }


        private bool InitGameWindow()
        {
            return true;
        }

        private bool CreateGameWindow()
        {
            uiFrameRight = ExternalInterface.GetUiFrameRight();

            // Calculates if game should be rendered at 4:3 
            float width = ExternalInterface.GetScreenRect().right - ExternalInterface.GetScreenRect().left;
            float height = ExternalInterface.GetScreenRect().bottom - ExternalInterface.GetScreenRect().top;
            // Width over height is rounded to two places and anything below 1.4 counts as 4:3. For
            // example, 1024x768 gives 1.33 and is 4:3, while 1920x1080 gives 1.78 and sets the
            // orthographic cameras to size 4. A zero height gives infinity and counts as wide.
            double aspectRatio = Math.Round((width / height), 2);
            fourByThree = (aspectRatio < 1.4) ? true : false;
            if (!fourByThree)
            {
                ExternalInterface.SetOrthoCamerasSize(4.0f);
            }
            
            // Establish our device platform
            devicePlatform = Game.DevicePlatform.Google.ToString();

            return true;
        }

        /// <summary>
        /// Loads the INI text from the host and hands it to LoadINISettings, returning true
        /// whatever the text holds.
        /// </summary>
        private bool InitBeforeWindowCreation()
        {
            string fileData = ExternalInterface.LoadINIFile();
            LoadINISettings(fileData);
            return true;
        }
         
        /// <summary>
        /// Each private handler forwards one host mouse event to the driver. _MouseMove is the only
        /// one that passes data, the position.
        /// </summary>
        private void _LeftMouseDoubleClick()
        {
            Systems.Lever.Controller.ForDriver.OnLeftMouseDoubleDown();
        }

        private void _LeftMouseDown()
        {
            Systems.Lever.Controller.ForDriver.OnLeftMouseDown();
        }

        private void _LeftMouseUp()
        {
            Systems.Lever.Controller.ForDriver.OnLeftMouseUp();
        }

        private void _MouseMove(NancyVector pos)
        {
            Systems.Lever.Controller.ForDriver.OnMouseMove(pos);
        }

        private void _RightMouseDoubleClick()
        {
            Systems.Lever.Controller.ForDriver.OnRightMouseDoubleDown();
        }

        private void _RightMouseDown()
        {
            Systems.Lever.Controller.ForDriver.OnRightMouseDown();
        }

        private void _RightMouseUp()
        {
            Systems.Lever.Controller.ForDriver.OnRightMouseUp();
        }

        private void LoadINISettings(string fileData)
        {
        }
    } // class Game
}
