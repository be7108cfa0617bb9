/*
 * Drives a sign-in and sign-up screen built on Firebase Auth, moving the player from an email
 * entry step to either a password login or a registration path that may require an invite code,
 * then a verified email and a display name saved through a web API. Firebase callbacks and async
 * requests never switch panels or write the status label directly; they set fields such as
 * pendingState, pendingMessage and startNameGeneration, which Update applies on the next frame.
 * SwitchState is the single place that shows one panel, clears password and code fields and
 * focuses the right input. Registration runs in order: email check, optional invite code, account
 * creation, verification email, generated name proposal, then availability check and profile save
 * before loading the title scene.
 */
using UnityEngine;
using TMPro;
using UnityEngine.UI;
using Firebase;
using Firebase.Auth;
using System.Threading.Tasks;
using System.Text.RegularExpressions;
using UnityEngine.Networking;
using System;
using UnityEngine.InputSystem;

public class AuthUI : MonoBehaviour
{
    [Header("Panels")]
    public GameObject emailPanel;
    public GameObject loginPanel;
    public GameObject choosePasswordPanel;
    public GameObject chooseDisplayNamePanel;

    [Header("Update Prompt")]
    public GameObject updatePromptPanel;
    public TextMeshProUGUI updatePromptTitleText;
    public TextMeshProUGUI updatePromptText;
    public Button updatePromptYesButton;
    public Button updatePromptExitButton;

    [Header("Inputs")]
    public TMP_InputField emailInput;
    public TMP_InputField loginPasswordInput; 
    public TMP_InputField registerPasswordInput;
    public TMP_InputField confirmPasswordInput;
    public TMP_InputField displayNameInput;

    [Header("UI Text")]
    public TextMeshProUGUI welcomeBackText; 
    public TextMeshProUGUI welcomeText; 
    public TextMeshProUGUI emailSentText;
    public TextMeshProUGUI statusText;
    
    /// <summary>
    /// When true, an email with no existing account must pass the invite code step before reaching
    /// password creation, and the validated code is sent along when the profile is saved.
    /// </summary>
    [Header("Invite System")]
    public bool inviteOnlyMode = true; 
    public GameObject inviteCodePanel;       
    public TMP_InputField inviteCodeInput; 
    public TextMeshProUGUI inviteWelcomeText;

    /// <summary>
    /// SetStatus sets these from any thread, and Update copies pendingMessage into statusText on
    /// the next frame.
    /// </summary>
    private bool updateText = false;
    private string pendingMessage = "";
    private string currentEmail = "";
    private string validatedInviteCode = "";

    private const string API_BASE_URL = "https://api.game-backend.example/api";

    /// <summary>
    /// Loading hides every panel; None means no switch is queued, and Update never applies either
    /// of these values as a pending state.
    /// </summary>
    private enum UIState { Loading, None, Email, Login, InviteCode, ChoosePassword, ChooseDisplayName }
    private UIState pendingState = UIState.None;

    /// <summary>
    /// True while a request is in flight; Update checks it to ignore Enter and Tab so a request is
    /// not sent twice from the keyboard.
    /// </summary>
    private bool isProcessing = false;
    /// <summary>
    /// Set by the verification email callback so the name generation, which awaits web requests and
    /// writes an input field, starts from Update instead.
    /// </summary>
    private bool startNameGeneration = false;
    private bool emailSent = false;
    
    private void Start()
    {
        // When auth is ready but no user is signed in, the email step is queued at once; in every
        // other case all panels stay hidden behind the connecting message.
        if (AuthManager.Instance != null && AuthManager.Instance.auth != null && AuthManager.Instance.user == null)
        {
            TriggerManualLogin();
            return;
        }

        SwitchState(UIState.Loading);
        SetStatus("Connecting to EllaVio server ...");
    }

    public void TriggerManualLogin()
    {
        pendingState = UIState.Email;
        SetStatus("");
    }

