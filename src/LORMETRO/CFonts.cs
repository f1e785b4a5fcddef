namespace LORMETRO
{
    public partial class Lever
    {
        /// <summary>
        /// Fonts_SC holds both FontsBoot:Init{...} and FontColorsInit:Create{...}. Colours go to
        /// ExternalInterface while the file runs; fonts are handed over once it has run.
        /// </summary>
        public class CFonts
        {
            public CForController ForController;
            public CFonts()
            {
                ForController = new CForController();
            }

            public class CForController
            {
                public void Load()
                {
                    // The controller's teardown has no fonts step, and FontsBoot appends to its
                    // static list, so the previous load's fonts are dropped here.
                    Lua.FontsBoot.files.Clear();
                    Lua.FontsBoot boot = new Lua.FontsBoot("Fonts_SC");
                    Lua.FontColorsInit colors = new Lua.FontColorsInit("Fonts_SC");
                    if (!Systems.Lever.Log.LoadAndCheck("Fonts", "Fonts_SC"))
                        return;
                    foreach (Lua.FontsBoot.FontBootData font in Lua.FontsBoot.files)
                        ExternalInterface.AddFont(font.number, font.name);
                }
            }
        }
    }
}
