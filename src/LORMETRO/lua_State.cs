/*
 * Declares an empty public class lua_State with no members.
 */
namespace LORMETRO
{
    public class lua_State
    {
     }
}
