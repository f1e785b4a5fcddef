/*
 * Declares an empty RenderSettings class with only a constructor.
 */
namespace LORMETRO
{
    public class RenderSettings
    {
        public RenderSettings()
        {
        }
    }
}
