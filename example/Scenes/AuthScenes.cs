// Builders of the Auth scene (sign in / register) and the Title menu, as the game's scenes lay them out.
using UnityEngine;
using UnityEngine.UI;

public static class AuthScenes
{
    /// <summary>
    /// Each panel is assigned to its field before its widgets are made, because the inputs, texts
    /// and buttons are parented to that panel's transform.
    /// </summary>
    public static void BuildAuth()
    {
        Transform canvas = Kit.Canvas();
        AuthUI ui = Kit.Add<AuthUI>("AuthUI", canvas);
        Transform root = ui.transform;

        ui.emailPanel = Kit.Node("EmailPanel", root);
        ui.emailInput = Kit.Input("EmailInput", ui.emailPanel.transform);
        // Method groups such as ui.OnClick_Continue are bound to this ui instance here, and
        // Kit.Button wraps each one in a listener lambda on the button's onClick.
        Kit.Button("ContinueButton", ui.emailPanel.transform, "CONTINUE", ui.OnClick_Continue);
        Kit.Button("ExitButton", ui.emailPanel.transform, "EXIT", ui.OnClick_ExitGame);

        ui.loginPanel = Kit.Node("LoginPanel", root);
        ui.welcomeBackText = Kit.Text("WelcomeBackText", ui.loginPanel.transform);
        ui.loginPasswordInput = Kit.Input("PasswordInput", ui.loginPanel.transform, true);
        // Kit.Toggle forwards each new isOn value to ToggleLoginPasswordShow. The toggle itself is
        // not kept in any field.
        Kit.Toggle("ShowPasswordToggle", ui.loginPanel.transform, ui.ToggleLoginPasswordShow);
        Kit.Button("LoginButton", ui.loginPanel.transform, "LOGIN", ui.OnClick_Login);
        Kit.Button("BackButton", ui.loginPanel.transform, "BACK", ui.OnClick_Back);

        ui.inviteCodePanel = Kit.Node("InviteCodePanel", root);
        ui.inviteWelcomeText = Kit.Text("InviteWelcomeText", ui.inviteCodePanel.transform);
        ui.inviteCodeInput = Kit.Input("InviteCodeInput", ui.inviteCodePanel.transform);
        Kit.Button("SubmitButton", ui.inviteCodePanel.transform, "SUBMIT", ui.OnClick_SubmitInviteCode);
        Kit.Button("BackButton", ui.inviteCodePanel.transform, "BACK", ui.OnClick_Back);

        ui.choosePasswordPanel = Kit.Node("ChoosePasswordPanel", root);
        ui.welcomeText = Kit.Text("WelcomeText", ui.choosePasswordPanel.transform);
        ui.registerPasswordInput = Kit.Input("PasswordInput", ui.choosePasswordPanel.transform, true);
        ui.confirmPasswordInput = Kit.Input("ConfirmInput", ui.choosePasswordPanel.transform, true);
        Kit.Toggle("ShowPasswordToggle", ui.choosePasswordPanel.transform, ui.ToggleRegisterPasswordShow);
        Kit.Button("CreateButton", ui.choosePasswordPanel.transform, "CREATE ACCOUNT", ui.OnClick_CreateAccount);
        Kit.Button("BackButton", ui.choosePasswordPanel.transform, "BACK", ui.OnClick_Back);

        ui.chooseDisplayNamePanel = Kit.Node("DisplayNamePanel", root);
        ui.emailSentText = Kit.Text("EmailSentText", ui.chooseDisplayNamePanel.transform);
        ui.displayNameInput = Kit.Input("DisplayNameInput", ui.chooseDisplayNamePanel.transform);
        Kit.Button("ConfirmButton", ui.chooseDisplayNamePanel.transform, "CONFIRM", ui.OnClick_ConfirmDisplayName);

        // This is the only one of the six panels created inactive; the other five start active.
        ui.updatePromptPanel = Kit.Node("UpdatePromptPanel", root, false);
        ui.updatePromptTitleText = Kit.Text("TitleText", ui.updatePromptPanel.transform);
        ui.updatePromptText = Kit.Text("BodyText", ui.updatePromptPanel.transform);
        // No onClick is passed, so Kit.Button attaches no listener here. These two buttons are
        // only stored in the ui's fields.
        ui.updatePromptYesButton = Kit.Button("YesButton", ui.updatePromptPanel.transform, "UPDATE");
        ui.updatePromptExitButton = Kit.Button("ExitButton", ui.updatePromptPanel.transform, "EXIT");

        ui.statusText = Kit.Text("StatusText", root);
        // This runs last so that every field set above is non-null and skipped. Only UI fields
        // that are still null get a child under the AuthUI object, named after the field, and
        // fields ending in Prefab are never filled.
        Kit.Fill(ui);
    }

    public static void BuildTitle()
    {
        Transform canvas = Kit.Canvas();
        Transform menu = Kit.Node("TitleMenu", canvas).transform;
        Kit.Text("TitleText", menu, "SPARK ENIGMA");
        // SceneTracker stores the active scene's name (Title here) as the previous scene before it
        // requests the load, so a later LoadPreviousScene comes back to this menu.
        Kit.Button("CardsButton", menu, "CARDS", () => SceneTracker.LoadScene("CardIndex"));
        Kit.Button("DecksButton", menu, "DECKS", () => SceneTracker.LoadScene("DeckManager"));
        Kit.Button("PlayButton", menu, "PLAY", () => SceneTracker.LoadScene("Match"));
        // AuthManager.Instance is looked up when the button is clicked, not when it is built.
        Kit.Button("LogoutButton", menu, "LOGOUT", () => AuthManager.Instance.Logout());
    }
}