    public void ShowUpdatePrompt(string currentClientVer, string requiredServerVer)
    {
        if (updatePromptPanel != null)
        {
            updatePromptPanel.SetActive(true);
        }
        else
        {
            UnityEngine.Debug.LogError("CRITICAL: The Update Prompt Panel slot in the Inspector is empty!");
        }

        if (updatePromptTitleText != null)
        {
            updatePromptTitleText.text = "Update Required";
        }

        if (updatePromptText != null)
        {
            updatePromptText.text = $"Your game client (v{currentClientVer}) is out of date.\nThe server requires at least v{requiredServerVer} to connect.";
        }

        if (updatePromptYesButton != null)
        {
            // Clearing first keeps repeated calls from stacking extra handlers on the same button.
            updatePromptYesButton.onClick.RemoveAllListeners();
            
            updatePromptYesButton.onClick.AddListener(() => {
                UnityEngine.Debug.Log("Opening download page and exiting game...");
                UnityEngine.Application.OpenURL("https://downloads.game-backend.example");
                UnityEngine.Application.Quit();
            });
        }

        if (updatePromptExitButton != null)
        {
            updatePromptExitButton.onClick.RemoveAllListeners();
            updatePromptExitButton.onClick.AddListener(() => {
                UnityEngine.Debug.Log("Exiting Game due to out-of-date client...");
                UnityEngine.Application.Quit();
            });
        }
    }

    private void Update()
    {
        if (updateText)
        {
            statusText.text = pendingMessage;
            updateText = false;
        }

        // Welcome labels are filled just before the switch because currentEmail is only set by
        // OnClick_Continue, which may run its callback off the main thread.
        if (pendingState != UIState.None && pendingState != UIState.Loading)
        {
            if (pendingState == UIState.Login && welcomeBackText != null) 
            {
                welcomeBackText.text = "Welcome back, " + currentEmail;
            }
            if (pendingState == UIState.ChoosePassword && welcomeText != null)
            {
                welcomeText.text = "Welcome, " + currentEmail;
            }
            if (pendingState == UIState.InviteCode && inviteWelcomeText != null)
            {
                inviteWelcomeText.text = "Welcome, " + currentEmail;
            }
            if (pendingState == UIState.ChooseDisplayName && emailSentText != null)
            {
                // emailSent was recorded by the verification callback in OnClick_CreateAccount, so
                // this label reports whether that send succeeded.
                emailSentText.text = (emailSent ? "We've sent an email to: " : "We couldn't send an email to: ") + currentEmail;
            }
            
            SwitchState(pendingState);
            pendingState = UIState.None;
        }

        if (startNameGeneration)
        {
            startNameGeneration = false;
            GenerateAndProposeDisplayName(currentEmail);
        }

        if (!isProcessing)
        {
            HandleKeyboardInput();
        }
    }

    private void HandleKeyboardInput()
    {
        if (Keyboard.current == null) { return; }
        // Keys do nothing while the update prompt is open, so Enter cannot submit a panel behind
        // it.
        if (updatePromptPanel != null && updatePromptPanel.activeInHierarchy) { return; }

        if (choosePasswordPanel.activeInHierarchy)
        {
            // Tab only moves focus from the first password field to the confirm field; other
            // fields keep default behaviour.
            if (Keyboard.current.tabKey.wasPressedThisFrame && registerPasswordInput.isFocused)
            {
                confirmPasswordInput.ActivateInputField();
            }
        }

        bool isEnterPressed = Keyboard.current.enterKey.wasPressedThisFrame || Keyboard.current.numpadEnterKey.wasPressedThisFrame;

        // Enter submits whichever panel is active, checked in this order; only one panel is
        // normally active because SwitchState shows exactly one.
        if (isEnterPressed)
        {
            if (emailPanel.activeInHierarchy) 
            {
                OnClick_Continue();
            }
            else if (loginPanel.activeInHierarchy) 
            {
                OnClick_Login();
            }
            else if (inviteCodePanel != null && inviteCodePanel.activeInHierarchy)
            {
                OnClick_SubmitInviteCode();
            }
            else if (chooseDisplayNamePanel.activeInHierarchy) 
            {
                OnClick_ConfirmDisplayName();
            }
            else if (choosePasswordPanel.activeInHierarchy) 
            {
                string pw1 = registerPasswordInput.text;
                string pw2 = confirmPasswordInput.text;
                // Mirrors the checks in OnClick_CreateAccount (non-empty, at least 6 characters,
                // both fields equal), so Enter on an incomplete form does nothing instead of
                // showing an error.
                if (!string.IsNullOrEmpty(pw1) && pw1.Length >= 6 && pw1 == pw2)
                {
                    OnClick_CreateAccount();
                }
            }
        }
    }

