/*
 * Represents one card on the board. It chooses which face view to show, and it tracks damage,
 * status names, attached flux and gear, showing each on its own child panel. Changes come in
 * through AttachCard, TakeDamage, Heal and ApplyStatus. Each of these updates the fields,
 * refreshes the matching panel and usually writes a line to the combat log. The was*Active flags
 * record which panels are showing so that SetVisualsHidden can restore them. Strike and ability
 * availability is worked out from the turn, phase, zone and expanded cost lists, then handed to
 * the Pico view's buttons. A strike runs as a coroutine that waits on other managers before ending
 * the player's turn.
 */
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;

/// <summary>
/// Because it implements IPointerClickHandler, the EventSystem calls OnPointerClick when this
/// object's raycast target is clicked.
/// </summary>
public class BoardCard : MonoBehaviour, IPointerClickHandler
{
    /// <summary>
    /// SetFaceUp turns all three views off, then turns at most one back on, chosen by the card's
    /// type string.
    /// </summary>
    [Header("Visual Child Scripts")]
    public CardUI picoUI;
    public CommandCardUI commandUI;
    public FluxCardUI fluxUI;

    /// <summary>
    /// Active only while the card is face down.
    /// </summary>
    [Header("Card Back")]
    public GameObject cardBackVisual;

    /// <summary>
    /// Holds at most one AttachedFluxUI child per element string; attaching a second flux of the
    /// same element raises that child's count rather than adding a new child.
    /// </summary>
    [Header("Flux UI Elements")]
    public Transform attachedFluxPanel;
    public GameObject attachedFluxPrefab;

    /// <summary>
    /// A single gear slot: attaching gear overwrites the shown name.
    /// </summary>
    [Header("Gear UI Elements")]
    public GameObject attachedGearPanel;
    public TextMeshProUGUI attachedGearText;

    [Header("Damage UI Elements")]
    public GameObject damagePanel;
    public TextMeshProUGUI damageText;

    [Header("Condition UI Elements")]
    public GameObject conditionPanel;
    public TextMeshProUGUI conditionText;
    /// <summary>
    /// Holds upper-cased status names, shown one per line in the condition panel; ApplyStatus never
    /// adds the same name twice.
    /// </summary>
    public List<string> activeStatuses = new List<string>();

    public ElementSprite[] elementIcons;

    /// <summary>
    /// Set only through Setup. AttachCard, the status methods and ResetCardState read its name
    /// directly, so Setup must run before them.
    /// </summary>
    public CardData currentCardData { get; private set; }
    public bool isOpponentCard = false;

    /// <summary>
    /// Set by UseAbility and cleared by ResetCardState; while it is true, RefreshActionButtons
    /// keeps the ability button unavailable.
    /// </summary>
    public bool hasUsedAbilityThisTurn = false;

    public int turnPlayed = -1;

    /// <summary>
    /// Accumulated damage, shown as "-N" in the damage panel; Heal clamps it so it never drops
    /// below zero.
    /// </summary>
    public int currentDamage = 0;
    public int temporaryDamageModifier = 0;
    public int temporaryDamageReduction = 0;
    /// <summary>
    /// These flags record whether each panel should be visible, so SetVisualsHidden(false) restores
    /// only the panels that were meant to be on. Every method that shows or hides these panels
    /// keeps the flags in step.
    /// </summary>
    private bool wasGearActive = false;
    private bool wasDamageActive = false;
    private bool wasConditionActive = false;
    /// <summary>
    /// Remembered so that un-hiding the visuals brings back the same face.
    /// </summary>
    private bool isCurrentlyFaceUp = true;

    /// <summary>
    /// The data is stored before SetFaceUp runs because SetFaceUp reads it to pick the view.
    /// </summary>
    public void Setup(CardData card, bool isFaceUp = true)
    {
        currentCardData = card;
        SetFaceUp(isFaceUp);
    }

