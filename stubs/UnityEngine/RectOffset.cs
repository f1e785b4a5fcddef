// Stand-in for Unity's RectOffset: margins or padding of a GUI style.
namespace UnityEngine
{
    public class RectOffset
    {
    }
}
