/*
 * Runs the match-level state and UI for one game: it counts Sparks for each side, shows the player
 * names, and drives the escape menu, the quit confirmation, the end-turn warning and the game-over
 * modal, all of which share one message prompt panel. A strike goes through ExecuteStrike, which
 * switches the turn manager into combat and then runs the chosen strike's logic steps against the
 * other side's Vanguard. HandleKnockoutProtocol follows this order: award a Spark, check for a
 * win, discard the defeated card's stack, then either close the Rearguard gap or promote a
 * Rearguard to Vanguard. TriggerGameOver locks input and sets the turn state to GameOver, and that
 * turn state makes ToggleEscapeMenu ignore later presses. Other scripts reach this component
 * through the static Instance, which is assigned in Awake.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using System.Collections;
using System.Threading.Tasks;
using TMPro;
using UnityEngine.SceneManagement;
using UnityEngine.Networking;
using System.Collections.Generic;

public class MatchManager : MonoBehaviour
{
    /// <summary>
    /// Assigned in Awake, so it is null until this component wakes; if several MatchManagers wake,
    /// the last one assigned wins.
    /// </summary>
    public static MatchManager Instance;

    [Header("Score Tracking")]
    public int playerSparks = 0;
    public int opponentSparks = 0;
    /// <summary>
    /// A side wins as soon as its count reaches or passes this value, but UpdateSparksUI only ever
    /// colours the first five icons.
    /// </summary>
    public int sparksToWin = 5;

    [Header("Player Names UI")]
    public TextMeshProUGUI playerNameText;
    public TextMeshProUGUI opponentNameText;
    [Header("Player Names Data")]
    public string playerName = "Player"; 
    public string opponentName = "AI Opponent";
    [Header("Spark UI References")]
    public Image[] playerSparkImages; // Array of 5 spark icons
    public Image[] opponentSparkImages; // Array of 5 spark icons

    [Header("Message Prompt UI (Game Over)")]
    public GameObject messagePromptPanel;
    public TextMeshProUGUI messagePromptTitleText;
    public TextMeshProUGUI messagePromptText;
    public Button messagePromptButton1;
    public TextMeshProUGUI messagePromptButton1Text;
    public Button messagePromptButton2;
    public TextMeshProUGUI messagePromptButton2Text;

    [Header("Escape Menu UI")]
    public GameObject escapePanel;
    public TextMeshProUGUI matchInfoText;
    public Button backToGameButton;
    public Button quitMatchButton;

    /// <summary>
    /// The profile request is built by appending "/get-profile" to this base.
    /// </summary>
    private const string API_BASE_URL = "https://api.cardgame.example/api";

    /// <summary>
    /// Awake runs before any Start in the scene, so other scripts' Start methods can already rely
    /// on Instance.
    /// </summary>
    void Awake() { Instance = this; }

    /// <summary>
    /// Paints the starting spark icons and names, wires the two escape menu buttons once, and makes
    /// sure the escape panel begins hidden.
    /// </summary>
    void Start()
    {
        // Initialize UI states
        UpdateSparksUI();

        UpdateNamesUI();

        // Setup button listeners
        if (backToGameButton != null)
        {
            // These listeners are added only once and never removed, unlike the prompt buttons,
            // which are rewired every time a prompt opens.
            backToGameButton.onClick.AddListener(CloseEscapeMenu);
        }

        if (quitMatchButton != null)
        {
            quitMatchButton.onClick.AddListener(ShowQuitConfirmation);
        }

        // Ensure Escape menu is hidden at start
        if (escapePanel != null)
        {
            escapePanel.SetActive(false);
        }
    }

    /// <summary>
    /// Writes the stored names immediately so the labels are never blank, then starts the profile
    /// request only when a signed-in user exists; that request may replace the player's name later.
    /// </summary>
    void UpdateNamesUI()
    {
        if (playerNameText != null)
        {
            playerNameText.text = playerName;
        }

        if (opponentNameText != null)
        {
            opponentNameText.text = opponentName;
        }

        if (AuthManager.Instance != null && AuthManager.Instance.user != null)
        {
            FetchUserProfile();
        }
    }

    /// <summary>
    /// Because this is async void, callers cannot await it; any failure, including the token
    /// request and JSON parsing, lands in the catch and leaves the current name as it is.
    /// </summary>
    async void FetchUserProfile()
    {
        try
        {
            string url = API_BASE_URL + "/get-profile";
            // The token is awaited before the request is built and is then sent as a bearer
            // credential in the Authorization header.
            string firebaseToken = await AuthManager.Instance.user.TokenAsync(false);

            // The using block disposes the request whether the method ends normally or by an
            // exception.
            using (UnityWebRequest www = UnityWebRequest.Get(url))
            {
                www.SetRequestHeader("Authorization", "Bearer " + firebaseToken);
                var operation = www.SendWebRequest();

                // Yields until the request completes; under Unity's synchronization context the
                // continuation resumes on the main thread, which is why the text label can be set
                // afterwards.
                while (!operation.isDone)
                {
                    await Task.Yield();
                }

                // Network and HTTP errors fall through without logging and keep the default name.
                if (www.result == UnityWebRequest.Result.Success)
                {
                    string responseString = www.downloadHandler.text;
                    // JsonUtility matches JSON keys to field names, which is why the nested class
                    // uses the display_name spelling.
                    ProfileResponse resp = JsonUtility.FromJson<ProfileResponse>(responseString);

                    // All of these checks must pass; an empty or missing display name keeps the
                    // existing name.
                    if (resp != null && resp.success && resp.profile != null && !string.IsNullOrEmpty(resp.profile.display_name))
                    {
                        playerName = resp.profile.display_name;
                        if (playerNameText != null)
                        {
                            playerNameText.text = playerName;
                        }
                    }
                }
            }
        }
        catch (System.Exception e)
        {
            Debug.LogWarning("MatchManager failed to fetch player profile: " + e.Message);
        }
    }

    // --- ESCAPE MENU CONTROLS ---
    public void ToggleEscapeMenu()
    {
        // After game over the escape menu stays closed, so it cannot cover the result modal.
        if (TurnManager.Instance != null && TurnManager.Instance.currentTurn == TurnManager.PlayerTurn.GameOver)
        {
            return; // Ignore ESC if game is over
        }

        if (escapePanel != null)
        {
            if (!escapePanel.activeSelf)
            {
                escapePanel.SetActive(true);
                escapePanel.transform.SetAsLastSibling(); // Render on top
                
                if (matchInfoText != null)
                {
                    // The text is rebuilt on every open, so it picks up a player name that arrived
                    // after Start.
                    matchInfoText.text = playerName + " Vs " + opponentName;
                }
            }
            else
            {
                escapePanel.SetActive(false);
            }
        }
    }

    /// <summary>
    /// Hides the panel; calling it when the panel is already hidden changes nothing.
    /// </summary>
    public void CloseEscapeMenu()
    {
        if (escapePanel != null)
        {
            escapePanel.SetActive(false);
        }
    }

    // --- QUIT CONFIRMATION ---
    public void ShowQuitConfirmation()
    {
        // Close Escape Menu first if open
        CloseEscapeMenu();

        // With no panel assigned nothing is shown, although the escape menu has already been
        // closed above.
        if (messagePromptPanel != null)
        {
            messagePromptPanel.SetActive(true);
            messagePromptPanel.transform.SetAsLastSibling();

            if (messagePromptTitleText != null)
            {
                messagePromptTitleText.text = "QUIT MATCH?";
            }

            if (messagePromptText != null)
            {
                messagePromptText.text = "Are you sure you want to quit? You will lose all progress for this match.";
            }

            if (messagePromptButton1 != null)
            {
                messagePromptButton1.gameObject.SetActive(true);
                messagePromptButton1.interactable = true;
                // Clears listeners left by whichever prompt last used this button, so that an
                // earlier end-turn or game-over action cannot also fire; only listeners added from
                // code are removed.
                messagePromptButton1.onClick.RemoveAllListeners();
                messagePromptButton1.onClick.AddListener(() => {
                    messagePromptPanel.SetActive(false);
                });
            }
            if (messagePromptButton1Text != null)
            {
                messagePromptButton1Text.text = "BACK TO GAME";
            }

            if (messagePromptButton2 != null)
            {
                messagePromptButton2.gameObject.SetActive(true);
                messagePromptButton2.interactable = true;
                messagePromptButton2.onClick.RemoveAllListeners();
                messagePromptButton2.onClick.AddListener(() => {
                    messagePromptPanel.SetActive(false);
                    // Loads the scene by name, so a scene named "Title" must be in the build.
                    SceneManager.LoadScene("Title"); // Quit to title menu
                });
            }
            if (messagePromptButton2Text != null)
            {
                messagePromptButton2Text.text = "QUIT MATCH";
            }
        }
    }

    // --- STRIKE EXECUTION ---
    public void ExecuteStrike(BoardCard attacker, int strikeIndex)
    {
        // The combat phase is entered synchronously before the coroutine starts, so the turn state
        // changes even when the routine then finds no target.
        TurnManager.Instance?.EnterCombatPhase();
        StartCoroutine(StrikeRoutine(attacker, strikeIndex));
    }

    private IEnumerator StrikeRoutine(BoardCard attacker, int strikeIndex)
    {
        // 1. Find target Vanguard
        BoardCard targetVanguard = null;
        // The target is the Vanguard on the side opposite the attacker: an opponent card strikes
        // the player's Vanguard, and a player card strikes the opponent's.
        if (attacker.isOpponentCard)
            targetVanguard = GameController.Instance.playerVanguardZone.GetActivePico();
        else
            targetVanguard = GameController.Instance.opponentVanguardZone.GetActivePico();

        // With no active Vanguard there is no log line, no logic and no one-second wait.
        if (targetVanguard == null)
        {
            yield break; // No target to Strike
        }

        // Red marks the opponent and blue marks the player; the knockout and game-over log lines
        // use the same scheme.
        string attColor = attacker.isOpponentCard ? "#EF4444" : "#3B82F6";
        string attOwner = attacker.isOpponentCard ? opponentName : playerName;
        string defColor = targetVanguard.isOpponentCard ? "#EF4444" : "#3B82F6";
        string defOwner = targetVanguard.isOpponentCard ? opponentName : playerName;
        // Only a strikeIndex of 1 selects the first skill; any other value, such as 2 or 0,
        // selects the second skill's name and logic.
        string skillName = strikeIndex == 1 ? attacker.currentCardData.s1Name : attacker.currentCardData.s2Name;

        CombatLogManager.Instance?.AddLog(
            "<color=" + attColor + ">" + attOwner + "</color>'s " +
            "<color=#F59E0B>" + attacker.currentCardData.name + "</color> uses " +
            "<color=#F59E0B>" + skillName + "</color> on " +
            "<color=" + defColor + ">" + defOwner + "</color>'s " +
            "<color=#F59E0B>" + targetVanguard.currentCardData.name + "</color>!"
        );

        // 2. Execute selected Strike's LogicSteps
        List<LogicStep> strikeLogic = strikeIndex == 1 ? attacker.currentCardData.s1Logic : attacker.currentCardData.s2Logic;
        if (strikeLogic != null && strikeLogic.Count > 0)
        {
            // The whole logic block finishes before the one-second pause begins, so the routine
            // ends only after the strike's effects have resolved.
            yield return StartCoroutine(LogicInterpreter.Instance.ExecuteLogicBlock(strikeLogic, attacker));
        }

        // 3. Wait a brief moment to let animations/Guard responses resolve
        yield return new WaitForSeconds(1f);
    }

    // --- KNOCKOUT & PROMOTION ---
    public IEnumerator HandleKnockoutProtocol(BoardCard defeatedPico, bool attackerIsPlayer)
    {
        // The owning side comes from the card itself; everything after this point, including who
        // scores, follows from it.
        bool defeatedIsPlayer = !defeatedPico.isOpponentCard;

        string ownerColor = defeatedIsPlayer ? "#3B82F6" : "#EF4444";
        string ownerName = defeatedIsPlayer ? playerName : opponentName;
        // The scorer is the side opposite the owner: when an opponent card is defeated, the scorer
        // is the player, shown in blue.
        string scorerColor = !defeatedIsPlayer ? "#3B82F6" : "#EF4444";
        string scorerName = !defeatedIsPlayer ? playerName : opponentName;

        CombatLogManager.Instance?.AddLog(
            "<color=#EF4444><b>KNOCKOUT!</b></color> " +
            "<color=" + ownerColor + ">" + ownerName + "</color>'s " +
            "<color=#F59E0B>" + defeatedPico.currentCardData.name + "</color> was defeated."
        );

        // 1. Award spark to the side opposing the defeated Pico
        if (!defeatedIsPlayer)
        {
            // Only the side that did not own the defeated card gains a Spark, and the icons are
            // repainted straight away.
            playerSparks++;
            UpdateSparksUI();
        }
        else
        {
            opponentSparks++;
            UpdateSparksUI();
        }

        CombatLogManager.Instance?.AddLog(
            "<color=" + scorerColor + ">" + scorerName + "</color> earned a <color=#F59E0B>Spark</color>!"
        );

        // Check win condition immediately
        if (playerSparks >= sparksToWin)
        {
            // For example, with sparksToWin at 5, a player count moving from 4 to 5 ends the match
            // here, before any card leaves the board.
            TriggerGameOver(true, "YOU REACHED 5 SPARKS!");
            yield break;
        }
        else if (opponentSparks >= sparksToWin)
        {
            TriggerGameOver(false, "OPPONENT REACHED 5 SPARKS!");
            yield break;
        }

        // 2. Send all cards on knocked-out Pico to Drop Zone
        BoardZone parentZone = defeatedPico.transform.parent.GetComponent<BoardZone>();
        // The whole stack in the defeated card's zone, meaning every DraggableCard child, goes to
        // the discard zone of the defeated side.
        BoardZone dropZone = defeatedIsPlayer ? GameController.Instance.playerDiscardZone : GameController.Instance.opponentDiscardZone;

        // Iterate backwards to safely move items
        for (int i = parentZone.transform.childCount - 1; i >= 0; i--)
        {
            // Moving a child out of parentZone shifts the later indices, so the loop walks from
            // the last child down; with three children, taking index 2 first leaves indices 0 and
            // 1 valid.
            DraggableCard drag = parentZone.transform.GetChild(i).GetComponent<DraggableCard>();
            if (drag != null)
            {
                BoardCard pico = drag.GetComponent<BoardCard>();
                if (pico != null)
                {
                    // Card state is reset before the card leaves the board.
                    pico.ResetCardState();
                }
                // Passing true keeps the current world position, so the 0.4-second animation
                // starts from where the card sat.
                drag.transform.SetParent(dropZone.transform, true);
                drag.AnimateToZone(dropZone, 0.4f, false);
            }
        }

        // The one-second pause outlasts the 0.4-second moves, so the discard finishes before a gap
        // check or promotion begins.
        yield return new WaitForSeconds(1f);

        // A knocked-out Rearguard leaves a gap; only a Vanguard is replaced by promotion
        if (parentZone.zoneType == BoardZone.ZoneType.Rearguard)
        {
            // A knocked-out Rearguard only triggers the gap check on its now-empty zone, with no
            // promotion.
            GameController.Instance.CheckForRearguardGaps(parentZone.transform);
            yield break;
        }

        // 3. Promote next friendly Rearguard
        BoardZone[] rearguardZones = defeatedIsPlayer ? GameController.Instance.playerRearguardZones : GameController.Instance.opponentRearguardZones;

        List<BoardCard> availableRearguards = new List<BoardCard>();
        // Only zones holding an active card count, in array order, so availableRearguards[0] is
        // the first occupied Rearguard zone.
        foreach (BoardZone rZone in rearguardZones)
        {
            BoardCard rPico = rZone.GetActivePico();
            if (rPico != null)
            {
                availableRearguards.Add(rPico);
            }
        }

        if (availableRearguards.Count == 0)
        {
            // With nothing to promote, the defeated side loses: playerWins is true exactly when
            // the defeated card belonged to the opponent.
            TriggerGameOver(!defeatedIsPlayer, defeatedIsPlayer ? "TOTAL WIPEOUT! YOU HAVE NO REARGUARDS TO PROMOTE." : "TOTAL WIPEOUT! OPPONENT HAS NO REARGUARDS.");
            yield break;
        }

        // Choose which Rearguard to promote
        BoardCard promotedPico = null;
        if (defeatedIsPlayer)
        {
            // Human choice
            if (TargetingPromptManager.Instance != null)
            {
                string selectionType = "CHOOSE_FRIENDLY_REARGUARD";
                List<BoardCard> targets = new List<BoardCard>();
                // The prompt returns its picks through the callback; if the list comes back empty,
                // the first available Rearguard is used instead.
                yield return StartCoroutine(TargetingPromptManager.Instance.HandleTargetSelection(selectionType, null, true,
                    (result) => { targets = result; }
                ));

                if (targets.Count > 0)
                {
                    promotedPico = targets[0];
                }
                else
                {
                    // Default if user cancels
                    promotedPico = availableRearguards[0];
                }
            }
        }
        else
        {
            // AI choice (choose the first available)
            promotedPico = availableRearguards[0];
        }

        // This is null only on the player's side when no targeting prompt manager exists, and then
        // no promotion takes place.
        if (promotedPico != null)
        {
            CombatLogManager.Instance?.AddLog(
                "<color=" + ownerColor + ">" + ownerName + "</color> promotes " +
                "<color=#F59E0B>" + promotedPico.currentCardData.name + "</color> to Vanguard!"
            );

            // Move promotedPico to Vanguard zone
            BoardZone vzone = defeatedIsPlayer ? GameController.Instance.playerVanguardZone : GameController.Instance.opponentVanguardZone;
            // This is the Rearguard zone that the promoted card currently sits in, and every card
            // stacked there moves with it.
            BoardZone promotedZone = promotedPico.transform.parent.GetComponent<BoardZone>();

            // Grab all cards on this Pico rearguard zone
            List<DraggableCard> allCardsOnZone = new List<DraggableCard>();
            foreach (Transform child in promotedZone.transform)
            {
                DraggableCard d = child.GetComponent<DraggableCard>();
                if (d != null)
                {
                    allCardsOnZone.Add(d);
                }
            }

            // Move them all
            foreach (var d in allCardsOnZone)
            {
                // Every collected card moves to the owner's Vanguard zone over 0.4 seconds.
                d.AnimateToZone(vzone, 0.4f, true);
            }

            // Tuck attachments behind the promoted Pico
            StartCoroutine(TuckRecallAttachmentsRoutine(vzone, promotedPico));

            // The gap check runs at once, while the tuck routine is still waiting for the
            // promotion animation to finish.
            GameController.Instance.CheckForRearguardGaps(promotedZone.transform);
        }
    }

    /// <summary>
    /// Waits for the main card to finish animating, or waits a fixed time when it has no
    /// DraggableCard, then moves it last in sibling order and every other BoardCard in the zone
    /// first, so the main card draws in front of its attachments.
    /// </summary>
    private IEnumerator TuckRecallAttachmentsRoutine(BoardZone targetZone, BoardCard mainPico)
    {
        DraggableCard mainDrag = mainPico != null ? mainPico.GetComponent<DraggableCard>() : null;
        if (mainDrag != null)
        {
            yield return new WaitUntil(() => !mainDrag.isAnimating);
        }
        else
        {
            // The 0.6-second fallback is longer than the 0.4-second move used for promotion.
            yield return new WaitForSeconds(0.6f);
        }

        if (mainPico != null)
        {
            mainPico.transform.SetAsLastSibling();
        }

        if (targetZone != null)
        {
            foreach (Transform child in targetZone.transform)
            {
                BoardCard pico = child.GetComponent<BoardCard>();
                if (pico != null && pico.gameObject != mainPico.gameObject)
                {
                    pico.transform.SetAsFirstSibling();
                }
            }
        }
    }

    // --- GAME OVER ---
    public void TriggerGameOver(bool playerWins, string reason)
    {
        string winnerColor = playerWins ? "#3B82F6" : "#EF4444";
        string winnerName = playerWins ? playerName : opponentName;
        // Line breaks are flattened only for the single-line log entry, so "DECK OUT!\nYOU
        // HAVE..." becomes "DECK OUT! YOU HAVE..."; the modal shows the reason unchanged.
        string resultText = reason.Replace("\n", " ");

        CombatLogManager.Instance?.AddLog(
            "<color=#8B5CF6><b>MATCH END!</b></color> " +
            "<color=" + winnerColor + ">" + winnerName + "</color> Wins! (" + resultText + ")"
        );

        // Lock input
        if (GameController.Instance != null)
        {
            // The locked input and the GameOver turn state are what make ToggleEscapeMenu ignore
            // further presses.
            GameController.Instance.isInputLocked = true;
        }
        if (TurnManager.Instance != null)
        {
            TurnManager.Instance.currentTurn = TurnManager.PlayerTurn.GameOver;
        }

        // Show game over modal
        if (messagePromptPanel != null)
        {
            messagePromptPanel.SetActive(true);
            messagePromptPanel.transform.SetAsLastSibling();

            if (messagePromptTitleText != null)
            {
                messagePromptTitleText.text = playerWins ? "VICTORY!" : "DEFEAT...";
            }

            if (messagePromptText != null)
            {
                messagePromptText.text = reason;
            }

            if (messagePromptButton1 != null)
            {
                // The first button is hidden, leaving a single exit back to the title scene.
                messagePromptButton1.gameObject.SetActive(false);
            }

            if (messagePromptButton2 != null)
            {
                messagePromptButton2.gameObject.SetActive(true);
                messagePromptButton2.interactable = true;
                messagePromptButton2.onClick.RemoveAllListeners();
                messagePromptButton2.onClick.AddListener(() => {
                    // The panel is not hidden first, because loading a scene in the default single
                    // mode replaces the current one.
                    SceneManager.LoadScene("Title");
                });
            }
            if (messagePromptButton2Text != null)
            {
                messagePromptButton2Text.text = "OKAY";
            }
        }
    }

    public void TriggerDeckOut(bool isPlayerDeck)
    {
        // The side whose deck ran out loses: an empty player deck passes playerWins as false.
        TriggerGameOver(!isPlayerDeck, isPlayerDeck ? "DECK OUT!\nYOU HAVE NO CARDS LEFT TO DRAW." : "DECK OUT!\nOPPONENT HAS NO CARDS LEFT.");
    }

    // --- SUPPORT ---
    private void UpdateSparksUI()
    {
        // Gold active, translucent inactive
        Color32 activeColor = new Color32(255, 200, 4, 255);
        // An alpha of 40 out of 255 leaves unearned slots faint.
        Color32 inactiveColor = new Color32(255, 255, 255, 40);

        // For example, with playerSparks at 3, slots 0 to 2 turn gold and slots 3 and 4 stay
        // faint; a count of 5 or more fills every slot.
        for (int i = 0; i < 5; i++)
        {
            // Player
            if (playerSparkImages != null && i < playerSparkImages.Length && playerSparkImages[i] != null)
            {
                playerSparkImages[i].color = (i < playerSparks) ? activeColor : inactiveColor;
            }

            // Opponent
            if (opponentSparkImages != null && i < opponentSparkImages.Length && opponentSparkImages[i] != null)
            {
                opponentSparkImages[i].color = (i < opponentSparks) ? activeColor : inactiveColor;
            }
        }
    }

    /// <summary>
    /// onConfirm runs only after YES, and only once the panel has been hidden; NO just hides the
    /// panel, and with no panel assigned nothing is shown and onConfirm never runs.
    /// </summary>
    public void ShowEndTurnWarning(System.Action onConfirm)
    {
        if (messagePromptPanel != null)
        {
            messagePromptPanel.SetActive(true);
            messagePromptPanel.transform.SetAsLastSibling();

            if (messagePromptTitleText != null)
            {
                messagePromptTitleText.text = "END TURN?";
            }

            if (messagePromptText != null)
            {
                messagePromptText.text = "Your Vanguard can still Strike! Are you sure you want to end your turn?";
            }

            if (messagePromptButton1 != null)
            {
                messagePromptButton1.gameObject.SetActive(true);
                messagePromptButton1.interactable = true;
                messagePromptButton1.onClick.RemoveAllListeners();
                messagePromptButton1.onClick.AddListener(() => {
                    messagePromptPanel.SetActive(false);
                });
            }
            if (messagePromptButton1Text != null)
            {
                messagePromptButton1Text.text = "NO";
            }

            if (messagePromptButton2 != null)
            {
                messagePromptButton2.gameObject.SetActive(true);
                messagePromptButton2.interactable = true;
                messagePromptButton2.onClick.RemoveAllListeners();
                messagePromptButton2.onClick.AddListener(() => {
                    messagePromptPanel.SetActive(false);
                    onConfirm?.Invoke();
                });
            }
            if (messagePromptButton2Text != null)
            {
                messagePromptButton2Text.text = "YES";
            }
        }
    }

    /// <summary>
    /// JsonUtility needs [Serializable] on nested custom classes to fill them, and the field names
    /// must match the response's JSON keys.
    /// </summary>
    [System.Serializable]
    private class ProfileResponse
    {
        public bool success;
        public UserProfileData profile;
    }

    [System.Serializable]
    private class UserProfileData
    {
        public string display_name;
    }
}
