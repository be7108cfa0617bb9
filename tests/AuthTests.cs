/*
 * Drives the sign-in scene end to end through TestHost commands. Each test boots the Auth scene
 * and may first create accounts and server profiles. It then types into and clicks the panels
 * under Canvas/AuthUI. It asserts on the status text, on which panel is active, on the active
 * scene and on what the game server recorded. ToPasswordPanel and ToNamePanel walk the
 * registration panels in order, and each step needs the one before it to have been accepted. Get
 * queries the server as the user AuthManager holds, so it only works once a sign-in or
 * registration has finished.
 */
using System.Collections.Generic;
using Firebase.Auth;
using GameServerStub;
using TMPro;
using UnityEngine;
using Xunit;

public class AuthTests
{
    /// <summary>
    /// Every panel path is built from this root and ends in a slash, so a child name can follow
    /// directly, as in Email + "EmailInput". Open trims that slash to find the panel object itself.
    /// </summary>
    const string UI = "Canvas/AuthUI/";
    const string Email = UI + "EmailPanel/", Login = UI + "LoginPanel/", Invite = UI + "InviteCodePanel/";
    const string Pass = UI + "ChoosePasswordPanel/", Name = UI + "DisplayNamePanel/";

    // Boots Auth ("offline": again with no server); accounts made before sign-in starts
    static void Boot(string minVersion = null)
    {
        Engine.output = null;
        // "offline" boots like the default, with no minimum version, and the code below only then
        // takes the server away.
        Host.Boot(new HostOptions { minVersion = minVersion == "offline" ? null : minVersion });
        // Every case except "offline" is finished here and keeps the scene exactly as Host.Boot
        // made it.
        if (minVersion != "offline") return;
        // Engine and auth are reset and the server is cleared before the scene is loaded again, so
        // the Auth scene starts over with no server present. The single frame lets the reloaded
        // scene run before the test continues.
        Engine.Reset();
        FirebaseAuth.Reset();
        GameServer.Current = null;
        Engine.Run(() => Engine.LoadSceneNow("Auth"));
        Engine.Frame();
    }

    // An account made through the stand-ins, optionally with a server profile (name, invite code)
    static string Account(string email, string name = null, string code = "")
    {
        FirebaseAuth auth = FirebaseAuth.DefaultInstance;
        // Every account gets the password secret1, which the sign-in tests type. Result blocks
        // until the create task completes.
        FirebaseUser user = auth.CreateUserWithEmailAndPasswordAsync(email, "secret1").Result.User;
        // Signing out means each test starts with no current user, even though the account exists.
        auth.SignOut();
        // A server profile is saved only when a name is given. Without one the account exists only
        // in auth, and that is still enough for the email step to route to the login panel.
        if (name != null)
        {
            var headers = new Dictionary<string, string> { ["Authorization"] = "Bearer " + user.TokenAsync(false).Result };
            // The JSON is assembled by interpolation with doubled braces. The code defaults to an
            // empty string, so a profile can be saved without naming an invite code.
            string body = $"{{\"firebaseUid\":\"{user.UserId}\",\"displayName\":\"{name}\",\"inviteCode\":\"{code}\"}}";
            // The save must return 200, so a failed setup stops the test here instead of showing
            // up later as a wrong panel.
            Assert.Equal(200, GameServer.Current.Handle("POST", "https://api.game-backend.example/api/save-user", headers, body).code);
        }
        return user.UserId;
    }

    // The server's answer to a GET for the signed-in user
    static string Get(string endpoint)
    {
        // Uses the token of the user AuthManager holds, so a sign-in or registration must have
        // completed first.
        var headers = new Dictionary<string, string> { ["Authorization"] = "Bearer " + AuthManager.Instance.user.TokenAsync(false).Result };
        return GameServer.Current.Handle("GET", "https://api.game-backend.example/api/" + endpoint, headers, null).text;
    }

    /// <summary>
    /// Each click or key is followed by 0.2 seconds, so the panel switch or status message it
    /// triggers is on screen before the next assertion.
    /// </summary>
    static void Step(string command) => TestHost.Do(command, "wait 0.2");
    static string Status => TestHost.Screen(UI + "StatusText");
    /// <summary>
    /// Uses activeInHierarchy, so a panel under a hidden parent counts as closed.
    /// </summary>
    static bool Open(string panel) => Host.Find(panel.TrimEnd('/')).activeInHierarchy;
    static string Scene => UnityEngine.SceneManagement.SceneManager.GetActiveScene().name;
    static TMP_InputField Field(string path) => Host.Find(path).GetComponent<TMP_InputField>();

