/*
 * Builds and runs one card match on a Unity board: it holds every player, opponent and shared
 * zone, spawns both decks, then hands control to the turn manager. At startup a coroutine waits
 * for the card database, picks the opponent's deck from a starter-deck JSON, and gets the player's
 * deck from a test generator, the authenticated deck API, or the first starter deck. Later, drag,
 * inspect and turn logic call back in here to draw, shuffle, check move legality, pay Recall
 * costs, fill Rearguard gaps and highlight legal zones. During a drag, currentlyDraggedCard and
 * the zone highlights are set by HighlightLegalZones and reset by ClearAllHighlights.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Newtonsoft.Json; // Newtonsoft for JSON parsing
using UnityEngine.InputSystem;
using UnityEngine.Networking; // Required for fetching decks from the API
using Firebase.Auth; // Required for fetching your secure token
using System.Threading.Tasks; // Required for managing the token fetch

public class GameController : MonoBehaviour
{
    /// <summary>
    /// Set in Awake, so the last GameController to wake is the one every other script reaches
    /// through this field.
    /// </summary>
    public static GameController Instance;

    [Header("Prefabs & Setup")]
    public GameObject boardCardWrapperPrefab;
    public GameObject floatingTextPrefab;
    public TextAsset starterDecksJson; 
    public bool useTestDeck = false;

    [Header("Player Zones")]
    public BoardZone playerHandZone;
    public BoardZone playerDeckZone;
    public BoardZone playerVanguardZone; 
    public BoardZone[] playerRearguardZones; 
    public BoardZone playerDiscardZone;

    [Header("Opponent Zones")]
    public BoardZone opponentHandZone;
    public BoardZone opponentDeckZone;
    public BoardZone opponentVanguardZone;
    public BoardZone[] opponentRearguardZones;
    public BoardZone opponentDiscardZone;

    [Header("Shared Zones")]
    public BoardZone sharedPlayZone;
    public BoardZone sharedDomainZone;

    private BoardZone[] allBoardZones;
    /// <summary>
    /// Frame count of the most recent SetInspectedCard call, so Update can ignore a right-click in
    /// that same frame.
    /// </summary>
    private int inspectFrame;
    private const string API_BASE_URL = "https://api.cardgame.example/api";
    /// <summary>
    /// Every card made by SpawnCard is added here, and ClearAllHighlights unhides each of them;
    /// cards made by other scripts are not in this list.
    /// </summary>
    private List<BoardCard> activeCardsOnBoard = new List<BoardCard>();
    /// <summary>
    /// Non-null only between HighlightLegalZones and ClearAllHighlights.
    /// </summary>
    public BoardCard currentlyDraggedCard { get; private set; }
    public DraggableCard currentlyInspectedCard { get; private set; }

    [Header("Opponent AI Settings")]
    [Range(0, 2)] public int opponentDeckIndex = 1;
    public bool randomOpponentDeck = true;         // Toggle to pick a random starter deck at startup

    /// <summary>
    /// Set true at the start of board setup, and nothing in this class sets it back to false.
    /// </summary>
    public bool isInputLocked = true;


    private void Awake()
    {
        Instance = this;
    }

    /// <summary>
    /// Only one card can be inspected at a time: a different card that is already being inspected
    /// is told to stop before the new one is stored.
    /// </summary>
    public void SetInspectedCard(DraggableCard card)
    {
        if (currentlyInspectedCard != null && currentlyInspectedCard != card)
        {
            currentlyInspectedCard.StopInspect();
        }
        currentlyInspectedCard = card;
        // The frame is stored so the right-click check in Update skips the frame where inspection
        // began.
        inspectFrame = Time.frameCount;
    }

    /// <summary>
    /// Clears only when the caller is the card on record, so a late call from an older card cannot
    /// erase a newer inspection.
    /// </summary>
    public void ClearInspectedCard(DraggableCard card)
    {
        if (currentlyInspectedCard == card)
        {
            currentlyInspectedCard = null;
        }
    }

    /// <summary>
    /// Zones are gathered here, once, because HighlightLegalZones loops over this array and does
    /// not search the scene again.
    /// </summary>
    void Start()
    {
        allBoardZones = FindObjectsByType<BoardZone>(FindObjectsSortMode.None);
        activeCardsOnBoard.Clear();
        StartCoroutine(InitializeBoardRoutine());
    }

    /// <summary>
    /// Runs in this order: wait for the database, pick the opponent deck, pick the player deck
    /// (this may wait on a token and a web request), spawn both decks, then start setup.
    /// StartSetupPhase is called even when a deck failed to load.
    /// </summary>
    private IEnumerator InitializeBoardRoutine()
    {
        // LOCK INPUT IMMEDIATELY
        isInputLocked = true;

        // Wait for Database
        yield return new WaitUntil(() => CardDatabase.Instance != null && CardDatabase.Instance.isLoaded);

        StarterDeckData player1Deck = null;
        StarterDeckData player2Deck = null;

        // ==========================================
        // STEP 1: DYNAMIC OPPONENT SELECTION
        // ==========================================
        if (starterDecksJson != null)
        {
            // The TextAsset must hold a JSON array of StarterDeckData; starter deck 0 also serves
            // as the player's fallback deck.
            List<StarterDeckData> starterDecks = JsonConvert.DeserializeObject<List<StarterDeckData>>(starterDecksJson.text);
            
            if (starterDecks != null && starterDecks.Count > 0)
            {
                int deckIndexToPick = 0;

                // Random Opponent Selection
                if (randomOpponentDeck)
                {
                    // Random.Range with ints leaves out the upper bound, so with three decks the
                    // index is 0, 1 or 2.
                    deckIndexToPick = Random.Range(0, starterDecks.Count);
                    Debug.Log($"<color=orange>Random AI Deck selected! Opponent is using deck index: {deckIndexToPick}</color>");
                }
                else
                {
                    deckIndexToPick = Mathf.Clamp(opponentDeckIndex, 0, starterDecks.Count - 1);
                }

                player2Deck = starterDecks[deckIndexToPick];

                // ==========================================
                // STEP 2: DYNAMIC PLAYER SELECTION
                // ==========================================
                if (useTestDeck)
                {
                    // This path skips the API call and the fallback, because GenerateTestDeck
                    // never returns null.
                    player1Deck = GenerateTestDeck();
                }
                else
                {
                    if (AuthManager.Instance != null && AuthManager.Instance.user != null)
                    {
                        // Passing false asks for the cached ID token, not a forced refresh; the
                        // coroutine then polls the task each frame until it is done.
                        Task<string> tokenTask = AuthManager.Instance.user.TokenAsync(false);
                        yield return new WaitUntil(() => tokenTask.IsCompleted);
                        string token = tokenTask.IsCompletedSuccessfully ? tokenTask.Result : ""; // No token: the request fails and the local deck is used

                        string apiUrl = API_BASE_URL + "/get-decks";

                        // The using block disposes the request once the response has been read.
                        using (UnityWebRequest www = UnityWebRequest.Get(apiUrl))
                        {
                            www.SetRequestHeader("Authorization", "Bearer " + token);
                            yield return www.SendWebRequest();

                            if (www.result == UnityWebRequest.Result.Success)
                            {
                                player1Deck = ParseActiveDeck(www.downloadHandler.text);
                                if (player1Deck != null)
                                {
                                    Debug.Log($"<color=green>Successfully loaded equipped deck: {player1Deck.name}</color>");
                                }
                            }
                            else
                            {
                                Debug.LogWarning("API Error fetching decks: " + www.error);
                            }
                        }
                    }

                    // This covers every failure on the non-test path: no signed-in user, a failed
                    // request, or a response with no active deck.
                    if (player1Deck == null)
                    {
                        Debug.LogWarning("No active deck loaded. Falling back to local Starter Deck 0.");
                        player1Deck = starterDecks[0]; 
                    }
                }
            }
            else
            {
                Debug.LogError("Not enough decks found in starter-decks.json!");
            }
        }
        else
        {
            Debug.LogError("Starter Decks JSON is missing! Please assign it in the GameController.");
        }

        // ==========================================
        // STEP 3: EXECUTE SPAWN
        // ==========================================
        if (player1Deck != null) SpawnDeck(player1Deck, playerDeckZone);
        if (player2Deck != null) SpawnDeck(player2Deck, opponentDeckZone);

        // Setup begins only after both decks are spawned, so setup logic that draws cards finds
        // them already in the deck zones.
        if (TurnManager.Instance != null)
        {
            TurnManager.Instance.StartSetupPhase();
        }
    }

    // Parses the API's deck array into our StarterDeckData Unity format
    private StarterDeckData ParseActiveDeck(string json)
    {
        // Matches each deck object only when its fields appear in this exact order: deck_id,
        // deck_name, deck_list, is_active_deck. Group 2 is the name, group 3 is the text inside
        // the deck_list braces (non-greedy, up to the first closing brace), and group 4 is the
        // active flag.
        string pattern = "\\\"deck_id\\\"\\s*:\\s*(\\d+)\\s*,\\s*\\\"deck_name\\\"\\s*:\\s*\\\"(.*?)\\\"\\s*,\\s*\\\"deck_list\\\"\\s*:\\s*\\{(.*?)\\}\\s*,\\s*\\\"is_active_deck\\\"\\s*:\\s*(\\d+)";
        System.Text.RegularExpressions.MatchCollection matches = System.Text.RegularExpressions.Regex.Matches(json, pattern);

        foreach (System.Text.RegularExpressions.Match match in matches)
        {
            // Only the first deck whose flag is 1 is used; any later active decks are ignored.
            int isActive = int.Parse(match.Groups[4].Value);
            if (isActive == 1)
            {
                StarterDeckData deckData = new StarterDeckData();
                deckData.name = match.Groups[2].Value;
                deckData.cards = new Dictionary<string, int>();

                string listStr = match.Groups[3].Value;
                // Each "id": count pair inside deck_list becomes one entry. For example,
                // "c1":3,"c2":2 gives cards {c1:3, c2:2}.
                string cardPattern = "\\\"(.*?)\\\"\\s*:\\s*(\\d+)";
                System.Text.RegularExpressions.MatchCollection cardMatches = System.Text.RegularExpressions.Regex.Matches(listStr, cardPattern);
                
                foreach (System.Text.RegularExpressions.Match cMatch in cardMatches)
                {
                    string cardId = cMatch.Groups[1].Value;
                    int count = int.Parse(cMatch.Groups[2].Value);
                    deckData.cards.Add(cardId, count);
                }
                // The deck is returned as soon as it is built, which ends the search.
                return deckData;
            }
        }
        return null; // Returns null if no active deck is found
    }

    /// <summary>
    /// With a loaded database this gives up to three random Origin Picos at 6 copies each, the
    /// first Flux card at 12, and each named card that is found at 15. If all are found that is
    /// 3*6+12+2*15 = 60 cards.
    /// </summary>
    private StarterDeckData GenerateTestDeck()
    {
        StarterDeckData debugDeck = new StarterDeckData();
        debugDeck.name = "DEBUG TEST DECK";
        debugDeck.cards = new Dictionary<string, int>();

        if (CardDatabase.Instance == null) return debugDeck;

        System.Random rng = new System.Random();

        // Sorting by a fresh random key for each element shuffles the list, so Take(3) picks three
        // different Origin Picos, or all of them if fewer exist.
        var originPicos = CardDatabase.Instance.allCards
            .Where(c => c.type == "Pico" && c.stage == "Origin")
            .OrderBy(a => rng.Next())
            .ToList();
            
        var selectedPicos = originPicos.Take(3);
        foreach (var pico in selectedPicos)
        {
            debugDeck.cards[pico.id] = 6; 
        }

        // The first Flux in database order, not a random one.
        CardData fluxCard = CardDatabase.Instance.allCards.FirstOrDefault(c => c.type == "Flux");
        if (fluxCard != null) debugDeck.cards[fluxCard.id] = 12; 

        string[] specificCards = { 
            "Tracker Finn", 
            "Harvest the Spark"
        };
        
        foreach (string cardName in specificCards)
        {
            CardData cardData = CardDatabase.Instance.allCards.FirstOrDefault(c => c.name == cardName);
            // The indexer overwrites, so an id that is already present gets its count replaced and
            // is not added twice.
            if (cardData != null) debugDeck.cards[cardData.id] = 15; 
        }

        return debugDeck;
    }

    /// <summary>
    /// Expands the id→count map into one entry per copy, shuffles that list, then spawns each card
    /// face down into the zone.
    /// </summary>
    private void SpawnDeck(StarterDeckData deckData, BoardZone targetZone)
    {
        List<CardData> deck = new List<CardData>();
            // Ids missing from the database are skipped without a message, so the spawned deck can
            // be smaller than the counts add up to.
            foreach (var pair in deckData.cards)
            {
                CardData card = GetCardById(pair.Key); 
                if (card != null)
                {
                    for (int i = 0; i < pair.Value; i++)
                        deck.Add(card);
                }
            }
            // Fisher–Yates shuffle: each slot i swaps with a random slot from i to the end (the
            // upper bound of Random.Range is excluded), so every order is equally likely.
            for (int i = 0; i < deck.Count; i++)
            {
                CardData temp = deck[i];
                int randomIndex = UnityEngine.Random.Range(i, deck.Count);
                deck[i] = deck[randomIndex];
                deck[randomIndex] = temp;
            }
        // A deck is marked as the opponent's only when it targets the opponent deck zone.
        bool isOpponent = (targetZone == opponentDeckZone);
        foreach (CardData data in deck)
        {
            SpawnCard(data, targetZone, false, isOpponent);
        }
    }

    /// <summary>
    /// Linear search over every card; returns null when the database is missing or the id is
    /// unknown.
    /// </summary>
    private CardData GetCardById(string id)
    {
        if (CardDatabase.Instance == null) return null;
        
        return CardDatabase.Instance.allCards.FirstOrDefault(c => c.id == id);
    }

    /// <summary>
    /// Does nothing if the prefab, zone or data is missing, so no half-built card is spawned.
    /// </summary>
    private void SpawnCard(CardData data, BoardZone zone, bool isFaceUp, bool isOpponentCard)
    {
        if (boardCardWrapperPrefab == null || zone == null || data == null) return;
        // Created as a child of the zone with local position and scale reset, so it sits exactly
        // on the zone whatever the zone's own transform is.
        GameObject tempWrapper = Instantiate(boardCardWrapperPrefab, zone.transform);
        tempWrapper.transform.localPosition = Vector3.zero;
        tempWrapper.transform.localScale = Vector3.one; 

        BoardCard boardCard = tempWrapper.GetComponent<BoardCard>();
        if (boardCard != null)
        {
            // The owner flag is set before Setup runs.
            boardCard.isOpponentCard = isOpponentCard;
            boardCard.Setup(data, isFaceUp);
            // Registered so ClearAllHighlights can unhide it later.
            activeCardsOnBoard.Add(boardCard);

            DraggableCard drag = boardCard.GetComponent<DraggableCard>();
            if (drag != null)
            {
                // Records the spawn zone as the card's home and resets how it looks to match that
                // zone.
                drag.SetNewZone(zone.transform);
                drag.ResetCardAppearance();
            }
        }
    }

    /// <summary>
    /// Input System devices can be null when no keyboard or mouse is attached, so each is checked
    /// before it is read.
    /// </summary>
    void Update()
    {
        if (Keyboard.current == null) return;
        
        // Escape closes inspection first; the menu opens only when no card is being inspected.
        if (Keyboard.current.escapeKey.wasPressedThisFrame)
        {
            if (currentlyInspectedCard != null)
            {
                currentlyInspectedCard.StopInspect();
            }
            else if (MatchManager.Instance != null)
            {
                MatchManager.Instance.ToggleEscapeMenu();
            }
        }

        if (Mouse.current != null && Mouse.current.rightButton.wasPressedThisFrame)
        {
            // The frame check stops a right-click in the same frame as SetInspectedCard from
            // ending that inspection at once.
            if (currentlyInspectedCard != null && Time.frameCount > inspectFrame)
            {
                currentlyInspectedCard.StopInspect();
            }
        }

        // Toggle Heuristics UI with 'H'
        if (Keyboard.current.hKey.wasPressedThisFrame)
        {
            if (HeuristicsUIManager.Instance != null)
            {
                HeuristicsUIManager.Instance.ToggleUI();
            }
        }
    }

    /// <summary>
    /// The last sibling of the deck zone is the top card. Children named "Frame" and cards that are
    /// still animating are skipped. Only one card moves per call, and the method returns once it is
    /// sent.
    /// </summary>
    public void DrawCard(BoardZone deckZone, BoardZone handZone, bool? flipToFaceUp, bool showcase = false)
    {
        if (deckZone == null || handZone == null) return;

        // Goes from the last child back to the first, so the top card is tried first.
        for (int i = deckZone.transform.childCount - 1; i >= 0; i--)
        {
            Transform topCard = deckZone.transform.GetChild(i);
            // The zone's frame object is a sibling of the cards and must never be drawn.
            if (topCard.name == "Frame") continue; 

            BoardCard card = topCard.GetComponent<BoardCard>();
            if (card != null)
            {
                DraggableCard drag = card.GetComponent<DraggableCard>();
                if (drag != null && !drag.isAnimating)
                {
                    if (showcase)
                    {
                        drag.ShowcaseDraw(handZone);
                    }
                    else
                    {
                        drag.AnimateToZone(handZone, 0.4f, flipToFaceUp);
                    }
                    // Returning here means the deck-out check below runs only when the loop found
                    // no card it could move.
                    return;
                }
            }
        }

        // No card left to draw: that deck's side loses
        if (MatchManager.Instance != null && TurnManager.Instance.currentTurn != TurnManager.PlayerTurn.GameOver) MatchManager.Instance.TriggerDeckOut(deckZone == playerDeckZone);
    }

    /// <summary>
    /// Logs the shuffle, shuffles the card children in place, and keeps the frame as the first
    /// sibling. Because the top card is the last sibling, changing sibling order changes the draw
    /// order.
    /// </summary>
    public void ShuffleDeck(BoardZone deckZone)
    {
        if (deckZone == null) return;

        // Any deck zone other than the opponent's is logged with the player's colour and name.
        string playerColor = deckZone == opponentDeckZone ? "#EF4444" : "#3B82F6";
        string pName = deckZone == opponentDeckZone ? (MatchManager.Instance != null ? MatchManager.Instance.opponentName : "Opponent") : (MatchManager.Instance != null ? MatchManager.Instance.playerName : "Player");
        
        CombatLogManager.Instance?.AddLog($"<color={playerColor}>{pName}</color> shuffles their deck.");

        List<Transform> cards = new List<Transform>();
        Transform frame = null;

        for (int i = 0; i < deckZone.transform.childCount; i++)
        {
            Transform child = deckZone.transform.GetChild(i);
            if (child.name == "Frame") frame = child;
            else cards.Add(child);
        }

        // The same Fisher–Yates shuffle as SpawnDeck, here over Transforms.
        for (int i = 0; i < cards.Count; i++)
        {
            Transform temp = cards[i];
            int randomIndex = UnityEngine.Random.Range(i, cards.Count);
            cards[i] = cards[randomIndex];
            cards[randomIndex] = temp;
        }

        // The frame goes first so that the cards, which come after it, include the last (top)
        // position.
        if (frame != null) frame.SetAsFirstSibling();

        for (int i = 0; i < cards.Count; i++)
        {
            cards[i].SetSiblingIndex(i + (frame != null ? 1 : 0));
            DraggableCard drag = cards[i].GetComponent<DraggableCard>();
            if (drag != null) drag.ResetCardAppearance();
        }
    }

    /// <summary>
    /// Returns the first empty Rearguard in sibling order under the same parent. Non-Rearguard
    /// zones, or a full row, give back targetZone. For example, if slots 0 and 2 are empty and the
    /// drop is on slot 2, slot 0 is returned.
    /// </summary>
    public BoardZone GetLowestAvailableRearguard(BoardZone targetZone, BoardCard cardToMove = null)
    {
        // Only Rearguard slots are moved left; other zones are used as they are.
        if (targetZone.zoneType != BoardZone.ZoneType.Rearguard) return targetZone;

        Transform rearguardRow = targetZone.transform.parent;

        for (int i = 0; i < rearguardRow.childCount; i++)
        {
            BoardZone zone = rearguardRow.GetChild(i).GetComponent<BoardZone>();
            if (zone != null)
            {
                bool trulyEmpty = zone.IsEmpty();
                // A slot that holds only the card now being moved counts as free, so a card can
                // settle into its own slot if nothing earlier is open. GetComponentInChildren
                // checks only the first BoardCard found in that slot.
                if (!trulyEmpty && cardToMove != null && zone.GetComponentInChildren<BoardCard>() == cardToMove)
                {
                    trulyEmpty = true; 
                }

                if (trulyEmpty) return zone;
            }
        }
        return targetZone;
    }

    /// <summary>
    /// Slides Picos toward the lower-index Rearguard slots after one is emptied. Nothing moves
    /// during Setup, and nothing moves unless the emptied zone is a Rearguard.
    /// </summary>
    public void CheckForRearguardGaps(Transform zoneThatWasJustVacated)
    {
        // During Setup, placement is left as the player made it.
        if (TurnManager.Instance != null && TurnManager.Instance.currentTurn == TurnManager.PlayerTurn.Setup) return;
        
        BoardZone vacatedZone = zoneThatWasJustVacated.GetComponent<BoardZone>();
        if (vacatedZone == null || vacatedZone.zoneType != BoardZone.ZoneType.Rearguard) return;

        Transform rearguardRow = vacatedZone.transform.parent;

        // Each empty slot pulls from the nearest occupied slot after it.
        for (int i = 0; i < rearguardRow.childCount; i++)
        {
            BoardZone emptyZone = rearguardRow.GetChild(i).GetComponent<BoardZone>();
            if (emptyZone != null && emptyZone.IsEmpty())
            {
                // Only slots after the empty one are searched, so cards move only toward lower
                // indices.
                for (int j = i + 1; j < rearguardRow.childCount; j++)
                {
                    BoardZone occupiedZone = rearguardRow.GetChild(j).GetComponent<BoardZone>();
                    if (occupiedZone != null && !occupiedZone.IsEmpty())
                    {
                        BoardCard movingCard = occupiedZone.GetActivePico();
                        
                        if (movingCard != null)
                        {
                            DraggableCard movingDrag = movingCard.GetComponent<DraggableCard>();
                            // A card is moved only when it is idle and sits directly under its
                            // zone, not mid-drag or mid-animation.
                            if (movingDrag != null && !movingDrag.isAnimating && movingDrag.transform.parent == occupiedZone.transform)
                            {
                                string playerColor = movingCard.isOpponentCard ? "#EF4444" : "#3B82F6";
                                CombatLogManager.Instance?.AddLog($"<color={playerColor}><b>REARGUARD SHIFT!</b></color> <color=#F59E0B>{movingCard.currentCardData.name}</color> slides forward to fill the empty Rearguard zone.");

                                // Every idle card in the zone moves together, including attached
                                // Flux and Gear, so attachments stay with their Pico.
                                foreach (Transform child in occupiedZone.transform)
                                {
                                    DraggableCard drag = child.GetComponent<DraggableCard>();
                                    if (drag != null && !drag.isAnimating)
                                    {
                                        drag.AnimateToZone(emptyZone, 0.3f);
                                    }
                                }
                                // Ends the inner search after one zone has moved into this empty
                                // slot; the outer loop goes on to the next slot.
                                break; 
                            }
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// An upgrade is legal only when both cards are Picos, the dragged card's upgradesFrom equals
    /// the target's name, the turn number is above 1, and the target was not played this turn.
    /// </summary>
    public bool IsValidUpgrade(BoardCard draggedCard, BoardCard targetCard)
    {
        if (draggedCard == null || targetCard == null) return false;
        if (draggedCard.currentCardData == null || targetCard.currentCardData == null) return false;
        
        if (draggedCard.currentCardData.type != "Pico" || targetCard.currentCardData.type != "Pico") return false;
        // Matches by card name, so any copy of the base Pico can be upgraded.
        if (draggedCard.currentCardData.upgradesFrom != targetCard.currentCardData.name) return false;

        if (TurnManager.Instance != null && TurnManager.Instance.currentTurnNumber <= 1) return false;
        // A Pico cannot be upgraded on the same turn number it was played.
        if (TurnManager.Instance != null && targetCard.turnPlayed == TurnManager.Instance.currentTurnNumber) return false;

        return true;
    }

    // Returns the number of Gear attached to a zone
    public int GetAttachedGearCount(BoardZone zone)
    {
        // Counts only direct children of the zone that are Command cards with subtype Gear.
        int count = 0;
        foreach (Transform child in zone.transform)
        {
            BoardCard card = child.GetComponent<BoardCard>();
            if (card != null && card.currentCardData != null && card.currentCardData.type == "Command" && card.currentCardData.subtype == "Gear")
            {
                count++;
            }
        }
        return count;
    }

    // Returns the total amount of Flux attached in a zone
    public int GetAttachedFluxCount(BoardZone zone)
    {
        // Each attached Flux card counts as one, whatever its element.
        int count = 0;
        foreach (Transform child in zone.transform)
        {
            BoardCard card = child.GetComponent<BoardCard>();
            if (card != null && card.currentCardData != null && card.currentCardData.type == "Flux")
            {
                count++;
            }
        }
        return count;
    }



    // Automatically removes and discards attached Flux to pay Recall costs
    public void PayRecallCost(BoardZone vanguardZone, BoardCard vanguardPico, int costAmount)
    {
        // A cost of zero or less does nothing and writes no log.
        if (costAmount <= 0) return;

        string playerColor = vanguardZone.isOpponentZone ? "#EF4444" : "#3B82F6";
        string pName = vanguardZone.isOpponentZone ? (MatchManager.Instance != null ? MatchManager.Instance.opponentName : "Opponent") : (MatchManager.Instance != null ? MatchManager.Instance.playerName : "Player");
        string picoName = vanguardPico != null ? vanguardPico.currentCardData.name : "Vanguard";
        
        CombatLogManager.Instance?.AddLog($"<color={playerColor}>{pName}</color> discards {costAmount} Flux to pay the Recall cost for <color=#F59E0B>{picoName}</color>.");

        int paid = 0;
        
        // Target the exact discard zone reference to send the Flux to
        BoardZone targetDiscard = vanguardZone.isOpponentZone ? opponentDiscardZone : playerDiscardZone;

        // Loop backwards and grab the Flux card
        for (int i = vanguardZone.transform.childCount - 1; i >= 0; i--)
        {
            // Goes from the last child backward, so the most recently attached Flux is paid first.
            // For example, with cost 2 and three Flux attached, the last two are discarded.
            BoardCard fluxCard = vanguardZone.transform.GetChild(i).GetComponent<BoardCard>();
            
            if (fluxCard != null && fluxCard.currentCardData != null && fluxCard.currentCardData.type == "Flux")
            {
                // Remove the tracking UI on the Vanguard
                if (vanguardPico != null)
                {
                    // The Pico's Flux display is updated for each Flux card found, using that
                    // card's element.
                    vanguardPico.RemoveFluxUI(fluxCard.currentCardData.element); 
                }

                // Grab the draggable script
                DraggableCard drag = fluxCard.GetComponent<DraggableCard>();
                
                if (drag != null && targetDiscard != null)
                {
                    // Instead of calling SetNewZone (which bounces the card back to the Vanguard),
                    // we just parent it to the discard zone directly, and snap it into place.
                    drag.transform.SetParent(targetDiscard.transform, true);
                    drag.AnimateToZone(targetDiscard, 0.3f, false);
                    
                    paid++;
                    if (paid >= costAmount) break; // Stop searching once we hit the paid amount
                }
            }
        }
    }

    /// <summary>
    /// A Pico can always take Flux unless Flux was already played this turn. Gear is limited by how
    /// much Gear is already in the Pico's parent zone: one normally, two on Forgekeeper. Any other
    /// card type cannot be attached.
    /// </summary>
    public bool IsValidAttachment(BoardCard draggedCard, BoardCard targetPico)
    {
        if (draggedCard == null || targetPico == null) return false;
        if (draggedCard.currentCardData == null || targetPico.currentCardData == null) return false;
        if (targetPico.currentCardData.type != "Pico") return false;

        // Flux does not require an element match. It can be attached to ANY Pico!
        if (draggedCard.currentCardData.type == "Flux")
        {
            if (TurnManager.Instance != null && TurnManager.Instance.hasPlayedFluxThisTurn) return false;
            return true; 
        }

        if (draggedCard.currentCardData.type == "Command" && draggedCard.currentCardData.subtype == "Gear")
        {
            // For example, a Forgekeeper with one Gear still accepts another, but any other Pico
            // with one Gear does not.
            int maxGear = 1;
            if (targetPico.currentCardData.name == "Forgekeeper") maxGear = 2; 

            // Gear is counted in the Pico's parent zone, because attachments are siblings of the
            // Pico there.
            BoardZone targetZone = targetPico.transform.parent.GetComponent<BoardZone>();
            if (targetZone != null && GetAttachedGearCount(targetZone) >= maxGear) return false; 
            
            return true;
        }

        return false; 
    }

    /// <summary>
    /// Decides whether a dragged card may go from its drag-start zone (originalParent) to
    /// targetZone. It checks the general rules first, then the Setup rules, then the turn and
    /// phase, then rules that depend on the kind of zone the card came from.
    /// </summary>
    public bool IsLegalMove(BoardCard card, BoardZone targetZone)
    {
        DraggableCard draggable = card.GetComponent<DraggableCard>();
        // originalParent is the zone the drag started in; without it there is no source to check
        // against.
        if (draggable == null || draggable.originalParent == null) return false;

        BoardZone currentZone = draggable.originalParent.GetComponent<BoardZone>();
        if (currentZone == null) return false;
        // Dropping back on the starting zone is never highlighted as a move.
        if (targetZone.transform == draggable.originalParent) return false;
        // Cards never cross sides: a player zone cannot send to an opponent zone, or the other way
        // round.
        if (currentZone.isOpponentZone != targetZone.isOpponentZone) return false;

        // In Setup, only Origin Picos move, and only to Hand, Vanguard or Rearguard.
        if (TurnManager.Instance != null && TurnManager.Instance.currentTurn == TurnManager.PlayerTurn.Setup)
        {
            if (card.currentCardData.type == "Pico" && card.currentCardData.stage == "Origin")
            {
                if (targetZone.zoneType == BoardZone.ZoneType.Hand || 
                    targetZone.zoneType == BoardZone.ZoneType.Vanguard || 
                    targetZone.zoneType == BoardZone.ZoneType.Rearguard)
                {
                    return true; 
                }
            }
            return false; 
        }

        // Outside Setup, moves are allowed only for Player1 during the Main phase.
        if (TurnManager.Instance != null)
        {
            if (TurnManager.Instance.currentTurn != TurnManager.PlayerTurn.Player1) return false; 
            if (TurnManager.Instance.currentPhase != TurnManager.TurnPhase.Main) return false;
        }

        // PlayZone, Domain and any other source kind reach the final return false.
        switch (currentZone.zoneType)
        {
            case BoardZone.ZoneType.Hand:
                if (targetZone.zoneType == BoardZone.ZoneType.Discard) return true;

                if (targetZone.zoneType == BoardZone.ZoneType.PlayZone)
                {
                    if (card.currentCardData.type != "Command") return false; 
                    // Agents are limited to one per turn, and Player1 cannot play one on turn 1.
                    if (card.currentCardData.subtype == "Agent")
                    {
                        if (TurnManager.Instance != null) 
                        {
                            if (TurnManager.Instance.hasPlayedAgentThisTurn) return false;
                            if (TurnManager.Instance.currentTurnNumber == 1 && TurnManager.Instance.currentTurn == TurnManager.PlayerTurn.Player1) return false; 
                        }
                        return true;
                    }
                    
                    if (card.currentCardData.subtype == "Domain")
                    {
                        if (TurnManager.Instance != null && TurnManager.Instance.hasPlayedDomainThisTurn) return false;
                        
                        // A Domain with the same name as the one now in the shared zone is
                        // rejected; a Domain with a different name can be played.
                        if (GameController.Instance.sharedDomainZone != null)
                        {
                            BoardCard existingDomain = GameController.Instance.sharedDomainZone.GetComponentInChildren<BoardCard>();
                            if (existingDomain != null && existingDomain.currentCardData != null && 
                                existingDomain.currentCardData.name == card.currentCardData.name)
                            {
                                return false; 
                            }
                        }
                        return true;
                    }
                    return false;
                }

                if (targetZone.zoneType == BoardZone.ZoneType.Domain) return false;

                if (targetZone.zoneType == BoardZone.ZoneType.Vanguard || targetZone.zoneType == BoardZone.ZoneType.Rearguard)
                {
                    // An empty slot takes only an Origin Pico; upgrades and attachments need a
                    // Pico already there.
                    if (targetZone.IsEmpty()) 
                    {
                        if (card.currentCardData.type == "Pico" && card.currentCardData.stage == "Origin") return true;
                        
                        return false; 
                    }
                    
                    // For an occupied slot, upgrade is tried first, then attachment.
                    BoardCard targetPico = targetZone.GetActivePico();
                    if (targetPico != null) 
                    {
                        if (IsValidUpgrade(card, targetPico)) return true;
                        if (IsValidAttachment(card, targetPico)) return true;
                    }
                    return false; 
                }
                return false;

            // Moving a Rearguard Pico to the Vanguard is a Recall. It needs the Recall unused this
            // turn, a Pico already in the Vanguard, and enough Flux on the Vanguard zone to pay
            // that Pico's recall value.
            case BoardZone.ZoneType.Rearguard:
                if (targetZone.zoneType == BoardZone.ZoneType.Vanguard)
                {
                    if (TurnManager.Instance != null && TurnManager.Instance.hasRecalledVanguardThisTurn) return false;
                    
                    BoardCard activePico = targetZone.GetActivePico(); 
                    if (activePico == null) return false;
                    
                    // The cost comes from the Pico now in the Vanguard, and is paid with Flux
                    // attached in the Vanguard zone. For example, recall 2 with 1 Flux is
                    // rejected.
                    int recallCost = activePico.currentCardData.recall;
                    int attachedFlux = GetAttachedFluxCount(targetZone);
                    
                    if (attachedFlux < recallCost) return false;

                    return true;
                }
                else if (targetZone.zoneType == BoardZone.ZoneType.Discard || targetZone.zoneType == BoardZone.ZoneType.Rearguard)
                {
                    // Rearguard to Rearguard and Rearguard to Discard have no other conditions.
                    return true; 
                }
                break;

            // Vanguard to Rearguard is the same Recall seen from the other side: the target slot
            // must be occupied, and the dragged Vanguard's own recall value is checked against
            // Flux in its current zone.
            case BoardZone.ZoneType.Vanguard:
                if (targetZone.zoneType == BoardZone.ZoneType.Rearguard)
                {
                    if (TurnManager.Instance != null && TurnManager.Instance.hasRecalledVanguardThisTurn) return false;
                    if (targetZone.IsEmpty()) return false; 
                    
                    int recallCost = card.currentCardData.recall;
                    int attachedFlux = GetAttachedFluxCount(currentZone);
                    
                    if (attachedFlux < recallCost) return false;

                    return true;
                }
                else if (targetZone.zoneType == BoardZone.ZoneType.Discard)
                {
                    return true; 
                }
                break;

            // Cards in Discard or Deck never move by drag.
            case BoardZone.ZoneType.Discard:
                return false;
                
            case BoardZone.ZoneType.Deck:
                return false;
        }
        return false; 
    }

    /// <summary>
    /// Stores the dragged card, hides the other cards that share its Vanguard or Rearguard zone,
    /// then turns each zone's highlight on or off from IsLegalMove.
    /// </summary>
    public void HighlightLegalZones(BoardCard cardCurrentlyBeingDragged)
    {
        currentlyDraggedCard = cardCurrentlyBeingDragged;

        // If the dragged card is a Pico, hide the other cards in its Rearguard/Vanguard zone
        if (currentlyDraggedCard != null)
        {
            // The hidden cards are the ones attached in the source zone, so only the dragged Pico
            // shows while it moves.
            DraggableCard dragged = currentlyDraggedCard.GetComponent<DraggableCard>();
            if (dragged != null && dragged.originalParent != null)
            {
                BoardZone oldZone = dragged.originalParent.GetComponent<BoardZone>();
                if (oldZone != null && (oldZone.zoneType == BoardZone.ZoneType.Vanguard || oldZone.zoneType == BoardZone.ZoneType.Rearguard))
                {
                    foreach (Transform child in oldZone.transform)
                    {
                        BoardCard otherCard = child.GetComponent<BoardCard>();
                        if (otherCard != null && otherCard.gameObject != currentlyDraggedCard.gameObject)
                        {
                            otherCard.SetVisualsHidden(true);
                        }
                    }
                }
            }
        }

        // Runs over the zones collected in Start, so all of them are checked on every call.
        foreach (BoardZone zone in allBoardZones)
        {
            bool isLegal = IsLegalMove(cardCurrentlyBeingDragged, zone);
            zone.SetHighlight(isLegal);
        }
    }

    /// <summary>
    /// Undoes HighlightLegalZones: clears the dragged card, unhides every tracked card, and removes
    /// highlight and scale from every zone.
    /// </summary>
    public void ClearAllHighlights()
    {
        currentlyDraggedCard = null;

        // The null check skips entries whose objects were destroyed but are still in the list.
        foreach (BoardCard card in activeCardsOnBoard)
        {
            if (card != null) card.SetVisualsHidden(false);
        }

        foreach (BoardZone zone in allBoardZones)
        {
            // Every zone is reset, not only highlighted ones, so scale changes made during hover
            // are also undone.
            zone.SetHighlight(false);
            zone.ResetScale(); 
        }
    }
}
