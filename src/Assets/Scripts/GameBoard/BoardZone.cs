/*
 * Handles one board area in a drag-and-drop card UI. While a card is dragged it highlights or
 * enlarges the frame when the move is legal, and on drop it routes the card by the destination's
 * zoneType: to a discard pile, a play zone, a hand, or a lane that may already hold a Pico.
 * GameController.Instance decides legality and runs the board helpers, TurnManager.Instance
 * supplies turn state and per-turn flags, and CombatLogManager records each action. Moves start
 * AnimateToZone on the cards and then SortZoneRoutine, which waits for every animation in the zone
 * and in incomingCards to finish before it puts the active Pico on top. Hand zones also rescale
 * their cards every frame so they fit the zone's width.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using System.Collections;
using System.Collections.Generic;

/// <summary>
/// Unity's EventSystem calls OnDrop, OnPointerEnter and OnPointerExit through these interfaces when
/// this object receives the pointer.
/// </summary>
public class BoardZone : MonoBehaviour, IDropHandler, IPointerEnterHandler, IPointerExitHandler
{
    public enum ZoneType { Vanguard, Rearguard, Hand, Deck, Discard, PlayZone, Domain }
    /// <summary>
    /// Selects the OnDrop branch a drop takes, whether Update fits the hand, and whether hovering
    /// tints or enlarges the frame.
    /// </summary>
    public ZoneType zoneType;

    [Header("Zone Ownership")]
    public bool isOpponentZone; // Sets whether this specific zone belongs to the Opponent or Player

    [Header("Highlight Settings")]
    public UnityEngine.UI.Image frameImage;
    /// <summary>
    /// Taken once in Start from frameImage. SetHighlight(false) goes back to this colour, so a
    /// colour applied before Start becomes the baseline.
    /// </summary>
    private Color originalColor;
    public Color legalHighlightColor = new Color(0f, 1f, 1f, 0.6f); // Cyan, semi-transparent

    [Header("Hover Settings")]
    public float hoverScale = 1.2f;
    public Color playZoneHoverColor = Color.green;

    [Header("Hand Scaling Settings")]
    public float defaultHandSpacing;
    private UnityEngine.UI.HorizontalLayoutGroup layoutGroup;
    private UnityEngine.RectTransform rectTransform;

    /// <summary>
    /// A card listed here makes IsEmpty report the zone as occupied before the card arrives.
    /// SortZoneRoutine also waits on these cards, and it skips null entries.
    /// </summary>
    public List<DraggableCard> incomingCards = new List<DraggableCard>();
    void Start()
    {
        // With no frame assigned in the inspector, the Image on this same object is used, so hover
        // scaling then scales the zone itself.
        if (frameImage == null)
        {
            frameImage = GetComponent<Image>();
        }

        if (frameImage != null)
        {
            originalColor = frameImage.color;
        }

        layoutGroup = GetComponent<UnityEngine.UI.HorizontalLayoutGroup>();
        rectTransform = GetComponent<UnityEngine.RectTransform>();
        // Copies the layout group's spacing only when the inspector value was left at zero, so a
        // configured non-zero spacing wins.
        if (layoutGroup != null && defaultHandSpacing == 0f)
        {
            defaultHandSpacing = layoutGroup.spacing;
        }
    }

    void Update()
    {
        // Only hand zones that have both a HorizontalLayoutGroup and a RectTransform are fitted;
        // other zones skip the work.
        if (zoneType == ZoneType.Hand && layoutGroup != null && rectTransform != null)
        {
            int childCount = transform.childCount;
            if (childCount > 0)
            {
                // Fallback width for when no child yet reports a positive width, for example
                // before the layout has been built.
                float cardWidth = 250f;
                // The first child with a positive width is taken as the width of every card.
                foreach (Transform child in transform)
                {
                    RectTransform childRT = child.GetComponent<RectTransform>();
                    if (childRT != null && childRT.rect.width > 0)
                    {
                        cardWidth = childRT.rect.width;
                        break;
                    }
                }

                float totalPadding = layoutGroup.padding.left + layoutGroup.padding.right;
                float availableWidth = rectTransform.rect.width - totalPadding;
                
                // Example: 5 cards 250 wide with spacing 10 need 1250 + 40 = 1290.
                float totalIdealWidth = (cardWidth * childCount) + (defaultHandSpacing * (childCount - 1));
                
                float scale = 1f;
                // With 1000 available, the 1290 above gives a scale of about 0.775. A zero or
                // negative availableWidth leaves the scale at 1 instead of giving a zero or
                // negative scale.
                if (totalIdealWidth > availableWidth && availableWidth > 0)
                {
                    scale = availableWidth / totalIdealWidth;
                }

                foreach (Transform child in transform)
                {
                    child.localScale = Vector3.one * scale;
                }

                // Narrows the gaps by the width each card lost. With the numbers above, 10 - 250 *
                // 0.225 = -46.25, so the cards overlap. When the cards fit, the scale is 1 and the
                // spacing returns to defaultHandSpacing.
                layoutGroup.spacing = defaultHandSpacing - (cardWidth * (1 - scale)); 
            }
        }
    }

    /// <summary>
    /// Shows the legal-target colour or restores the colour captured in Start. This is a no-op when
    /// no frame image exists.
    /// </summary>
    public void SetHighlight(bool isLegal)
    {
        if (frameImage != null)
        {
            frameImage.color = isLegal ? legalHighlightColor : originalColor;
        }
    }

    /// <summary>
    /// Undoes the hoverScale enlargement that OnPointerEnter applied to the frame's transform.
    /// </summary>
    public void ResetScale()
    {
        if (frameImage != null)
        {
            frameImage.transform.localScale = Vector3.one;
        }
    }

    /// <summary>
    /// Scans the children from last to first and returns the first BoardCard whose data type is
    /// "Pico", or null if there is none. SortZoneRoutine puts the active Pico last, so it is found
    /// first.
    /// </summary>
    public BoardCard GetActivePico()
    {
        for (int i = transform.childCount - 1; i >= 0; i--)
        {
            Transform child = transform.GetChild(i);
            BoardCard card = child.GetComponent<BoardCard>();
            if (card != null && card.currentCardData != null && card.currentCardData.type == "Pico")
            {
                return card;
            }
        }
        return null;
    }
    /// <summary>
    /// The zone is occupied if any card is still travelling here or any child carries a BoardCard.
    /// Children without a BoardCard do not count.
    /// </summary>
    public bool IsEmpty()
    {
        if (incomingCards.Count > 0) return false; // A card is traveling here

        foreach (Transform child in transform)
        {
            // Loop through the stack to find actual cards, ignoring empty child objects!
            if (child.GetComponent<BoardCard>() != null) return false;
        }
        return true; // Zone is 100% empty!
    }

    public void OnPointerEnter(PointerEventData eventData)
    {
        // Check if we are actively dragging a card before trying to highlight!
        if (GameController.Instance != null && GameController.Instance.currentlyDraggedCard != null)
        {
            // The hover feedback appears only while the dragged object's DraggableCard reports
            // isDragging. A card that is merely selected gets no highlight.
            DraggableCard drag = GameController.Instance.currentlyDraggedCard.GetComponent<DraggableCard>();
            if (drag != null && drag.isDragging)
            {
                if (GameController.Instance.IsLegalMove(GameController.Instance.currentlyDraggedCard, this))
                {
                    if (frameImage != null)
                    {
                        // A play zone shows a legal hover with a colour tint. Every other zone
                        // type enlarges its frame by hoverScale instead.
                        if (zoneType == ZoneType.PlayZone)
                        {
                            frameImage.color = playZoneHoverColor; // Hover color
                        }
                        else
                        {
                            frameImage.transform.localScale = Vector3.one * hoverScale;
                        }
                    }
                }
            }
        }
    }

    public void OnPointerExit(PointerEventData eventData)
    {
        // Leaving a play zone restores the legal-target colour rather than the original colour, so
        // the zone stays marked while the drag goes on. If nothing is being dragged, isLegal stays
        // false and the original colour returns.
        ResetScale();
        if (zoneType == ZoneType.PlayZone && frameImage != null)
        {
            bool isLegal = false;
            if (GameController.Instance != null && GameController.Instance.currentlyDraggedCard != null)
            {
                isLegal = GameController.Instance.IsLegalMove(GameController.Instance.currentlyDraggedCard, this);
            }
            SetHighlight(isLegal);
        }
    }

    public void OnDrop(PointerEventData eventData)
    {
        // Clears the hover visuals first, so they are removed even when the drop is rejected
        // below.
        ResetScale();
        
        if (zoneType == ZoneType.PlayZone && frameImage != null)
        {
            SetHighlight(false);
        }

        if (eventData.pointerDrag != null)
        {
            DraggableCard draggable = eventData.pointerDrag.GetComponent<DraggableCard>();
            BoardCard droppedCard = eventData.pointerDrag.GetComponent<BoardCard>();

            // A drop is handled only when the dragged object is both a DraggableCard and a
            // BoardCard and is still flagged as dragging.
            if (draggable != null && droppedCard != null && draggable.isDragging)
            {
                // An illegal move returns here without moving anything, and CheckForRearguardGaps
                // is not run for it.
                if (GameController.Instance.IsLegalMove(droppedCard, this))
                {
                    // The source zone is read from the parent the card had when the drag began,
                    // not from its current parent.
                    BoardZone oldZone = draggable.originalParent.GetComponent<BoardZone>();

                    // Track turnPlayed the exact moment it leaves the Hand!
                    if (oldZone.zoneType == ZoneType.Hand && TurnManager.Instance != null)
                    {
                        // A card leaving a hand during Setup records turn 1. Otherwise it records
                        // TurnManager's current turn number.
                        droppedCard.turnPlayed = TurnManager.Instance.currentTurn == TurnManager.PlayerTurn.Setup ? 1 : TurnManager.Instance.currentTurnNumber;
                    }

                    // Setup DESTINATION rotation context
                    bool isSetup = TurnManager.Instance != null && TurnManager.Instance.currentTurn == TurnManager.PlayerTurn.Setup;
                    // Outside Setup this is null. During Setup it is true for player zones and
                    // false for opponent zones, and it is passed to AnimateToZone for most moves
                    // below.
                    bool? targetIsSetupSide = isSetup ? (bool?)!isOpponentZone : null;

                    string logColor = droppedCard.isOpponentCard ? "#EF4444" : "#3B82F6";
                    // The display name falls back to "Opponent" or "Player" when no MatchManager
                    // instance exists.
                    string ownerName = droppedCard.isOpponentCard ? (MatchManager.Instance != null ? MatchManager.Instance.opponentName : "Opponent") : (MatchManager.Instance != null ? MatchManager.Instance.playerName : "Player");

                    if (zoneType == ZoneType.Discard)
                    {
                        // Only discards from a hand or a lane are logged. Discards from any other
                        // zone type move without a log entry.
                        if (oldZone.zoneType == ZoneType.Hand || oldZone.zoneType == ZoneType.Vanguard || oldZone.zoneType == ZoneType.Rearguard)
                        {
                            CombatLogManager.Instance?.AddLog($"<color={logColor}>{ownerName}</color> manually discards <color=#F59E0B>{droppedCard.currentCardData.name}</color>.");
                        }

                        // Pass false to keep it face-up during transit to discard pile!
                        draggable.AnimateToZone(this, 0.25f, flipToFaceUp: false);
                        // The card state is reset as soon as the 0.25 s animation starts, not when
                        // the card arrives.
                        droppedCard.ResetCardState();

                        // When retiring Vanguard/Rearguard, face-up descendants immediately join the discard pile!
                        if (oldZone.zoneType == ZoneType.Vanguard || oldZone.zoneType == ZoneType.Rearguard)
                        {
                            // Every other DraggableCard child of the old lane is sent to this same
                            // discard zone, so the whole stack leaves together.
                            foreach (Transform child in oldZone.transform)
                            {
                                DraggableCard childDraggable = child.GetComponent<DraggableCard>();
                                if (childDraggable != null && childDraggable.gameObject != draggable.gameObject)
                                {
                                    childDraggable.AnimateToZone(this, 0.25f, flipToFaceUp: false);
                                }
                            }
                        }
                    }
                    else if (zoneType == ZoneType.PlayZone)
                    {
                        CombatLogManager.Instance?.AddLog($"<color={logColor}>{ownerName}</color> plays <color=#F59E0B>{droppedCard.currentCardData.name}</color>.");
                        // targetIsSetupSide is null outside Setup.
                        draggable.AnimateToZone(this, 0.25f, targetIsSetupSide); // Pass null normally, keeps card face-up!
                        
                        if (TurnManager.Instance != null)
                        {
                            // The card's subtype sets the matching once-per-turn flag on
                            // TurnManager. A card whose subtype is neither of these two sets no
                            // flag.
                            if (droppedCard.currentCardData.subtype == "Agent")
                            {
                                TurnManager.Instance.hasPlayedAgentThisTurn = true;
                            }
                            if (droppedCard.currentCardData.subtype == "Domain")
                            {
                                TurnManager.Instance.hasPlayedDomainThisTurn = true;
                            }
                        }
                        // This runs on this zone, so the coroutine's first 0.25 s wait matches the
                        // length of the animation just started.
                        StartCoroutine(ResolveCommandRoutine(draggable));
                    }
                    else if (zoneType == ZoneType.Hand)
                    {
                        // Face up in the player's hand, face down in the opponent's
                        bool? targetFaceUp = !isOpponentZone;
                        draggable.AnimateToZone(this, 0.25f, targetFaceUp);
                        // A value of -1 marks the card as not played.
                        droppedCard.turnPlayed = -1; // Exhaustion/Action Reset: Moving cards to hand resets didPlaceAction
                        
                        // Both hands are re-sorted, and each sort waits for its in-flight
                        // animations before it reorders.
                        StartCoroutine(SortZoneRoutine());
                        if (oldZone != null)
                        {
                            StartCoroutine(oldZone.SortZoneRoutine());
                        }
                    }
                    else
                    {
                        // Check for Pico Upgrade or Attachment Drop
                        BoardCard targetPico = GetActivePico();
                        if (targetPico != null && targetPico.gameObject != draggable.gameObject)
                        {
                            // During Setup an occupied lane always swaps, before any upgrade or
                            // attachment rule is checked.
                            if (isSetup)
                            {
                                // SETUP SWAP! Send the existing pico back to where the dragged card came from
                                DraggableCard existing = targetPico.GetComponent<DraggableCard>();
                                if (existing != null && oldZone != null)
                                {
                                    bool? existingFaceUp = null;
                                    // A Pico sent back to a hand also has its turnPlayed reset to
                                    // -1, like any card moved to a hand.
                                    if (oldZone.zoneType == ZoneType.Hand)
                                    {
                                        existingFaceUp = !oldZone.isOpponentZone;
                                        targetPico.turnPlayed = -1; // Reset action counter on setup swap back to hand
                                    }
                                    else
                                    {
                                        existingFaceUp = !oldZone.isOpponentZone;
                                    }
                                    existing.AnimateToZone(oldZone, 0.25f, existingFaceUp);
                                }
                                draggable.AnimateToZone(this, 0.25f, targetIsSetupSide);
                                StartCoroutine(SortZoneRoutine());
                                if (oldZone != null) StartCoroutine(oldZone.SortZoneRoutine());
                            }
                            else if (GameController.Instance.IsValidUpgrade(droppedCard, targetPico))
                            {
                                CombatLogManager.Instance?.AddLog($"<color={logColor}>{ownerName}</color> upgrades <color=#F59E0B>{targetPico.currentCardData.name}</color> into <color=#F59E0B>{droppedCard.currentCardData.name}</color>!");
                                // Pico Upgrade Execution!
                                draggable.AnimateToZone(this, 0.25f, targetIsSetupSide);
                                
                                // The existing Pico's attachments are moved onto the card that
                                // upgrades it.
                                droppedCard.TransferAttachmentsFrom(targetPico);
                                
                                StartCoroutine(SortZoneRoutine());
                            }
                            else if (GameController.Instance.IsValidAttachment(droppedCard, targetPico))
                            {
                                // Standard Attachment
                                draggable.AnimateToZone(this, 0.25f, targetIsSetupSide);
                                // Only cards of type "Flux" set the Flux flag.
                                if (droppedCard.currentCardData.type == "Flux" && TurnManager.Instance != null)
                                {
                                    TurnManager.Instance.hasPlayedFluxThisTurn = true;
                                }
                                targetPico.AttachCard(droppedCard);
                                StartCoroutine(SortZoneRoutine());
                            }
                            else if (oldZone.zoneType == ZoneType.Vanguard && zoneType == ZoneType.Rearguard || oldZone.zoneType == ZoneType.Rearguard && zoneType == ZoneType.Vanguard)
                            {
                                // ===================================================================
                                // LOCAL ZONE RECALL & ACTIVE COUNTER CONTINUITY
                                // ===================================================================
                                // Determine actual zones for Vanguard vs Target card
                                BoardZone vanguardZone = oldZone.zoneType == ZoneType.Vanguard ? oldZone : this;
                                // Example: a drag from Rearguard onto Vanguard makes this zone the
                                // vanguardZone and oldZone the targetZone.
                                BoardZone targetZone = oldZone.zoneType == ZoneType.Rearguard ? oldZone : this;

                                // The same example gives vanguardCard as this zone's active Pico
                                // and targetCard as the dragged card.
                                BoardCard vanguardCard = oldZone.zoneType == ZoneType.Vanguard ? droppedCard : vanguardZone.GetActivePico();
                                BoardCard targetCard = oldZone.zoneType == ZoneType.Rearguard ? droppedCard : targetZone.GetActivePico();

                                if (vanguardCard != null && targetCard != null)
                                {
                                    CombatLogManager.Instance?.AddLog($"<color={logColor}>{ownerName}</color> recalls <color=#F59E0B>{vanguardCard.currentCardData.name}</color> and promotes <color=#F59E0B>{targetCard.currentCardData.name}</color>!");
                                }

                                if (vanguardCard != null)
                                {
                                    // The recall cost is read from the Vanguard card's data and
                                    // handed to GameController together with the Vanguard's zone.
                                    // Its status effects are cleared afterwards.
                                    int recallCost = vanguardCard.currentCardData.recall;
                                    GameController.Instance.PayRecallCost(vanguardZone, vanguardCard, recallCost);
                                    vanguardCard.ClearStatusEffects();
                                    
                                    // Enforce the once-per-turn Vanguard recall lock exclusively
                                    if (TurnManager.Instance != null)
                                    {
                                        TurnManager.Instance.hasRecalledVanguardThisTurn = true;
                                    }
                                }

                                // Gather ALL descendants/children of both zones *before* swapping them
                                List<DraggableCard> vanguardChildren = new List<DraggableCard>();
                                List<DraggableCard> targetChildren = new List<DraggableCard>();

                                // Both stacks are gathered before any animation starts, so each
                                // list holds the pre-swap contents. The dragged card is left out
                                // of both scans.
                                foreach (Transform child in vanguardZone.transform)
                                {
                                    DraggableCard childDraggable = child.GetComponent<DraggableCard>();
                                    if (childDraggable != null && childDraggable.gameObject != draggable.gameObject) 
                                    {
                                        vanguardChildren.Add(childDraggable);
                                    }
                                }

                                foreach (Transform child in targetZone.transform)
                                {
                                    DraggableCard childDraggable = child.GetComponent<DraggableCard>();
                                    if (childDraggable != null && childDraggable.gameObject != draggable.gameObject) 
                                    {
                                        targetChildren.Add(childDraggable);
                                    }
                                }

                                // The dragged card is added once to the list of the zone it came
                                // from, so it travels with its own stack.
                                if (oldZone == vanguardZone)
                                {
                                    vanguardChildren.Add(draggable); // Include dragged card in travel
                                }
                                else
                                {
                                    targetChildren.Add(draggable); // Include dragged card in travel
                                }

                                // Animate all children into their swapped containers
                                foreach (DraggableCard c in vanguardChildren)
                                {
                                    // The Vanguard stack goes to the Rearguard zone and the
                                    // Rearguard stack goes to the Vanguard zone.
                                    c.AnimateToZone(targetZone, 0.25f, targetIsSetupSide);
                                }

                                foreach (DraggableCard c in targetChildren)
                                {
                                    c.AnimateToZone(vanguardZone, 0.25f, targetIsSetupSide);
                                }

                                // Each zone's sort waits for its own incoming animations before it
                                // restores the active Pico on top.
                                StartCoroutine(vanguardZone.SortZoneRoutine());
                                StartCoroutine(targetZone.SortZoneRoutine());
                            }
                            else
                            {
                                // Merge Line UP "Onto" Your Board (Cascading Slide)
                                BoardZone oldParentZone = draggable.originalParent.GetComponent<BoardZone>();

                                // Reached when the drop matched neither an upgrade, an attachment
                                // nor a lane swap. The occupant's stack moves back to the dragged
                                // card's origin, and the origin's stack moves here.
                                DraggableCard oldPicoD = targetPico.GetComponent<DraggableCard>();
                                List<DraggableCard> oldPicoChildren = new List<DraggableCard>();
                                List<DraggableCard> oldZoneChildren = new List<DraggableCard>();

                                foreach (Transform child in transform)
                                {
                                    DraggableCard cd = child.GetComponent<DraggableCard>();
                                    // The dragged card and the existing Pico are excluded, so only
                                    // their stack-mates are listed.
                                    if (cd != null && cd.gameObject != draggable.gameObject && (oldPicoD == null || cd.gameObject != oldPicoD.gameObject))
                                    {
                                        oldPicoChildren.Add(cd);
                                    }
                                }

                                if (oldParentZone != null)
                                {
                                    foreach (Transform child in oldParentZone.transform)
                                    {
                                        DraggableCard cd = child.GetComponent<DraggableCard>();
                                        if (cd != null && cd.gameObject != draggable.gameObject && (oldPicoD == null || cd.gameObject != oldPicoD.gameObject))
                                        {
                                            oldZoneChildren.Add(cd);
                                        }
                                    }
                                }

                                // When the existing Pico has no DraggableCard, neither it nor its
                                // stack-mates move back, but the origin's cards still move in
                                // below.
                                if (oldPicoD != null && oldParentZone != null)
                                {
                                    oldPicoD.AnimateToZone(oldParentZone, 0.25f, null);
                                    foreach (DraggableCard childD in oldPicoChildren)
                                    {
                                        childD.AnimateToZone(oldParentZone, 0.25f, null);
                                    }
                                }

                                draggable.AnimateToZone(this, 0.25f, targetIsSetupSide);
                                foreach (DraggableCard old in oldZoneChildren)
                                {
                                    old.AnimateToZone(this, 0.25f, targetIsSetupSide);
                                }

                                StartCoroutine(SortZoneRoutine());
                                if (oldParentZone != null)
                                {
                                    StartCoroutine(oldParentZone.SortZoneRoutine());
                                }
                            }
                        }
                        else
                        {
                            // CHECK FOR REARGUARD RETIRE/INSERTION MOVES
                            BoardZone propZone = GameController.Instance.GetLowestAvailableRearguard(this, droppedCard);

                            // A redirected card flies for 0.25 s. A card landing where it was
                            // dropped takes 0.1 s.
                            float baseZoneDuration = (propZone != this) ? 0.25f : 0.1f;

                            // Log standard placement from Hand
                            if (oldZone.zoneType == ZoneType.Hand)
                            {
                                // The log names the zone the card actually lands in, not the zone
                                // it was dropped on.
                                string placedType = (propZone.zoneType == ZoneType.Vanguard) ? "Vanguard" : "Rearguard";
                                CombatLogManager.Instance?.AddLog($"<color={logColor}>{ownerName}</color> plays <color=#F59E0B>{droppedCard.currentCardData.name}</color> to {placedType}.");
                            }

                            // 1. Animate dragged card to its determined intended lane
                            draggable.AnimateToZone(propZone, baseZoneDuration, targetIsSetupSide);

                            // 2. WHOLE BOARD PROPAGATION: Animate children ONLY when retiring Vanguard or Rearguard
                            if (oldZone.zoneType == ZoneType.Vanguard || oldZone.zoneType == ZoneType.Rearguard)
                            {
                                foreach (Transform child in oldZone.transform)
                                {
                                    DraggableCard childDraggable = child.GetComponent<DraggableCard>();
                                    if (childDraggable != null && childDraggable.gameObject != draggable.gameObject)
                                    {
                                        childDraggable.AnimateToZone(propZone, baseZoneDuration, targetIsSetupSide);
                                    }
                                }
                            }

                            StartCoroutine(propZone.SortZoneRoutine());
                        }
                    }

                    // Runs on the source zone after every legal drop, straight after the
                    // animations have been started.
                    if (oldZone != null) GameController.Instance.CheckForRearguardGaps(oldZone.transform);
                }
            }
        }
    }

    /// <summary>
    /// Sets any colour on the frame without changing originalColor, so SetHighlight(false) still
    /// restores the starting colour.
    /// </summary>
    public void SetCustomHighlight(Color customColor)
    {
        if (frameImage != null)
        {
            frameImage.color = customColor;
        }
    }

    public IEnumerator SortZoneRoutine()
    {
        // Wait for any morphing animations to complete first
        bool isAnyAnimating = true;
        // Polls once per frame and keeps waiting as long as any child or incoming card reports
        // isAnimating.
        while (isAnyAnimating)
        {
            isAnyAnimating = false;
            foreach (Transform child in transform)
            {
                DraggableCard dc = child.GetComponent<DraggableCard>();
                if (dc != null && dc.isAnimating)
                {
                    isAnyAnimating = true;
                }
            }
            foreach (DraggableCard dc in incomingCards)
            {
                if (dc != null && dc.isAnimating)
                {
                    isAnyAnimating = true;
                }
            }
            if (isAnyAnimating)
            {
                yield return null;
            }
        }

        // The active Pico is found after the animations settle, so a card that just arrived is
        // included in the search.
        BoardCard active = GetActivePico();
        foreach (Transform child in transform)
        {
            BoardCard card = child.GetComponent<BoardCard>();
            if (card != null)
            {
                if (active == null || card.gameObject != active.gameObject)
                {
                    // Every other card moves to the front of the sibling list. In uGUI earlier
                    // siblings draw underneath, so those cards sit beneath the active Pico.
                    card.transform.SetAsFirstSibling();
                }
            }
        }
        if (active != null)
        {
            // The last sibling draws on top and is the first one GetActivePico finds.
            active.transform.SetAsLastSibling();
        }
    }

    private IEnumerator ResolveCommandRoutine(DraggableCard commandCard)
    {
        // Waits out the 0.25 s flight into the play zone before the card is lifted.
        yield return new WaitForSeconds(0.25f);

        if (commandCard != null)
        {
            // Detach from moving HorizontalLayoutGroup carrier container (routing Cmd card to UI canvas)
            Canvas parentCanvas = commandCard.GetComponentInParent<Canvas>();
            if (parentCanvas != null)
            {
                commandCard.transform.SetParent(parentCanvas.transform, true);
            }
            else
            {
                Transform currentParent = commandCard.transform.parent;
                if (currentParent != null && currentParent.parent != null)
                {
                    commandCard.transform.SetParent(currentParent.parent, true);
                }
            }
            // Last sibling, so the enlarged card draws over everything else under the same parent.
            commandCard.transform.SetAsLastSibling();

            float timer = 0f;
            Vector3 startScale = commandCard.transform.localScale;
            Vector3 targetScale = new Vector3(3.5f, 3.5f, 1f);

            // X-SCALE POP-UP: Expand in midair over the board!
            while (timer < 0.20f)
            {
                // A destroyed card compares equal to null in Unity, so the routine ends if the
                // card disappears mid-animation.
                if (commandCard == null) yield break;
                // Grows over 0.20 s. The assignment after the loop snaps to exactly 3.5x, because
                // the last frame usually stops short of 1.
                commandCard.transform.localScale = Vector3.Lerp(startScale, targetScale, timer / 0.20f);
                timer += Time.deltaTime;
                yield return null;
            }
            if (commandCard != null) commandCard.transform.localScale = targetScale;

            // Pause for 1.0s for players to read the effect!
            yield return new WaitForSeconds(1f);

            // SHRINK BACK DOWN
            timer = 0f;
            startScale = commandCard.transform.localScale;
            targetScale = Vector3.one;
            while (timer < 0.15f)
            {
                if (commandCard == null) yield break;
                // Shrinks back to unit scale over 0.15 s, again snapping to the exact target
                // afterwards.
                commandCard.transform.localScale = Vector3.Lerp(startScale, targetScale, timer / 0.15f);
                timer += Time.deltaTime;
                yield return null;
            }
            if (commandCard != null) commandCard.transform.localScale = targetScale;

            BoardCard cmd = commandCard.GetComponent<BoardCard>();
            // The card's owner picks which discard pile it travels to.
            bool isOpp = cmd != null && cmd.isOpponentCard;

            // REDIRECT DOMAIN CARDS TO SHARED DOMAIN ZONE!
            if (cmd != null && cmd.currentCardData != null && cmd.currentCardData.subtype == "Domain")
            {
                BoardZone domainZone = GameController.Instance.sharedDomainZone;
                if (domainZone != null)
                {
                    // Discard existing domain if present
                    BoardCard existing = domainZone.GetComponentInChildren<BoardCard>();
                    if (existing != null)
                    {
                        BoardZone existingDiscard = existing.isOpponentCard ? GameController.Instance.opponentDiscardZone : GameController.Instance.playerDiscardZone;
                        DraggableCard exD = existing.GetComponent<DraggableCard>();
                        if (exD != null && existingDiscard != null)
                        {
                            exD.AnimateToZone(existingDiscard, 0.25f, flipToFaceUp: false);
                        }
                    }

                    // Move Domain Card to Domain Zone, face DOWN!
                    commandCard.AnimateToZone(domainZone, 0.3f, flipToFaceUp: true);
                }
            }
            else
            {
                // EXECUTE LOGIC SEQUENCER (Skipped for Domains!)
                if (cmd != null && cmd.currentCardData.commandLogic != null)
                {
                    // Yielding on the nested coroutine waits for the card's command logic to
                    // finish before the card leaves for the discard pile.
                    yield return StartCoroutine(LogicInterpreter.Instance.ExecuteLogicBlock(cmd.currentCardData.commandLogic, cmd));
                }

                // TRAVEL TO OWN DISCARD PILE!
                BoardZone ownDiscard = isOpp ? GameController.Instance.opponentDiscardZone : GameController.Instance.playerDiscardZone;
                if (ownDiscard != null)
                {
                    // Keep it face-up while flying to discard pile!
                    commandCard.AnimateToZone(ownDiscard, 0.3f, flipToFaceUp: false);
                }
            }
        }
    }
}
