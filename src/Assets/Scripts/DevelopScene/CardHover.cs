using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using System.Collections;
using UnityEngine.InputSystem;

public class CardHover : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
{
    [Header("Hover Settings")]
    public float hoverMultiplier = 1.05f;
    public float smoothSpeed = 15f;

    private Vector3 targetScale = Vector3.one;
    private Transform activeCardVisual;

    /// <summary>
    /// Shared by all instances, and set up by whichever card runs Start first.
    /// </summary>
    private static Transform hoverLayer;
    private RectTransform hoverDummy;
    private RectTransform myWrapperRT;

    private static CardHover currentlyHoveredCard;

    public bool isForcedPop;
    /// <summary>
    /// After ForcePop, the next two Update calls skip the left-press check, so an early press
    /// doesn't cancel the pop.
    /// </summary>
    private int forceDelayFrames;
    private Coroutine pulseCoroutine;
    private float originalSmoothSpeed;

    private void Awake()
    {
        originalSmoothSpeed = smoothSpeed;
    }

    void Start()
    {
        myWrapperRT = GetComponent<RectTransform>();

        if (hoverLayer == null)
        {
            Canvas rootCanvas = GetComponentInParent<Canvas>().rootCanvas;
            // Checks for a layer by name first, so cards under the same canvas share it rather
            // than each adding one.
            Transform existingLayer = rootCanvas.transform.Find("GlobalHoverLayer");

            if (existingLayer != null)
            {
                hoverLayer = existingLayer;
            }
            else
            {
                GameObject layerObj = new GameObject("GlobalHoverLayer");
                RectTransform layerRT = layerObj.AddComponent<RectTransform>();
                layerRT.SetParent(rootCanvas.transform, false);

                layerRT.anchorMin = Vector2.zero;
                layerRT.anchorMax = Vector2.one;
                layerRT.offsetMin = Vector2.zero;
                layerRT.offsetMax = Vector2.zero;
                layerRT.localScale = Vector3.one;

                hoverLayer = layerRT;
                hoverLayer.SetAsLastSibling();
            }
        }
    }

    /// <summary>
    /// Pops this card without a pointer: any other popped card is reset, and the enter logic runs
    /// with a null event so the forced flag survives. The pulse then starts.
    /// </summary>
    public void ForcePop()
    {
        if (currentlyHoveredCard != null && currentlyHoveredCard != this)
        {
            currentlyHoveredCard.ResetHover();
        }

        isForcedPop = true;
        forceDelayFrames = 2;
        OnPointerEnter(null);

        if (pulseCoroutine != null) StopCoroutine(pulseCoroutine);
        pulseCoroutine = StartCoroutine(PulseAnimationRoutine());
    }

    /// <summary>
    /// Switches the target scale four times at 0.12 s steps with faster smoothing, then settles on
    /// the normal hover scale. With hoverMultiplier 1.05 the peaks aim at about 1.21.
    /// </summary>
    private IEnumerator PulseAnimationRoutine()
    {
        smoothSpeed = 35f;
        targetScale = Vector3.one * hoverMultiplier * 1.15f;
        yield return new WaitForSeconds(0.12f);

        targetScale = Vector3.one * 1.0f;
        yield return new WaitForSeconds(0.12f);

        targetScale = Vector3.one * hoverMultiplier * 1.15f;
        yield return new WaitForSeconds(0.12f);

        targetScale = Vector3.one * 1.0f;
        yield return new WaitForSeconds(0.12f);

        targetScale = Vector3.one * hoverMultiplier;
        smoothSpeed = originalSmoothSpeed;
        pulseCoroutine = null;
    }

    void Update()
    {
        if (hoverDummy != null)
        {
            hoverDummy.localScale = Vector3.Lerp(hoverDummy.localScale, targetScale, Time.deltaTime * smoothSpeed);
            hoverDummy.position = myWrapperRT.position;
        }

        if (isForcedPop)
        {
            if (forceDelayFrames > 0)
            {
                forceDelayFrames--;
                return;
            }

            // Once the delay has run out, any left press cancels a forced pop, wherever it lands.
            if (Mouse.current != null && Mouse.current.leftButton.wasPressedThisFrame)
            {
                ResetHover();
            }
        }
    }

