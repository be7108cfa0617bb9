/*
 * Shows a panel of card copies, lets the player pick up to a given number of them, and hands the
 * chosen cards to a callback. ShowPicker rebuilds the grid from a slot prefab, fills the card UI
 * that matches each card's type and lays a transparent overlay over each slot. A left click on an
 * overlay toggles the selection, and a right press opens an enlarged inspect copy over a dark
 * blocker. Two dictionaries keyed by slot object tie each slot to its source card and its overlay
 * image. Confirm closes the panel and passes a copy of the selection.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using System.Collections.Generic;
using TMPro;
using UnityEngine.UI;
using System;
using UnityEngine.InputSystem;

/// <summary>
/// Added at runtime over each grid slot. It relays clicks to the manager together with the slot it
/// belongs to.
/// </summary>
public class CardPickerOverlay : MonoBehaviour, IPointerClickHandler, IPointerDownHandler
{
    public CardPickerManager manager;
    public GameObject wrapper;

    public void OnPointerClick(PointerEventData eventData)
    {
        if (eventData.button == PointerEventData.InputButton.Left)
        {
            manager.OnWrapperLeftClicked(wrapper);
        }
    }

    /// <summary>
    /// The inspect view opens on a right press rather than a full click; Update then ignores
    /// presses from that same frame.
    /// </summary>
    public void OnPointerDown(PointerEventData eventData)
    {
        if (eventData.button == PointerEventData.InputButton.Right)
        {
            manager.ShowInspectCard(wrapper);
        }
    }
}

public class CardPickerManager : MonoBehaviour
{
    /// <summary>
    /// Holds the last manager that ran Awake.
    /// </summary>
    public static CardPickerManager Instance;

    [Header("UI References")]
    public GameObject pickerPanel;
    public TextMeshProUGUI pickerText;
    public Button confirmButton;
    public Transform scrollViewContent;

    [Header("Prefabs")]
    public GameObject gridSlotWrapperPrefab;

    /// <summary>
    /// Keeps the order in which cards were selected, and that order is passed to the callback.
    /// </summary>
    private List<BoardCard> selectedCards = new List<BoardCard>();
    private int maxPicks;
    private string currentPromptMessage;
    private Action<List<BoardCard>> onConfirmCallback;

    // Dictionary to keep track of which wrapper belongs to which card
    private Dictionary<GameObject, BoardCard> wrapperToCardMap = new Dictionary<GameObject, BoardCard>();
    // Dictionary to keep track of the transparent overlay of each wrapper
    private Dictionary<GameObject, Image> wrapperToOverlayMap = new Dictionary<GameObject, Image>();

    private GameObject inspectedClone;
    private GameObject inspectBlocker;
    /// <summary>
    /// The frame in which the inspect view opened. Without the check in Update, the right press
    /// that opened it would also close it in the same frame.
    /// </summary>
    private int inspectFrame;

    void Awake()
    {
        Instance = this;
        if (pickerPanel != null)
        {
            pickerPanel.SetActive(false);
        }
    }

    void Update()
    {
        if (inspectedClone != null && Mouse.current != null)
        {
            if (Mouse.current.rightButton.wasPressedThisFrame || Mouse.current.leftButton.wasPressedThisFrame)
            {
                if (Time.frameCount > inspectFrame)
                {
                    CloseInspectCard();
                }
            }
        }
    }

    /// <summary>
    /// Expects the panel, text, button, content and prefab references to be assigned. With
    /// amountToPick 0 nothing can be selected and Confirm stays disabled.
    /// </summary>
    public void ShowPicker(List<BoardCard> availableCards, int amountToPick, string promptMessage, Action<List<BoardCard>> onComplete)
    {
        maxPicks = amountToPick;
        currentPromptMessage = promptMessage;
        selectedCards.Clear();
        wrapperToCardMap.Clear();
        wrapperToOverlayMap.Clear();
        onConfirmCallback = onComplete;

        pickerText.text = $"{promptMessage} (0/{maxPicks})";
        confirmButton.interactable = false;

        CloseInspectCard();

        // Old slots are destroyed at the end of the frame; the maps were already cleared, so stale
        // overlays can't reach the new selection.
        foreach (Transform child in scrollViewContent)
        {
            Destroy(child.gameObject);
        }

        foreach (BoardCard originalCard in availableCards)
        {
            GameObject wrapper = Instantiate(gridSlotWrapperPrefab, scrollViewContent);
            // Each wrapper is a new key, so a card listed twice gets two separate slots; toggling
            // either one adds or removes the same card.
            wrapperToCardMap.Add(wrapper, originalCard);

            // Disable hover elevation logic
            CardHover hover = wrapper.GetComponent<CardHover>();
            if (hover != null) Destroy(hover);

            CardData dataToCopy = originalCard.currentCardData;
            CardUI picoUi = wrapper.GetComponentInChildren<CardUI>(true);
            CommandCardUI cmdUi = wrapper.GetComponentInChildren<CommandCardUI>(true);
            FluxCardUI fluxUi = wrapper.GetComponentInChildren<FluxCardUI>(true);

            // A type string matching none of the three leaves the slot's UI as the prefab has it.
            if (dataToCopy.type == "Pico" && picoUi != null)
            {
                picoUi.gameObject.SetActive(true);
                picoUi.SetupCard(dataToCopy, null);
            }
            else if (dataToCopy.type == "Command" && cmdUi != null)
            {
                cmdUi.gameObject.SetActive(true);
                cmdUi.SetupCard(dataToCopy, null);
            }
            else if (dataToCopy.type == "Flux" && fluxUi != null)
            {
                fluxUi.gameObject.SetActive(true);
                fluxUi.SetupCard(dataToCopy, null);
            }

            // Click overlay, no border
            GameObject overlay = new GameObject("ClickOverlay");
            overlay.transform.SetParent(wrapper.transform, false);
            // The overlay is the last child so it sits on top and receives the pointer events for
            // the whole slot; a zero-alpha Image still takes raycasts.
            overlay.transform.SetAsLastSibling();

            RectTransform ovRt = overlay.AddComponent<RectTransform>();
            ovRt.anchorMin = Vector2.zero;
            ovRt.anchorMax = Vector2.one;
            ovRt.offsetMin = Vector2.zero;
            ovRt.offsetMax = Vector2.zero;

            Image ovImg = overlay.AddComponent<Image>();
            ovImg.color = new Color(0, 0, 0, 0f); // Transparent by default

            CardPickerOverlay interactor = overlay.AddComponent<CardPickerOverlay>();
            interactor.manager = this;
            interactor.wrapper = wrapper;

            wrapperToOverlayMap.Add(wrapper, ovImg);
        }

        pickerPanel.transform.SetAsLastSibling();
        pickerPanel.SetActive(true);
        // Clearing the listeners first stops repeated ShowPicker calls from stacking several
        // confirm handlers.
        confirmButton.onClick.RemoveAllListeners();
        confirmButton.onClick.AddListener(ConfirmSelection);
    }

    // Use a subtle transparent green tint instead of a large border
    public void OnWrapperLeftClicked(GameObject clickedWrapper)
    {
        BoardCard card = wrapperToCardMap[clickedWrapper];
        Image overlayImg = wrapperToOverlayMap[clickedWrapper];

        // Clicking a selected card deselects it; clicking a new card only selects it while there
        // is room. With maxPicks 2 and two cards chosen, a third click changes nothing but the
        // counter text.
        if (selectedCards.Contains(card))
        {
            selectedCards.Remove(card);
            if (overlayImg != null) overlayImg.color = new Color(0, 0, 0, 0f);
        }
        else if (selectedCards.Count < maxPicks)
        {
            selectedCards.Add(card);
            if (overlayImg != null) overlayImg.color = new Color(0, 1f, 0, 0.35f); // Subtle Green Tint
        }

        pickerText.text = $"{currentPromptMessage} ({selectedCards.Count}/{maxPicks})";
        // The indexers above throw for a wrapper from an earlier ShowPicker call, since the maps
        // are rebuilt each time.
        confirmButton.interactable = selectedCards.Count > 0;
    }

    // Clickable Inspect Overlay (Closes on Right OR Left click anywhere on the screen)
    public void ShowInspectCard(GameObject sourceWrapper)
    {
        CloseInspectCard();
        // Ignores slots that don't belong to the current grid, for example ones from a previous
        // picker.
        if (!wrapperToCardMap.ContainsKey(sourceWrapper)) return;

        // Create a dark screen blocker to prevent clicks behind the card
        if (inspectBlocker == null)
        {
            inspectBlocker = new GameObject("InspectBlocker");
            inspectBlocker.transform.SetParent(pickerPanel.transform, false);
            RectTransform rt = inspectBlocker.AddComponent<RectTransform>();
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;
            Image img = inspectBlocker.AddComponent<Image>();
            img.color = new Color(0, 0, 0, 0.7f); // 70% dark transparency
        }

        inspectBlocker.SetActive(true);
        inspectBlocker.transform.SetAsLastSibling();

        CardData data = wrapperToCardMap[sourceWrapper].currentCardData;
        // Made as a child of the panel and moved after the blocker, so the copy draws above the
        // dimmed grid.
        inspectedClone = Instantiate(gridSlotWrapperPrefab, pickerPanel.transform);

        // Strip CardHover script to prevent jitter
        CardHover hover = inspectedClone.GetComponent<CardHover>();
        if (hover != null) Destroy(hover);

        CardUI pUi = inspectedClone.GetComponentInChildren<CardUI>(true);
        CommandCardUI cUi = inspectedClone.GetComponentInChildren<CommandCardUI>(true);
        FluxCardUI fUi = inspectedClone.GetComponentInChildren<FluxCardUI>(true);

        if (data.type == "Pico" && pUi != null)
        {
            pUi.gameObject.SetActive(true);
            pUi.SetupCard(data, null);
        }
        else if (data.type == "Command" && cUi != null)
        {
            cUi.gameObject.SetActive(true);
            cUi.SetupCard(data, null);
        }
        else if (data.type == "Flux" && fUi != null)
        {
            fUi.gameObject.SetActive(true);
            fUi.SetupCard(data, null);
        }

        RectTransform clonedRt = inspectedClone.GetComponent<RectTransform>();
        // Centres the copy in the panel whatever anchors the prefab has.
        clonedRt.anchorMin = new Vector2(0.5f, 0.5f);
        clonedRt.anchorMax = new Vector2(0.5f, 0.5f);
        clonedRt.pivot = new Vector2(0.5f, 0.5f);
        clonedRt.anchoredPosition = Vector2.zero;

        // Render the card nice and big
        clonedRt.localScale = Vector3.one * 2.5f;

        inspectedClone.transform.SetAsLastSibling();
        inspectFrame = Time.frameCount;
    }

    /// <summary>
    /// Destroys the copy but only hides the blocker so it can be reused.
    /// </summary>
    private void CloseInspectCard()
    {
        if (inspectedClone != null)
        {
            Destroy(inspectedClone);
            inspectedClone = null;
        }

        if (inspectBlocker != null)
        {
            inspectBlocker.SetActive(false);
        }
    }

    /// <summary>
    /// The grid slots stay until the next ShowPicker. The callback gets a new list, so later
    /// changes to selectedCards don't affect it.
    /// </summary>
    private void ConfirmSelection()
    {
        CloseInspectCard();
        pickerPanel.SetActive(false);
        if (onConfirmCallback != null)
            onConfirmCallback(new List<BoardCard>(selectedCards));
    }
}