    /// <summary>
    /// The 0.5 second wait lets the email panel appear. An unknown email is then routed to the
    /// invite panel, where the code is submitted. With a refused code the walk stops on the invite
    /// panel, showing the refusal.
    /// </summary>
    static void ToPasswordPanel(string email, string code = "SPARK-ALPHA")
    {
        TestHost.Do("wait 0.5", $"type {Email}EmailInput {email}");
        Step($"click {Email}ContinueButton");
        TestHost.Do($"type {Invite}InviteCodeInput {code}");
        Step($"click {Invite}SubmitButton");
    }

    /// <summary>
    /// Continues with the matching password secret1. That creates the auth user and opens the
    /// display name panel.
    /// </summary>
    static void ToNamePanel(string email, string code = "SPARK-ALPHA")
    {
        ToPasswordPanel(email, code);
        TestHost.Do($"type {Pass}PasswordInput secret1", $"type {Pass}ConfirmInput secret1");
        Step($"click {Pass}CreateButton");
    }

    /// <summary>
    /// The client reports itself as v1.0.0. A higher minimum such as 1.0.1 or 2.0 shows the update
    /// prompt, while 1.0.0, 0.9.9 and no server at all let sign-in go ahead.
    /// </summary>
    [Theory]
    [InlineData("1.0.1", "YesButton")]
    [InlineData("2.0", "ExitButton")]
    [InlineData("1.0.0", null)]
    [InlineData("0.9.9", null)]
    [InlineData("offline", null)]
    public void VersionCheckStopsAnOldClientOnly(string minVersion, string button)
    {
        Boot(minVersion);
        TestHost.Do("wait 0.5");
        Assert.Equal(button != null, Open(UI + "UpdatePromptPanel"));
        Assert.Equal(button == null, Open(Email));
        // Auth is only set up once the version check passes, so a blocked client has no auth
        // instance.
        Assert.Equal(button == null, AuthManager.Instance.auth != null);
        if (button != null)
        {
            // System.Version prints the required version as given, so "2.0" appears in the message
            // as v2.0.
            Assert.Contains($"(v1.0.0) is out of date.\nThe server requires at least v{new System.Version(minVersion)}", TestHost.Screen());
            // Both the accept button and the exit button quit the host.
            TestHost.Do($"click {UI}UpdatePromptPanel/{button}");
            Assert.True(Host.Quit);
        }
        TestHost.NoExceptions();
    }

    /// <summary>
    /// The login panel refuses an empty password and then a wrong one before the correct one loads
    /// Title and records a login. There is no heartbeat right after sign-in but there is one after
    /// 301 seconds, so the first beat comes from a timer, not from the sign-in.
    /// </summary>
    [Fact]
    public void SignInRecordsLoginRunsHeartbeatAndLoadsTitle()
    {
        Boot();
        string uid = Account("finn@example.com");
        TestHost.Do("wait 0.5", $"type {Email}EmailInput finn@example.com");
        Step($"click {Email}ContinueButton");
        Assert.Contains("Welcome back, finn@example.com", TestHost.Screen(Login.TrimEnd('/')));
        Step($"click {Login}LoginButton");
        Assert.Contains("Please enter your password!", Status);
        TestHost.Do($"type {Login}PasswordInput secret2");
        Step($"click {Login}LoginButton");
        Assert.Contains("Incorrect password.", Status);
        TestHost.Do($"type {Login}PasswordInput secret1");
        Step($"click {Login}LoginButton");
        Assert.Equal("Title", Scene);
        Assert.NotNull(GameServer.Current.LastLogin(uid));
        Assert.Null(GameServer.Current.LastHeartbeat(uid));
        TestHost.Do("wait 301");
        Assert.NotNull(GameServer.Current.LastHeartbeat(uid));
        TestHost.NoExceptions();
    }

    /// <summary>
    /// Malformed emails keep the email panel open with a message. A known email goes to the login
    /// panel even in different letter case, and an unknown one goes to the invite code panel.
    /// </summary>
    [Theory]
    [InlineData("", "Please enter an email address.", null)]
    [InlineData("finn", "Please enter a valid email address.", null)]
    [InlineData("finn@example", "Please enter a valid email address.", null)]
    [InlineData("fi nn@example.com", "Please enter a valid email address.", null)]
    [InlineData("a@b@example.com", "Please enter a valid email address.", null)]
    [InlineData("FINN@example.com", null, Login)]
    [InlineData("new@example.com", null, Invite)]
    public void EmailIsCheckedThenRoutedByAccount(string email, string refusal, string panel)
    {
        Boot();
        Account("finn@example.com");
        TestHost.Do("wait 0.5", $"type {Email}EmailInput {email}");
        Step($"click {Email}ContinueButton");
        if (refusal != null) Assert.Contains(refusal, Status);
        // A null panel means a refused email, which leaves the email panel open.
        Assert.True(Open(panel ?? Email));
    }

