/*
 * Declares an empty RenderD3D9 class with only a constructor.
 */
namespace LORMETRO
{
    public class RenderD3D9
    {
        public RenderD3D9()
        {
        }
    }
}