    private void SetStatus(string msg)
    {
        UnityEngine.Debug.Log(msg);
        pendingMessage = msg;
        updateText = true;
    }

    private void SwitchState(UIState newState)
    {
        emailPanel.SetActive(newState == UIState.Email);
        loginPanel.SetActive(newState == UIState.Login);
        
        if (inviteCodePanel != null) inviteCodePanel.SetActive(newState == UIState.InviteCode);
        
        choosePasswordPanel.SetActive(newState == UIState.ChoosePassword);
        chooseDisplayNamePanel.SetActive(newState == UIState.ChooseDisplayName);

        // A message still waiting in pendingMessage is left for Update to show; otherwise the old
        // status is wiped when the panel changes.
        if (!updateText)
        {
            statusText.text = "";
        }

        // Password and invite code fields are emptied on every switch, including Back, so earlier
        // entries never carry over to another step.
        loginPasswordInput.text = "";
        if (inviteCodeInput != null) inviteCodeInput.text = "";
        
        registerPasswordInput.text = "";
        confirmPasswordInput.text = "";

        if (newState == UIState.Email) emailInput.ActivateInputField();
        if (newState == UIState.Login) loginPasswordInput.ActivateInputField(); 
        if (newState == UIState.InviteCode && inviteCodeInput != null) inviteCodeInput.ActivateInputField(); 
        if (newState == UIState.ChoosePassword) registerPasswordInput.ActivateInputField();
        if (newState == UIState.ChooseDisplayName) displayNameInput.ActivateInputField();
    }

    public void ToggleLoginPasswordShow(bool isShow)
    {
        loginPasswordInput.contentType = isShow ? TMP_InputField.ContentType.Standard 
                                                : TMP_InputField.ContentType.Password;
        loginPasswordInput.ForceLabelUpdate();
    }

    public void ToggleRegisterPasswordShow(bool isShow)
    {
        // Both registration fields share one content type so the confirm field is shown or masked
        // together with the password.
        TMP_InputField.ContentType type = isShow ? TMP_InputField.ContentType.Standard 
                                                 : TMP_InputField.ContentType.Password;
        
        registerPasswordInput.contentType = type;
        confirmPasswordInput.contentType = type;

        registerPasswordInput.ForceLabelUpdate();
        confirmPasswordInput.ForceLabelUpdate();
    }

    public void OnClick_Back()
    {
        pendingState = UIState.Email;
    }

    public void OnClick_Continue()
    {
        currentEmail = emailInput.text.Trim();

        if (string.IsNullOrEmpty(currentEmail))
        {
            SetStatus("Please enter an email address.");
            return;
        }

        string pattern = @"^[^@\s]+@[^@\s]+\.[^@\s]+$";
        if (!Regex.IsMatch(currentEmail, pattern))
        {
            SetStatus("Please enter a valid email address.");
            return;
        }

        SetStatus("Checking email...");
        isProcessing = true;

        // A non-empty provider list means an account already exists and goes to login; an empty or
        // null result starts registration.
        AuthManager.Instance.auth.FetchProvidersForEmailAsync(currentEmail).ContinueWith(task => 
        {
            // Cleared before the fault check so the keyboard works again whether the lookup
            // succeeded or failed.
            isProcessing = false;

            if (task.IsFaulted)
            {
                HandleFirebaseError(task.Exception);
                return;
            }

            if (task.Result != null && task.Result.GetEnumerator().MoveNext())
            {
                SetStatus(""); 
                pendingState = UIState.Login;
            }
            else
            {
                SetStatus(""); 
                if (inviteOnlyMode)
                {
                    pendingState = UIState.InviteCode;
                }
                else
                {
                    pendingState = UIState.ChoosePassword;
                }
            }
        });
    }