    public void SetFaceUp(bool isFaceUp)
    {
        // Types other than exactly "Pico", "Command" or "Flux", or a missing view, leave no face
        // view active even when face up. Each view's SetupCard receives null as its second
        // argument.
        isCurrentlyFaceUp = isFaceUp;

        // Hide all internal visual views first
        if (picoUI != null) picoUI.gameObject.SetActive(false);
        if (commandUI != null) commandUI.gameObject.SetActive(false);
        if (fluxUI != null) fluxUI.gameObject.SetActive(false);

        // Toggle the card back visual
        if (cardBackVisual != null) cardBackVisual.SetActive(!isFaceUp);

        // When the card is face down or has no data, only the card back (if face down) remains
        // visible.
        if (isFaceUp && currentCardData != null)
        {
            // Turn on and populate the specific card view matching the type
            if (currentCardData.type == "Pico" && picoUI != null)
            {
                picoUI.gameObject.SetActive(true);
                picoUI.SetupCard(currentCardData, null);
            }
            else if (currentCardData.type == "Command" && commandUI != null)
            {
                commandUI.gameObject.SetActive(true);
                commandUI.SetupCard(currentCardData, null);
            }
            else if (currentCardData.type == "Flux" && fluxUI != null)
            {
                fluxUI.gameObject.SetActive(true);
                fluxUI.SetupCard(currentCardData, null);
            }
        }
    }

    // Hides or restores the card's visual sub-components (Flux, Gear, Damage, Conditions)
    public void SetVisualsHidden(bool isHidden)
    {
        // Each panel's activeSelf is read before the panel is deactivated, so its state is
        // captured. Calling this with true twice in a row overwrites the flags with the
        // already-hidden state.
        if (isHidden)
        {
            if (picoUI != null) picoUI.gameObject.SetActive(false);
            if (commandUI != null) commandUI.gameObject.SetActive(false);
            if (fluxUI != null) fluxUI.gameObject.SetActive(false);
            if (cardBackVisual != null) cardBackVisual.SetActive(false);

            // The flux panel's state is not recorded, so restoring always re-enables it.
            if (attachedFluxPanel != null) attachedFluxPanel.gameObject.SetActive(false);

            if (attachedGearPanel != null)
            {
                wasGearActive = attachedGearPanel.activeSelf;
                attachedGearPanel.SetActive(false);
            }

            if (damagePanel != null)
            {
                wasDamageActive = damagePanel.activeSelf;
                damagePanel.SetActive(false);
            }

            if (conditionPanel != null)
            {
                wasConditionActive = conditionPanel.activeSelf;
                conditionPanel.SetActive(false);
            }
        }
        else
        {
            // SetFaceUp re-activates the card back and the correct face view for the remembered
            // orientation.
            SetFaceUp(isCurrentlyFaceUp);

            if (attachedFluxPanel != null) attachedFluxPanel.gameObject.SetActive(true);

            if (attachedGearPanel != null && wasGearActive) attachedGearPanel.SetActive(true);
            if (damagePanel != null && wasDamageActive) damagePanel.SetActive(true);
            if (conditionPanel != null && wasConditionActive) conditionPanel.SetActive(true);
        }
    }

