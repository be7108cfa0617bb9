/*
 * A game card on a UI canvas that the player can lift with the left button, drag, inspect enlarged
 * with the right button, and that can be animated into board zones. To lift the card,
 * BringToFrontAndScale reparents it onto the root canvas and leaves a same-sized placeholder in
 * its old slot, so layouts keep a gap. SnapBackIfUnparented then returns it to that slot, and
 * ResetCardAppearance puts it back in the zone's resting pose. AnimateToZone and ShowcaseDraw
 * start coroutines that lock input through isAnimating and list the card in the target zone's
 * incomingCards. Each coroutine then commits the move with SetNewZone. The shared state is
 * originalParent, placeholder and the isDragging, isInspecting and isAnimating flags.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using System.Collections;

/// <summary>
/// The CanvasGroup is needed because blocksRaycasts is switched off while dragging or animating and
/// switched back on afterwards.
/// </summary>
[RequireComponent(typeof(CanvasGroup))]
public class DraggableCard : MonoBehaviour, IPointerDownHandler, IPointerUpHandler, IBeginDragHandler, IDragHandler, IEndDragHandler
{
    // Configurable settings in the Inspector
    [Header("3D Pop Settings (LMB Drag)")]
    public float popOutScale = 1.2f;
    /// <summary>
    /// Local Z on the root canvas for a lifted card, and also the depth of the plane that OnDrag
    /// moves the card along.
    /// </summary>
    public float popOutZ = -10f;

    [Header("3D Inspect Settings (RMB Toggle)")]
    public float inspectScale = 2.5f;
    /// <summary>
    /// Also the Z of the centre stop in ShowcaseDraw.
    /// </summary>
    public float inspectZ = -50f;
    /// <summary>
    /// Canvas units kept between the scaled card's edge and the canvas edge; it is only applied
    /// when the card is lifted with clamping, which happens during inspect.
    /// </summary>
    public float edgePadding = 20f;

    [Header("Showcase Draw Settings")]
    public float showcaseDrawHoldDuration = 0.5f; // Hold time in center view

    // State tracking
    public Transform originalParent { get; private set; }
    /// <summary>
    /// Read only to place the placeholder in the card's old slot.
    /// </summary>
    private int originalSiblingIndex;
    /// <summary>
    /// There is at most one placeholder per card at a time. Either SnapBackIfUnparented or
    /// SetNewZone destroys it.
    /// </summary>
    private GameObject placeholder; // Used for Hand layout gap tracking
    public bool isDragging { get; private set; }
    public bool isInspecting { get; private set; }
    /// <summary>
    /// Set by both zone coroutines. Every pointer handler backs off while it is true.
    /// </summary>
    public bool isAnimating { get; private set; } // Lock card during zone animation

    private CanvasGroup canvasGroup;
    private RectTransform rectTransform;
    private Canvas rootCanvas;
    private BoardCard boardCard;

    private void Awake()
    {
        canvasGroup = GetComponent<CanvasGroup>();
        rectTransform = GetComponent<RectTransform>();
        // The card is lifted onto the outermost canvas so that it draws above every zone. Awake
        // throws if no Canvas is above the card.
        rootCanvas = GetComponentInParent<Canvas>().rootCanvas;
        // May be null, and most uses check for that.
        boardCard = GetComponent<BoardCard>();
    }

    /// <summary>
    /// Checks if this card belongs to the opponent's board.
    /// </summary>
    public bool IsOpponentCard()
    {
        // While lifted, the card's parent is the root canvas, so ownership is read from
        // originalParent instead.
        if (originalParent != null)
        {
            BoardZone zone = originalParent.GetComponent<BoardZone>();
            if (zone != null)
            {
                return zone.isOpponentZone;
            }
        }
        return false;
    }

    /// <summary>
    /// Checks if card interaction is locked due to active targeting prompts or global game input lock.
    /// </summary>
    private bool IsInteractionLocked()
    {
        if (TargetingPromptManager.Instance != null && TargetingPromptManager.Instance.isTargetingPhase)
        {
            return true;
        }
        if (GameController.Instance != null && GameController.Instance.isInputLocked)
        {
            return true;
        }
        return false;
    }

    // ================= POINTER CONTROLS =================

    public void OnPointerDown(PointerEventData eventData)
    {
        // The animation lock applies to both buttons. The right-button path skips
        // IsInteractionLocked, so inspect still works during targeting or an input lock.
        if (isAnimating) return;

        if (eventData.button == PointerEventData.InputButton.Right)
        {
            // Right-Click 3D Inspect Toggle
            if (!isDragging)
            {
                // Pressing the right button again while inspecting does nothing. Within this
                // class, only StopInspect ends inspect.
                if (!isInspecting)
                    StartInspect();
            }
        }
        else if (eventData.button == PointerEventData.InputButton.Left)
        {
            if (IsInteractionLocked()) return;

            // Left-Click Pop Out (before dragging starts)
            if (!isInspecting)
            {
                // Opponent cards can be inspected but never lifted, dragged or dropped by the
                // player.
                if (IsOpponentCard()) return;

                // The card lifts as soon as the button is pressed, before any drag starts. It is
                // not clamped to the screen.
                BringToFrontAndScale(popOutScale, popOutZ, false);

                // Highlight all legal zones that this card can be played to
                if (GameController.Instance != null)
                {
                    GameController.Instance.HighlightLegalZones(boardCard);
                }
            }
        }
    }

    public void OnBeginDrag(PointerEventData eventData)
    {
        if (IsInteractionLocked()) return;

        // Same guards as OnPointerDown, so a drag never starts on a card that is inspecting or
        // animating.
        if (isAnimating || eventData.button != PointerEventData.InputButton.Left || isInspecting)
            return; // Only drag with LMB, prevent drag during inspect or animation

        if (IsOpponentCard()) return;

        isDragging = true;
        // With raycasts off, pointer hits pass through the card to whatever lies beneath it.
        canvasGroup.blocksRaycasts = false; // Let ray cast hit drop zones beneath

    }

    public void OnDrag(PointerEventData eventData)
    {
        if (IsInteractionLocked()) return;

        if (isAnimating || eventData.button != PointerEventData.InputButton.Left || isInspecting || !isDragging)
            return;

        if (IsOpponentCard()) return;

        // Move card in world space relative to canvas camera on a plane at popOutZ depth
        Camera cam = rootCanvas.worldCamera;
        // The plane sits at local depth popOutZ on the canvas and faces against the canvas forward
        // axis. The pointer ray from the canvas camera meets it, so the card follows the pointer
        // at its lifted depth.
        Vector3 worldPopOutZ = rootCanvas.transform.TransformPoint(new Vector3(0, 0, popOutZ));
        Plane p = new Plane(-rootCanvas.transform.forward, worldPopOutZ);
        Ray ray = cam.ScreenPointToRay(eventData.position);
        
        float dist;
        // If the ray runs parallel to the plane, Raycast fails and the card stays where it was for
        // that frame. This needs rootCanvas.worldCamera to be set.
        if (p.Raycast(ray, out dist))
        {
            rectTransform.position = ray.GetPoint(dist);
        }
    }

    /// <summary>
    /// Releasing the right button is ignored, so the inspect view stays up after a right click.
    /// </summary>
    public void OnPointerUp(PointerEventData eventData)
    {
        // For Right-Click (inspect toggle), keep inspecting after pointer up.
        if (eventData.button == PointerEventData.InputButton.Right)
            return;

        if (IsInteractionLocked()) return;

        if (eventData.button == PointerEventData.InputButton.Left)
        {
            // Left-Click Release (cancel pop out)
            if (IsOpponentCard()) return;

            // This branch handles a click with no drag. While a drag is in progress isDragging is
            // still true, so OnEndDrag does the cleanup.
            if (!isDragging && !isInspecting)
            {
                if (GameController.Instance != null)
                {
                    // Highlights are cleared even when an animation has taken over.
                    GameController.Instance.ClearAllHighlights();
                }

                // While animating, the coroutine owns placement and raycasts, so nothing is
                // restored here.
                if (isAnimating) return;

                canvasGroup.blocksRaycasts = true;
                // The card must be back under its zone before ResetCardAppearance, because that
                // method reads the parent's BoardZone and the card's sibling index.
                SnapBackIfUnparented();
                ResetCardAppearance();
            }
        }
    }

    public void OnEndDrag(PointerEventData eventData)
    {
        if (IsInteractionLocked()) return;

        if (eventData.button != PointerEventData.InputButton.Left)
            return;

        if (IsOpponentCard()) return;

        // Cleared before the animation check so a drop that started an animation does not leave
        // the flag set.
        isDragging = false;

        if (GameController.Instance != null)
        {
            GameController.Instance.ClearAllHighlights();
        }

        // A running animation keeps raycasts off and sets the final position itself.
        if (isAnimating) return;

        canvasGroup.blocksRaycasts = true; // Re-enable ray blocking

        // If still detached on the canvas, restore position and appearance
        SnapBackIfUnparented();
        ResetCardAppearance();
    }

    /// <summary>
    /// This method does not check isAnimating itself. It lifts the card larger than a pop-out and
    /// clamps it so the scaled card stays inside the canvas.
    /// </summary>
    public void StartInspect()
    {
        isInspecting = true;
        if (GameController.Instance != null)
        {
            GameController.Instance.SetInspectedCard(this);
        }
        BringToFrontAndScale(inspectScale, inspectZ, true);
        if (boardCard != null)
        {
            boardCard.RefreshActionButtons(true);
        }
    }

    public void StopInspect()
    {
        // The guard makes repeated calls harmless.
        if (!isInspecting) return;
        isInspecting = false;

        if (GameController.Instance != null)
        {
            GameController.Instance.ClearInspectedCard(this);
        }

        SnapBackIfUnparented();
        ResetCardAppearance();
        if (boardCard != null)
        {
            boardCard.RefreshActionButtons(false);
        }
    }

    /// <summary>
    /// Commits a new home. Clearing the placeholder stops a later snap-back from aiming at the old
    /// zone's slot.
    /// </summary>
    public void SetNewZone(Transform newZone)
    {
        transform.SetParent(newZone);
        originalParent = newZone;
        if (placeholder != null)
            Destroy(placeholder);
    }

    /// <summary>
    /// Smoothly animates the card to a target zone's position, updates appearance, and associates it with the new zone.
    /// </summary>
    public void AnimateToZone(BoardZone targetZone, float duration = 0.5f, bool? flipToFaceUp = null)
    {
        // A call made while the card is animating is ignored completely, including the
        // incomingCards entry. The Contains check keeps at most one entry per card.
        if (!isAnimating)
        {
            if (!targetZone.incomingCards.Contains(this))
            {
                targetZone.incomingCards.Add(this);
            }
            // A null flipToFaceUp means the card moves without rotating. True or false picks the
            // face shown from the halfway point on.
            StartCoroutine(AnimateToZoneRoutine(targetZone, duration, flipToFaceUp));
        }
    }

    private IEnumerator AnimateToZoneRoutine(BoardZone targetZone, float duration, bool? flipToFaceUp)
    {
        isAnimating = true;
        canvasGroup.blocksRaycasts = false; // Block interactions during animation

        // Ensure card is lifted during transit
        BringToFrontAndScale(popOutScale, popOutZ, false);

        // World-space start point. The Lerp below also runs in world space.
        Vector3 startPos = rectTransform.position;
        
        GameObject destPlaceholder = null;
        // For a hand, a blank layout child reserves the last slot so the card flies to where it
        // will actually sit. Other zones aim at the zone's own position.
        if (targetZone.zoneType == BoardZone.ZoneType.Hand)
        {
            destPlaceholder = new GameObject("DestPlaceholder");
            RectTransform phRect = destPlaceholder.AddComponent<RectTransform>();
            phRect.sizeDelta = rectTransform.sizeDelta;
            // Same pivot rule as the hand branch of ResetCardAppearance, so the reserved slot
            // lines up with the final pose.
            phRect.pivot = targetZone.isOpponentZone ? new Vector2(0.5f, 0f) : new Vector2(0.5f, 1f);
            LayoutElement le = destPlaceholder.AddComponent<LayoutElement>();
            le.preferredWidth = rectTransform.rect.width;
            le.preferredHeight = rectTransform.rect.height;
            le.flexibleWidth = 0;
            le.flexibleHeight = 0;

            destPlaceholder.transform.SetParent(targetZone.transform);
            destPlaceholder.transform.SetAsLastSibling();
            destPlaceholder.transform.localScale = Vector3.one;
            // Forces layout right away, so the placeholder already has a valid position on the
            // first frame of the flight.
            Canvas.ForceUpdateCanvases();
        }

        float elapsed = 0f;
        bool hasFlipped = false;

        while (elapsed < duration)
        {
            elapsed += Time.deltaTime;
            // On the last frame progress can pass 1, and SmoothStep clamps it. If duration is 0 or
            // less, the loop never runs and the card jumps to its place.
            float progress = elapsed / duration;
            float easeProgress = Mathf.SmoothStep(0f, 1f, progress);

            // Interpolate X, Y position to match destination world position
            Vector3 targetPos = (destPlaceholder != null) ? destPlaceholder.transform.position : targetZone.transform.position;
            rectTransform.position = Vector3.Lerp(startPos, targetPos, easeProgress);

            // Maintain elevated Z popOut depth during transit
            Vector3 lp = rectTransform.localPosition;
            // Overwriting local Z after the world-space Lerp keeps the card at its lifted depth
            // for the whole flight.
            lp.z = popOutZ;
            rectTransform.localPosition = lp;

            // Flip animation around Y axis if flipToFaceUp has a value
            if (flipToFaceUp.HasValue)
            {
                // Worked example: at progress 0.25 the angle is -45. At 0.5 the card is edge-on,
                // the face is swapped once, and the angle restarts at 90. At 0.75 it is 45. The
                // jump from -90 to 90 is hidden because the card is edge-on.
                if (progress < 0.5f)
                {
                    float angle = Mathf.Lerp(0f, -90f, progress * 2f);
                    rectTransform.localRotation = Quaternion.Euler(0f, angle, 0f);
                }
                else
                {
                    if (!hasFlipped)
                    {
                        if (boardCard != null) boardCard.SetFaceUp(flipToFaceUp.Value);
                        hasFlipped = true;
                    }
                    float angle = Mathf.Lerp(90f, 0f, (progress - 0.5f) * 2f);
                    rectTransform.localRotation = Quaternion.Euler(0f, angle, 0f);
                }
            }

            yield return null;
        }

        // Reset rotation
        rectTransform.localRotation = Quaternion.identity;

        // SetNewZone reparents the card and destroys the lift placeholder. The card then takes the
        // reserved slot's index before that slot is destroyed.
        SetNewZone(targetZone.transform);

        if (destPlaceholder != null)
        {
            transform.SetSiblingIndex(destPlaceholder.transform.GetSiblingIndex());
            Destroy(destPlaceholder);
        }

        // Removes the entry added when the animation was requested.
        if (targetZone.incomingCards.Contains(this))
        {
            targetZone.incomingCards.Remove(this);
        }

        // Run after reparenting because the resting pose depends on the new zone.
        ResetCardAppearance();
        isAnimating = false;
        canvasGroup.blocksRaycasts = true;
    }

    /// <summary>
    /// Highlights the card in the center of the screen (inspect state) before animating to target zone. Used for Draw action.
    /// </summary>
    public void ShowcaseDraw(BoardZone targetZone)
    {
        // Same rules as AnimateToZone: ignored while animating, and at most one incomingCards
        // entry.
        if (!isAnimating)
        {
            if (!targetZone.incomingCards.Contains(this))
            {
                targetZone.incomingCards.Add(this);
            }
            StartCoroutine(ShowcaseDrawRoutine(targetZone));
        }
    }

    private IEnumerator ShowcaseDrawRoutine(BoardZone targetZone)
    {
        isAnimating = true;
        canvasGroup.blocksRaycasts = false;

        // Detach and bring to front at normal scale
        BringToFrontAndScale(1f, popOutZ, false);

        // Phase 1 runs in the root canvas's local space. The stop point is the canvas's local
        // origin at inspect depth.
        Vector3 startPos = rectTransform.localPosition;
        Vector3 centerScreenPos = new Vector3(0f, 0f, inspectZ);

        float phase1Duration = 0.4f;
        float elapsed = 0f;
        bool hasFlipped = false;

        // Phase 1: Slide to center while flipping face-up (0 -> 90 -> 0 degrees)
        while (elapsed < phase1Duration)
        {
            elapsed += Time.deltaTime;
            float progress = elapsed / phase1Duration;
            float easeProgress = Mathf.SmoothStep(0f, 1f, progress);

            rectTransform.localPosition = Vector3.Lerp(startPos, centerScreenPos, easeProgress);
            // With the defaults, the scale grows from 1 to 2.5 over 0.4 seconds.
            rectTransform.localScale = Vector3.Lerp(Vector3.one, Vector3.one * inspectScale, easeProgress);

            if (progress < 0.5f)
            {
                float angle = Mathf.Lerp(0f, -90f, progress * 2f);
                rectTransform.localRotation = Quaternion.Euler(0f, angle, 0f);
            }
            else
            {
                if (!hasFlipped)
                {
                    // A drawn card always ends face-up. It uses the same edge-on swap as
                    // AnimateToZone.
                    if (boardCard != null) boardCard.SetFaceUp(true);
                    hasFlipped = true;
                }
                float angle = Mathf.Lerp(90f, 0f, (progress - 0.5f) * 2f);
                rectTransform.localRotation = Quaternion.Euler(0f, angle, 0f);
            }
            yield return null;
        }

        rectTransform.localRotation = Quaternion.identity;
        rectTransform.localPosition = centerScreenPos;
        rectTransform.localScale = Vector3.one * inspectScale;

        // Phase 2: Hold in center view for configured duration
        yield return new WaitForSeconds(showcaseDrawHoldDuration);

        // Prepare landing in target zone
        GameObject destPlaceholder = null;
        // The slot is reserved only after the hold, so it reflects the hand as it is at landing
        // time.
        if (targetZone.zoneType == BoardZone.ZoneType.Hand)
        {
            destPlaceholder = new GameObject("DestPlaceholder");
            RectTransform phRect = destPlaceholder.AddComponent<RectTransform>();
            phRect.sizeDelta = rectTransform.sizeDelta;
            phRect.pivot = targetZone.isOpponentZone ? new Vector2(0.5f, 0f) : new Vector2(0.5f, 1f);
            LayoutElement le = destPlaceholder.AddComponent<LayoutElement>();
            le.preferredWidth = rectTransform.rect.width;
            le.preferredHeight = rectTransform.rect.height;
            le.flexibleWidth = 0;
            le.flexibleHeight = 0;

            destPlaceholder.transform.SetParent(targetZone.transform);
            destPlaceholder.transform.SetAsLastSibling();
            destPlaceholder.transform.localScale = Vector3.one;
            Canvas.ForceUpdateCanvases();
        }

        // Transition back to pop-out depth & scale
        float phase3Duration = 0.4f;
        elapsed = 0f;
        // Starts from the centre stop in world space. Depth and scale are then blended separately.
        Vector3 startWorldPos = rectTransform.position;

        while (elapsed < phase3Duration)
        {
            elapsed += Time.deltaTime;
            float progress = elapsed / phase3Duration;
            float easeProgress = Mathf.SmoothStep(0f, 1f, progress);

            Vector3 targetPos = (destPlaceholder != null) ? destPlaceholder.transform.position : targetZone.transform.position;
            rectTransform.position = Vector3.Lerp(startWorldPos, targetPos, easeProgress);

            Vector3 lp = rectTransform.localPosition;
            // With the defaults at an eased value of 0.5, Z is -30 and the scale is 1.85. At the
            // end the card reaches pop-out depth and 1.2 scale before ResetCardAppearance sets it
            // to 1.
            lp.z = Mathf.Lerp(inspectZ, popOutZ, easeProgress);
            rectTransform.localPosition = lp;

            rectTransform.localScale = Vector3.Lerp(Vector3.one * inspectScale, Vector3.one * popOutScale, easeProgress);

            yield return null;
        }

        // Finalize into target zone
        SetNewZone(targetZone.transform);

        if (destPlaceholder != null)
        {
            transform.SetSiblingIndex(destPlaceholder.transform.GetSiblingIndex());
            Destroy(destPlaceholder);
        }

        if (targetZone.incomingCards.Contains(this))
        {
            targetZone.incomingCards.Remove(this);
        }

        ResetCardAppearance();
        isAnimating = false;
        canvasGroup.blocksRaycasts = true;
    }

    // Helper method to detach from layout, place on Canvas, and elevate rect
    private void BringToFrontAndScale(float targetScale, float targetZ, bool clampToScreen)
    {
        // The home and placeholder are recorded only on the first lift. A later lift, such as
        // inspecting after a pop-out or animating after a drag, keeps the first home and does not
        // create a second placeholder.
        if (transform.parent != rootCanvas.transform)
        {
            originalParent = transform.parent;
            originalSiblingIndex = transform.GetSiblingIndex();

            // Create a size-matching placeholder to preserve space in the UI layout (e.g. prevent hand collapse)
            placeholder = new GameObject("CardPlaceholder");
            RectTransform phRect = placeholder.AddComponent<RectTransform>();
            phRect.sizeDelta = rectTransform.sizeDelta;
            LayoutElement le = placeholder.AddComponent<LayoutElement>();
            le.preferredWidth = rectTransform.rect.width;
            le.preferredHeight = rectTransform.rect.height;
            le.flexibleWidth = 0;
            le.flexibleHeight = 0;

            // The placeholder fills the card's old slot before the card leaves, so the layout does
            // not close up.
            placeholder.transform.SetParent(originalParent);
            placeholder.transform.SetSiblingIndex(originalSiblingIndex);
            placeholder.transform.localScale = Vector3.one;
        }

        // SetParent keeps the world position by default, so the card does not jump when it changes
        // parent. Only its depth and scale change here.
        transform.SetParent(rootCanvas.transform);
        transform.SetAsLastSibling();
        rectTransform.localScale = Vector3.one * targetScale;

        Vector3 localPos = rectTransform.localPosition;
        localPos.z = targetZ;

        if (clampToScreen && rootCanvas != null)
        {
            RectTransform canvasRect = rootCanvas.GetComponent<RectTransform>();
            
            // Example: a 1920-wide canvas spanning -960 to 960, a card 200 wide, scale 2.5, pivot
            // 0.5 and padding 20 give a scaled width of 500 and X limits of -690 to 690.
            float scaledWidth = rectTransform.rect.width * targetScale;
            float scaledHeight = rectTransform.rect.height * targetScale;

            float minX = canvasRect.rect.xMin + (scaledWidth * rectTransform.pivot.x) + edgePadding;
            float maxX = canvasRect.rect.xMax - (scaledWidth * (1f - rectTransform.pivot.x)) - edgePadding;
            float minY = canvasRect.rect.yMin + (scaledHeight * rectTransform.pivot.y) + edgePadding;
            float maxY = canvasRect.rect.yMax - (scaledHeight * (1f - rectTransform.pivot.y)) - edgePadding;

            // If the scaled card is wider or taller than the canvas, the limits cross and that
            // axis is left unclamped.
            if (maxX >= minX)
            {
                localPos.x = Mathf.Clamp(localPos.x, minX, maxX);
            }
            if (maxY >= minY)
            {
                localPos.y = Mathf.Clamp(localPos.y, minY, maxY);
            }
        }

        rectTransform.localPosition = localPos;
    }

    // Snap back to the original parent and restore sibling index if still detached on the canvas
    private void SnapBackIfUnparented()
    {
        // The card is reparented only while it still sits on the canvas. A card already committed
        // by SetNewZone stays where it is.
        if (transform.parent == rootCanvas.transform)
        {
            // Transfer back to original parent before destroying placeholder to prevent layout jump
            transform.SetParent(originalParent);
            if (placeholder != null)
            {
                // The card takes the placeholder's index while the placeholder is still in the
                // layout.
                transform.SetSiblingIndex(placeholder.transform.GetSiblingIndex());
            }
        }

        if (placeholder != null)
            Destroy(placeholder);
    }

    // Reset appearance to normal elevation and maintain stack spacing based on zone type
    public void ResetCardAppearance()
    {
        // Expects the card to have a parent. While the card is lifted, that parent is the canvas
        // and the final else branch applies.
        rectTransform.localScale = Vector3.one;

        // Determine parent zone
        BoardZone parentZone = transform.parent.GetComponent<BoardZone>();
        if (parentZone != null && parentZone.zoneType == BoardZone.ZoneType.Hand)
        {
            // Anchor dependent on owner
            rectTransform.pivot = parentZone.isOpponentZone ? new Vector2(0.5f, 0f) : new Vector2(0.5f, 1f);
            rectTransform.localPosition = Vector3.zero;
        }
        else if (parentZone != null && (parentZone.zoneType == BoardZone.ZoneType.Discard || parentZone.zoneType == BoardZone.ZoneType.Deck))
        {
            // Offset stack upwards/leftwards visually for discarded and deck cards
            rectTransform.pivot = new Vector2(0.5f, 0.5f);
            // Each card in the stack is shifted one unit left and one unit up per sibling index,
            // with a cap. Index 3 gives (-3, 3, 0), and index 15 is capped to (-10, 10, 0).
            int stackCap = 10;
            int offsetIdx = Mathf.Min(transform.GetSiblingIndex(), stackCap);
            rectTransform.localPosition = new Vector3(offsetIdx * -1f, offsetIdx * 1f, 0f);
        }
        else
        {
            rectTransform.pivot = new Vector2(0.5f, 0.5f);
            // In any other zone the card is centred on its parent with a Z of 0, which drops any
            // lifted depth.
            rectTransform.localPosition = Vector3.zero;
        }
    }
}
