/*
 * Static copies of the Game and its subsystem references, so code can reach them without a Game
 * instance. Init copies each reference once, so later reassignment in Game is not seen here.
 */
namespace LORMETRO
{
    public static class Globals
    {
        public static CSound SOUND;
        public static RenderD3D9 DX;
        public static Game APP;
        public static RenderSettings RENDERSETTINGS;
        public static Viewport VIEWPORT;
        public static Cif CIF;
        public static LoadSave CLOADSAVE;
        public static ActiveMovies ACTIVEMOVIES;
        public static void Init( Game game )
        {
            APP = game;
            SOUND = game.SOUND;
            DX = game.DX;
            RENDERSETTINGS = game.RENDERSETTINGS;
            VIEWPORT = game.VIEWPORT;
            CIF = game.CIF;
            CLOADSAVE = game.CLOADSAVE;
            ACTIVEMOVIES = game.ACTIVEMOVIES;
        }
    }

}