    /// <summary>
    /// Only the attached card's data is read; the attached card object itself is neither stored nor
    /// re-parented here.
    /// </summary>
    public void AttachCard(BoardCard attachedCard)
    {
        if (attachedCard == null || attachedCard.currentCardData == null) return;

        // The owner's display name falls back to "Opponent" or "Player" when no MatchManager
        // exists.
        string colorHex = isOpponentCard ? "#EF4444" : "#3B82F6";
        string ownerName = isOpponentCard
            ? (MatchManager.Instance != null ? MatchManager.Instance.opponentName : "Opponent")
            : (MatchManager.Instance != null ? MatchManager.Instance.playerName : "Player");

        // Flux is detected by type and gear by subtype. A card matching neither causes no log
        // entry and no UI change.
        if (attachedCard.currentCardData.type == "Flux")
        {
            string fluxElem = attachedCard.currentCardData.element;
            CombatLogManager.Instance?.AddLog($"<color={colorHex}>{ownerName}</color> attaches <color=#F59E0B>{fluxElem} Flux</color> to <color=#F59E0B>{currentCardData.name}</color>.");

            if (attachedFluxPanel != null && attachedFluxPrefab != null)
            {
                AttachedFluxUI existingFlux = null;
                // This is a linear, case-sensitive search on the element string.
                foreach (Transform child in attachedFluxPanel)
                {
                    AttachedFluxUI fui = child.GetComponent<AttachedFluxUI>();
                    if (fui != null && fui.element == fluxElem)
                    {
                        existingFlux = fui;
                        break;
                    }
                }

                if (existingFlux != null)
                {
                    existingFlux.AddOne();
                }
                else
                {
                    // A new chip receives a colour and a sprite, each looked up
                    // case-insensitively; the sprite is null when no elementIcons entry matches.
                    AttachedFluxUI newFlux = Instantiate(attachedFluxPrefab, attachedFluxPanel).GetComponent<AttachedFluxUI>();
                    if (newFlux != null)
                    {
                        Sprite sprite = GetElementSprite(fluxElem);
                        newFlux.Setup(fluxElem, GetElementColor(fluxElem), sprite);
                    }
                }
            }
        }
        else if (attachedCard.currentCardData.subtype == "Gear")
        {
            CombatLogManager.Instance?.AddLog($"<color={colorHex}>{ownerName}</color> equips <color=#F59E0B>{attachedCard.currentCardData.name}</color> to <color=#F59E0B>{currentCardData.name}</color>.");

            if (attachedGearPanel != null)
            {
                attachedGearPanel.SetActive(true);
                if (attachedGearText != null)
                {
                    attachedGearText.text = attachedCard.currentCardData.name;
                }
                wasGearActive = true;
            }

        }
    }

    /// <summary>
    /// Carries flux chips, gear name, statuses and damage from an old card onto this one, without
    /// combat-log entries. Other per-card fields such as hasUsedAbilityThisTurn are not copied.
    /// </summary>
    public void TransferAttachmentsFrom(BoardCard oldPico)
    {
        if (oldPico == null) return;

        if (oldPico.attachedFluxPanel != null && attachedFluxPanel != null)
        {
            // Taking child 0 each pass works because SetParent removes the child from the old
            // panel and shrinks childCount. Passing false keeps each chip's local layout under the
            // new panel.
            while (oldPico.attachedFluxPanel.childCount > 0)
            {
                Transform child = oldPico.attachedFluxPanel.GetChild(0);
                child.SetParent(attachedFluxPanel, false);
            }
        }

        // Gear is copied only if the old card's gear panel is showing. Otherwise this card's gear
        // panel is left as it was.
        if (oldPico.attachedGearPanel != null && oldPico.attachedGearPanel.activeSelf)
        {
            if (attachedGearPanel != null)
            {
                attachedGearPanel.SetActive(true);
                if (attachedGearText != null && oldPico.attachedGearText != null)
                {
                    attachedGearText.text = oldPico.attachedGearText.text;
                }
                wasGearActive = true;
            }
        }

        // A new list is made so the two cards do not share one status list.
        activeStatuses = new List<string>(oldPico.activeStatuses);
        currentDamage = oldPico.currentDamage;
        UpdateDamageUI();
        UpdateConditionUI();
    }

    /// <summary>
    /// Decrements the first chip whose element matches exactly. What happens when its count reaches
    /// zero is up to AttachedFluxUI.RemoveOne. If no chip matches, nothing happens.
    /// </summary>
    public void RemoveFluxUI(string element)
    {
        if (attachedFluxPanel == null) return;

        foreach (Transform child in attachedFluxPanel)
        {
            AttachedFluxUI fui = child.GetComponent<AttachedFluxUI>();
            if (fui != null && fui.element == element)
            {
                fui.RemoveOne();
                break;
            }
        }
    }