    /// <summary>
    /// Walks a full registration: an empty code, an unknown code and then a valid one, matching
    /// passwords, the proposed name, and confirm. The final server queries show that the profile
    /// was saved and the code was consumed.
    /// </summary>
    [Fact]
    public void RegisterWithInviteCodeSavesProfileAndLoadsTitle()
    {
        Boot();
        // The empty code stops the walk on the invite panel, which lets the next lines retry the
        // code there.
        ToPasswordPanel("fi.nn@example.com", "");
        Assert.Contains("Please enter an invite code.", Status);
        TestHost.Do($"type {Invite}InviteCodeInput SPARK-OMEGA");
        Step($"click {Invite}SubmitButton");
        Assert.Contains("This code is invalid or already used.", Status);
        TestHost.Do($"type {Invite}InviteCodeInput SPARK-ALPHA");
        Step($"click {Invite}SubmitButton");
        Assert.Contains("Welcome, fi.nn@example.com", TestHost.Screen(Pass.TrimEnd('/')));
        TestHost.Do($"type {Pass}PasswordInput secret1", $"type {Pass}ConfirmInput secret1");
        Step($"click {Pass}CreateButton");
        // The proposed name is the email's local part with its dot removed.
        Assert.Equal("finn", Field(Name + "DisplayNameInput").text);
        Assert.Contains("We've sent an email to: fi.nn@example.com", TestHost.Screen(Name.TrimEnd('/')));
        Step($"click {Name}ConfirmButton");
        Assert.Equal("Title", Scene);
        Assert.Contains("\"display_name\":\"finn\"", Get("get-profile"));
        // Once a code has been used, later checks report it as valid:false.
        Assert.Contains("\"valid\":false", Get("check-invite?code=SPARK-ALPHA"));
        TestHost.NoExceptions();
    }

    /// <summary>
    /// The account made first consumes SPARK-ALPHA, so that code is refused like an unknown one.
    /// The lower-case spark-beta is still accepted.
    /// </summary>
    [Theory]
    [InlineData("", "Please enter an invite code.")]
    [InlineData("SPARK-OMEGA", "This code is invalid or already used.")]
    [InlineData("SPARK-ALPHA", "This code is invalid or already used.")]
    [InlineData("spark-beta", null)]
    public void InviteCodeMustBeKnownAndUnused(string code, string refusal)
    {
        Boot();
        Account("old@example.com", "Old", "SPARK-ALPHA");
        ToPasswordPanel("new@example.com", code);
        if (refusal != null) Assert.Contains(refusal, Status);
        Assert.Equal(refusal == null, Open(Pass));
    }

    /// <summary>
    /// Mismatch is checked before length: five characters against six reports a mismatch, and only
    /// a matching pair of five reports the length rule. The auth user exists only after a password
    /// is accepted.
    /// </summary>
    [Theory]
    [InlineData("", "", "Please enter a password!")]
    [InlineData("secret1", "secret2", "Passwords do not match!")]
    [InlineData("abcde", "abcdef", "Passwords do not match!")]
    [InlineData("abcde", "abcde", "Password must be at least 6 characters.")]
    [InlineData("abcdef", "abcdef", null)]
    public void PasswordMustMatchAndHaveSixCharacters(string password, string confirm, string refusal)
    {
        Boot();
        ToPasswordPanel("new@example.com");
        TestHost.Do($"type {Pass}PasswordInput {password}", $"type {Pass}ConfirmInput {confirm}");
        Step($"click {Pass}CreateButton");
        if (refusal != null) Assert.Contains(refusal, Status);
        Assert.Equal(refusal == null, Open(Name));
        Assert.Equal(refusal == null, FirebaseAuth.DefaultInstance.CurrentUser != null);
    }

    /// <summary>
    /// Dots and plus signs are dropped from the local part. A two-letter result such as ab becomes
    /// ab123. Because the existing profile TAKEN blocks "taken" regardless of case, three digits
    /// are appended to it.
    /// </summary>
    [Theory]
    [InlineData("fi.nn+x@example.com", "^finnx$")]
    [InlineData("a.b@example.com", "^ab123$")]
    [InlineData("taken@example.com", @"^taken\d{3}$")]
    public void ProposedNameComesFromTheEmailAndIsFree(string email, string pattern)
    {
        Boot();
        Account("t@example.com", "TAKEN");
        ToNamePanel(email);
        Assert.Matches(pattern, Field(Name + "DisplayNameInput").text);
    }

