/*
 * Builds a browsable card gallery and a single-card viewer. Start sets the filter toggles and then
 * wires them and the sort dropdown to UpdateGalleryDisplay, and launches a coroutine that waits
 * for CardDatabase to finish loading. The coroutine spawns one grid slot per card, spreading the
 * work over several frames, and records each slot in allSpawnedCards. UpdateGalleryDisplay then
 * shows or hides those slots and reorders them. Clicking a slot calls DisplayCard, which holds one
 * viewer rig at a time in currentCardRig; Update closes it or leaves the scene on input. DeckData
 * and CollectionItem are plain field holders.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.InputSystem;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using TMPro;

public class CardIndexManager : MonoBehaviour
{
    public static CardIndexManager Instance;

    [Header("Gallery Prefabs & Layout")]
    public GameObject gridSlotWrapperPrefab;
    public Transform gridContent;

    [Header("Gallery UI Filters")]
    public Toggle picoToggle;
    public Toggle agentToggle;
    public Toggle gearToggle;
    public Toggle domainToggle;
    public Toggle fluxToggle;

    [Header("Gallery UI Sorting")]
    public TMP_Dropdown sortDropdown;

    [Header("Card Viewer Elements")]
    public GameObject cardRigPrefab;
    public GameObject backgroundFuzz;
    /// <summary>
    /// Holds the one open viewer rig, or null; DisplayCard and CloseCard keep at most one alive.
    /// </summary>
    private GameObject currentCardRig;
    
    // Wrapped in a class to save its spawned state across filter changes
    private class CardInstance
    {
        public CardData data;
        public GameObject wrapperObject;
    }
    /// <summary>
    /// Filled only by PopulateGridRoutine, in card-number order, and reused by every filter and
    /// sort pass instead of respawning slots.
    /// </summary>
    private List<CardInstance> allSpawnedCards = new List<CardInstance>();

    void Awake() 
    { 
        // Whichever instance runs Awake last becomes the static reference.
        Instance = this;
        if (backgroundFuzz != null) backgroundFuzz.SetActive(false);
    }

    void Start() 
    { 
        // Setup Toggles
        if (picoToggle) picoToggle.isOn = true;
        // Toggles are switched on before their listeners are attached, so this setup does not
        // trigger UpdateGalleryDisplay on a half-built grid.
        if (agentToggle) agentToggle.isOn = true;
        if (gearToggle) gearToggle.isOn = true;
        if (domainToggle) domainToggle.isOn = true;
        if (fluxToggle) fluxToggle.isOn = true;

        // Setup Listeners
        if (picoToggle) picoToggle.onValueChanged.AddListener(a => UpdateGalleryDisplay());
        if (agentToggle) agentToggle.onValueChanged.AddListener(a => UpdateGalleryDisplay());
        if (gearToggle) gearToggle.onValueChanged.AddListener(a => UpdateGalleryDisplay());
        if (domainToggle) domainToggle.onValueChanged.AddListener(a => UpdateGalleryDisplay());
        if (fluxToggle) fluxToggle.onValueChanged.AddListener(a => UpdateGalleryDisplay());

        if (sortDropdown) sortDropdown.onValueChanged.AddListener(a => UpdateGalleryDisplay());

        // Start non-blocking spawn routine
        StartCoroutine(PopulateGridRoutine()); 
    }

    void Update()
    {
        bool escapePressed = Keyboard.current != null && Keyboard.current.escapeKey.wasPressedThisFrame;
        bool rightClickPressed = Mouse.current != null && Mouse.current.rightButton.wasPressedThisFrame;

        // Escape closes an open card first and only leaves the scene when no card is showing;
        // right-click does nothing without an open card.
        if (currentCardRig != null)
        {
            if (escapePressed || rightClickPressed) CloseCard();
        }
        else
        {
            if (escapePressed) OnClick_Back();
        }
    }

    private IEnumerator PopulateGridRoutine()
    {
        yield return new WaitUntil(() => CardDatabase.Instance != null && CardDatabase.Instance.isLoaded);

        // With an empty database no slots exist, and UpdateGalleryDisplay keeps returning early.
        if (CardDatabase.Instance.allCards.Count == 0) yield break;

        int cardsSpawnedThisFrame = 0;

        List<CardData> allSortedCards = CardDatabase.Instance.allCards.OrderBy(c => c.cardNumber).ToList();

        foreach (CardData card in allSortedCards)
        {
            // Verify prefab is assigned to avoid null pointers breaking the loop
            if (gridSlotWrapperPrefab == null) continue;

            // If the prefab is unassigned every card is skipped, the list stays empty and the
            // gallery stays blank.
            GameObject wrapper = Instantiate(gridSlotWrapperPrefab, gridContent);
            wrapper.name = "Slot_" + card.id;

            CardUI picoUi = wrapper.GetComponentInChildren<CardUI>(true);
            CommandCardUI commandUi = wrapper.GetComponentInChildren<CommandCardUI>(true);
            FluxCardUI fluxUi = wrapper.GetComponentInChildren<FluxCardUI>(true);

            // Only the child UI matching the card type is activated; with an unknown type or a
            // missing component the slot stays without a visible face.
            if (card.type == "Pico" && picoUi != null)
            {
                picoUi.gameObject.SetActive(true);
                picoUi.SetupCard(card, DummyCallback); 
            }
            else if (card.type == "Command" && commandUi != null)
            {
                commandUi.gameObject.SetActive(true);
                commandUi.SetupCard(card, DummyCallback); 
            }
            else if (card.type == "Flux" && fluxUi != null)
            {
                fluxUi.gameObject.SetActive(true);
                fluxUi.SetupCard(card, DummyCallback); 
            }

            // 🔥 THE ENGINE: Put the Card Viewer Click Receiver on the parent slot!
            Button interactButton = wrapper.GetComponent<Button>();
            if (interactButton == null) interactButton = wrapper.AddComponent<Button>();
            // The foreach variable is a fresh copy each iteration, so each button opens its own
            // card.
            interactButton.onClick.AddListener(() => DisplayCard(card));

            allSpawnedCards.Add(new CardInstance { data = card, wrapperObject = wrapper });

            // Pacing: Wait a tiny bit every 4 spawns so your screen doesn't hang
            if (++cardsSpawnedThisFrame >= 4)
            {
                cardsSpawnedThisFrame = 0;
                yield return null; 
            }
        }

        // Safe Finish: Run the filter on the completed list
        UpdateGalleryDisplay();
    }

    public void UpdateGalleryDisplay()
    {
        // Filter changes during spawning act on the slots made so far; the call at the end of
        // PopulateGridRoutine covers the full list.
        if (allSpawnedCards.Count == 0) return; // Don't sort if we haven't finished loading!

        List<CardInstance> visibleCards = new List<CardInstance>();

        foreach (var inst in allSpawnedCards)
        {
            bool shouldShow = false;
            string type = inst.data.type;
            string subtype = inst.data.subtype;

            // A card shows only when its type, and for Command its subtype, has a matching toggle
            // that is on; Command cards with any other subtype, and any other type, are always
            // hidden.
            if (type == "Pico" && picoToggle != null && picoToggle.isOn) shouldShow = true;
            else if (type == "Command") 
            {
                if (subtype == "Agent" && agentToggle != null && agentToggle.isOn) shouldShow = true;
                else if (subtype == "Gear" && gearToggle != null && gearToggle.isOn) shouldShow = true;
                else if (subtype == "Domain" && domainToggle != null && domainToggle.isOn) shouldShow = true;
            }
            else if (type == "Flux" && fluxToggle != null && fluxToggle.isOn) shouldShow = true;

            inst.wrapperObject.SetActive(shouldShow);
            if (shouldShow) visibleCards.Add(inst);
        }

        // Without a dropdown the order falls back to card number; values outside 0 to 4 leave the
        // filtered list in spawn order.
        int sortMode = sortDropdown != null ? sortDropdown.value : 0;

        switch (sortMode)
        {
            case 0: // ID
                visibleCards = visibleCards.OrderBy(c => c.data.cardNumber).ToList();
                break;
            case 1: // Type
                visibleCards = visibleCards
                    .OrderBy(c => c.data.type).ThenBy(c => c.data.subtype)
                    .ThenBy(c => c.data.cardNumber).ToList();
                break;
            case 2: // Name
                visibleCards = visibleCards.OrderBy(c => c.data.name).ToList();
                break;
            case 3: // Integrity
                visibleCards = visibleCards.OrderByDescending(c => c.data.integrity).ThenBy(c => c.data.cardNumber).ToList();
                break;
            case 4: // Stage
                visibleCards = visibleCards.OrderBy(c => GetStageRank(c.data.stage))
                    .ThenBy(c => c.data.cardNumber).ToList();
                break;
        }

        // Assigning indices 0..n-1 in order puts the visible slots first in sorted sequence, with
        // hidden slots pushed after them.
        for (int i = 0; i < visibleCards.Count; i++)
        {
            visibleCards[i].wrapperObject.transform.SetSiblingIndex(i);
        }
    }

    private void DummyCallback() { }

    /// <summary>
    /// Matching ignores case, so "Prime" ranks 1. Null or empty ranks 0 like "origin", and any
    /// unknown stage ranks 3, last.
    /// </summary>
    private int GetStageRank(string stage)
    {
        if (string.IsNullOrEmpty(stage)) return 0;
        switch(stage.ToLower())
        {
            case "origin": return 0;
            case "prime": return 1;
            case "apex": return 2;
            default: return 3;
        }
    }

    // --- THE TRUE CARD VIEWER LOGIC ---
    public void DisplayCard(CardData card)
    {
        // Any previous rig is destroyed first; Unity treats a destroyed object as equal to null,
        // so currentCardRig reads as closed after destruction takes effect.
        CloseCard(); // Wipe out any old spawns just in case

        if (backgroundFuzz != null) backgroundFuzz.SetActive(true);

        currentCardRig = Instantiate(cardRigPrefab);
        currentCardRig.transform.position = new Vector3(0, 0, 0f); // Dead Center
        // The rig stays inactive until the setup callback below sets it active. If no type branch
        // matches, the background stays on while the rig remains hidden until CloseCard.
        currentCardRig.SetActive(false); // Hide while initializing

        CardUI picoUi = currentCardRig.GetComponentInChildren<CardUI>(true);
        CommandCardUI commandUi = currentCardRig.GetComponentInChildren<CommandCardUI>(true);
        FluxCardUI fluxUi = currentCardRig.GetComponentInChildren<FluxCardUI>(true);

        if (card.type == "Pico" && picoUi != null)
        {
            picoUi.gameObject.SetActive(true);
            // The callback checks currentCardRig again because the card may have been closed
            // before it runs.
            picoUi.SetupCard(card, () => { if(currentCardRig != null) currentCardRig.SetActive(true); });
        }
        else if (card.type == "Command" && commandUi != null)
        {
            commandUi.gameObject.SetActive(true);
            commandUi.SetupCard(card, () => { if(currentCardRig != null) currentCardRig.SetActive(true); });
        }
        else if (card.type == "Flux" && fluxUi != null)
        {
            fluxUi.gameObject.SetActive(true);
            fluxUi.SetupCard(card, () => { if(currentCardRig != null) currentCardRig.SetActive(true); });
        }
    }

    public void CloseCard()
    {
        if (currentCardRig != null) Destroy(currentCardRig);
        if (backgroundFuzz != null) backgroundFuzz.SetActive(false);
    }

    public void OnClick_Back()
    { 
        // Hover state is cleared before the scene change is requested.
        CardHover.ClearGlobalHover();
        SceneTracker.LoadPreviousScene(); 
    }
    
}

/// <summary>
/// Plain field container with no methods; deck_list starts as an empty dictionary rather than null.
/// </summary>
public class DeckData
{
    public int deck_id;
    public string deck_name;
    public int is_active_deck;
    public Dictionary<string, int> deck_list = new Dictionary<string, int>();
}

/// <summary>
/// Plain pairing of a card id string with an integer quantity, with no behavior of its own.
/// </summary>
public class CollectionItem
{
    public string card_id;
    public int quantity;
}