    public async void OnClick_SubmitInviteCode()
    {
        string code = inviteCodeInput.text.Trim();
        if (string.IsNullOrEmpty(code))
        {
            SetStatus("Please enter an invite code.");
            return;
        }

        SetStatus("Checking code...");
        isProcessing = true;

        // The code is URL-escaped so spaces or symbols in user input cannot break the query
        // string.
        string url = $"{API_BASE_URL}/check-invite?code={UnityWebRequest.EscapeURL(code)}";
        using (UnityWebRequest www = UnityWebRequest.Get(url))
        {
            var op = www.SendWebRequest();
            while (!op.isDone) await Task.Yield();

            isProcessing = false;

            if (www.result == UnityWebRequest.Result.Success)
            {
                var response = JsonUtility.FromJson<CheckInviteResponse>(www.downloadHandler.text);
                // JsonUtility leaves missing fields at their defaults, so a body without a valid
                // field reads as false and shows the invalid message.
                if (response != null && response.valid)
                {
                    // Kept for API_SaveUserToDatabase, which sends it with the new profile when
                    // invite mode is on.
                    validatedInviteCode = code;
                    SetStatus("");
                    pendingState = UIState.ChoosePassword;
                }
                else
                {
                    SetStatus("This code is invalid or already used.");
                }
            }
            else
            {
                SetStatus("Error connecting to server. Please try again.");
            }
        }
    }

    public void OnClick_Login()
    {
        string password = loginPasswordInput.text;

        if (string.IsNullOrEmpty(password))
        {
            SetStatus("Please enter your password!");
            return;
        }

        SetStatus("Logging in...");
        isProcessing = true;

        // Only failures are handled here; a successful sign-in changes nothing in this class.
        AuthManager.Instance.auth.SignInWithEmailAndPasswordAsync(currentEmail, password).ContinueWith(task => 
        {
            isProcessing = false;

            if (task.IsFaulted)
            {
                HandleFirebaseError(task.Exception);
                return;
            }
        });
    }

    public void OnClick_CreateAccount()
    {
        string password = registerPasswordInput.text;
        string confirmPassword = confirmPasswordInput.text;

        // Checks run in this order, so a 5-character pair such as "abc12" twice passes the first
        // two and fails the length check.
        if (string.IsNullOrEmpty(password))
        {
            SetStatus("Please enter a password!");
            return;
        }

        if (password != confirmPassword)
        {
            SetStatus("Passwords do not match!");
            return;
        }

        if (password.Length < 6)
        {
            SetStatus("Password must be at least 6 characters.");
            return;
        }

        SetStatus("Creating account...");
        isProcessing = true;

        // Set before the account is created and cleared again if creation fails or after the
        // profile is saved in OnClick_ConfirmDisplayName.
        AuthManager.Instance.bypassAutoLogin = true;

        AuthManager.Instance.auth.CreateUserWithEmailAndPasswordAsync(currentEmail, password).ContinueWith(task =>
        {
            // isProcessing stays true on success and through name generation, which clears it once
            // a name is proposed or a request fails.
            if (task.IsFaulted)
            {
                isProcessing = false;
                AuthManager.Instance.bypassAutoLogin = false;
                HandleFirebaseError(task.Exception);
                return;
            }

            task.Result.User.SendEmailVerificationAsync().ContinueWith(sendTask =>
            {
                // A faulted or cancelled send is not an error here; it only changes the wording
                // shown on the display name panel.
                emailSent = !sendTask.IsFaulted && !sendTask.IsCanceled;
                startNameGeneration = true;
            });
        });
    }

