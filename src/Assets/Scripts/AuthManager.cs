/*
 * Boots the signed-in session. A persistent singleton first asks the server for a minimum client
 * version, and it starts Firebase and subscribes to auth state changes only if that check passes
 * or the server can't be reached. The auth callback only sets flags. Update reads them on the next
 * frame to post the login, start a periodic heartbeat, and switch between the Title and Auth
 * scenes. The user field is the shared state: the heartbeat loop runs while it is set and is
 * stopped on logout.
 */
using System.Collections;
using Firebase.Auth;
using Firebase;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;

public class AuthManager : MonoBehaviour
{
    /// <summary>
    /// Set by the first instance to wake; any later copy destroys itself in Awake.
    /// </summary>
    public static AuthManager Instance;

    public FirebaseAuth auth;
    public FirebaseUser user;

    /// <summary>
    /// These flags hand work from AuthStateChanged to Update, which clears each flag before acting
    /// so each request runs once.
    /// </summary>
    bool loadTitleScene = false;
    bool loadAuthScene = false;
    bool shouldUpdateLogin = false;

    // THIS ALLOWS LOADING PROGRESSED SECTIONS OF THE GAME
    public bool bypassAutoLogin = false;

    // --- HEARTBEAT TRACKER ---
    private const string API_BASE_URL = "https://api.cardgame.example/api";
    /// <summary>
    /// Seconds between heartbeats; 300 means one post every five minutes while signed in.
    /// </summary>
    private float heartbeatInterval = 300f;
    /// <summary>
    /// Kept so that a new login or a logout can stop the running heartbeat before another one
    /// starts.
    /// </summary>
    private Coroutine heartbeatCoroutine;

    private void Awake()
    {
        if (Instance == null)
        {
            Instance = this;
            // The object survives scene loads, which Update relies on when it swaps between Title
            // and Auth.
            DontDestroyOnLoad(gameObject);

            // FIRE THE VERSION CHECK PIPELINE FIRST
            StartCoroutine(CheckVersionRoutine());
        }
        else
        {
            Destroy(gameObject);
        }
    }

    // --- VERSION CHECK PIPELINE ---
    private IEnumerator CheckVersionRoutine()
    {
        string url = $"{API_BASE_URL}/get-min-version";

        using (UnityWebRequest www = UnityWebRequest.Get(url))
        {
            yield return www.SendWebRequest();

            if (www.result == UnityWebRequest.Result.Success)
            {
                VersionResponse res = JsonUtility.FromJson<VersionResponse>(www.downloadHandler.text);

                // A reply without success or without a minVersion blocks nothing; control falls
                // through to InitializeFirebase.
                if (res != null && res.success && !string.IsNullOrEmpty(res.minVersion))
                {
                    // Compare versions
                    System.Version clientVersion = new System.Version(Application.version);
                    // System.Version compares part by part, so 1.10 counts as higher than 1.9.
                    // Both strings need two to four numeric parts, or the constructor throws.
                    System.Version requiredVersion = new System.Version(res.minVersion);

                    // If client version is strictly lower, halt everything and force update
                    if (clientVersion < requiredVersion)
                    {
                        Debug.LogWarning($"[VERSION CHECK FAILED] Client is v{clientVersion}. Server requires v{requiredVersion}. Halting login sequence.");
                        
                        // Call the UI Manager
                        AuthUI ui = FindFirstObjectByType<AuthUI>();
                        if (ui != null)
                        {
                            ui.ShowUpdatePrompt(clientVersion.ToString(), requiredVersion.ToString());
                        }
                        else
                        {
                            Debug.LogError("CRITICAL: AuthUI could not be found! Is the GameObject disabled?");
                        }
                        yield break; // Exit the coroutine entirely. DO NOT call InitializeFirebase()
                    }

                    Debug.Log($"[VERSION CHECK PASSED] Client is v{clientVersion}. Server requires v{requiredVersion}. Proceeding to boot.");
                }
            }
            else
            {
                // If they don't have internet, we don't punish them. Let them proceed so they get the "No Internet" popup later.
                Debug.LogWarning($"[VERSION CHECK OFFLINE] Failed to contact server: {www.error}. Proceeding to boot so standard offline errors can handle it.");
            }
        }

        // --- SUCCESS! PIPELINE COMPLETE ---
        InitializeFirebase();
    }

    private void InitializeFirebase()
    {
        FirebaseApp.CheckAndFixDependenciesAsync().ContinueWith(task =>
        {
            if (task.Result == DependencyStatus.Available)
            {
                auth = FirebaseAuth.DefaultInstance;

                auth.StateChanged += AuthStateChanged;
                // Called once by hand with null args, so a session that already exists before the
                // subscription is handled at once.
                AuthStateChanged(this, null);
            }
            else
            {
                Debug.LogError("Firebase could not initialize: " + task.Result);
            }
        }, System.Threading.Tasks.TaskScheduler.FromCurrentSynchronizationContext()); // Unity's API only runs on the main thread
    }

