/*
 * Declares the calls every AR must support: loading from Lua, pushing itself, dying, a persist id
 * and manual destruction.
 */
using System;
using KeraLua;

namespace LORMETRO {
  public partial class Lever {
    public partial class CAR {
      public interface BaseI {
        void LoadFromLua();
        void PushSelf();
        void OnDie();
        IntPtr GetUniqueIDUsedForThePersistStuff();
        void ManualDestructor();
      }
    }
  }
}
