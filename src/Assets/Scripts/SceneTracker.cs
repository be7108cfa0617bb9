using UnityEngine.SceneManagement;

// Remembers the scene the player left so Back buttons can return to it
public static class SceneTracker
{
    private static string previousScene = "Title";

    public static void LoadScene(string sceneName)
    {
        previousScene = SceneManager.GetActiveScene().name;
        SceneManager.LoadScene(sceneName);
    }

    public static void LoadPreviousScene()
    {
        SceneManager.LoadScene(previousScene);
    }
}