    private void AuthStateChanged(object sender, System.EventArgs eventArgs)
    {
        // Acts only when the user object changes; seeing the same non-null user again does
        // nothing.
        if (auth.CurrentUser != user)
        {
            // Given the outer check, this is true exactly when the new current user is non-null,
            // so a swap from one user to another also counts as a sign-in.
            bool signedIn = user != auth.CurrentUser && auth.CurrentUser != null;
            user = auth.CurrentUser;

            if (signedIn)
            {
                Debug.Log($"Player logged in! UID: {user.UserId}");

                shouldUpdateLogin = true;

                if (!bypassAutoLogin)
                {
                    loadTitleScene = true;
                }
            }
            else
            {
                Debug.Log("Player logged out.");

                // Stopping here ends the heartbeat with the session. Otherwise the loop's own user
                // check would end it only after its current wait.
                if(heartbeatCoroutine != null)
                {
                    StopCoroutine(heartbeatCoroutine);
                    heartbeatCoroutine = null;
                }

                loadAuthScene = true;
            }
        }
        else if (user == null)
        {
            // The initial "default" check missed a saved session because the screen wasn't awake yet!
            // Summon the AuthUI and tell it to execute its manual Google Play check.
            AuthUI ui = FindFirstObjectByType<AuthUI>();
            if (ui != null) ui.TriggerManualLogin();
        }
    }

    private void Update()
    {
        if (shouldUpdateLogin)
        {
            shouldUpdateLogin = false;
            // The user is passed in now, so the login post is for this user even if the field
            // changes before the token arrives.
            StartCoroutine(UpdateLastLoginRoutine(user));

            // The heartbeat is restarted rather than stacked, so a second sign-in replaces the
            // earlier loop.
            if(heartbeatCoroutine != null) StopCoroutine(heartbeatCoroutine);
            heartbeatCoroutine = StartCoroutine(HeartbeatRoutine());
        }

        if (loadTitleScene)
        {
            loadTitleScene = false;
            // The active scene's name is checked so a scene that is already open isn't reloaded.
            if (SceneManager.GetActiveScene().name != "Title")
            {
                SceneManager.LoadScene("Title");
            }
        }

        if (loadAuthScene)
        {
            loadAuthScene = false;
            if (SceneManager.GetActiveScene().name != "Auth")
            {
                SceneManager.LoadScene("Auth");
            }
        }
    }

    private IEnumerator UpdateLastLoginRoutine(FirebaseUser currentUser)
    {
        // Passing false lets Firebase return a cached token instead of forcing a refresh. The
        // WaitUntil below polls once per frame until the task ends.
        System.Threading.Tasks.Task<string> task = currentUser.TokenAsync(false);

        yield return new WaitUntil(() => task.IsCompleted);

        if (task.IsFaulted || task.IsCanceled)
        {
            Debug.LogError($"Error getting Firebase token: {task.Exception}");
            yield break;
        }

        string token = task.Result;

        string url = $"{API_BASE_URL}/logged-in";

        // An empty form still makes this a POST; only the bearer header identifies the user.
        using (UnityWebRequest www = UnityWebRequest.Post(url, new WWWForm()))
        {
            www.SetRequestHeader("Authorization", "Bearer " + token);

            yield return www.SendWebRequest();

            // A failure is only logged; the login post is not retried.
            if (www.result != UnityWebRequest.Result.Success)
            {
                Debug.LogWarning($"Failed to update last_login on server: {www.error}");
            }
        }
    }

    private IEnumerator HeartbeatRoutine()
    {
        // The loop waits first, so the first heartbeat goes out heartbeatInterval seconds after
        // login, not at once.
        while (user != null)
        {
            yield return new WaitForSeconds(heartbeatInterval);

            // Checked again after the wait because a logout may have cleared user during it.
            if (user == null) break;

            System.Threading.Tasks.Task<string> task = user.TokenAsync(false);
            yield return new WaitUntil(() => task.IsCompleted);

            if (task.IsFaulted || task.IsCanceled)
            {
                Debug.LogWarning($"Heartbeat token error: {task.Exception}");
                // A token failure skips only this beat; the loop waits and tries again.
                continue;
            }

            string token = task.Result;
            string url = $"{API_BASE_URL}/heartbeat";
            using (UnityWebRequest www = UnityWebRequest.Post(url, new WWWForm()))
            {
                www.SetRequestHeader("Authorization", "Bearer " + token);
                yield return www.SendWebRequest();

                if (www.result != UnityWebRequest.Result.Success)
                {
                    Debug.LogWarning($"Failed to send heartbeat: {www.error}");
                }
            }
        }
    }

    public void Logout()
    {
        // Signing out raises StateChanged, whose handler stops the heartbeat and queues the Auth
        // scene.
        auth.SignOut();
    }

    // --- JSON PARSING CLASS ---
    [System.Serializable]
    private class VersionResponse
    {
        /// <summary>
        /// JsonUtility fills these fields by matching JSON keys. A missing key leaves false or
        /// null, which the version check treats as no requirement.
        /// </summary>
        public bool success;
        public string minVersion;
    }
}
