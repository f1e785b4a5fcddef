
/*
 * Groups one instance, one manager and one stream, each created eagerly when the scene object is
 * made.
 */
namespace LORMETRO {
  public partial class Lever {
    public partial class CScene {
      public CInstance Instance;
      public CManager Manager;
      public CStream Stream;

      public CScene() {
        Instance = new CInstance();
        Manager = new CManager();
        Stream = new CStream();
      }
    }
  }
}