    private async void GenerateAndProposeDisplayName(string email)
    {
        string baseName = email.Split('@')[0];
        baseName = Regex.Replace(baseName, "[^a-zA-Z0-9]", "");
        
        if (baseName.Length < 3) baseName += "123";
        string rootName = baseName;

        SetStatus("Generating Display Name...");

        // A null result means the request failed rather than the name being taken, so generation
        // stops with an error instead of looping.
        bool? isAvailable = await API_IsDisplayNameAvailable(baseName);

        if (isAvailable == null)
        {
            SetStatus("Error connecting to server. Please try again.");
            isProcessing = false;
            return;
        }

        while (isAvailable == false)
        {
            // Random.Range with integers excludes the upper bound, so suffixes run from 100 to
            // 998, always appended to the stripped root such as "joe" becoming "joe537".
            baseName = rootName + UnityEngine.Random.Range(100, 999).ToString();
            
            isAvailable = await API_IsDisplayNameAvailable(baseName);
            
            if (isAvailable == null)
            {
                SetStatus("Error connecting to server. Please try again.");
                isProcessing = false;
                return;
            }
        }

        // The proposed name is only pre-filled; the player may edit it before confirming, and the
        // confirm step checks availability again.
        displayNameInput.text = baseName;
        SetStatus(""); 
        isProcessing = false; 
        
        pendingState = UIState.ChooseDisplayName; 
    }

    public async void OnClick_ConfirmDisplayName()
    {
        string chosenName = displayNameInput.text.Trim();

        if (string.IsNullOrEmpty(chosenName))
        {
            SetStatus("Please enter a display name.");
            return;
        }

        // A trimmed name such as "  ab " becomes "ab" and is rejected here before any request is
        // made.
        if (chosenName.Length < 3)
        {
            SetStatus("Display name must be at least 3 characters.");
            return;
        }

        SetStatus("Checking availability...");
        isProcessing = true;

        bool? isAvailable = await API_IsDisplayNameAvailable(chosenName);

        if (isAvailable == null)
        {
            SetStatus("Error connecting to server. Please try again.");
            isProcessing = false;
            return;
        }

        if (isAvailable == false)
        {
            SetStatus("That name is already taken! Try another.");
            isProcessing = false;
            return;
        }

        SetStatus("Saving profile...");
        // Relies on the user created during registration being signed in, since its id keys the
        // saved profile.
        string firebaseUid = AuthManager.Instance.user.UserId;
        
        bool saveSuccess = await API_SaveUserToDatabase(firebaseUid, chosenName);
        
        isProcessing = false;
        
        if (saveSuccess)
        {
            SetStatus("Success!");
            // Cleared only after the profile is saved, matching where OnClick_CreateAccount set
            // it.
            AuthManager.Instance.bypassAutoLogin = false;
            SceneTracker.LoadScene("Title"); 
        }
        else
        {
            SetStatus("Error saving profile to database. Please try again.");
        }
    }

    /// <summary>
    /// Returns true or false from the server's available field, or null when the request itself
    /// fails, letting callers tell a taken name from a network error.
    /// </summary>
    private async Task<bool?> API_IsDisplayNameAvailable(string name)
    {
        string url = $"{API_BASE_URL}/check-name?name={UnityWebRequest.EscapeURL(name)}";
        // Passing false asks for the current ID token without forcing a refresh; it is sent as a
        // bearer token so the server can identify the caller.
        string token = await AuthManager.Instance.user.TokenAsync(false);

        using (UnityWebRequest www = UnityWebRequest.Get(url))
        {
            www.SetRequestHeader("Authorization", "Bearer " + token);
            var op = www.SendWebRequest();
            while (!op.isDone) await Task.Yield();

            if (www.result == UnityWebRequest.Result.Success)
            {
                CheckNameResponse data = JsonUtility.FromJson<CheckNameResponse>(www.downloadHandler.text);
                return data.available;
            }
            else
            {
                UnityEngine.Debug.LogError($"API Error: {www.error}");
                return null;
            }
        }
    }
    