    public void OnPointerEnter(PointerEventData eventData)
    {
        // A real pointer event ends a forced pop and its pulse; ForcePop passes null to skip this.
        if (eventData != null)
        {
            isForcedPop = false;
            if (pulseCoroutine != null)
            {
                StopCoroutine(pulseCoroutine);
                pulseCoroutine = null;
                smoothSpeed = originalSmoothSpeed;
            }
        }

        if (currentlyHoveredCard != null && currentlyHoveredCard != this)
        {
            currentlyHoveredCard.ResetHover();
        }
        currentlyHoveredCard = this;

        // The card is already popped, so only the static reference is refreshed.
        if (hoverDummy != null) return;

        if (hoverLayer != null)
        {
            hoverLayer.SetAsLastSibling();
        }

        foreach (Transform child in transform)
        {
            if (child.gameObject.activeSelf)
            {
                if (child.GetComponent<CardUI>() != null ||
                    child.GetComponent<CommandCardUI>() != null ||
                    child.GetComponent<FluxCardUI>() != null)
                {
                    activeCardVisual = child;
                    break;
                }
            }
        }

        if (activeCardVisual != null && hoverLayer != null)
        {
            GameObject dummyObj = new GameObject("HoverDummy_" + gameObject.name);
            hoverDummy = dummyObj.AddComponent<RectTransform>();
            hoverDummy.SetParent(hoverLayer, false);

            CanvasGroup cg = dummyObj.AddComponent<CanvasGroup>();
            cg.blocksRaycasts = true;

            // Copies the slot's size, pivot, position and rotation so the visual appears in the
            // same place until the scale eases up.
            hoverDummy.sizeDelta = myWrapperRT.rect.size;
            hoverDummy.pivot = myWrapperRT.pivot;
            hoverDummy.position = myWrapperRT.position;
            hoverDummy.rotation = myWrapperRT.rotation;

            HoverDummyProxy proxy = dummyObj.AddComponent<HoverDummyProxy>();
            proxy.master = this;
            proxy.wrapperButton = GetComponent<Button>();

            activeCardVisual.SetParent(hoverDummy, false);

            // A running pulse controls the target scale, so the scale is only set here when no
            // pulse is playing.
            if (pulseCoroutine == null)
            {
                targetScale = Vector3.one * hoverMultiplier;
            }
        }
    }

    public void OnPointerExit(PointerEventData eventData)
    {
        if (hoverDummy != null && eventData != null)
        {
            if (eventData.pointerCurrentRaycast.gameObject != null)
            {
                if (eventData.pointerCurrentRaycast.gameObject == hoverDummy.gameObject ||
                    eventData.pointerCurrentRaycast.gameObject.transform.IsChildOf(hoverDummy))
                {
                    return;
                }
            }
        }

        if (currentlyHoveredCard == this)
        {
            ResetHover();
        }
    }

    void OnDisable()
    {
        // A card being deactivated can't take its visual back yet: the dummy returns it on its next frame
        if (hoverDummy != null)
        {
            hoverDummy.GetComponent<HoverDummyProxy>().returningVisual = activeCardVisual;
            hoverDummy = null;
            activeCardVisual = null;
        }
        ResetHover();
    }

    public void ResetHover()
    {
        if (pulseCoroutine != null)
        {
            StopCoroutine(pulseCoroutine);
            pulseCoroutine = null;
            smoothSpeed = originalSmoothSpeed;
        }

        isForcedPop = false;

        if (currentlyHoveredCard == this)
        {
            currentlyHoveredCard = null;
        }

        if (activeCardVisual != null)
        {
            activeCardVisual.SetParent(transform, false);
            activeCardVisual = null;
        }

        if (hoverDummy != null)
        {
            Destroy(hoverDummy.gameObject);
            hoverDummy = null;
        }
    }

    /// <summary>
    /// Resets whichever card is popped, for callers that hold no reference to it.
    /// </summary>
    public static void ClearGlobalHover()
    {
        if (currentlyHoveredCard != null)
        {
            currentlyHoveredCard.ResetHover();
        }
    }
}

public class HoverDummyProxy : MonoBehaviour, IPointerExitHandler, IPointerClickHandler, IScrollHandler, IBeginDragHandler, IDragHandler, IEndDragHandler
{
    public CardHover master;
    public Button wrapperButton;
    public Transform returningVisual;

    void Update()
    {
        if (returningVisual == null) return;
        if (master != null) returningVisual.SetParent(master.transform, false);
        Destroy(gameObject);
    }

    public void OnPointerExit(PointerEventData eventData)
    {
        if (eventData.pointerCurrentRaycast.gameObject != null)
        {
            if (eventData.pointerCurrentRaycast.gameObject.transform.IsChildOf(transform))
            {
                return;
            }
        }

        if (master != null)
        {
            master.ResetHover();
        }
    }

    /// <summary>
    /// Invokes the slot Button's listeners directly, but only while that button is interactable.
    /// </summary>
    public void OnPointerClick(PointerEventData eventData)
    {
        if (wrapperButton != null && wrapperButton.IsInteractable())
        {
            wrapperButton.onClick.Invoke();
        }
    }

    /// <summary>
    /// ExecuteHierarchy bubbles upward from the slot, so a scroll view that holds the slots still
    /// scrolls or drags while the pointer is over a popped card.
    /// </summary>
    public void OnScroll(PointerEventData eventData)
    {
        if (master != null)
        {
            ExecuteEvents.ExecuteHierarchy(master.gameObject, eventData, ExecuteEvents.scrollHandler);
        }
    }

    public void OnBeginDrag(PointerEventData eventData)
    {
        if (master != null)
        {
            ExecuteEvents.ExecuteHierarchy(master.gameObject, eventData, ExecuteEvents.beginDragHandler);
        }
    }

    public void OnDrag(PointerEventData eventData)
    {
        if (master != null)
        {
            ExecuteEvents.ExecuteHierarchy(master.gameObject, eventData, ExecuteEvents.dragHandler);
        }
    }

    public void OnEndDrag(PointerEventData eventData)
    {
        if (master != null)
        {
            ExecuteEvents.ExecuteHierarchy(master.gameObject, eventData, ExecuteEvents.endDragHandler);
        }
    }
}
