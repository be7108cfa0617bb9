/*
 * Runs a deck hub screen and a deck editor screen. On start it gets the signed-in player's token,
 * fetches their card collection and decks from a web API, parses both with regular expressions,
 * and builds the hub: the equipped deck's card rows plus one tile per deck. Clicking a tile sets
 * selectedDeck, which decides whether the equip, edit and delete buttons show; equip and delete
 * post to the server and rebuild the hub only on success. Editing copies the chosen deck, or a
 * blank one, into workingDeck and spawns one grid slot per owned card, recomputing add and remove
 * limits after every change, so the hub data stays untouched until a save. Saving checks the name,
 * the size and that an Origin Pico is present before posting, then returns to the hub and
 * refetches. Message and confirm prompts share one backdrop, and Update sends Escape and
 * right-click to whichever layer is on top.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Networking;
using UnityEngine.InputSystem; // NEW INPUT SYSTEM
using Firebase.Auth;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using TMPro;

public class DeckManager : MonoBehaviour
{
    /// <summary>
    /// Assigned in Awake with no duplicate check, so a second DeckManager that wakes later replaces
    /// the reference.
    /// </summary>
    public static DeckManager Instance;

    /// <summary>
    /// A save needs exactly this many cards in total; the editor stops all additions at this count,
    /// and the count text shows activeGreen only at this value.
    /// </summary>
    private const int MAX_DECK_SIZE = 60;
    /// <summary>
    /// Counted across every card id that shares a name, not per id; Flux cards are exempt and only
    /// the editor overlay enforces it, not the save checks.
    /// </summary>
    private const int MAX_SAME_NAME = 4;

    [Header("Panels")]
    public GameObject deckHubPanel;
    public GameObject deckEditorPanel;

    [Header("Deck Hub: Equipped Spotlight")]
    public TextMeshProUGUI equippedDeckNameText;
    /// <summary>
    /// Emptied and refilled by PopulateHubUI with one row per distinct card of the equipped deck.
    /// </summary>
    public Transform equippedDeckContentArea; // For SlimCardRowPrefabs

    [Header("Deck Hub: Roster")]
    public Transform myDecksContentArea; // For DeckInfoTilePrefabs

    [Header("Deck Hub: Buttons")]
    public GameObject equipButtonObj;
    public GameObject editButtonObj;
    public GameObject deleteButtonObj;

    [Header("Deck Editor: Layout")]
    public ScrollRect collectionScrollRect;
    public Transform collectionGridContent;
    /// <summary>
    /// Each spawned wrapper is searched for CardUI, CommandCardUI and FluxCardUI children; only the
    /// one matching the card's type is switched on, and a Button is added if the wrapper lacks one.
    /// </summary>
    public GameObject gridSlotWrapperPrefab;

    [Header("Deck Editor: Filters")]
    public Toggle picoToggle;
    public Toggle agentToggle;
    public Toggle gearToggle;
    public Toggle domainToggle;
    public Toggle fluxToggle;
    /// <summary>
    /// Its index selects cases 0 to 4 in UpdateEditorGalleryDisplay; any other index keeps the
    /// filtered slots in spawn order.
    /// </summary>
    public TMP_Dropdown sortDropdown;

    [Header("Deck Editor: Deck List")]
    public TMP_InputField deckNameInputField;
    public TextMeshProUGUI cardCountText;
    /// <summary>
    /// Destroyed and rebuilt on every add or remove through RefreshCardsInDeckUI.
    /// </summary>
    public Transform cardsInDeckContentArea;

    [Header("Deck Editor: 3D Viewer")]
    public GameObject cardRigPrefab;
    /// <summary>
    /// Shared backdrop for the card rig and both prompts; each hide path checks the other layers
    /// before turning it off.
    /// </summary>
    public GameObject backgroundFuzz;

    [Header("Message Prompt")]
    public GameObject messagePromptPanel;
    public TextMeshProUGUI messageTitleText;
    public TextMeshProUGUI messageBodyText;
    /// <summary>
    /// Made non-interactable while a save is in flight, and Update only lets Escape click it while
    /// it is interactable.
    /// </summary>
    public Button messageOkayButton;

    [Header("Confirm Prompt")]
    public GameObject confirmPromptPanel;
    public TextMeshProUGUI confirmTitleText;
    public TextMeshProUGUI confirmBodyText;
    public Button confirmYesButton;
    public Button confirmCancelButton;

    [Header("Prefabs")]
    public GameObject slimCardRowPrefab;
    public GameObject deckInfoTilePrefab;

    // --- STATE & DATA ---
    private List<CollectionItem> playerCollection = new List<CollectionItem>();
    /// <summary>
    /// Replaced wholesale by ParseDecksResponse; equip and delete patch it locally after a
    /// successful server reply instead of refetching.
    /// </summary>
    private List<DeckData> playerDecks = new List<DeckData>();
    
    /// <summary>
    /// First deck with is_active_deck == 1, recomputed on each PopulateHubUI; null when no deck is
    /// marked.
    /// </summary>
    private DeckData equippedDeck;
    /// <summary>
    /// Last clicked tile's deck. Null hides all hub buttons, and while editing it is the baseline
    /// HasUnsavedChanges compares against; null there means a new deck.
    /// </summary>
    private DeckData selectedDeck;
    /// <summary>
    /// Holds the tiles of the current PopulateHubUI so highlights can be refreshed without
    /// rebuilding.
    /// </summary>
    private List<DeckInfoTileUI> spawnedTiles = new List<DeckInfoTileUI>();

    /// <summary>
    /// Tracks one grid slot so overlays, visibility and order can be changed in place without
    /// respawning. The three UI fields hold whatever components the wrapper contains, including
    /// ones left inactive for other types, so the overlay is applied to each non-null one.
    /// </summary>
    private class EditorCardInstance
    {
        public CardData data;
        /// <summary>
        /// Upper bound on copies of this exact id that may be put in the deck.
        /// </summary>
        public int ownedQuantity;
        public GameObject wrapperObject;
        public CardUI picoUI;
        public CommandCardUI cmdUI;
        public FluxCardUI fluxUI;
    }
    private List<EditorCardInstance> editorSpawnedCards = new List<EditorCardInstance>();

    /// <summary>
    /// Shape JsonUtility reads from a failed save's response body; only error is used.
    /// </summary>
    [Serializable]
    private class SaveResponse
    {
        public bool success;
        public string message;
        public string error;
    }
    
    /// <summary>
    /// Editable copy of a deck, null outside the editor. RefreshAllEditorCards reads it directly,
    /// so it must be set before PopulateEditorCollection runs.
    /// </summary>
    private DeckData workingDeck;
    /// <summary>
    /// Non-null while a card is being inspected; Update uses this to send Escape or right-click to
    /// CloseCardInEditor.
    /// </summary>
    private GameObject currentCardRig; 

    void Awake()
    {
        // Lets other scripts reach this manager without a scene reference.
        Instance = this;
    }

    void Start()
    {
        // Always opens on the hub regardless of how the panels were left in the scene.
        deckEditorPanel.SetActive(false);
        deckHubPanel.SetActive(true);
        
        if (backgroundFuzz != null) backgroundFuzz.SetActive(false);
        if (messagePromptPanel != null) messagePromptPanel.SetActive(false);
        if (confirmPromptPanel != null) confirmPromptPanel.SetActive(false);

        // selectedDeck is still null here, so this hides all three hub buttons until a tile is
        // clicked.
        UpdateHubButtonStates();

        // Wire up toggles & dropdown
        if (picoToggle) picoToggle.onValueChanged.AddListener(_ => UpdateEditorGalleryDisplay());
        if (agentToggle) agentToggle.onValueChanged.AddListener(_ => UpdateEditorGalleryDisplay());
        if (gearToggle) gearToggle.onValueChanged.AddListener(_ => UpdateEditorGalleryDisplay());
        if (domainToggle) domainToggle.onValueChanged.AddListener(_ => UpdateEditorGalleryDisplay());
        if (fluxToggle) fluxToggle.onValueChanged.AddListener(_ => UpdateEditorGalleryDisplay());
        // The changed value is ignored because UpdateEditorGalleryDisplay reads each toggle and
        // sortDropdown.value itself.
        if (sortDropdown) sortDropdown.onValueChanged.AddListener(_ => UpdateEditorGalleryDisplay());

        if (deckNameInputField != null) {
            // Writes the trimmed name live so HasUnsavedChanges and the save checks see it; while
            // workingDeck is null the edit is dropped.
            deckNameInputField.onValueChanged.AddListener((val) => {
                if (workingDeck != null) workingDeck.deck_name = val.Trim();
            });
        }

        // The hub stays empty until both requests in this coroutine finish.
        StartCoroutine(FetchPlayerDataRoutine());
    }

    void Update()
    {
        // NEW INPUT SYSTEM: Escape key
        bool isEscPressed = (Keyboard.current != null && Keyboard.current.escapeKey.wasPressedThisFrame);
        
        // NEW INPUT SYSTEM: Right mouse button
        bool isRightClickPressed = (Mouse.current != null && Mouse.current.rightButton.wasPressedThisFrame);

        // The branches run from the topmost layer down and each returns, so one Escape press
        // closes only one layer: message prompt, then confirm prompt, then inspected card, then
        // the editor itself.
        if (deckEditorPanel.activeInHierarchy)
        {
            // Input handling if message prompt is visible
            if (messagePromptPanel != null && messagePromptPanel.activeInHierarchy)
            {
                // During "Saving Deck" the button is disabled, so Escape cannot dismiss that
                // prompt.
                if (isEscPressed && messageOkayButton.interactable) messageOkayButton.onClick.Invoke();
                return;
            }

            // Input handling if confirm prompt is visible
            if (confirmPromptPanel != null && confirmPromptPanel.activeInHierarchy)
            {
                // Invokes whatever cancel action ShowConfirmPrompt last bound.
                if (isEscPressed) confirmCancelButton.onClick.Invoke();
                return;
            }

            // Input handling if focused card is open
            if (currentCardRig != null)
            {
                // Right-click also closes an inspected card, but does nothing else on this screen.
                if (isEscPressed || isRightClickPressed)
                {
                    CloseCardInEditor();
                    return;
                }
            }
            // Input handling if deck editor is open (and card is closed)
            else if (isEscPressed)
            {
                // May open the unsaved-changes confirm prompt, which the next Escape then cancels
                // through the branch above.
                OnClick_CancelEdit();
                return;
            }
        }
        else if (deckHubPanel.activeInHierarchy)
        {
            // Return to the previous scene
            if (isEscPressed)
            {
                // Escape on the hub leaves the scene through the same path as the Back button.
                OnClick_Back();
            }
        }
    }

    // --- DATA FETCHING ---
    private IEnumerator FetchPlayerDataRoutine()
    {
        // Without a signed-in user nothing is fetched and PopulateHubUI is not called, so the hub
        // stays empty with its buttons hidden.
        if (AuthManager.Instance == null || AuthManager.Instance.user == null) yield break;
        
        var tokenTask = AuthManager.Instance.user.TokenAsync(false);
        // Polls each frame until the token task completes; the token is read only after that.
        yield return new WaitUntil(() => tokenTask.IsCompleted);
        string token = tokenTask.Result;

        // Fetch Collection
        UnityWebRequest colReq = UnityWebRequest.Get("https://api.cardgame.example/api/get-collection");
        colReq.SetRequestHeader("Authorization", "Bearer " + token); 
        yield return colReq.SendWebRequest();
        // A failed request leaves the previous collection in place, and the decks are still
        // fetched.
        if (colReq.result == UnityWebRequest.Result.Success) ParseCollectionResponse(colReq.downloadHandler.text);
        colReq.Dispose();

        // Fetch Decks
        UnityWebRequest deckReq = UnityWebRequest.Get("https://api.cardgame.example/api/get-decks");
        deckReq.SetRequestHeader("Authorization", "Bearer " + token);
        yield return deckReq.SendWebRequest();
        if (deckReq.result == UnityWebRequest.Result.Success) ParseDecksResponse(deckReq.downloadHandler.text);
        deckReq.Dispose();

        // Runs even if one or both requests failed, using whatever the lists hold.
        PopulateHubUI();
    }

    // --- HUB UI LOGIC ---
    private void PopulateHubUI()
    {
        // Clear previous UI
        foreach (Transform child in equippedDeckContentArea) Destroy(child.gameObject);
        foreach (Transform child in myDecksContentArea) Destroy(child.gameObject);
        // Cleared together with the tiles so no stale tile receives highlight updates.
        spawnedTiles.Clear();

        // Locate Equipped Deck
        equippedDeck = playerDecks.FirstOrDefault(d => d.is_active_deck == 1);

        // Populate Equipped Deck Spotlight
        if (equippedDeck != null)
        {
            if (equippedDeckNameText != null) equippedDeckNameText.text = equippedDeck.deck_name;
            
            // Sort by type rules & prepare list
            List<(CardData data, int qty)> sortedCards = new List<(CardData, int)>();
            foreach (var kvp in equippedDeck.deck_list)
            {
                CardData card = CardDatabase.Instance.GetCardById(kvp.Key);
                // Ids CardDatabase cannot resolve are skipped, so the rows can total fewer cards
                // than deck_list holds.
                if (card != null) sortedCards.Add((card, kvp.Value));
            }
            
            // Groups by GetCardSortPriority, then by cardNumber within a group; a Gear numbered 10
            // (priority 3) comes before a Flux numbered 3 (priority 5).
            var typeSorted = sortedCards.OrderBy(c => GetCardSortPriority(c.data));
            var typeThenNum = typeSorted.ThenBy(c => c.data.cardNumber);
            foreach(var c in typeThenNum.ToList())
            {
                GameObject rowObj = Instantiate(slimCardRowPrefab, equippedDeckContentArea);
                rowObj.GetComponent<SlimCardRowUI>().SetupRow(c.data, c.qty, null);
            }
        }

        // Populate Deck Tiles
        foreach (DeckData deck in playerDecks)
        {
            GameObject tileObj = Instantiate(deckInfoTilePrefab, myDecksContentArea);
            DeckInfoTileUI tileScript = tileObj.GetComponent<DeckInfoTileUI>();

            // Calculate type counts for stacked toggle badges
            int picos = 0, agents = 0, gears = 0, domains = 0, fluxes = 0;
            // Counts are summed by quantity; a Command with another subtype, or an unknown type,
            // adds to no badge.
            foreach (var kvp in deck.deck_list)
            {
                var c = CardDatabase.Instance.GetCardById(kvp.Key);
                if (c != null)
                {
                    if (c.type == "Pico") picos += kvp.Value;
                    else if (c.type == "Flux") fluxes += kvp.Value;
                    else if (c.type == "Command")
                    {
                        if (c.subtype == "Agent") agents += kvp.Value;
                        else if (c.subtype == "Gear") gears += kvp.Value;
                        else if (c.subtype == "Domain") domains += kvp.Value;
                    }
                }
            }

            bool isEquipped = (deck.is_active_deck == 1);
            // Each tile's click lambda gets its own deck reference.
            DeckData capturedDeck = deck;
            tileScript.SetupTile(
                capturedDeck.deck_id, 
                capturedDeck.deck_name, 
                isEquipped, 
                picos, agents, gears, domains, fluxes, 
                () => {
                    // Only selection changes on click; equip, edit and delete act on selectedDeck
                    // later.
                    selectedDeck = capturedDeck;
                    UpdateHubButtonStates();
                }
            );
            spawnedTiles.Add(tileScript);
        }

        // Re-syncs the button visibility and highlights with the freshly built tiles.
        UpdateHubButtonStates();
    }

    private void UpdateHubButtonStates()
    {
        if (selectedDeck == null)
        {
            equipButtonObj.SetActive(false);
            editButtonObj.SetActive(false);
            deleteButtonObj.SetActive(false);
        }
        else
        {
            // Compared by id; with no equipped deck the null-conditional gives null, which never
            // equals an int, so every selected deck counts as unequipped.
            bool isCurrentlyEquipped = (selectedDeck.deck_id == equippedDeck?.deck_id);
            
            // Equip / Delete logic: Only show for a deck that is not equipped
            equipButtonObj.SetActive(!isCurrentlyEquipped);
            // The equipped deck can be edited but neither re-equipped nor deleted from here.
            deleteButtonObj.SetActive(!isCurrentlyEquipped);
            editButtonObj.SetActive(true);
        }

        // Visual Highlight Sync
        foreach (var tile in spawnedTiles)
        {
            // Exactly one tile is highlighted when a deck is selected, none when none is.
            bool isSelected = (selectedDeck != null && tile.deckId == selectedDeck.deck_id);
            tile.UpdateVisualState(isSelected);
        }
    }

    /// <summary>
    /// Posts the deck id to the equip endpoint. On success it updates the active flags locally
    /// without refetching; on failure nothing changes and no message is shown.
    /// </summary>
    private IEnumerator EquipDeckRoutine(int deckId)
    {
        var tokenTask = AuthManager.Instance.user.TokenAsync(false);
        yield return new WaitUntil(() => tokenTask.IsCompleted);
        string token = tokenTask.Result;

        string url = "https://api.cardgame.example/api/equip-deck";
        // Doubled braces give literal braces in the interpolated string, so deckId 7 becomes
        // {"deckId":7}.
        string jsonPayload = $"{{\"deckId\":{deckId}}}";

        // The using block disposes the request when the coroutine leaves it, including after the
        // yield below.
        using (UnityWebRequest www = new UnityWebRequest(url, "POST"))
        {
            byte[] bodyRaw = Encoding.UTF8.GetBytes(jsonPayload);
            www.uploadHandler = new UploadHandlerRaw(bodyRaw);
            www.downloadHandler = new DownloadHandlerBuffer();
            www.SetRequestHeader("Content-Type", "application/json");
            www.SetRequestHeader("Authorization", "Bearer " + token);

            yield return www.SendWebRequest();

            if (www.result == UnityWebRequest.Result.Success)
            {
                // Exactly one deck ends up active, matching what the server was asked to set.
                foreach (var d in playerDecks) d.is_active_deck = (d.deck_id == deckId) ? 1 : 0;
                // Clearing the selection hides the buttons after the rebuild.
                selectedDeck = null; 
                PopulateHubUI();     
            }
        }
    }

    // --- EDITOR: COLLECTION GRID ---
    private void PopulateEditorCollection()
    {
        // Destroy is deferred to the end of the frame, but the tracking list is cleared now so no
        // refresh touches the old slots.
        foreach (Transform child in collectionGridContent) Destroy(child.gameObject);
        editorSpawnedCards.Clear();

        // Populate ALL owned card prefabs
        foreach (var ownedItem in playerCollection)
        {
            // Owned entries unknown to CardDatabase get no slot and cannot be added to a deck.
            var cardData = CardDatabase.Instance.GetCardById(ownedItem.card_id);
            if (cardData != null)
            {
                GameObject wrapper = Instantiate(gridSlotWrapperPrefab, collectionGridContent);
                wrapper.name = "EditorSlot_" + cardData.id;
                
                // includeInactive is true so components on disabled children are found; only the
                // one matching the card's type is switched on below.
                CardUI picoCardUI = wrapper.GetComponentInChildren<CardUI>(true);
                CommandCardUI commandCardUI = wrapper.GetComponentInChildren<CommandCardUI>(true);
                FluxCardUI fluxCardUI = wrapper.GetComponentInChildren<FluxCardUI>(true);

                if (cardData.type == "Pico" && picoCardUI != null)
                {
                    picoCardUI.gameObject.SetActive(true);
                    // The grid needs no follow-up after setup, so a no-op callback is passed.
                    picoCardUI.SetupCard(cardData, DummyCallback);
                    picoCardUI.SetQuantity(ownedItem.quantity);
                }
                else if (cardData.type == "Command" && commandCardUI != null)
                {
                    commandCardUI.gameObject.SetActive(true);
                    commandCardUI.SetupCard(cardData, DummyCallback);
                    commandCardUI.SetQuantity(ownedItem.quantity);
                }
                else if (cardData.type == "Flux" && fluxCardUI != null)
                {
                    fluxCardUI.gameObject.SetActive(true);
                    fluxCardUI.SetupCard(cardData, DummyCallback);
                    fluxCardUI.SetQuantity(ownedItem.quantity);
                }

                // Wrappers are freshly instantiated each population, so the listener below is
                // never added twice to the same button.
                Button btn = wrapper.GetComponent<Button>();
                if (btn == null) btn = wrapper.AddComponent<Button>();
                
                CardData capturedCard = cardData;
                // Clicking a slot opens the larger inspection view; adding and removing go through
                // the overlay callbacks instead.
                btn.onClick.AddListener(() => DisplayCardInEditor(capturedCard));

                // Store tracking data for immediate in-place modification (No full repopulates!)
                var instance = new EditorCardInstance
                {
                    data = cardData,
                    ownedQuantity = ownedItem.quantity,
                    wrapperObject = wrapper,
                    picoUI = picoCardUI,
                    cmdUI = commandCardUI,
                    fluxUI = fluxCardUI
                };
                editorSpawnedCards.Add(instance);
            }
        }

        // Overlays are set before filtering; the filter then hides, shows and orders the slots.
        RefreshAllEditorCards();
        UpdateEditorGalleryDisplay();
    }

    /// Recalculates metrics and updates state/overlays on all spawned cards instantly.
    private void RefreshAllEditorCards()
    {
        // Sums every entry, including ids CardDatabase cannot resolve.
        int totalInDeck = workingDeck.deck_list.Values.Sum();
        // Copies per card name across different ids; two prints of one name held at 3 and 1 give
        // 4, which blocks adding either.
        Dictionary<string, int> sharedNameCount = new Dictionary<string, int>();
        foreach (var entry in workingDeck.deck_list)
        {
            CardData card = CardDatabase.Instance.GetCardById(entry.Key);
            if (card != null)
            {
                if (sharedNameCount.ContainsKey(card.name)) sharedNameCount[card.name] += entry.Value;
                else sharedNameCount[card.name] = entry.Value;
            }
        }

        foreach (var instance in editorSpawnedCards)
        {
            int inDeckQty = 0;
            // Zero when this id is not in the deck.
            if (workingDeck.deck_list.ContainsKey(instance.data.id)) inDeckQty = workingDeck.deck_list[instance.data.id];

            int currentSameNameQty = sharedNameCount.ContainsKey(instance.data.name) ? sharedNameCount[instance.data.name] : 0;
            bool isFlux = (instance.data.type == "Flux");

            // Validate rules
            bool canAdd = true;
            // Three separate limits. With a total of 59, 2 owned, 1 in the deck and 3 of the name,
            // adding is allowed; once the total reaches 60, every slot's canAdd turns false.
            if (totalInDeck >= MAX_DECK_SIZE) canAdd = false;
            if (inDeckQty >= instance.ownedQuantity) canAdd = false;
            // Flux cards skip the same-name cap but still obey the owned quantity and deck size.
            if (!isFlux && currentSameNameQty >= MAX_SAME_NAME) canAdd = false;

            // Removal is allowed whenever at least one copy of this id is in the deck.
            bool canRemove = (inDeckQty > 0);

            // Apply live overlay
            if (instance.picoUI != null) instance.picoUI.SetupDeckEditorOverlay(inDeckQty, canAdd, canRemove, () => OnAddCard(instance), () => OnRemoveCard(instance));
            // The lambdas capture this slot's instance and are rebound on each refresh with the
            // new limits.
            if (instance.cmdUI != null) instance.cmdUI.SetupDeckEditorOverlay(inDeckQty, canAdd, canRemove, () => OnAddCard(instance), () => OnRemoveCard(instance));
            if (instance.fluxUI != null) instance.fluxUI.SetupDeckEditorOverlay(inDeckQty, canAdd, canRemove, () => OnAddCard(instance), () => OnRemoveCard(instance));
        }

        // Passes the total already computed so the deck list does not sum again.
        RefreshCardsInDeckUI(totalInDeck);
    }

    private void RefreshCardsInDeckUI(int totalInDeck)
    {
        // Update Card Count Overflow indicator
        if (cardCountText != null)
        {
            cardCountText.text = $"{totalInDeck}/{MAX_DECK_SIZE}";
            ColorUtility.TryParseHtmlString("#4ADE80", out Color activeGreen);
            ColorUtility.TryParseHtmlString("#F87171", out Color errorRed);
            // Only exactly 60 shows activeGreen; any other count, such as 59, shows errorRed.
            cardCountText.color = (totalInDeck == MAX_DECK_SIZE) ? activeGreen : errorRed;
        }

        // Wipe & density rebuild cards-in-deck list
        foreach (Transform child in cardsInDeckContentArea) Destroy(child.gameObject);

        // Unknown ids are dropped from the rows but still counted in the total above.
        var inDeckList = new List<(CardData data, int qty)>();
        foreach (var kvp in workingDeck.deck_list)
        {
            CardData card = CardDatabase.Instance.GetCardById(kvp.Key);
            if (card != null) inDeckList.Add((card, kvp.Value));
        }

        // Sort working deck list by type first, and then by card number
        var typeSorted = inDeckList.OrderBy(c => GetCardSortPriority(c.data));
        // Uses the same ordering as the equipped deck spotlight on the hub.
        var typeThenNum = typeSorted.ThenBy(c => c.data.cardNumber);

        foreach (var entry in typeThenNum.ToList())
        {
            GameObject rowObj = Instantiate(slimCardRowPrefab, cardsInDeckContentArea);
            
            rowObj.GetComponent<SlimCardRowUI>().SetupRow(entry.data, entry.qty, null);

            // Listeners already on the row's first Button are cleared before binding, so a click
            // only scrolls the grid.
            Button rowClickBtn = rowObj.GetComponentInChildren<Button>();
            if (rowClickBtn != null)
            {
                rowClickBtn.onClick.RemoveAllListeners();
                string capturedId = entry.data.id;
                // The id is captured per row so each row targets its own card.
                rowClickBtn.onClick.AddListener(() => ScrollToAndPopCard(capturedId));
            }
        }
    }

    /// <summary>
    /// Does nothing when the card has no slot or its slot is hidden by the current filter.
    /// </summary>
    public void ScrollToAndPopCard(string cardId)
    {
        // Find instance in cached list
        var instance = editorSpawnedCards.FirstOrDefault(c => c.data.id == cardId);
        if (instance == null || !instance.wrapperObject.activeSelf) return;

        StartCoroutine(SmoothScrollTo(instance.wrapperObject.GetComponent<RectTransform>()));

        // Only pops the slot when it carries a CardHover component.
        CardHover hover = instance.wrapperObject.GetComponent<CardHover>();
        if (hover != null)
        {
            hover.ForcePop();
        }
    }

    /// <summary>
    /// Scrolls the grid so the target sits near the viewport's vertical center, animating over a
    /// fraction of a second.
    /// </summary>
    private IEnumerator SmoothScrollTo(RectTransform target)
    {
        if (collectionScrollRect == null) yield break;

        // Forces the layout pass so the sizes and positions read below reflect any sibling
        // reordering done this frame.
        Canvas.ForceUpdateCanvases();
        float contentHeight = collectionScrollRect.content.rect.height;
        float viewportHeight = collectionScrollRect.viewport.rect.height;
        
        float scrollableHeight = contentHeight - viewportHeight;
        // Content that fits within the viewport needs no scrolling.
        if (scrollableHeight <= 0f) yield break;

        // Treats the slot's anchored y as its distance below the top of the content. With content
        // 2000, viewport 600 and the slot at y -1000: scrollable height is 1400, targetY is 700,
        // and normalizedY is 1 - 0.5 = 0.5.
        float targetY = Mathf.Abs(target.anchoredPosition.y) - (viewportHeight / 2f);
        // ScrollRect uses 1 for the top and 0 for the bottom, hence the subtraction.
        float normalizedY = 1f - Mathf.Clamp01(targetY / scrollableHeight);

        float startNorm = collectionScrollRect.verticalNormalizedPosition;
        float elapsed = 0f;

        while (elapsed < 1f)
        {
            // At a rate of 6.5 per second the animation lasts about 0.15 seconds.
            elapsed += Time.deltaTime * 6.5f;
            // Lerp clamps its factor, so the final step lands exactly on the target even if
            // elapsed overshoots 1.
            collectionScrollRect.verticalNormalizedPosition = Mathf.Lerp(startNorm, normalizedY, elapsed);
            yield return null;
        }
    }

    /// <summary>
    /// Does no limit checks itself; limits are computed only in RefreshAllEditorCards and passed to
    /// the overlay as canAdd.
    /// </summary>
    private void OnAddCard(EditorCardInstance instance)
    {
        string cardId = instance.data.id;
        if (workingDeck.deck_list.ContainsKey(cardId)) workingDeck.deck_list[cardId]++;
        else workingDeck.deck_list.Add(cardId, 1);

        // A full refresh is needed because one addition can change canAdd on every slot, through
        // the deck total and through same-name prints.
        RefreshAllEditorCards();
    }

    private void OnRemoveCard(EditorCardInstance instance)
    {
        string cardId = instance.data.id;
        if (workingDeck.deck_list.ContainsKey(cardId))
        {
            workingDeck.deck_list[cardId]--;
            // Entries are removed at zero so deck_list holds only positive counts, which
            // HasUnsavedChanges relies on when comparing entry counts.
            if (workingDeck.deck_list[cardId] <= 0) workingDeck.deck_list.Remove(cardId);
        }

        RefreshAllEditorCards();
    }

    // --- TOGGLE AND SORT FILTERING ---
    public void UpdateEditorGalleryDisplay()
    {
        // Returns before any slots are spawned, so toggle events from the hub are harmless.
        if (editorSpawnedCards.Count == 0) return;

        // 1. Determine visible slots based on selected toggles
        List<EditorCardInstance> activeList = new List<EditorCardInstance>();
        foreach (var instance in editorSpawnedCards)
        {
            // A slot shows only when its type's toggle exists and is on; Commands with other
            // subtypes and unknown types stay hidden.
            bool pass = false;
            string t = instance.data.type;
            string st = instance.data.subtype;

            if (t == "Pico" && picoToggle != null && picoToggle.isOn) pass = true;
            else if (t == "Command")
            {
                if (st == "Agent" && agentToggle != null && agentToggle.isOn) pass = true;
                else if (st == "Gear" && gearToggle != null && gearToggle.isOn) pass = true;
                else if (st == "Domain" && domainToggle != null && domainToggle.isOn) pass = true;
            }
            else if (t == "Flux" && fluxToggle != null && fluxToggle.isOn) pass = true;

            // Set visibility on filtered slots
            instance.wrapperObject.SetActive(pass);
            if (pass) activeList.Add(instance);
        }

        // 2. Sort visible cards
        int sortVal = sortDropdown != null ? sortDropdown.value : 0;
        // Only the slots that passed the filter are sorted.
        switch (sortVal)
        {
            case 0: // Number (cardNumber asc)
                activeList = activeList.OrderBy(c => c.data.cardNumber).ToList();
                break;
            case 1: // Type (then Subtype)
                // Types are compared as strings, so Command comes before Flux and Pico, unlike
                // GetCardSortPriority used for the deck list.
                activeList = activeList.OrderBy(c => c.data.type).ThenBy(c => c.data.subtype).ThenBy(c => c.data.cardNumber).ToList();
                break;
            case 2: // Name (Alphabetical)
                // Same-name prints keep their earlier relative order because OrderBy is stable.
                activeList = activeList.OrderBy(c => c.data.name).ToList();
                break;
            case 3: // Integrity (DESC)
                // Higher integrity first, ties broken by card number.
                activeList = activeList.OrderByDescending(c => c.data.integrity).ThenBy(c => c.data.cardNumber).ToList();
                break;
            case 4: // Stage (Origin > Prime > Apex)
                // Unknown stages sort last with rank 3, while a missing stage ranks with Origin.
                activeList = activeList.OrderBy(c => GetStageRank(c.data.stage)).ThenBy(c => c.data.cardNumber).ToList();
                break;
        }

        // 3. Shuffle sibling indices to re-arrange in the UI instantly
        for (int i = 0; i < activeList.Count; i++)
        {
            // Visible slots take indices 0 to n-1 in sorted order; hidden slots end up after them.
            activeList[i].wrapperObject.transform.SetSiblingIndex(i);
        }
    }

    // --- RIGHT-PANEL CARD INSPECTION ---
    public void DisplayCardInEditor(CardData card)
    {
        // Ensures at most one rig exists at a time.
        CloseCardInEditor();
        if (backgroundFuzz != null) backgroundFuzz.SetActive(true);

        // Created without a parent and placed at the world origin.
        currentCardRig = Instantiate(cardRigPrefab);
        currentCardRig.transform.position = new Vector3(0f, 0f, 0f); 
        // Stays inactive until the matching card UI's setup callback runs; the callbacks check for
        // null because the rig may have been closed before they fire.
        currentCardRig.SetActive(false);

        CardUI picoCardUI = currentCardRig.GetComponentInChildren<CardUI>(true);
        CommandCardUI commandCardUI = currentCardRig.GetComponentInChildren<CommandCardUI>(true);
        FluxCardUI fluxCardUI = currentCardRig.GetComponentInChildren<FluxCardUI>(true);

        if (card.type == "Pico" && picoCardUI != null)
        {
            picoCardUI.gameObject.SetActive(true);
            picoCardUI.SetupCard(card, () => { if (currentCardRig != null) currentCardRig.SetActive(true); });
        }
        else if (card.type == "Command" && commandCardUI != null)
        {
            commandCardUI.gameObject.SetActive(true);
            commandCardUI.SetupCard(card, () => { if (currentCardRig != null) currentCardRig.SetActive(true); });
        }
        else if (card.type == "Flux" && fluxCardUI != null)
        {
            fluxCardUI.gameObject.SetActive(true);
            fluxCardUI.SetupCard(card, () => { if (currentCardRig != null) currentCardRig.SetActive(true); });
        }
    }

    /// <summary>
    /// Destroys the inspection rig and turns the backdrop off only when neither prompt is showing.
    /// </summary>
    public void CloseCardInEditor()
    {
        if (currentCardRig != null) Destroy(currentCardRig);
        if (backgroundFuzz != null && messagePromptPanel != null && !messagePromptPanel.activeInHierarchy && confirmPromptPanel != null && !confirmPromptPanel.activeInHierarchy)
            backgroundFuzz.SetActive(false);
    }

    /// <summary>
    /// No-op passed to grid slot setup, where nothing follows completion.
    /// </summary>
    private void DummyCallback() { }

    // --- TYPE SORTING RANK HELPER ---
    private int GetStageRank(string stage)
    {
        // Null or empty ranks as Origin; matching ignores case, so "Prime" gives 1 and an
        // unrecognised stage gives 3.
        if (string.IsNullOrEmpty(stage)) return 0;
        switch (stage.ToLower())
        {
            case "origin": return 0;
            case "prime": return 1;
            case "apex": return 2;
            default: return 3;
        }
    }

    /// <summary>
    /// Pico 1, Agent 2, Gear 3, Domain 4, Flux 5; a Command with another subtype and any other type
    /// fall through to 6.
    /// </summary>
    private int GetCardSortPriority(CardData card)
    {
        if (card.type == "Pico") return 1;
        else if (card.type == "Command")
        {
            if (card.subtype == "Agent") return 2;
            else if (card.subtype == "Gear") return 3;
            else if (card.subtype == "Domain") return 4;
        }
        else if (card.type == "Flux") return 5;
        return 6;
    }

    // -------------------------
    // BUTTON CLICK TARGETS
    // -------------------------
    public void OnClick_Back() 
    { 
        // Return to the previous scene
        SceneTracker.LoadPreviousScene(); 
    }

    public void OnClick_EquipDeck()
    {
        // Ignored until a tile has been clicked.
        if (selectedDeck != null) StartCoroutine(EquipDeckRoutine(selectedDeck.deck_id));
    }

    /// <summary>
    /// Copies the dictionary so edits never reach selectedDeck, which stays the baseline for change
    /// detection.
    /// </summary>
    public void OnClick_EditDeck()
    {
        if (selectedDeck == null) return;
        workingDeck = new DeckData
        {
            deck_id = selectedDeck.deck_id,
            deck_name = selectedDeck.deck_name,
            is_active_deck = selectedDeck.is_active_deck,
            deck_list = new Dictionary<string, int>(selectedDeck.deck_list)
        };
        // Setting the text fires the name listener, which writes the trimmed value back into
        // workingDeck, so workingDeck must be assigned first.
        if (deckNameInputField != null) deckNameInputField.text = workingDeck.deck_name;

        deckHubPanel.SetActive(false);
        deckEditorPanel.SetActive(true);
        // Runs after the panel is active so the grid builds inside the visible editor.
        PopulateEditorCollection();
    }

    public void OnClick_NewDeck()
    {
        // A null selection marks this as a new deck for HasUnsavedChanges.
        selectedDeck = null;
        // Fetched ids come from a digits-only pattern, so -1 never matches an existing deck; the
        // duplicate-name check therefore compares against every deck, and the server receives -1
        // on save.
        workingDeck = new DeckData { deck_id = -1, deck_name = "New Deck", is_active_deck = 0, deck_list = new Dictionary<string, int>() };
        if (deckNameInputField != null) deckNameInputField.text = workingDeck.deck_name;

        deckHubPanel.SetActive(false);
        deckEditorPanel.SetActive(true);
        PopulateEditorCollection();
    }

    public void OnClick_CancelEdit()
    {
        if (HasUnsavedChanges())
        {
            // The confirm action hides the prompt before leaving; cancel only hides it and keeps
            // the edits.
            ShowConfirmPrompt(
                "Unsaved Changes",
                "You have modified this deck. Are you sure you want to discard your changes?",
                () => { HideConfirmPrompt(); ExecuteCancelEdit(); },
                () => HideConfirmPrompt()
            );
            return;
        }
        // Nothing changed, so the editor closes without a prompt.
        ExecuteCancelEdit();
    }

    /// <summary>
    /// Also used after a successful save to return to the hub.
    /// </summary>
    private void ExecuteCancelEdit()
    {
        CloseCardInEditor();
        CardHover.ClearGlobalHover(); // CLEAR PERSISTENT POP-OUT ON EXIT!
        deckEditorPanel.SetActive(false);
        deckHubPanel.SetActive(true);
        workingDeck = null;
        selectedDeck = null;
        // Rebuilds from playerDecks, which editing never modified.
        PopulateHubUI();
    }

    /// <summary>
    /// A new deck counts as changed once it has any card or a name other than the default.
    /// </summary>
    private bool HasUnsavedChanges()
    {
        if (workingDeck == null) return false;

        if (selectedDeck == null)
        {
            // Creating brand new deck
            return (workingDeck.deck_list.Count > 0 || workingDeck.deck_name != "New Deck");
        }

        // Compare name
        if (workingDeck.deck_name != selectedDeck.deck_name) return true;

        // Compare card list dimensions and elements
        if (workingDeck.deck_list.Count != selectedDeck.deck_list.Count) return true;
        // With equal entry counts, every working entry matching the baseline means both lists are
        // the same.
        foreach (var kvp in workingDeck.deck_list)
        {
            if (!selectedDeck.deck_list.ContainsKey(kvp.Key) || selectedDeck.deck_list[kvp.Key] != kvp.Value)
            {
                return true;
            }
        }

        return false;
    }

    public void OnClick_DeleteDeck()
    {
        // Delete has no confirm prompt; the button is hidden for the equipped deck.
        if (selectedDeck != null) StartCoroutine(DeleteDeckRoutine(selectedDeck.deck_id));
    }

    /// <summary>
    /// Posts the same body shape as equip; on success the deck is removed locally and the hub
    /// rebuilt, on failure nothing changes.
    /// </summary>
    private IEnumerator DeleteDeckRoutine(int deckId)
    {
        var tokenTask = AuthManager.Instance.user.TokenAsync(false);
        yield return new WaitUntil(() => tokenTask.IsCompleted);
        string token = tokenTask.Result;

        string url = "https://api.cardgame.example/api/delete-deck";
        string jsonPayload = $"{{\"deckId\":{deckId}}}";

        using (UnityWebRequest www = new UnityWebRequest(url, "POST"))
        {
            byte[] bodyRaw = Encoding.UTF8.GetBytes(jsonPayload);
            www.uploadHandler = new UploadHandlerRaw(bodyRaw);
            www.downloadHandler = new DownloadHandlerBuffer();
            www.SetRequestHeader("Content-Type", "application/json");
            www.SetRequestHeader("Authorization", "Bearer " + token);

            yield return www.SendWebRequest();

            if (www.result == UnityWebRequest.Result.Success)
            {
                playerDecks.RemoveAll(d => d.deck_id == deckId);
                selectedDeck = null;
                PopulateHubUI();
            }
        }
    }

    /// <summary>
    /// Checks run in order and the first failure shows its message and stops the save.
    /// </summary>
    public void OnClick_SaveDeck()
    {
        if (workingDeck == null) return;

        // Allows 1 to 64 ASCII letters, digits, spaces and hyphens; the whitespace check rejects a
        // name made only of spaces, which the pattern alone accepts. These characters also keep
        // the hand-built JSON in SaveDeckRoutine well-formed.
        if (string.IsNullOrWhiteSpace(workingDeck.deck_name) || !Regex.IsMatch(workingDeck.deck_name, @"^[a-zA-Z0-9 \-]{1,64}$"))
        {
            ShowMessagePrompt("Invalid Name", "Deck name must be 1-64 characters long and contain only letters, numbers, spaces, and hyphens.", () => HideMessagePrompt());
            return;
        }

        // Check duplicate deck_name case-insensitively
        bool nameTaken = playerDecks.Any(d => d.deck_id != workingDeck.deck_id && d.deck_name.ToLower() == workingDeck.deck_name.ToLower());
        // Case-insensitive and skips the deck being edited, so keeping one's own name is allowed.
        if (nameTaken)
        {
            ShowMessagePrompt("Invalid Name", "You already have a deck with this name.", () => HideMessagePrompt());
            return;
        }

        int deckTotal = workingDeck.deck_list.Values.Sum();
        // A deck of 59 fails with "59/60".
        if (deckTotal != MAX_DECK_SIZE) 
        { 
            ShowMessagePrompt("Invalid Deck", $"Decks must contain exactly {MAX_DECK_SIZE} cards.\nThis deck has {deckTotal}/{MAX_DECK_SIZE} cards.", () => HideMessagePrompt()); 
            return; 
        }

        bool hasOriginPico = false;
        foreach (var kvp in workingDeck.deck_list)
        {
            CardData c = CardDatabase.Instance.GetCardById(kvp.Key);
            // A Pico with no stage counts as Origin, matching GetStageRank.
            if (c != null && c.type == "Pico" && (string.IsNullOrEmpty(c.stage) || c.stage.ToLower() == "origin"))
            {
                hasOriginPico = true;
                break;
            }
        }

        if (!hasOriginPico)
        {
            ShowMessagePrompt("Invalid Deck", "Your deck must contain at least 1 Origin Pico.", () => HideMessagePrompt());
            return;
        }

        // All local checks passed; the server gets the final say.
        StartCoroutine(SaveDeckRoutine());
    }

    /// <summary>
    /// Shows a blocking prompt, builds the JSON body by hand from workingDeck, posts it, then
    /// reports success or the server's error.
    /// </summary>
    private IEnumerator SaveDeckRoutine()
    {
        // A null callback leaves the Okay button with no listener while the request runs.
        ShowMessagePrompt("Saving Deck", "Please wait, contacting server...", null);
        if (messageOkayButton != null) messageOkayButton.interactable = false;

        var tokenTask = AuthManager.Instance.user.TokenAsync(false);
        yield return new WaitUntil(() => tokenTask.IsCompleted);
        string token = tokenTask.Result;

        string url = "https://api.cardgame.example/api/save-deck";
        
        List<string> jsonEntries = new List<string>();
        // Each id is placed between quotes as-is.
        foreach (var kvp in workingDeck.deck_list) jsonEntries.Add($"\"{kvp.Key}\":{kvp.Value}");
        string deckListJson = "{" + string.Join(",", jsonEntries) + "}";

        // For deck_id -1, name "Aggro" and one card held at 4, the body is {"deckId":-1,
        // "deckName":"Aggro", "deckList":{"<id>":4}}.
        string jsonPayload = $"{{\"deckId\":{workingDeck.deck_id}, \"deckName\":\"{workingDeck.deck_name}\", \"deckList\":{deckListJson}}}";

        using (UnityWebRequest www = new UnityWebRequest(url, "POST"))
        {
            byte[] bodyRaw = Encoding.UTF8.GetBytes(jsonPayload);
            www.uploadHandler = new UploadHandlerRaw(bodyRaw);
            www.downloadHandler = new DownloadHandlerBuffer();
            www.SetRequestHeader("Content-Type", "application/json");
            www.SetRequestHeader("Authorization", "Bearer " + token); 

            yield return www.SendWebRequest();

            // Re-enabled before either result prompt so it can be dismissed.
            if (messageOkayButton != null) messageOkayButton.interactable = true;

            if (www.result == UnityWebRequest.Result.Success)
            {
                // Okay returns to the hub, then refetches so the server's copy, including a new
                // deck's id, replaces the local list.
                ShowMessagePrompt("Deck Saved", "The deck '" + workingDeck.deck_name + "' was saved successfully!", () => {
                    HideMessagePrompt();
                    ExecuteCancelEdit();
                    StartCoroutine(FetchPlayerDataRoutine());
                });
            }
            else
            {
                string errorReason = "An unknown error occurred.";
                try
                {
                    // A body that is not JSON throws and the transport error text is used; a
                    // parsed body with an empty error keeps the generic message.
                    SaveResponse parsedErr = JsonUtility.FromJson<SaveResponse>(www.downloadHandler.text);
                    if (!string.IsNullOrEmpty(parsedErr.error)) errorReason = parsedErr.error;
                }
                catch { errorReason = www.error; }

                ShowMessagePrompt("Save Failed", "Could not save deck:\n" + errorReason, () => HideMessagePrompt());
            }
        }
    }

    // -------------------------
    // CUSTOM PROMPT SYSTEM UI
    // -------------------------
    private void ShowMessagePrompt(string title, string body, Action onOkayClicked)
    {
        if (backgroundFuzz != null) backgroundFuzz.SetActive(true);
        if (messagePromptPanel != null) messagePromptPanel.SetActive(true);
        if (messageTitleText != null) messageTitleText.text = title;
        if (messageBodyText != null) messageBodyText.text = body;
        
        if (messageOkayButton != null)
        {
            // The single panel is reused, so old listeners are cleared and only the latest
            // callback runs.
            messageOkayButton.onClick.RemoveAllListeners();
            if (onOkayClicked != null) messageOkayButton.onClick.AddListener(() => onOkayClicked());
        }
    }

    private void HideMessagePrompt()
    {
        if (messagePromptPanel != null) messagePromptPanel.SetActive(false);
        // Keeps the backdrop while a card rig or the confirm prompt still needs it.
        if (backgroundFuzz != null && currentCardRig == null)
        {
            if (confirmPromptPanel == null || !confirmPromptPanel.activeInHierarchy)
                backgroundFuzz.SetActive(false);
        }
    }

    private void ShowConfirmPrompt(string title, string body, Action onYesClicked, Action onCancelClicked)
    {
        if (backgroundFuzz != null) backgroundFuzz.SetActive(true);
        if (confirmPromptPanel != null) confirmPromptPanel.SetActive(true);
        if (confirmTitleText != null) confirmTitleText.text = title;
        if (confirmBodyText != null) confirmBodyText.text = body;

        if (confirmYesButton != null)
        {
            // Both buttons are rebound on each show so earlier prompts' actions cannot run.
            confirmYesButton.onClick.RemoveAllListeners();
            if (onYesClicked != null) confirmYesButton.onClick.AddListener(() => onYesClicked());
        }
        if (confirmCancelButton != null)
        {
            confirmCancelButton.onClick.RemoveAllListeners();
            if (onCancelClicked != null) confirmCancelButton.onClick.AddListener(() => onCancelClicked());
        }
    }

    private void HideConfirmPrompt()
    {
        if (confirmPromptPanel != null) confirmPromptPanel.SetActive(false);
        // Mirrors HideMessagePrompt: the backdrop stays for an open rig or message prompt.
        if (backgroundFuzz != null && currentCardRig == null)
        {
            if (messagePromptPanel == null || !messagePromptPanel.activeInHierarchy)
                backgroundFuzz.SetActive(false);
        }
    }

    // -------------------------
    // JSON PARSERS
    // -------------------------
    private void ParseDecksResponse(string json)
    {
        // Cleared first, so a response with no matches leaves no decks. The pattern expects
        // deck_id, deck_name, deck_list and is_active_deck in that order, with deck_list a flat
        // object of id-to-count pairs.
        playerDecks.Clear();
        string pattern = @"\""deck_id\""\s*:\s*(\d+)\s*,\s*\""deck_name\""\s*:\s*\""(.*?)\""\s*,\s*\""deck_list\""\s*:\s*\{(.*?)\}\s*,\s*\""is_active_deck\""\s*:\s*(\d+)";
        MatchCollection matches = Regex.Matches(json, pattern);

        foreach (Match match in matches)
        {
            DeckData deck = new DeckData();
            deck.deck_id = int.Parse(match.Groups[1].Value);
            deck.deck_name = match.Groups[2].Value;
            deck.is_active_deck = int.Parse(match.Groups[4].Value);

            string listString = match.Groups[3].Value;
            string listPattern = @"\""(.*?)\""\s*:\s*(\d+)";
            MatchCollection itemMatches = Regex.Matches(listString, listPattern);
            // Each quoted id becomes a key with its integer count.
            foreach (Match item in itemMatches) deck.deck_list.Add(item.Groups[1].Value, int.Parse(item.Groups[2].Value));

            playerDecks.Add(deck);
        }
    }

    private void ParseCollectionResponse(string json)
    {
        // Each match needs card_id immediately followed by quantity; entries in any other shape
        // are skipped.
        playerCollection.Clear();
        string pattern = @"\""card_id\""\s*:\s*\""(.*?)\""\s*,\s*\""quantity\""\s*:\s*(\d+)";
        MatchCollection matches = Regex.Matches(json, pattern);

        foreach (Match match in matches)
        {
            CollectionItem item = new CollectionItem();
            item.card_id = match.Groups[1].Value;
            item.quantity = int.Parse(match.Groups[2].Value);
            playerCollection.Add(item);
        }
    }
}