    private async Task<bool> API_SaveUserToDatabase(string uid, string displayName)
    {
        string url = $"{API_BASE_URL}/save-user";
        
        SaveUserRequest payload = new SaveUserRequest
        {
            firebaseUid = uid,
            displayName = displayName,
            inviteCode = inviteOnlyMode ? validatedInviteCode : "" 
        };
        
        string jsonPayload = JsonUtility.ToJson(payload);
        string token = await AuthManager.Instance.user.TokenAsync(false);

        using (UnityWebRequest www = new UnityWebRequest(url, "POST"))
        {
            // The JSON is sent as raw UTF-8 bytes with a buffer handler attached, so the response
            // body can be read on both success and failure.
            byte[] bodyRaw = System.Text.Encoding.UTF8.GetBytes(jsonPayload);
            www.uploadHandler = new UploadHandlerRaw(bodyRaw);
            www.downloadHandler = new DownloadHandlerBuffer();

            www.SetRequestHeader("Content-Type", "application/json");
            www.SetRequestHeader("Authorization", "Bearer " + token);

            var op = www.SendWebRequest();
            while (!op.isDone) await Task.Yield();

            if (www.result == UnityWebRequest.Result.Success)
            {
                SaveUserResponse data = JsonUtility.FromJson<SaveUserResponse>(www.downloadHandler.text);
                // A successful HTTP reply still returns false if the body's success field is false
                // or missing.
                return data.success;
            }
            else
            {
                UnityEngine.Debug.LogError($"Database Save Error: {www.error} - {www.downloadHandler.text}");
                return false;
            }
        }
    }

    private void HandleFirebaseError(AggregateException exception)
    {
        // Flatten unwraps nested aggregate exceptions from chained tasks, and only the first inner
        // exception is inspected.
        FirebaseException firebaseEx = exception.Flatten().InnerExceptions[0] as FirebaseException;
        if (firebaseEx != null)
        {
            AuthError code = (AuthError)firebaseEx.ErrorCode;
            string errorMessage = "An error occurred.";

            switch (code)
            {
                case AuthError.InvalidEmail: errorMessage = "That email address is invalid."; break;
                case AuthError.WrongPassword: errorMessage = "Incorrect password."; break;
                case AuthError.UserNotFound: errorMessage = "Account not found."; break;
                case AuthError.WeakPassword: errorMessage = "Password is too weak (minimum 6 characters)."; break;
                case AuthError.EmailAlreadyInUse: errorMessage = "That email is already in use."; break;
                case AuthError.NetworkRequestFailed: errorMessage = "Network error. Please check your connection."; break;
                // Unlisted Firebase codes show the enum name, such as "Error: TooManyRequests",
                // instead of a friendly sentence.
                default: errorMessage = $"Error: {code}"; break;
            }
            SetStatus(errorMessage);
        }
        else
        {
            SetStatus("An unknown error occurred.");
        }
    }

    public void OnClick_ExitGame()
    {
        UnityEngine.Debug.Log("Exiting Game...");
        UnityEngine.Application.Quit();
    }

    /// <summary>
    /// JsonUtility requires the Serializable attribute and maps JSON keys to these public field
    /// names, so renaming a field changes the expected request or response shape.
    /// </summary>
    [System.Serializable] private class CheckNameResponse { public bool available; }
    [System.Serializable] private class SaveUserRequest { public string firebaseUid; public string displayName; public string inviteCode; }
    [System.Serializable] private class SaveUserResponse { public bool success; public string error; }
    [System.Serializable] private class CheckInviteResponse { public bool valid; public string error; } 
}
