/*
 * Stand-in for SteamVR's level loader (SteamVR_LoadLevel): Begin fades out, switches the active
 * scene (raising SceneManager.sceneLoaded), fades back in, with `loading` true meanwhile.
 */
using System.Collections;
using UnityEngine;

public class SteamVR_LoadLevel : MonoBehaviour
{
    private string _levelName;
    private float _fadeOutTime;

    public static bool loading { get; private set; }

    public static void Begin(string levelName, bool showGrid = false, float fadeOutTime = 0.5f, float r = 0f, float g = 0f, float b = 0f, float a = 1f)
    {
        var go = new GameObject("loader");
        DontDestroyOnLoad(go);
        SteamVR_LoadLevel loader = go.AddComponent<SteamVR_LoadLevel>();
        loader._levelName = levelName;
        loader._fadeOutTime = fadeOutTime;
        loading = true;
        loader.StartCoroutine(loader.LoadLevel());
    }

    private IEnumerator LoadLevel()
    {
        yield return new WaitForSeconds(_fadeOutTime);
        Engine.LoadScene(_levelName);
        yield return new WaitForSeconds(0.5f);
        loading = false;
        Destroy(gameObject);
    }
}
