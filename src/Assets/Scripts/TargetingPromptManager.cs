/*
 * Runs one target-choice prompt as a coroutine. HandleTargetSelection fills validTargets from the
 * zones named by a CHOOSE tag. It then picks at random for the opponent, or shows a panel and
 * waits for the player. Board clicks reach OnCardClicked, which accepts only candidates during a
 * prompt, records the choice and enables the confirm button. Highlights are redrawn after each
 * change and removed when the prompt ends. The result goes to the onComplete callback, and all
 * selection state lives in fields shared by these methods.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using TMPro;
using UnityEngine.UI;
using System.Linq;

public class TargetingPromptManager : MonoBehaviour
{
    /// <summary>
    /// Each Awake overwrites this, so the most recently woken instance is the one other code
    /// reaches.
    /// </summary>
    public static TargetingPromptManager Instance;

    [Header("Message Prompt UI")]
    public GameObject messagePromptPanel;
    public TextMeshProUGUI messagePromptTitleText;
    public TextMeshProUGUI messagePromptText;
    public Button messagePromptButton1;
    public TextMeshProUGUI messagePromptButton1Text;
    public Button messagePromptButton2;
    public TextMeshProUGUI messagePromptButton2Text;

    [Header("Targeting State")]
    public bool isTargetingPhase = false;
    
    /// <summary>
    /// Holds the candidates for the current prompt. It is rebuilt on each call and read by the
    /// click handler and both highlight helpers.
    /// </summary>
    private List<BoardCard> validTargets = new List<BoardCard>();
    /// <summary>
    /// Null until the player clicks a valid target; the last click wins.
    /// </summary>
    private BoardCard currentlySelectedTarget = null;
    private bool selectionConfirmed = false;

    /// <summary>
    /// The colour for unselected board targets: red for enemy tags, cyan for friendly tags, magenta
    /// for either side or the hand.
    /// </summary>
    private Color currentHighlightColor = Color.white;
    /// <summary>
    /// Overlays made for hand cards, keyed by card so that redraws recolour them instead of adding
    /// more; emptied in ClearTargetHighlights.
    /// </summary>
    private Dictionary<BoardCard, GameObject> cardHighlightOverlays = new Dictionary<BoardCard, GameObject>();

    private void Awake()
    {
        Instance = this;
    }

    /// <summary>
    /// isPlayer picks the side: when true, friendly means the player's zones and enemy means the
    /// opponent's. Every path calls onComplete with a list of zero or one card.
    /// </summary>
    public IEnumerator HandleTargetSelection(string targetTag, BoardCard sourceCard, bool isPlayer, System.Action<List<BoardCard>> onComplete)
    {
        // 1. Determine valid targets based on the targetTag
        validTargets.Clear();
        // Reset before collecting so that a previous prompt's choice or confirmation can't carry
        // into this one.
        currentlySelectedTarget = null;
        selectionConfirmed = false;

        switch (targetTag)
        {
            case "CHOOSE_ENEMY_REARGUARD":
                currentHighlightColor = Color.red;
                var enemyRearguardZones = isPlayer ? GameController.Instance.opponentRearguardZones : GameController.Instance.playerRearguardZones;
                foreach (var zone in enemyRearguardZones)
                {
                    // Only zones holding an active card add a candidate; empty slots are skipped.
                    if (zone.GetActivePico() != null) validTargets.Add(zone.GetActivePico());
                }
                break;

            case "CHOOSE_ENEMY_PICO":
                currentHighlightColor = Color.red;
                // The PICO tags include the vanguard zone, while the REARGUARD tags leave it out.
                var enemyVanguardZone = isPlayer ? GameController.Instance.opponentVanguardZone : GameController.Instance.playerVanguardZone;
                if (enemyVanguardZone.GetActivePico() != null) validTargets.Add(enemyVanguardZone.GetActivePico());
                
                var enemyRearguardZonesPico = isPlayer ? GameController.Instance.opponentRearguardZones : GameController.Instance.playerRearguardZones;
                foreach (var zone in enemyRearguardZonesPico)
                {
                    if (zone.GetActivePico() != null) validTargets.Add(zone.GetActivePico());
                }
                break;

            case "CHOOSE_FRIENDLY_PICO":
                currentHighlightColor = Color.cyan;
                var friendlyVanguardZone = isPlayer ? GameController.Instance.playerVanguardZone : GameController.Instance.opponentVanguardZone;
                if (friendlyVanguardZone.GetActivePico() != null) validTargets.Add(friendlyVanguardZone.GetActivePico());
                
                var friendlyRearguardZonesPico = isPlayer ? GameController.Instance.playerRearguardZones : GameController.Instance.opponentRearguardZones;
                foreach (var zone in friendlyRearguardZonesPico)
                {
                    if (zone.GetActivePico() != null) validTargets.Add(zone.GetActivePico());
                }
                break;

            case "CHOOSE_FRIENDLY_REARGUARD":
                currentHighlightColor = Color.cyan;
                var friendlyRearguardZonesOnly = isPlayer ? GameController.Instance.playerRearguardZones : GameController.Instance.opponentRearguardZones;
                foreach (var zone in friendlyRearguardZonesOnly)
                {
                    if (zone.GetActivePico() != null) validTargets.Add(zone.GetActivePico());
                }
                break;

            case "CHOOSE_ANY_PICO":
                currentHighlightColor = Color.magenta;
                // Both sides are collected, player first; for the ANY tags, isPlayer only decides
                // who does the choosing.
                var anyVanguardZones = new BoardZone[] { GameController.Instance.playerVanguardZone, GameController.Instance.opponentVanguardZone };
                foreach (var zone in anyVanguardZones)
                {
                    if (zone.GetActivePico() != null) validTargets.Add(zone.GetActivePico());
                }
                var anyRearguardZones = GameController.Instance.playerRearguardZones.Concat(GameController.Instance.opponentRearguardZones).ToArray();
                foreach (var zone in anyRearguardZones)
                {
                    if (zone.GetActivePico() != null) validTargets.Add(zone.GetActivePico());
                }
                break;

            case "CHOOSE_ANY_REARGUARD":
                currentHighlightColor = Color.magenta;
                var anyRearguardZonesOnly = GameController.Instance.playerRearguardZones.Concat(GameController.Instance.opponentRearguardZones).ToArray();
                foreach (var zone in anyRearguardZonesOnly)
                {
                    if (zone.GetActivePico() != null) validTargets.Add(zone.GetActivePico());
                }
                break;
            
            case "CHOOSE_CARD_IN_HAND":
                currentHighlightColor = Color.magenta;
                BoardZone handZone = isPlayer ? GameController.Instance.playerHandZone : GameController.Instance.opponentHandZone;
                // Hand candidates come from the zone's child objects, so every child carrying a
                // BoardCard is offered.
                foreach (Transform child in handZone.transform)
                {
                    BoardCard handCard = child.GetComponent<BoardCard>();
                    if (handCard != null) validTargets.Add(handCard);
                }
                break;

            default:
                // An unknown tag leaves validTargets empty, so the next check completes with an
                // empty list.
                Debug.LogWarning($"TargetingPromptManager: Unrecognized CHOOSE tag '{targetTag}'");
                break;
        }

        // With no candidates the prompt completes at once, without showing the panel or setting
        // isTargetingPhase.
        if (validTargets.Count == 0)
        {
            onComplete.Invoke(new List<BoardCard>());
            yield break;
        }

        // 2. AI Logic for selection
        if (!isPlayer)
        {
            // The integer form of Random.Range excludes the upper bound, so with 3 targets the
            // index is 0, 1 or 2.
            currentlySelectedTarget = validTargets[Random.Range(0, validTargets.Count)];
            onComplete.Invoke(new List<BoardCard> { currentlySelectedTarget });
            yield break;
        }

        // 3. Player logic for selection
        isTargetingPhase = true;
        
        if (messagePromptPanel != null)
        {
            // Moved to last sibling so the panel draws above the other UI under the same parent.
            messagePromptPanel.transform.SetAsLastSibling();
            messagePromptPanel.SetActive(true);
            
            // A null source with this tag marks a vanguard loss, so the text asks for a promotion
            // instead of a generic target.
            if (sourceCard == null && targetTag == "CHOOSE_FRIENDLY_REARGUARD")
            {
                if (messagePromptTitleText != null) messagePromptTitleText.text = "VANGUARD KNOCKED OUT";
                if (messagePromptText != null) messagePromptText.text = "Choose one of your Rearguard to promote to Vanguard.";
            }
            else
            {
                if (messagePromptTitleText != null) messagePromptTitleText.text = "SELECT TARGET";
                string sourceCardName = sourceCard != null ? sourceCard.currentCardData.name : "the required action";
                if (messagePromptText != null) messagePromptText.text = $"Choose a target for {sourceCardName}.";
            }
            
            // We use button2 as the confirm button for targeting
            if (messagePromptButton1 != null) messagePromptButton1.gameObject.SetActive(false);
            if (messagePromptButton2 != null)
            {
                messagePromptButton2.gameObject.SetActive(true);
                // Confirm starts disabled and OnCardClicked enables it, so the player has to pick
                // a card before confirming.
                messagePromptButton2.interactable = false;
                // Old listeners are removed so that handlers from earlier prompts don't pile up on
                // the shared button.
                messagePromptButton2.onClick.RemoveAllListeners();
                messagePromptButton2.onClick.AddListener(() => {
                    selectionConfirmed = true;
                });
            }
            if (messagePromptButton2Text != null) messagePromptButton2Text.text = "CONFIRM";
        }

        UpdateTargetHighlights();

        // Checked every frame until the confirm listener sets the flag.
        yield return new WaitUntil(() => selectionConfirmed);

        // 4. Cleanup and Complete
        isTargetingPhase = false;
        if (messagePromptPanel != null) messagePromptPanel.SetActive(false);
        ClearTargetHighlights();

        List<BoardCard> result = new List<BoardCard>();
        // Guarded so that the result is an empty list, not a list holding null, when no card was
        // chosen.
        if (currentlySelectedTarget != null)
        {
            result.Add(currentlySelectedTarget);
        }

        onComplete.Invoke(result);
    }

    public void OnCardClicked(BoardCard clickedCard)
    {
        // Clicks outside a prompt, or on cards that aren't candidates, are ignored, so the
        // selection always comes from validTargets.
        if (!isTargetingPhase) return;
        if (!validTargets.Contains(clickedCard)) return;

        // Select the clicked target
        currentlySelectedTarget = clickedCard;

        if (messagePromptButton2 != null)
        {
            messagePromptButton2.interactable = true;
        }

        UpdateTargetHighlights();
    }

    private void UpdateTargetHighlights()
    {
        // Highlight every valid target, marking the selected one
        foreach (var card in validTargets)
        {
            // The card's parent zone sets the style: hand cards get an overlay child, while board
            // cards tint their zone.
            BoardZone zone = card.transform.parent.GetComponent<BoardZone>();
            if (zone != null)
            {
                if (zone.zoneType == BoardZone.ZoneType.Hand)
                {
                    // Dynamic overlay child object for the hand
                    if (!cardHighlightOverlays.ContainsKey(card))
                    {
                        GameObject overlay = new GameObject("TargetHighlightOverlay");
                        overlay.transform.SetParent(card.transform, false);
                        overlay.transform.SetAsLastSibling();
                        RectTransform rt = overlay.AddComponent<RectTransform>();
                        rt.anchorMin = Vector2.zero;
                        rt.anchorMax = Vector2.one;
                        rt.offsetMin = Vector2.zero;
                        rt.offsetMax = Vector2.zero;
                        UnityEngine.UI.Image img = overlay.AddComponent<UnityEngine.UI.Image>();
                        // Green marks the selected card and translucent magenta the others. The
                        // 0.4 alpha keeps the art visible, and with raycastTarget off, clicks pass
                        // through to the card.
                        img.color = (card == currentlySelectedTarget) ? new Color(0f, 1f, 0f, 0.4f) : new Color(1f, 0f, 1f, 0.4f);
                        img.raycastTarget = false;
                        cardHighlightOverlays.Add(card, overlay);
                    }
                    else
                    {
                        // The existing overlay is recoloured, so moving the selection shifts the
                        // green mark without creating objects.
                        cardHighlightOverlays[card].GetComponent<UnityEngine.UI.Image>().color = (card == currentlySelectedTarget) ? new Color(0f, 1f, 0f, 0.4f) : new Color(1f, 0f, 1f, 0.4f);
                    }
                }
                else
                {
                    // Standard zone highlight
                    if (card == currentlySelectedTarget)
                    {
                        // The selected board target always shows green, whatever the tag's colour.
                        zone.SetCustomHighlight(Color.green); 
                    }
                    else
                    {
                        zone.SetCustomHighlight(currentHighlightColor);
                    }
                }
            }
        }
    }

    private void ClearTargetHighlights()
    {
        foreach (var card in validTargets)
        {
            // The null-conditional skips a card that no longer has a parent.
            BoardZone zone = card.transform.parent?.GetComponent<BoardZone>();
            if (zone != null && zone.zoneType != BoardZone.ZoneType.Hand)
            {
                // Board zones are reset here; hand cards are handled by the overlay loop below.
                zone.SetHighlight(false);
            }
        }

        // Remove dynamic overlays
        foreach (var kvp in cardHighlightOverlays)
        {
            // The null check skips overlays already destroyed along with their card.
            if (kvp.Value != null) Destroy(kvp.Value);
        }
        // Emptied so that the next prompt builds fresh overlays.
        cardHighlightOverlays.Clear();
    }
}