    /// <summary>
    /// Clearing wasGearActive stops a later SetVisualsHidden(false) from showing the gear panel
    /// again.
    /// </summary>
    public void RemoveGearUI()
    {
        if (attachedGearPanel != null) attachedGearPanel.SetActive(false);
        if (attachedGearText != null) attachedGearText.text = "";
        wasGearActive = false;
    }

    /// <summary>
    /// Zero or negative amounts are ignored entirely, with no floating text and no shake.
    /// </summary>
    public void TakeDamage(int amount)
    {
        if (amount <= 0) return;

        currentDamage += amount;
        UpdateDamageUI();

        if (GameController.Instance != null && GameController.Instance.floatingTextPrefab != null)
        {
            // The floating text is spawned as a child of this card so it follows the card's
            // position.
            FloatingCombatText floating = Instantiate(GameController.Instance.floatingTextPrefab, transform).GetComponent<FloatingCombatText>();
            if (floating != null)
            {
                floating.Setup(amount, false);
            }
        }

        StartCoroutine(DamageShakeRoutine());
    }

    /// <summary>
    /// Shows the amount actually removed. Example: with damage 3 and a heal of 5, healed is 3,
    /// currentDamage becomes -2 and is clamped to 0, and the floating text shows 3.
    /// </summary>
    public void Heal(int amount)
    {
        if (amount <= 0 || currentDamage <= 0) return;

        int healed = Mathf.Min(amount, currentDamage);
        currentDamage -= amount;
        if (currentDamage < 0) currentDamage = 0;
        UpdateDamageUI();

        if (GameController.Instance != null && GameController.Instance.floatingTextPrefab != null)
        {
            FloatingCombatText floating = Instantiate(GameController.Instance.floatingTextPrefab, transform).GetComponent<FloatingCombatText>();
            if (floating != null)
            {
                floating.Setup(healed, true);
            }
        }

        StartCoroutine(HealPulseRoutine());
    }

    /// <summary>
    /// Each frame for 0.25 seconds, the card is offset by a random amount of up to ±10 on x and y.
    /// Afterwards it is put back at the local position captured at the start.
    /// </summary>
    private IEnumerator DamageShakeRoutine()
    {
        float duration = 0.25f;
        float elapsed = 0f;
        Vector3 originalPos = transform.localPosition;

        while (elapsed < duration)
        {
            elapsed += Time.deltaTime;
            float x = Random.Range(-10f, 10f);
            float y = Random.Range(-10f, 10f);
            transform.localPosition = originalPos + new Vector3(x, y, 0);
            yield return null;
        }
        transform.localPosition = originalPos;
    }

    /// <summary>
    /// Scales the card up to 1.15 times over 0.15 seconds, then back down over 0.15 seconds.
    /// Vector3.Lerp clamps t when the last frame overshoots, and the final line restores the exact
    /// original scale.
    /// </summary>
    private IEnumerator HealPulseRoutine()
    {
        float duration = 0.3f;
        float elapsed = 0f;
        Vector3 originalScale = transform.localScale;
        Vector3 targetScale = originalScale * 1.15f;

        while (elapsed < duration / 2f)
        {
            elapsed += Time.deltaTime;
            transform.localScale = Vector3.Lerp(originalScale, targetScale, elapsed / (duration / 2f));
            yield return null;
        }

        elapsed = 0f;
        while (elapsed < duration / 2f)
        {
            elapsed += Time.deltaTime;
            transform.localScale = Vector3.Lerp(targetScale, originalScale, elapsed / (duration / 2f));
            yield return null;
        }
        transform.localScale = originalScale;
    }

