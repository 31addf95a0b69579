// Stand-in for the Unity engine (UnityEngine.SceneManagement): scenes and the sceneLoaded event,
// raised by the host through Motor.CarregarCena.
using System;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    public struct Scene
    {
        public Scene(string nome) { name = nome; }
        public string name { get; }
        public bool isLoaded => name != null;
    }

    public static class SceneManager
    {
        static Scene ativa;
        public static event Action<Scene, LoadSceneMode> sceneLoaded;
        public static Scene GetActiveScene() => ativa;
        internal static void Carregou(Scene cena, LoadSceneMode modo)
        {
            ativa = cena;
            sceneLoaded?.Invoke(cena, modo);
        }
    }
}
