// Stand-in for UnityEngine.SceneManagement: the active scene and its name. Loading a scene destroys every root object
// not kept by DontDestroyOnLoad; the game stand-in loads its menu and battle scenes through it.
using System.Linq;

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name { get; internal set; }
        public bool IsValid() { return name != null; }
    }

    public static class SceneManager
    {
        static Scene active = new Scene { name = "Init" };
        public static Scene GetActiveScene() { return active; }
        public static void LoadScene(string sceneName)
        {
            foreach (GameObject g in Engine.Roots().Where(g => !g.persistent)) g.DestroyNow();
            active = new Scene { name = sceneName };
        }
    }
}