    /// <summary>
    /// Both the panel and the text are required, otherwise nothing updates. A damage of 4 shows
    /// "-4"; zero hides the panel and clears the flag.
    /// </summary>
    private void UpdateDamageUI()
    {
        if (damagePanel == null || damageText == null) return;

        if (currentDamage > 0)
        {
            damagePanel.SetActive(true);
            damageText.text = $"-{currentDamage}";
            wasDamageActive = true;
        }
        else
        {
            damagePanel.SetActive(false);
            damageText.text = "";
            wasDamageActive = false;
        }
    }

    /// <summary>
    /// With statuses ["POISONED","STUNNED"], the text becomes two lines in list order.
    /// </summary>
    private void UpdateConditionUI()
    {
        if (conditionPanel == null || conditionText == null) return;

        if (activeStatuses.Count > 0)
        {
            conditionPanel.SetActive(true);
            conditionText.text = string.Join("\n", activeStatuses);
            wasConditionActive = true;
        }
        else
        {
            conditionPanel.SetActive(false);
            conditionText.text = "";
            wasConditionActive = false;
        }
    }

    /// <summary>
    /// Names are stored upper-cased. A status that is already present is ignored silently, without
    /// a log entry.
    /// </summary>
    public void ApplyStatus(string status)
    {
        if (string.IsNullOrEmpty(status)) return;
        string s = status.ToUpper();

        if (!activeStatuses.Contains(s))
        {
            activeStatuses.Add(s);
            CombatLogManager.Instance?.AddLog($"<color=#8B5CF6><b>STATUS:</b></color> <color=#F59E0B>{currentCardData.name}</color> is now <color=#8B5CF6>{s}</color>!");
            UpdateConditionUI();
        }
    }

    /// <summary>
    /// "ALL" clears every status, while "ALL_NEGATIVE" removes only the four names listed. Both log
    /// a cleanse even when nothing was removed. A single named status logs only if it was present.
    /// </summary>
    public void RemoveStatus(string status)
    {
        if (string.IsNullOrEmpty(status)) return;
        string s = status.ToUpper();
        
        if (s == "ALL" || s == "ALL_NEGATIVE")
        {
            if (s == "ALL_NEGATIVE")
            {
                activeStatuses.Remove("POISONED");
                activeStatuses.Remove("SCORCHED");
                activeStatuses.Remove("STUNNED");
                activeStatuses.Remove("STRIKE_LOCKED");
            }
            else
            {
                activeStatuses.Clear();
            }
            CombatLogManager.Instance?.AddLog($"<color=#8B5CF6><b>STATUS:</b></color> <color=#F59E0B>{currentCardData.name}</color> was cleansed of {(s == "ALL_NEGATIVE" ? "negative " : "")}statuses.");
            UpdateConditionUI();
            return;
        }

        if (activeStatuses.Contains(s))
        {
            activeStatuses.Remove(s);
            CombatLogManager.Instance?.AddLog($"<color=#8B5CF6><b>STATUS:</b></color> <color=#F59E0B>{currentCardData.name}</color> is no longer <color=#8B5CF6>{s}</color>.");
            UpdateConditionUI();
        }
    }

    /// <summary>
    /// The check is case-insensitive because stored names are always upper-case.
    /// </summary>
    public bool HasStatus(string status)
    {
        if (string.IsNullOrEmpty(status)) return false;
        return activeStatuses.Contains(status.ToUpper());
    }

    /// <summary>
    /// Clears statuses only; damage and attachments remain.
    /// </summary>
    public void ClearStatusEffects()
    {
        activeStatuses.Clear();
        CombatLogManager.Instance?.AddLog($"<color=#8B5CF6><b>STATUS:</b></color> <color=#F59E0B>{currentCardData.name}</color> was Recalled! Status effects cleansed.");
        UpdateConditionUI();
    }

