/*
 * Maps a swipe angle in degrees to a direction, each direction owning a band of swipeVariance
 * either side of 0 (or 360), 270, 180 or 90.
 */
using KeraLua;
using UnityEngine;

namespace LORMETRO {
public partial class Lever {
public partial class CAR {

public partial class Summary : Base {

   public enum SwipeDirection { None, Up, Down, Left, Right }

   /// <summary>
   /// Overlapping bands resolve in test order, Left first; an angle outside every band gives None.
   /// </summary>
   private SwipeDirection GetSwipeDirection(float angle) {
      if (angle >= 360 - swipeVariance || angle <= swipeVariance) {
         return SwipeDirection.Left;
      }
      if (angle >= 270 - swipeVariance && angle <= 270 + swipeVariance) {
         return SwipeDirection.Up;
      }
      if (angle >= 180 - swipeVariance && angle <= 180 + swipeVariance) {
         return SwipeDirection.Right;
      }
      if (angle >= 090 - swipeVariance && angle <= 090 + swipeVariance) {
         return SwipeDirection.Down;
      }
      return SwipeDirection.None;
   }
}//class Summary : Base

}//class CAR
}//class Lever
}//namespace LORMETRO