    /// <summary>
    /// Names are refused when empty, shorter than three characters, or matching the existing Taken
    /// in any letter case. A refusal keeps the Auth scene, and an accepted name loads Title.
    /// </summary>
    [Theory]
    [InlineData("", "Please enter a display name.")]
    [InlineData("ab", "Display name must be at least 3 characters.")]
    [InlineData("taken", "That name is already taken! Try another.")]
    [InlineData("Tak", null)]
    public void DisplayNameMustBeLongEnoughAndFree(string name, string refusal)
    {
        Boot();
        Account("t@example.com", "Taken");
        ToNamePanel("new@example.com");
        TestHost.Do($"type {Name}DisplayNameInput {name}");
        Step($"click {Name}ConfirmButton");
        if (refusal != null) Assert.Contains(refusal, Status);
        Assert.Equal(refusal == null ? "Title" : "Auth", Scene);
    }

    /// <summary>
    /// Enter submits whichever panel is open, and Tab moves focus from the password field to the
    /// confirm field. The show-password toggle switches both fields between the Password and
    /// Standard content types.
    /// </summary>
    [Fact]
    public void KeyboardSubmitsPanelsTabsToConfirmAndTogglesShowPassword()
    {
        Boot();
        Account("finn@example.com");
        TestHost.Do("wait 0.5", $"type {Email}EmailInput new@example.com");
        Step("key enter");
        TestHost.Do($"type {Invite}InviteCodeInput SPARK-GAMMA");
        Step("key enter");
        TestHost.Do($"type {Pass}PasswordInput secret1", "key tab");
        Assert.True(Field(Pass + "ConfirmInput").isFocused);
        TestHost.Do($"type {Pass}ConfirmInput secret2", $"toggle {Pass}ShowPasswordToggle on");
        // With the toggle on, the confirm text is readable on screen and the password field's type
        // has changed too, so one toggle drives both fields.
        Assert.Contains("[secret2]", TestHost.Screen(Pass + "ConfirmInput"));
        Assert.Equal(TMP_InputField.ContentType.Standard, Field(Pass + "PasswordInput").contentType);
        TestHost.Do($"toggle {Pass}ShowPasswordToggle off");
        Assert.Equal(TMP_InputField.ContentType.Password, Field(Pass + "ConfirmInput").contentType);
        // Enter on mismatched passwords is refused just like the button and leaves the password
        // panel open.
        Step("key enter");
        Assert.True(Open(Pass));
        TestHost.Do($"type {Pass}ConfirmInput secret1");
        // The first Enter creates the account and the second confirms the proposed display name.
        Step("key enter");
        Step("key enter");
        Assert.Equal("Title", Scene);

        // A second Boot starts a fresh run, so the account is made again before Enter is tested on
        // the login panel.
        Boot();
        Account("finn@example.com");
        TestHost.Do("wait 0.5", $"type {Email}EmailInput finn@example.com");
        Step("key enter");
        TestHost.Do($"type {Login}PasswordInput secret1", $"toggle {Login}ShowPasswordToggle on");
        Assert.Contains("[secret1]", TestHost.Screen(Login + "PasswordInput"));
        Step("key enter");
        Assert.Equal("Title", Scene);
        TestHost.NoExceptions();
    }

    /// <summary>
    /// After registering and logging out, no heartbeat arrives within 301 seconds, so logout stops
    /// the timer before its first beat. A later sign-in in the same run still reaches Title.
    /// </summary>
    [Fact]
    public void LogoutStopsHeartbeatAndAsksForEmailAgain()
    {
        Boot();
        ToNamePanel("finn@example.com");
        Step($"click {Name}ConfirmButton");
        string uid = AuthManager.Instance.user.UserId;
        Step("click Canvas/TitleMenu/LogoutButton");
        Assert.Equal("Auth", Scene);
        Assert.Null(FirebaseAuth.DefaultInstance.CurrentUser);
        Assert.True(Open(Email));
        TestHost.Do("wait 301");
        Assert.Null(GameServer.Current.LastHeartbeat(uid));
        // signing back in after registering in the same run reaches Title again
        TestHost.Do($"type {Email}EmailInput finn@example.com");
        Step($"click {Email}ContinueButton");
        TestHost.Do($"type {Login}PasswordInput secret1");
        Step($"click {Login}LoginButton");
        Assert.Equal("Title", Scene);
        Step("click Canvas/TitleMenu/LogoutButton");
        // The email panel's exit button quits the host.
        TestHost.Do($"click {Email}ExitButton");
        Assert.True(Host.Quit);
        TestHost.NoExceptions();
    }
}