    /// <summary>
    /// Resets statuses, damage, both temporary modifiers and the ability flag. Flux and gear panels
    /// are left untouched. The message goes to the Unity console rather than the combat log.
    /// </summary>
    public void ResetCardState()
    {
        activeStatuses.Clear();
        currentDamage = 0;
        temporaryDamageModifier = 0;
        temporaryDamageReduction = 0;
        hasUsedAbilityThisTurn = false;

        UpdateDamageUI();
        UpdateConditionUI();

        Debug.Log($"<color=magenta>STATUS:</color> {currentCardData.name} left the board! All effects and damage cleansed.");
    }

    /// <summary>
    /// Returns the icon of the first elementIcons entry whose name matches case-insensitively, or
    /// null when there is none.
    /// </summary>
    private Sprite GetElementSprite(string element)
    {
        if (elementIcons == null) return null;

        foreach (var ei in elementIcons)
        {
            if (ei.elementName.ToLower() == element.ToLower())
            {
                return ei.icon;
            }
        }
        return null;
    }

    /// <summary>
    /// Gives a fixed colour for each known element name, ignoring case; any other name gets white.
    /// </summary>
    private Color GetElementColor(string element)
    {
        switch (element.ToLower())
        {
            case "pyro": return new Color32(239, 68, 68, 255);
            case "terra": return new Color32(249, 115, 22, 255);
            case "volt": return new Color32(234, 179, 8, 255);
            case "bio": return new Color32(34, 197, 94, 255);
            case "hydro": return new Color32(59, 130, 246, 255);
            case "aether": return new Color32(168, 85, 247, 255);
            case "null": return new Color32(107, 114, 128, 255);
            default: return Color.white;
        }
    }

    /// <summary>
    /// Expands per-element counts into one entry per unit in a fixed element order. Example:
    /// s1CostPyro 2 and s1CostNull 1 give ["Pyro","Pyro","Null"]. Returns an empty list when there
    /// is no data.
    /// </summary>
    private List<string> GetS1CostList()
    {
        List<string> costs = new List<string>();
        if (currentCardData == null) return costs;
        for (int i = 0; i < currentCardData.s1CostPyro; i++) costs.Add("Pyro");
        for (int i = 0; i < currentCardData.s1CostTerra; i++) costs.Add("Terra");
        for (int i = 0; i < currentCardData.s1CostVolt; i++) costs.Add("Volt");
        for (int i = 0; i < currentCardData.s1CostBio; i++) costs.Add("Bio");
        for (int i = 0; i < currentCardData.s1CostHydro; i++) costs.Add("Hydro");
        for (int i = 0; i < currentCardData.s1CostAether; i++) costs.Add("Aether");
        for (int i = 0; i < currentCardData.s1CostNull; i++) costs.Add("Null");
        return costs;
    }

    /// <summary>
    /// Same expansion and order as GetS1CostList, using the second strike's costs.
    /// </summary>
    private List<string> GetS2CostList()
    {
        List<string> costs = new List<string>();
        if (currentCardData == null) return costs;
        for (int i = 0; i < currentCardData.s2CostPyro; i++) costs.Add("Pyro");
        for (int i = 0; i < currentCardData.s2CostTerra; i++) costs.Add("Terra");
        for (int i = 0; i < currentCardData.s2CostVolt; i++) costs.Add("Volt");
        for (int i = 0; i < currentCardData.s2CostBio; i++) costs.Add("Bio");
        for (int i = 0; i < currentCardData.s2CostHydro; i++) costs.Add("Hydro");
        for (int i = 0; i < currentCardData.s2CostAether; i++) costs.Add("Aether");
        for (int i = 0; i < currentCardData.s2CostNull; i++) costs.Add("Null");
        return costs;
    }

    /// <summary>
    /// True if either named strike is affordable. Unlike RefreshActionButtons, it does not check
    /// phase, owner or zone.
    /// </summary>
    public bool CanStrike()
    {
        if (currentCardData == null || currentCardData.type != "Pico") return false;
        
        // On turn 1 during Player1's turn, no strike is allowed; the same test appears as
        // isGenesisTurn below.
        if (TurnManager.Instance != null && TurnManager.Instance.currentTurnNumber == 1 && TurnManager.Instance.currentTurn == TurnManager.PlayerTurn.Player1)
        {
            return false;
        }
        
        bool s1 = !string.IsNullOrEmpty(currentCardData.s1Name) && StrikeValidator.CanAffordStrike(this, GetS1CostList());
        bool s2 = !string.IsNullOrEmpty(currentCardData.s2Name) && StrikeValidator.CanAffordStrike(this, GetS2CostList());
        
        return s1 || s2;
    }

    /// <summary>
    /// Works out ability and strike availability and passes the results to the Pico view's buttons.
    /// It does nothing for non-Pico cards or when the Pico view is missing.
    /// </summary>
    public void RefreshActionButtons(bool isInspecting)
    {
        if (picoUI == null || currentCardData == null || currentCardData.type != "Pico") return;

        bool isMainPhase = TurnManager.Instance != null && TurnManager.Instance.currentTurn == TurnManager.PlayerTurn.Player1 && TurnManager.Instance.currentPhase == TurnManager.TurnPhase.Main;
        bool isPlayerCard = !isOpponentCard;

        DraggableCard dc = GetComponent<DraggableCard>();
        // While the card is being inspected or dragged, its recorded originalParent decides the
        // zone instead of its current parent.
        Transform activeParent = (dc != null && dc.originalParent != null && (dc.isInspecting || dc.isDragging)) ? dc.originalParent : transform.parent;
        BoardZone currentZone = activeParent?.GetComponent<BoardZone>();

        bool isVanguard = currentZone != null && currentZone.zoneType == BoardZone.ZoneType.Vanguard;
        bool isRearguard = currentZone != null && currentZone.zoneType == BoardZone.ZoneType.Rearguard;
        bool isVanOrRear = isVanguard || isRearguard;

        // The ability needs abilityType "ACTIVE" (in any case), a named ability, Player1's main
        // phase, this player's own card in Vanguard or Rearguard, and no use yet this turn.
        bool hasActive = currentCardData.abilityType != null && currentCardData.abilityType.ToUpper() == "ACTIVE";
        bool isAbilityAvailable = isMainPhase && isPlayerCard && isVanOrRear &&
                                 !string.IsNullOrEmpty(currentCardData.abilityName) &&
                                 hasActive && !hasUsedAbilityThisTurn;

        // Check ability cost requirement
        if (isAbilityAvailable)
        {
            // For a cost containing "DISCARD 1 CARD", at least one card must be in the player's
            // hand. Children named "Frame" are not counted as cards.
            if (!string.IsNullOrEmpty(currentCardData.abilityCost) && currentCardData.abilityCost.ToUpper().Contains("DISCARD 1 CARD"))
            {
                int handSize = 0;
                foreach (Transform child in GameController.Instance.playerHandZone.transform)
                {
                    if (child.name != "Frame") handSize++;
                }
                if (handSize == 0)
                {
                    isAbilityAvailable = false;
                }
            }
        }

        bool isGenesisTurn = TurnManager.Instance != null && TurnManager.Instance.currentTurnNumber == 1 && TurnManager.Instance.currentTurn == TurnManager.PlayerTurn.Player1;

        // Unlike the ability, strikes are offered only from the Vanguard zone.
        bool s1Available = isMainPhase && isPlayerCard && isVanguard &&
                          !string.IsNullOrEmpty(currentCardData.s1Name) &&
                          StrikeValidator.CanAffordStrike(this, GetS1CostList()) && !isGenesisTurn;

        bool s2Available = isMainPhase && isPlayerCard && isVanguard &&
                          !string.IsNullOrEmpty(currentCardData.s2Name) &&
                          StrikeValidator.CanAffordStrike(this, GetS2CostList()) && !isGenesisTurn;

        picoUI.ToggleActionButtons(isInspecting, this, isAbilityAvailable, s1Available, s2Available);
    }

    /// <summary>
    /// Closes any inspect view first. The log entry, the used flag and execution happen only when
    /// abilityLogic has entries.
    /// </summary>
    public void UseAbility()
    {
        DraggableCard dc = GetComponent<DraggableCard>();
        if (dc != null)
        {
            dc.StopInspect();
        }

        if (currentCardData.abilityLogic != null && currentCardData.abilityLogic.Count > 0)
        {
            string colorHex = isOpponentCard ? "#EF4444" : "#3B82F6";
            string ownerName = isOpponentCard
                ? (MatchManager.Instance != null ? MatchManager.Instance.opponentName : "Opponent")
                : (MatchManager.Instance != null ? MatchManager.Instance.playerName : "Player");

            CombatLogManager.Instance?.AddLog($"<color={colorHex}>{ownerName}</color>'s <color=#F59E0B>{currentCardData.name}</color> activates ability: <color=#10B981>{currentCardData.abilityName}</color>!");
            // The flag is set before execution starts, so a refresh during execution already shows
            // the ability as used.
            hasUsedAbilityThisTurn = true;

            // Execute logic!
            if (LogicInterpreter.Instance != null)
            {
                // The interpreter coroutine runs on this card, so Unity stops it if this card's
                // GameObject is deactivated or destroyed.
                StartCoroutine(LogicInterpreter.Instance.ExecuteLogicBlock(currentCardData.abilityLogic, this));
            }
        }
    }

    /// <summary>
    /// Closes any inspect view first, then resolves strike 1 via ResolveStrikeRoutine.
    /// </summary>
    public void UseStrike1()
    {
        DraggableCard dc = GetComponent<DraggableCard>();
        if (dc != null)
        {
            dc.StopInspect();
        }
        StartCoroutine(ResolveStrikeRoutine(1));
    }

    /// <summary>
    /// Same as UseStrike1, but for strike 2.
    /// </summary>
    public void UseStrike2()
    {
        DraggableCard dc = GetComponent<DraggableCard>();
        if (dc != null)
        {
            dc.StopInspect();
        }
        StartCoroutine(ResolveStrikeRoutine(2));
    }

    /// <summary>
    /// Runs the strike, waits until the interpreter, the card picker and any targeting prompt are
    /// all idle, then pauses 0.5 seconds. Only after that does it end the turn.
    /// </summary>
    private IEnumerator ResolveStrikeRoutine(int strikeIndex)
    {
        if (MatchManager.Instance != null)
        {
            MatchManager.Instance.ExecuteStrike(this, strikeIndex);
        }

        // A one-frame wait means the checks below read the managers' state after this frame's work
        // has run.
        yield return null;

        if (LogicInterpreter.Instance != null)
        {
            yield return new WaitWhile(() => LogicInterpreter.Instance.IsExecuting);
        }

        if (CardPickerManager.Instance != null)
        {
            yield return new WaitWhile(() => CardPickerManager.Instance.pickerPanel.activeSelf);
        }

        if (TargetingPromptManager.Instance != null)
        {
            yield return new WaitWhile(() => TargetingPromptManager.Instance.isTargetingPhase);
        }

        yield return new WaitForSeconds(0.5f);
        // The turn is ended only if it is still Player1's turn, since it may already have changed
        // during the waits.
        if (TurnManager.Instance != null && TurnManager.Instance.currentTurn == TurnManager.PlayerTurn.Player1)
        {
            TurnManager.Instance.EndTurn();
        }
    }

    /// <summary>
    /// Only left clicks made during a targeting phase are forwarded; every other click is ignored.
    /// </summary>
    public void OnPointerClick(PointerEventData eventData)
    {
        if (eventData.button == PointerEventData.InputButton.Left)
        {
            if (TargetingPromptManager.Instance != null && TargetingPromptManager.Instance.isTargetingPhase)
            {
                TargetingPromptManager.Instance.OnCardClicked(this);
            }
        }
    }
}
