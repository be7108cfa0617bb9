/*
 * Runs a card's list of JSON-described logic steps as Unity coroutines: it checks each step's
 * condition, finds its targets, and then moves cards between board zones, deals or heals damage,
 * applies statuses or opens pickers. ExecuteLogicBlock first sums the untimed MODIFY_DAMAGE steps
 * into one strike bonus. It then goes through the other steps in order, gets targets either from
 * an interactive prompt (TargetingPromptManager) or from TargetResolver, and waits on
 * ExecuteAction, which branches on the step's action string. Timed effects are undone by small
 * coroutines that watch TurnManager's current turn for changes. The activeLogicBlocks counter,
 * read through IsExecuting, shows outside code whether any block is still running.
 */
using System.Collections;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.UI;

public class LogicInterpreter : MonoBehaviour
{
    /// <summary>
    /// Static handle assigned in Awake. If several instances exist, the one that woke last is the
    /// one stored here.
    /// </summary>
    public static LogicInterpreter Instance;

    [Header("Card Picker UI")]
    public CardPickerManager cardPickerManager;

    /// <summary>
    /// Counts blocks that have passed their start and not yet reached their last line. Blocks are
    /// coroutines, so several can overlap and push this above one. It only goes down when a block
    /// runs to its final statement.
    /// </summary>
    public int activeLogicBlocks = 0;
    /// <summary>
    /// True while at least one counted block is in progress.
    /// </summary>
    public bool IsExecuting => activeLogicBlocks > 0;

    void Awake()
    {
        // Publishes this component through the static Instance field.
        Instance = this;
    }

    // Helper method to safely parse both Strings ("EVEN") and Arrays (["GRADE_1", "GRADE_2"])
    private List<string> ParseParameterList(JToken token)
    {
        // Upper-cases every entry so callers can compare it with card fields they also upper-case,
        // which makes the filters case-insensitive. Example: ["grade_1", "Grade_2"] gives
        // ["GRADE_1", "GRADE_2"], and "even" gives ["EVEN"]. Any other token type, such as a
        // number, bool or object, falls through both branches and gives an empty list. Callers
        // treat an empty list as no filter at all.
        List<string> result = new List<string>();
        // A missing parameter key reaches here as null and produces an empty list.
        if (token == null) return result;
        
        if (token.Type == JTokenType.Array)
        {
            foreach (var item in token)
            {
                result.Add(item.ToString().ToUpper());
            }
        }
        else if (token.Type == JTokenType.String)
        {
            result.Add(token.ToString().ToUpper());
        }
        return result;
    }

    /// <summary>
    /// Coroutine that runs one block in two passes. The first pass totals the strike-only damage
    /// modifiers. The second pass runs every other step in list order and waits for each one to
    /// finish before starting the next. sourceCard must be non-null because its side and name are
    /// read straight away.
    /// </summary>
    public IEnumerator ExecuteLogicBlock(List<LogicStep> logicBlock, BoardCard sourceCard)
    {
        // Returns before the counter is raised, so a null or empty block leaves activeLogicBlocks
        // unchanged.
        if (logicBlock == null || logicBlock.Count == 0) yield break;

        activeLogicBlocks++;

        // The source card's side sets the point of view that conditions, target resolution and
        // every action use.
        bool isPlayerInitiated = !sourceCard.isOpponentCard;
        Debug.Log($"<color=orange>--- EXECUTING LOGIC BLOCK FOR: {sourceCard.currentCardData.name} ---</color>");

        // 1. PRE-CALCULATE TEMPORARY DAMAGE MODIFIERS
        int strikeDamageBonus = 0;
        
        // MODIFY_DAMAGE steps with no duration parameter are never run as actions. Their amounts
        // are added here and later passed to every action, but only DEAL_DAMAGE reads the total.
        // This happens before any step runs, so a modifier placed after DEAL_DAMAGE in the list
        // still counts, and its condition is checked against the board as it was before the block
        // started. Example: two such steps with amounts 2 and 3 whose conditions both pass give a
        // bonus of 5.
        foreach (var step in logicBlock)
        {
            if (step.action == "MODIFY_DAMAGE")
            {
                // Only applies if it is protecting the Strike (no duration specified in JSON)
                if (step.parameters == null || step.parameters["duration"] == null)
                {
                    if (step.condition == null || ConditionEvaluator.Evaluate(step.condition, sourceCard, isPlayerInitiated))
                    {
                        // A step with no amount adds 0.
                        strikeDamageBonus += step.amount?.Value<int>() ?? 0;
                    }
                }
            }
        }

        // 2. EXECUTE ACTUAL ACTIONS
        foreach (var step in logicBlock)
        {
            // Strike-only damage modifiers were already applied above
            if (step.action == "MODIFY_DAMAGE" && (step.parameters == null || step.parameters["duration"] == null)) continue;
            
            // Conditions are evaluated at the moment each step runs, so earlier steps in the same
            // block can change whether a later one passes.
            if (step.condition != null && !ConditionEvaluator.Evaluate(step.condition, sourceCard, isPlayerInitiated))
            {
                Debug.Log($"Condition not met for {step.action}. Skipping step.");
                continue;
            }

            // The list stays empty for steps without a target. Actions such as DRAW, DAMAGE_SELF
            // and SEARCH_DECK work from step.target or the source card and ignore this list.
            List<BoardCard> targets = new List<BoardCard>();

            // Any target string starting with CHOOSE_ opens an interactive prompt. The callback
            // replaces targets with the selection, and the block waits until the prompt coroutine
            // finishes.
            if (step.target != null && step.target.StartsWith("CHOOSE_"))
            {
                // Without a prompt manager nothing is selected, so the emptiness check below skips
                // the step.
                if (TargetingPromptManager.Instance != null)
                {
                    yield return StartCoroutine(TargetingPromptManager.Instance.HandleTargetSelection(step.target, sourceCard, isPlayerInitiated, result => targets = result));
                }

                // A cancelled or empty selection skips the whole step. A resolved list that comes
                // back empty still runs the action, and per-target actions then simply have
                // nothing to act on.
                if (targets.Count == 0)
                {
                    Debug.Log("Target selection cancelled or no valid targets. Skipping step.");
                    continue;
                }
            }
            else if (step.target != null)
            {
                // Non-prompt targets are resolved without waiting. The result may be empty.
                targets = TargetResolver.ResolveTargets(step.target, sourceCard, isPlayerInitiated);
            }

            // Each action is waited on, so its animations and delays finish before the next step's
            // condition is checked.
            yield return StartCoroutine(ExecuteAction(step, targets, sourceCard, isPlayerInitiated, strikeDamageBonus));
        }

        Debug.Log($"<color=orange>--- LOGIC BLOCK COMPLETE ---</color>");

        // Balances the increment made at the start of the block.
        activeLogicBlocks--;
    }

    /// <summary>
    /// Carries out one step against the already-resolved targets. The amount is read once here. An
    /// integer token sets amount, and a string token sets amountString, which only PREVENT_DAMAGE
    /// and DISCARD_FROM_HAND compare with "ALL". Example: "amount": 3 gives amount 3. "amount":
    /// "ALL" gives amount 0 and amountString "ALL". Any other token type leaves amount at 0.
    /// </summary>
    IEnumerator ExecuteAction(LogicStep step, List<BoardCard> targets, BoardCard sourceCard, bool isPlayer, int damageBonus)
    {
        int amount = 0;
        string amountString = "";
        
        if (step.amount != null) 
        {
            if (step.amount.Type == JTokenType.Integer)
                amount = step.amount.Value<int>();
            else if (step.amount.Type == JTokenType.String)
                amountString = step.amount.Value<string>(); 
        }

        // The color and display name describe the side that owns the source card. SEARCH_DECK and
        // RECOVER_DISCARD use them in their log lines. The generic names are used when no
        // MatchManager exists.
        string playerColor = isPlayer ? "#3B82F6" : "#EF4444"; 
        string pName = isPlayer ? (MatchManager.Instance != null ? MatchManager.Instance.playerName : "Player") : (MatchManager.Instance != null ? MatchManager.Instance.opponentName : "Opponent");

        switch (step.action)
        {
            // Adds a shield to each target's temporaryDamageReduction and schedules its removal.
            // "ALL" becomes a flat 9999, and any other string amount becomes 0.
            case "PREVENT_DAMAGE":
                foreach (var target in targets)
                {
                    int shieldAmt = amountString == "ALL" ? 9999 : amount;

                    // Combat/Interaction Log
                    if (CombatLogManager.Instance != null) CombatLogManager.Instance.AddLog($"<color=#3B82F6><b>DEFENSE UP!</b></color> <color=#F59E0B>{target.currentCardData.name}</color> prepares for impact, reducing incoming damage.");
                    target.temporaryDamageReduction += shieldAmt;
                    // Started without waiting, so the shield is in place at once and is taken off
                    // two turn changes later by the helper coroutine.
                    StartCoroutine(RemoveDamageReductionRoutine(target, shieldAmt));
                }
                break;

            // Only timed modifiers reach this point, because untimed ones are filtered out in the
            // block loop. Of those, only a duration of END_OF_TURN (in any letter case) has an
            // effect. Any other duration does nothing. The bonus goes into
            // temporaryDamageModifier, which DEAL_DAMAGE reads from the source card.
            case "MODIFY_DAMAGE":
                foreach (var target in targets)
                {
                    if (step.parameters?["duration"]?.ToString().ToUpper() == "END_OF_TURN")
                    {
                        // Combat/Interaction Log
                        if (CombatLogManager.Instance != null) CombatLogManager.Instance.AddLog($"<color=#10B981><b>POWER UP!</b></color> <color=#F59E0B>{target.currentCardData.name}</color> gains <color=#EF4444>+{amount} Damage</color> until the end of the turn.");
                        target.temporaryDamageModifier += amount;
                        // The removal runs in the background and subtracts the same amount after
                        // the next turn change.
                        StartCoroutine(RemoveDamageModifierRoutine(target, amount));
                    }
                }
                break;

            case "DRAW":
                // Turns the target string into one or two sides, with the source's own side first.
                // Any other string yields no sides, so nothing is drawn or logged. This is the
                // only hand or deck action that also accepts SELF.
                List<bool> drawTargets = new List<bool>();
                if (step.target == "PLAYER" || step.target == "SELF") drawTargets.Add(isPlayer);
                else if (step.target == "ENEMY_PLAYER") drawTargets.Add(!isPlayer);
                else if (step.target == "ALL_PLAYERS") { drawTargets.Add(isPlayer); drawTargets.Add(!isPlayer); }

                foreach (bool drawForPlayer in drawTargets)
                {
                    string color = drawForPlayer ? "#3B82F6" : "#EF4444";
                    string name = drawForPlayer ? (MatchManager.Instance != null ? MatchManager.Instance.playerName : "Player") : (MatchManager.Instance != null ? MatchManager.Instance.opponentName : "Opponent");

                    // Combat/Interaction Log
                    if (CombatLogManager.Instance != null) CombatLogManager.Instance.AddLog($"<color={color}>{name}</color> draws {amount} card(s).");

                    BoardZone deckZone = drawForPlayer ? GameController.Instance.playerDeckZone : GameController.Instance.opponentDeckZone;
                    BoardZone handZone = drawForPlayer ? GameController.Instance.playerHandZone : GameController.Instance.opponentHandZone;

                    for (int i = 0; i < amount; i++)
                    {
                        // One DrawCard call per card, with the drawing side passed for both of the
                        // trailing flags.
                        GameController.Instance.DrawCard(deckZone, handZone, drawForPlayer, drawForPlayer);
                        // Player draws are paced much more slowly than opponent draws. Example:
                        // the player drawing 3 cards waits 3.6 seconds, while the opponent drawing
                        // 3 waits 0.6.
                        yield return new WaitForSeconds(drawForPlayer ? 1.2f : 0.2f); 
                    }
                }
                break;

            case "REVEAL_HAND":
                // Flips every BoardCard in the chosen hands face up. Children without a BoardCard
                // are skipped. Nothing in this class turns them face down again.
                List<bool> revealTargets = new List<bool>();
                if (step.target == "PLAYER") revealTargets.Add(isPlayer);
                else if (step.target == "ENEMY_PLAYER") revealTargets.Add(!isPlayer);
                else if (step.target == "ALL_PLAYERS") { revealTargets.Add(isPlayer); revealTargets.Add(!isPlayer); }

                foreach (bool revealForPlayer in revealTargets)
                {
                    string color = revealForPlayer ? "#3B82F6" : "#EF4444";
                    string name = revealForPlayer ? (MatchManager.Instance != null ? MatchManager.Instance.playerName : "Player") : (MatchManager.Instance != null ? MatchManager.Instance.opponentName : "Opponent");

                    // Combat/Interaction Log
                    if (CombatLogManager.Instance != null) CombatLogManager.Instance.AddLog($"<color={color}>{name}</color> reveals their hand!");

                    BoardZone handZone = revealForPlayer ? GameController.Instance.playerHandZone : GameController.Instance.opponentHandZone;
                    foreach(Transform child in handZone.transform)
                    {
                        BoardCard c = child.GetComponent<BoardCard>();
                        if (c != null) c.SetFaceUp(true);
                    }
                }
                // A single pause after all the hands are revealed, not one pause per side.
                yield return new WaitForSeconds(1.5f); 
                break;

            case "MILL_DECK":
                // Moves cards from the top of the deck to the same side's discard pile, one per
                // unit of amount.
                List<bool> millTargets = new List<bool>();
                if (step.target == "PLAYER") millTargets.Add(isPlayer);
                else if (step.target == "ENEMY_PLAYER") millTargets.Add(!isPlayer);
                else if (step.target == "ALL_PLAYERS") { millTargets.Add(isPlayer); millTargets.Add(!isPlayer); }

                foreach (bool millForPlayer in millTargets)
                {
                    string color = millForPlayer ? "#3B82F6" : "#EF4444";
                    string name = millForPlayer ? (MatchManager.Instance != null ? MatchManager.Instance.playerName : "Player") : (MatchManager.Instance != null ? MatchManager.Instance.opponentName : "Opponent");

                    // Combat/Interaction Log
                    if (CombatLogManager.Instance != null) CombatLogManager.Instance.AddLog($"<color={color}>{name}</color> mills {amount} card(s) from their deck.");

                    BoardZone deckZone = millForPlayer ? GameController.Instance.playerDeckZone : GameController.Instance.opponentDeckZone;
                    BoardZone discardZone = millForPlayer ? GameController.Instance.playerDiscardZone : GameController.Instance.opponentDiscardZone;

                    for (int i = 0; i < amount; i++)
                    {
                        Transform topCard = null;
                        
                        // Manually find the genuine top card (skipping the "Frame" placeholder)
                        for (int k = deckZone.transform.childCount - 1; k >= 0; k--)
                        {
                            if (deckZone.transform.GetChild(k).name != "Frame")
                            {
                                topCard = deckZone.transform.GetChild(k);
                                break;
                            }
                        }

                        // Once the deck runs out, the remaining iterations find nothing and pass
                        // without waiting.
                        if (topCard != null)
                        {
                            DraggableCard drag = topCard.GetComponent<DraggableCard>();
                            // Reparenting with worldPositionStays true keeps the card where it is
                            // on screen, so the animation starts from its old spot.
                            drag.transform.SetParent(discardZone.transform, true);
                            if (drag != null) drag.AnimateToZone(discardZone, 0.3f, false);
                            
                            yield return new WaitForSeconds(0.2f); 
                        }
                    }
                }
                break;

            case "DISCARD_FROM_HAND":
                // 1. Group the generic "ALL_PLAYERS" into two explicit execution targets so the logic loops cleanly
                List<bool> discardTargets = new List<bool>();
                if (step.target == "PLAYER") discardTargets.Add(isPlayer);
                else if (step.target == "ENEMY_PLAYER") discardTargets.Add(!isPlayer);
                else if (step.target == "ALL_PLAYERS") { discardTargets.Add(isPlayer); discardTargets.Add(!isPlayer); }

                // 2. Parse the "Who Chooses?" parameter from the JSON.
                // (If the JSON uses our new standard, it is "chosenBy". Fallback to "choiceBy" if your editor still uses it)
                string actionChoiceBy = step.parameters?["chosenBy"]?.ToString() ?? step.parameters?["choiceBy"]?.ToString();

                foreach (bool discardForPlayer in discardTargets)
                {
                    string color = discardForPlayer ? "#3B82F6" : "#EF4444";
                    string name = discardForPlayer ? (MatchManager.Instance != null ? MatchManager.Instance.playerName : "Player") : (MatchManager.Instance != null ? MatchManager.Instance.opponentName : "Opponent");
                    // The log wording depends only on "ALL". Example: an amount of 2 logs "2
                    // card(s)".
                    string amtText = (amountString == "ALL") ? "their entire hand" : $"{amount} card(s)";

                    // Combat/Interaction Log
                    if (CombatLogManager.Instance != null) CombatLogManager.Instance.AddLog($"<color={color}>{name}</color> discards {amtText}.");

                    BoardZone handZone = discardForPlayer ? GameController.Instance.playerHandZone : GameController.Instance.opponentHandZone;
                    BoardZone discardZone = discardForPlayer ? GameController.Instance.playerDiscardZone : GameController.Instance.opponentDiscardZone;

                    // HANDLING 'ALL'
                    if (amountString == "ALL")
                    {
                        // Walks backwards because reparenting removes each card from the hand at
                        // once. A forward index would then jump over every other card.
                        for (int i = handZone.transform.childCount - 1; i >= 0; i--)
                        {
                            DraggableCard drag = handZone.transform.GetChild(i).GetComponent<DraggableCard>();
                            drag.transform.SetParent(discardZone.transform, true);
                            if (drag != null) drag.AnimateToZone(discardZone, 0.3f, false);
                        }
                        yield return new WaitForSeconds(0.5f);
                        // Skips the picker and the random logic for this side, since its whole
                        // hand has already gone.
                        continue; 
                    }

                    // HANDLING EXPLICIT CARD PICKER vs RANDOM
                    bool useCardPicker = (actionChoiceBy == "PLAYER" && discardForPlayer);

                    if (useCardPicker)
                    {
                        // --- EXTERNAL CARD PICKER LOGIC ---
                        List<BoardCard> chosenCards = new List<BoardCard>();
                        
                        // Ensure zone has cards before trying to pick
                        if (TargetingPromptManager.Instance != null && handZone.transform.childCount > 0)
                        {
                            // The prompt uses a fixed target string, and amount is not passed to
                            // it. How many cards are discarded depends only on what the selection
                            // returns.
                            yield return StartCoroutine(TargetingPromptManager.Instance.HandleTargetSelection("CHOOSE_CARD_IN_HAND", sourceCard, isPlayer, res => chosenCards = res));
                        }

                        foreach (var chosen in chosenCards)
                        {
                            DraggableCard drag = chosen.GetComponent<DraggableCard>();
                            if (drag != null)
                            {
                                drag.transform.SetParent(discardZone.transform, true);
                                drag.AnimateToZone(discardZone, 0.3f, false);
                                yield return new WaitForSeconds(0.2f); 
                            }
                        }
                    }
                    else
                    {
                        // --- RANDOM DROP LOGIC ---
                        List<Transform> availableCards = new List<Transform>();
                        // Takes a snapshot of the hand so each random pick is a different card,
                        // even though reparenting changes the hand's child list.
                        foreach (Transform t in handZone.transform) availableCards.Add(t);

                        for (int i = 0; i < amount; i++)
                        {
                            // Stops once the hand is empty. Example: an amount of 3 with 2 cards
                            // in hand discards both and stops.
                            if (availableCards.Count == 0) break;

                            // Random.Range with int arguments excludes the upper bound, so the
                            // index is always valid.
                            int randIndex = Random.Range(0, availableCards.Count);
                            DraggableCard drag = availableCards[randIndex].GetComponent<DraggableCard>();

                            drag.transform.SetParent(discardZone.transform, true);
                            if (drag != null) drag.AnimateToZone(discardZone, 0.3f, false);
                            
                            availableCards.RemoveAt(randIndex);
                            yield return new WaitForSeconds(0.2f); 
                        }
                    }
                }
                break;

            case "SHUFFLE_HAND_INTO_DECK":
                // Returns the whole hand of each chosen side to its deck and then shuffles that
                // deck.
                List<bool> shuffleTargets = new List<bool>();
                if (step.target == "PLAYER") shuffleTargets.Add(isPlayer);
                else if (step.target == "ENEMY_PLAYER") shuffleTargets.Add(!isPlayer);
                else if (step.target == "ALL_PLAYERS") { shuffleTargets.Add(isPlayer); shuffleTargets.Add(!isPlayer); }

                foreach (bool shuffleForPlayer in shuffleTargets)
                {
                    string color = shuffleForPlayer ? "#3B82F6" : "#EF4444";
                    string name = shuffleForPlayer ? (MatchManager.Instance != null ? MatchManager.Instance.playerName : "Player") : (MatchManager.Instance != null ? MatchManager.Instance.opponentName : "Opponent");

                    // Combat/Interaction Log
                    if (CombatLogManager.Instance != null) CombatLogManager.Instance.AddLog($"<color={color}>{name}</color> shuffles their hand into their deck.");

                    BoardZone handZone = shuffleForPlayer ? GameController.Instance.playerHandZone : GameController.Instance.opponentHandZone;
                    BoardZone deckZone = shuffleForPlayer ? GameController.Instance.playerDeckZone : GameController.Instance.opponentDeckZone;

                    // Iterates backwards for the same reason as the discard loop, since each
                    // reparent shrinks the hand's child list.
                    for (int i = handZone.transform.childCount - 1; i >= 0; i--)
                    {
                        DraggableCard drag = handZone.transform.GetChild(i).GetComponent<DraggableCard>();
                        drag.transform.SetParent(deckZone.transform, true);
                        if (drag != null) drag.AnimateToZone(deckZone, 0.3f, false);
                    }
                    yield return new WaitForSeconds(0.4f);
                    // The shuffle runs after the pause, when every hand card has already been
                    // reparented into the deck, so all of them take part.
                    GameController.Instance.ShuffleDeck(deckZone);
                }
                break;

            case "SEARCH_DECK":
                // Searches the source side's own deck whatever step.target says. The optional
                // cardType and stage filters are applied together, and topCardsOnly limits how
                // deep the search goes.
                if (CombatLogManager.Instance != null) CombatLogManager.Instance.AddLog($"<color={playerColor}>{pName}</color> searches their deck for {amount} card(s).");

                BoardZone searchSourceDeckZone = isPlayer ? GameController.Instance.playerDeckZone : GameController.Instance.opponentDeckZone;

                List<string> searchCardTypes = ParseParameterList(step.parameters?["cardType"]);
                List<string> searchStages = ParseParameterList(step.parameters?["stage"]);
                // A missing value or 0 means the whole deck is searched.
                int topCardsOnly = step.parameters?["topCardsOnly"]?.Value<int>() ?? 0;

                List<BoardCard> currentDeckCards = new List<BoardCard>();
                foreach (Transform t in searchSourceDeckZone.transform)
                {
                    if (t.name == "Frame") continue;

                    BoardCard c = t.GetComponent<BoardCard>();
                    if (c != null && c.currentCardData != null)
                    {
                        currentDeckCards.Add(c);
                    }
                }
                // Children are stored bottom-first, so reversing puts the top card at index 0.
                // Example: children [Frame, A, B, C] become [C, B, A], and a topCardsOnly of 2
                // examines only C and B.
                currentDeckCards.Reverse(); 

                List<BoardCard> eligibleSearchCards = new List<BoardCard>();
                int maxSearchIndex = (topCardsOnly > 0) ? Mathf.Min(topCardsOnly, currentDeckCards.Count) : currentDeckCards.Count;

                for (int i = 0; i < maxSearchIndex; i++)
                {
                    BoardCard c = currentDeckCards[i];
                    bool meetsCriteria = true;
                    // A card must pass both filters. An empty filter list accepts everything, but
                    // a card with an empty type or stage fails any non-empty filter on that field.
                    if (searchCardTypes.Count > 0 && (string.IsNullOrEmpty(c.currentCardData.type) || !searchCardTypes.Contains(c.currentCardData.type.ToUpper()))) meetsCriteria = false;
                    if (searchStages.Count > 0 && (string.IsNullOrEmpty(c.currentCardData.stage) || !searchStages.Contains(c.currentCardData.stage.ToUpper()))) meetsCriteria = false;

                    if (meetsCriteria) eligibleSearchCards.Add(c);
                }

                // When nothing matches, the deck is still shuffled before the step ends.
                if (eligibleSearchCards.Count == 0)
                {
                    Debug.Log("No valid cards found in deck to search.");
                    GameController.Instance.ShuffleDeck(searchSourceDeckZone); 
                    break;
                }

                List<BoardCard> chosenDeckCards = new List<BoardCard>();

                // The player's side chooses through the card picker. The opponent's side takes up
                // to amount eligible cards at random.
                if (isPlayer)
                {
                    if (cardPickerManager == null)
                    {
                        Debug.LogError("CRITICAL: cardPickerManager is not assigned in the LogicInterpreter Inspector!");
                        break;
                    }

                    bool searchDeckDone = false;
                    
                    // With topCardsOnly set, the picker title tells the player that the order of
                    // selection decides the order on the deck.
                    string searchTitle = (topCardsOnly > 0) ? "Select order to place on deck (1st is top)" : "Search Deck";

                    cardPickerManager.gameObject.SetActive(true);
                    cardPickerManager.ShowPicker(
                        eligibleSearchCards, 
                        amount, 
                        searchTitle, 
                        (selected) => {
                            chosenDeckCards = selected;
                            searchDeckDone = true;
                        }
                    );
                    // The step does not continue until the picker's callback sets this flag.
                    yield return new WaitUntil(() => searchDeckDone);
                }
                else
                {
                    // Picks distinct cards at random until amount is reached or the eligible list
                    // is empty.
                    for (int i = 0; i < amount && eligibleSearchCards.Count > 0; i++)
                    {
                        int randIdx = Random.Range(0, eligibleSearchCards.Count);
                        chosenDeckCards.Add(eligibleSearchCards[randIdx]);
                        eligibleSearchCards.RemoveAt(randIdx);
                    }
                }

                // Revealing only writes the chosen cards' names to the combat log. The cards
                // themselves are not flipped.
                bool revealSearch = step.parameters?["reveal"]?.Value<bool>() ?? false;
                if (revealSearch && chosenDeckCards.Count > 0)
                {
                    List<string> names = new List<string>();
                    foreach (var chosen in chosenDeckCards) names.Add($"<color=#F59E0B>{chosen.currentCardData.name}</color>");
                    
                    if (CombatLogManager.Instance != null) CombatLogManager.Instance.AddLog($"<color={playerColor}>{pName}</color> reveals {string.Join(", ", names)}.");
                }

                // "ATTACHED" moves the chosen cards onto the source card, "DECK_TOP" leaves them
                // in the deck but reorders them, and any other value, including none, sends them
                // to hand.
                string searchDestination = step.parameters?["destination"]?.ToString().ToUpper();
                
                if (searchDestination == "ATTACHED")
                {
                    // Attaching needs the source card to sit directly in a BoardZone. Otherwise
                    // the chosen cards stay where they are.
                    BoardZone sourceCardZone = sourceCard.transform.parent?.GetComponent<BoardZone>();
                    if (sourceCardZone != null)
                    {
                        foreach (var chosen in chosenDeckCards)
                        {
                            DraggableCard drag = chosen.GetComponent<DraggableCard>();
                            if (drag != null) 
                            {
                                drag.transform.SetParent(sourceCardZone.transform, true);
                                drag.AnimateToZone(sourceCardZone, 0.4f, true); 
                            }
                            // The card is attached even if it has no DraggableCard to animate. The
                            // tuck coroutine then reorders the siblings in the background.
                            sourceCard.AttachCard(chosen);
                            StartCoroutine(TuckAttachmentRoutine(chosen, sourceCard));
                            yield return new WaitForSeconds(0.2f);
                        }
                    }
                }
                else if (searchDestination == "DECK_TOP")
                {
                    // The list is reversed and each card is then made the last sibling, so the
                    // first card picked ends up on top. Example: picks [X, Y] become [Y, X]; Y is
                    // made last, then X, which leaves X on top with Y just under it.
                    chosenDeckCards.Reverse(); 
                    foreach (var chosen in chosenDeckCards)
                    {
                        chosen.transform.SetAsLastSibling(); 
                    }
                }
                else
                {
                    // Cards enter the hand face up only for the player's side.
                    BoardZone handZone = isPlayer ? GameController.Instance.playerHandZone : GameController.Instance.opponentHandZone;
                    bool isPlayerFacing = isPlayer; 

                    foreach (var chosen in chosenDeckCards)
                    {
                        DraggableCard drag = chosen.GetComponent<DraggableCard>();
                        if (drag != null)
                        {
                            drag.transform.SetParent(handZone.transform, true);
                            drag.AnimateToZone(handZone, 0.4f, isPlayerFacing);
                            yield return new WaitForSeconds(0.2f); 
                        }
                    }
                }

                yield return new WaitForSeconds(0.5f);

                bool shuffleAfterSearch = true;
                // Shuffling after a search is on by default. With the default, a DECK_TOP ordering
                // is shuffled away again unless the step sets shuffleAfter to false.
                if (step.parameters != null && step.parameters["shuffleAfter"] != null) shuffleAfterSearch = step.parameters.Value<bool>("shuffleAfter");
                if (shuffleAfterSearch) GameController.Instance.ShuffleDeck(searchSourceDeckZone);
                break;

            case "RECOVER_DISCARD":
                // Works like SEARCH_DECK but over the source side's discard pile. There is no
                // depth limit, no reveal, no DECK_TOP destination and no shuffle afterwards. A
                // search that finds nothing just ends the step.
                if (CombatLogManager.Instance != null) CombatLogManager.Instance.AddLog($"<color={playerColor}>{pName}</color> attempts to recover {amount} card(s) from the discard pile.");

                BoardZone sourceDiscardZone = isPlayer ? GameController.Instance.playerDiscardZone : GameController.Instance.opponentDiscardZone;
                List<BoardCard> eligibleDiscardCards = new List<BoardCard>();

                List<string> discardCardTypes = ParseParameterList(step.parameters?["cardType"]);
                List<string> discardStages = ParseParameterList(step.parameters?["stage"]);

                // Every child with card data is considered. Unlike the deck search, no placeholder
                // check is made.
                foreach (Transform t in sourceDiscardZone.transform)
                {
                    BoardCard c = t.GetComponent<BoardCard>();
                    if (c != null && c.currentCardData != null)
                    {
                        bool meetsCriteria = true;
                        if (discardCardTypes.Count > 0 && (string.IsNullOrEmpty(c.currentCardData.type) || !discardCardTypes.Contains(c.currentCardData.type.ToUpper()))) meetsCriteria = false;
                        if (discardStages.Count > 0 && (string.IsNullOrEmpty(c.currentCardData.stage) || !discardStages.Contains(c.currentCardData.stage.ToUpper()))) meetsCriteria = false;

                        if (meetsCriteria) eligibleDiscardCards.Add(c);
                    }
                }

                if (eligibleDiscardCards.Count == 0)
                {
                    Debug.Log("No valid cards found in discard to recover.");
                    break;
                }

                List<BoardCard> chosenDiscardCards = new List<BoardCard>();

                if (isPlayer)
                {
                    if (cardPickerManager == null)
                    {
                        Debug.LogError("CRITICAL: cardPickerManager is not assigned in the LogicInterpreter Inspector!");
                        break;
                    }

                    bool recoverDiscardDone = false;
                    cardPickerManager.gameObject.SetActive(true);
                    cardPickerManager.ShowPicker(
                        eligibleDiscardCards, 
                        amount, 
                        "Recover from Discard", 
                        (selected) => {
                            chosenDiscardCards = selected;
                            recoverDiscardDone = true;
                        }
                    );
                    yield return new WaitUntil(() => recoverDiscardDone);
                }
                else
                {
                    for (int i = 0; i < amount && eligibleDiscardCards.Count > 0; i++)
                    {
                        int randIdx = Random.Range(0, eligibleDiscardCards.Count);
                        chosenDiscardCards.Add(eligibleDiscardCards[randIdx]);
                        eligibleDiscardCards.RemoveAt(randIdx);
                    }
                }

                string discardDestination = step.parameters?["destination"]?.ToString().ToUpper();
                // Only "ATTACHED" is recognized here, and every other destination sends the
                // recovered cards to hand.
                if (discardDestination == "ATTACHED")
                {
                    BoardZone sourceCardZone = sourceCard.transform.parent?.GetComponent<BoardZone>();
                    if (sourceCardZone != null)
                    {
                        foreach (var chosen in chosenDiscardCards)
                        {
                            DraggableCard drag = chosen.GetComponent<DraggableCard>();
                            if (drag != null) 
                            {
                                drag.transform.SetParent(sourceCardZone.transform, true);
                                drag.AnimateToZone(sourceCardZone, 0.4f, true); 
                            }
                            sourceCard.AttachCard(chosen);
                            StartCoroutine(TuckAttachmentRoutine(chosen, sourceCard));
                            yield return new WaitForSeconds(0.2f);
                        }
                    }
                }
                else
                {
                    BoardZone handZone = isPlayer ? GameController.Instance.playerHandZone : GameController.Instance.opponentHandZone;
                    bool isPlayerFacing = isPlayer; 

                    foreach (var chosen in chosenDiscardCards)
                    {
                        DraggableCard drag = chosen.GetComponent<DraggableCard>();
                        if (drag != null)
                        {
                            drag.transform.SetParent(handZone.transform, true);
                            drag.AnimateToZone(handZone, 0.4f, isPlayerFacing);
                            yield return new WaitForSeconds(0.2f); 
                        }
                    }
                }
                break;

            case "DISCARD_FROM_PLAY":
                // Two cases. A target whose subtype is Domain is itself moved to its owner's
                // discard pile. For any other target, the cards sharing its zone (its attachments)
                // are discarded while the target stays. A positive amount caps the discards across
                // all targets together. Example: amount 1 with two targets that each hold
                // attachments discards exactly one card in total. An amount of 0 means no cap.
                int discarded = 0;
                foreach (var target in targets)
                {
                    // Domains go properly to the discard pile, not destroyed
                    if (target.currentCardData.subtype == "Domain")
                    {
                        if (CombatLogManager.Instance != null) CombatLogManager.Instance.AddLog($"<color=#F59E0B>{target.currentCardData.name}</color> is discarded from play.");
                        
                        // The owner is judged by the Domain's own side flag.
                        BoardZone domainDiscardZone = target.isOpponentCard ? GameController.Instance.opponentDiscardZone : GameController.Instance.playerDiscardZone;
                        DraggableCard drag = target.GetComponent<DraggableCard>();
                        drag.transform.SetParent(domainDiscardZone.transform, true);
                        if (drag != null) drag.AnimateToZone(domainDiscardZone, 0.3f, false);
                        // A discarded Domain leaves its zone-mates untouched.
                        continue;
                    }

                    BoardZone targetZone = target.transform.parent?.GetComponent<BoardZone>();
                    if (targetZone != null)
                    {
                        List<string> discardTypes = ParseParameterList(step.parameters?["cardType"]);
                        List<string> discardSubTypes = ParseParameterList(step.parameters?["subType"]);

                        // Iterates backwards because every discard removes a child from this zone.
                        for (int i = targetZone.transform.childCount - 1; i >= 0; i--)
                        {
                            BoardCard c = targetZone.transform.GetChild(i).GetComponent<BoardCard>();
                            if (c != null && c.gameObject != target.gameObject)
                            {
                                bool match = false;
                                // The two filters are combined with OR, so a card matching either
                                // the type list or the subtype list is discarded. With no filters
                                // at all, every attachment matches.
                                if (discardTypes.Count > 0 && !string.IsNullOrEmpty(c.currentCardData.type) && discardTypes.Contains(c.currentCardData.type.ToUpper())) match = true;
                                if (discardSubTypes.Count > 0 && !string.IsNullOrEmpty(c.currentCardData.subtype) && discardSubTypes.Contains(c.currentCardData.subtype.ToUpper())) match = true;
                                if (discardTypes.Count == 0 && discardSubTypes.Count == 0) match = true;

                                if (match)
                                {
                                    if (CombatLogManager.Instance != null) CombatLogManager.Instance.AddLog($"<color=#F59E0B>{c.currentCardData.name}</color> is discarded from <color=#F59E0B>{target.currentCardData.name}</color>!");
                                        
                                    // Flux and Gear indicators on the host card are cleared before
                                    // the attachment leaves.
                                    if (c.currentCardData.type == "Flux") target.RemoveFluxUI(c.currentCardData.element);
                                    if (c.currentCardData.subtype == "Gear") target.RemoveGearUI();

                                    // The discard pile is chosen by the attachment's own side,
                                    // which can differ from the host's side.
                                    BoardZone discardZone = c.isOpponentCard ? GameController.Instance.opponentDiscardZone : GameController.Instance.playerDiscardZone;
                                    DraggableCard drag = c.GetComponent<DraggableCard>();
                                    drag.transform.SetParent(discardZone.transform, true);
                                    if (drag != null) drag.AnimateToZone(discardZone, 0.3f, false);

                                    discarded++;
                                    // This break only ends the scan of the current zone. The check
                                    // after the loop stops the remaining targets.
                                    if (amount > 0 && discarded >= amount) break;
                                }
                            }
                        }
                    }
                    if (amount > 0 && discarded >= amount) break;
                }
                break;

            case "BOUNCE_TO_HAND":
                // Returns each target to its owner's hand, facing up only when it belongs to the
                // player. When includeAttached is set, every other card in the target's zone goes
                // to the same hand.
                foreach (var target in targets)
                {
                    string ownerColor = target.isOpponentCard ? "#EF4444" : "#3B82F6";
                    string ownerName = target.isOpponentCard ? (MatchManager.Instance != null ? MatchManager.Instance.opponentName : "Opponent") : (MatchManager.Instance != null ? MatchManager.Instance.playerName : "Player");
                    
                    // Combat/Interaction Log
                    if (CombatLogManager.Instance != null) CombatLogManager.Instance.AddLog($"<color=#F59E0B>{target.currentCardData.name}</color> is bounced back to <color={ownerColor}>{ownerName}</color>'s hand!");

                    BoardZone handZone = target.isOpponentCard ? GameController.Instance.opponentHandZone : GameController.Instance.playerHandZone;
                    // The zone is captured before the target is reparented. Afterwards the
                    // target's parent is the hand, and its attachments could no longer be found.
                    BoardZone sourceZone = target.transform.parent?.GetComponent<BoardZone>();
                    bool isPlayerFacing = !target.isOpponentCard; 

                    // Move main target to hand
                    DraggableCard drag = target.GetComponent<DraggableCard>();
                    if (drag != null)
                    {
                        drag.transform.SetParent(handZone.transform, true);
                        drag.AnimateToZone(handZone, 0.3f, isPlayerFacing);
                        
                        // Card state is reset only when the card actually had a DraggableCard to
                        // move.
                        target.ResetCardState(); 
                    }

                    // Handle Attachments
                    bool includeAttached = step.parameters?["includeAttached"]?.Value<bool>() ?? false;
                    if (includeAttached && sourceZone != null)
                    {
                        for (int i = sourceZone.transform.childCount - 1; i >= 0; i--)
                        {
                            BoardCard c = sourceZone.transform.GetChild(i).GetComponent<BoardCard>();
                            if (c != null && c.gameObject != target.gameObject)
                            {
                                if (c.currentCardData.type == "Flux") target.RemoveFluxUI(c.currentCardData.element);
                                if (c.currentCardData.subtype == "Gear") target.RemoveGearUI();

                                // Each attachment's facing is decided by its own side, even though
                                // it goes to the target owner's hand.
                                bool cIsPlayerFacing = !c.isOpponentCard;
                                DraggableCard attachedDrag = c.GetComponent<DraggableCard>();
                                if (attachedDrag != null)
                                {
                                    attachedDrag.transform.SetParent(handZone.transform, true);
                                    attachedDrag.AnimateToZone(handZone, 0.3f, cIsPlayerFacing);
                                }
                            }
                        }
                    }

                    // After something leaves a Rearguard zone, GameController is asked to check
                    // that row for gaps.
                    if (sourceZone != null && sourceZone.zoneType == BoardZone.ZoneType.Rearguard)
                    {
                        GameController.Instance.CheckForRearguardGaps(sourceZone.transform);
                    }
                }
                break;

            case "SWITCH":
            case "FORCE_SWITCH":
                // With a PLAYER or ENEMY_PLAYER target, one side's vanguard is swapped with one of
                // its rearguards. With any other target, the source card swaps places with each
                // resolved target.
                if (step.target == "ENEMY_PLAYER" || step.target == "PLAYER")
                {
                    // The side is worked out relative to the source card. Example: an
                    // opponent-side card with target ENEMY_PLAYER gives false here, so the
                    // player's vanguard is the one that switches.
                    bool switchOpponentSide = (step.target == "ENEMY_PLAYER" && isPlayer) || (step.target == "PLAYER" && !isPlayer);
                    string chosenBy = step.parameters?["chosenBy"]?.ToString();
                    // A prompt is used only when chosenBy names the source's own side, and the
                    // comparison is case-sensitive. Otherwise the rearguard is picked at random.
                    bool selectTarget = (chosenBy == "PLAYER" && isPlayer) || (chosenBy == "OPPONENT" && !isPlayer);

                    BoardZone vanguardZone = switchOpponentSide ? GameController.Instance.opponentVanguardZone : GameController.Instance.playerVanguardZone;
                    BoardCard activeVanguard = vanguardZone.GetActivePico();

                    BoardZone[] zones = switchOpponentSide ? GameController.Instance.opponentRearguardZones : GameController.Instance.playerRearguardZones;
                    List<BoardCard> availableRearguards = new List<BoardCard>();
                    foreach (var zone in zones)
                    {
                        BoardCard active = zone.GetActivePico();
                        if (active != null) availableRearguards.Add(active);
                    }

                    // The step fails with a log line when there is no active vanguard or no
                    // occupied rearguard.
                    if (activeVanguard == null || availableRearguards.Count == 0)
                    {
                        if (CombatLogManager.Instance != null) CombatLogManager.Instance.AddLog($"Switch failed: No valid Rearguards available to swap.");
                        break;
                    }

                    BoardCard targetRearguard = null;
                    if (selectTarget)
                    {
                        List<BoardCard> promptResult = new List<BoardCard>();
                        string promptTargetStr = switchOpponentSide ? "CHOOSE_ENEMY_REARGUARD" : "CHOOSE_FRIENDLY_REARGUARD";
                        
                        if (TargetingPromptManager.Instance != null)
                            yield return StartCoroutine(TargetingPromptManager.Instance.HandleTargetSelection(promptTargetStr, sourceCard, isPlayer, result => promptResult = result));
                        
                        // Only the first selection is used. A cancelled prompt leaves the
                        // rearguard null, so no swap happens, but the closing delay still runs.
                        if (promptResult.Count > 0) targetRearguard = promptResult[0];
                    }
                    else
                    {
                        targetRearguard = availableRearguards[Random.Range(0, availableRearguards.Count)];
                    }

                    if (targetRearguard != null)
                    {
                        string switcherColor = isPlayer ? "#3B82F6" : "#EF4444";
                        string switcherName = isPlayer ? (MatchManager.Instance != null ? MatchManager.Instance.playerName : "Player") : (MatchManager.Instance != null ? MatchManager.Instance.opponentName : "Opponent");
                        if (CombatLogManager.Instance != null) CombatLogManager.Instance.AddLog($"<color={switcherColor}>{switcherName}</color> forces <color=#F59E0B>{activeVanguard.currentCardData.name}</color> to switch with <color=#F59E0B>{targetRearguard.currentCardData.name}</color>!");
                        
                        BoardZone currentVanguardZone = vanguardZone;
                        BoardZone targetZone = targetRearguard.transform.parent?.GetComponent<BoardZone>();
                        
                        if (currentVanguardZone != null && targetZone != null)
                        {
                            // Both attachment lists are built before anything moves, so each list
                            // holds only the cards that were originally in that zone.
                            List<DraggableCard> oldVanguardAttachments = new List<DraggableCard>();
                            foreach (Transform t in currentVanguardZone.transform) {
                                DraggableCard d = t.GetComponent<DraggableCard>();
                                if (d != null && d.gameObject != activeVanguard.gameObject) oldVanguardAttachments.Add(d);
                            }
                            
                            List<DraggableCard> targetAttachments = new List<DraggableCard>();
                            foreach (Transform t in targetZone.transform) {
                                DraggableCard d = t.GetComponent<DraggableCard>();
                                if (d != null && d.gameObject != targetRearguard.gameObject) targetAttachments.Add(d);
                            }

                            DraggableCard vDrag = activeVanguard.GetComponent<DraggableCard>();
                            if (vDrag != null) vDrag.AnimateToZone(targetZone, 0.3f);
                            
                            foreach (var att in oldVanguardAttachments) att.AnimateToZone(targetZone, 0.3f);

                            DraggableCard pDrag = targetRearguard.GetComponent<DraggableCard>();
                            if (pDrag != null) pDrag.AnimateToZone(currentVanguardZone, 0.3f);
                            
                            foreach (var att in targetAttachments) att.AnimateToZone(currentVanguardZone, 0.3f);

                            // Both zones are re-sorted at the same time in the background. The
                            // step does not wait for the sorting.
                            StartCoroutine(currentVanguardZone.SortZoneRoutine());
                            StartCoroutine(targetZone.SortZoneRoutine());
                        }
                    }
                }
                else
                {
                    // Normal Interaction Switch top-level target steps
                    foreach (var rearguard in targets)
                    {
                        // Combat/Interaction Log
                        if (CombatLogManager.Instance != null) CombatLogManager.Instance.AddLog($"<color=#F59E0B>{sourceCard.currentCardData.name}</color> switches places with <color=#F59E0B>{rearguard.currentCardData.name}</color>!");

                        BoardZone sourceZone = sourceCard.transform.parent?.GetComponent<BoardZone>();
                        BoardZone rearguardZone = rearguard.transform.parent?.GetComponent<BoardZone>();

                        // A card is never swapped with itself or within one zone.
                        if (sourceZone != null && rearguardZone != null && sourceZone != rearguardZone)
                        {
                            List<DraggableCard> sourceAttachments = new List<DraggableCard>();
                            foreach (Transform t in sourceZone.transform) {
                                DraggableCard d = t.GetComponent<DraggableCard>();
                                if (d != null && d.gameObject != sourceCard.gameObject) sourceAttachments.Add(d);
                            }

                            List<DraggableCard> targetAttachments = new List<DraggableCard>();
                            foreach (Transform t in rearguardZone.transform) {
                                DraggableCard d = t.GetComponent<DraggableCard>();
                                if (d != null && d.gameObject != rearguard.gameObject) targetAttachments.Add(d);
                            }

                            DraggableCard sDrag = sourceCard.GetComponent<DraggableCard>();
                            if (sDrag != null) sDrag.AnimateToZone(rearguardZone, 0.3f);
                            
                            foreach (var att in sourceAttachments) att.AnimateToZone(rearguardZone, 0.3f);

                            DraggableCard tDrag = rearguard.GetComponent<DraggableCard>();
                            if (tDrag != null) tDrag.AnimateToZone(sourceZone, 0.3f);
                            
                            foreach (var att in targetAttachments) att.AnimateToZone(sourceZone, 0.3f);

                            StartCoroutine(sourceZone.SortZoneRoutine());
                            StartCoroutine(rearguardZone.SortZoneRoutine());
                        }
                    }
                }
                // A single pause covers both switch modes, including a switch that failed or was
                // cancelled.
                yield return new WaitForSeconds(0.5f);
                break;

            case "MOVE_ATTACHMENT":
                // Moves matching attachments from each target onto the source card. The cardType
                // list matches either a card's type or its subtype, and an empty list matches any
                // card. The moved counter restarts for each target. Example: amount 1 with two
                // targets takes one attachment from each. An amount of 0 takes every match.
                foreach (var parent in targets)
                {
                    if (CombatLogManager.Instance != null) CombatLogManager.Instance.AddLog($"<color=#F59E0B>{sourceCard.currentCardData.name}</color> steals an attachment from <color=#F59E0B>{parent.currentCardData.name}</color>!");

                    List<string> filterTypes = ParseParameterList(step.parameters?["cardType"]);
                    
                    BoardZone parentZone = parent.transform.parent?.GetComponent<BoardZone>();
                    BoardZone myZone = sourceCard.transform.parent?.GetComponent<BoardZone>();

                    if (parentZone != null && myZone != null)
                    {
                        int moved = 0;
                        for (int i = parentZone.transform.childCount - 1; i >= 0; i--)
                        {
                            // Iterates backwards because each card that is moved leaves this
                            // zone's child list.
                            BoardCard attach = parentZone.transform.GetChild(i).GetComponent<BoardCard>();
                            if (attach != null && attach.gameObject != parent.gameObject)
                            {
                                bool typeMatch = false;
                                if (filterTypes.Count == 0) typeMatch = true;
                                else if (!string.IsNullOrEmpty(attach.currentCardData.type) && filterTypes.Contains(attach.currentCardData.type.ToUpper())) typeMatch = true;
                                else if (!string.IsNullOrEmpty(attach.currentCardData.subtype) && filterTypes.Contains(attach.currentCardData.subtype.ToUpper())) typeMatch = true;

                                if (typeMatch)
                                {
                                    if (attach.currentCardData.type == "Flux") parent.RemoveFluxUI(attach.currentCardData.element);
                                    if (attach.currentCardData.subtype == "Gear") parent.RemoveGearUI();

                                    DraggableCard dDrag = attach.GetComponent<DraggableCard>();
                                    // The DraggableCard carries the visual move. AttachCard then
                                    // records the link, and the tuck coroutine fixes the draw
                                    // order once the animation ends.
                                    if (dDrag != null) dDrag.AnimateToZone(myZone, 0.3f, true);
                                    
                                    sourceCard.AttachCard(attach);
                                    StartCoroutine(TuckAttachmentRoutine(attach, sourceCard));
                                    
                                    moved++;
                                    if (amount > 0 && moved >= amount) break;
                                }
                            }
                        }
                    }
                }
                yield return new WaitForSeconds(0.5f);
                break;

            case "APPLY_STATUS":
                // The status name is upper-cased before it is applied. A missing or empty
                // statusType makes the step do nothing.
                string statusToApply = step.parameters?["statusType"]?.ToString().ToUpper();
                
                if (!string.IsNullOrEmpty(statusToApply)) 
                {
                    foreach (var target in targets) target.ApplyStatus(statusToApply);
                }
                break;

            case "REMOVE_STATUS":
                // Same handling as APPLY_STATUS, but the status is removed from each target.
                string statusToRemove = step.parameters?["statusType"]?.ToString().ToUpper();
                
                if (!string.IsNullOrEmpty(statusToRemove)) 
                {
                    foreach (var target in targets) target.RemoveStatus(statusToRemove);
                }
                break;

            case "HEAL":
                // Only damaged targets are healed. The log shows the amount clamped to the current
                // damage, while Heal receives the full amount. Example: with 3 damage and an
                // amount of 5, the log says 3 and Heal gets 5. The pause only happens if some
                // target was healed.
                bool healedAny = false;
                foreach (var target in targets)
                {
                    if (target.currentDamage > 0)
                    {
                        int healedAmount = Mathf.Min(amount, target.currentDamage);
                        if (CombatLogManager.Instance != null) CombatLogManager.Instance.AddLog($"<color=#10B981><b>EFFECT HEAL!</b></color> <color=#F59E0B>{target.currentCardData.name}</color> heals for <color=#10B981>{healedAmount}</color>.");
                        
                        target.Heal(amount);
                        healedAny = true;
                    }
                }
                if (healedAny) yield return new WaitForSeconds(0.5f);
                break;

            case "DAMAGE_SELF":
                // Self damage skips the strike bonus, the combat calculator and any damage
                // reduction.
                if (CombatLogManager.Instance != null) CombatLogManager.Instance.AddLog($"<color=#EF4444><b>EFFECT DAMAGE!</b></color> <color=#F59E0B>{sourceCard.currentCardData.name}</color> deals <color=#EF4444>{amount} Damage</color> to itself.");
                sourceCard.TakeDamage(amount);
                yield return new WaitForSeconds(0.5f);

                // A knockout happens once the accumulated damage reaches the card's integrity.
                if (sourceCard.currentDamage >= sourceCard.currentCardData.integrity && MatchManager.Instance != null)
                {
                    yield return StartCoroutine(MatchManager.Instance.HandleKnockoutProtocol(sourceCard, isPlayer));
                }
                break;

            case "DEAL_DAMAGE":
                // The total bonus is fixed once per step: the first-pass strike bonus plus the
                // source's timed modifier.
                int totalDmgBonus = damageBonus + sourceCard.temporaryDamageModifier;

                foreach (var target in targets)
                {
                    // Each target starts from the same base value. Example: an amount of 4, a
                    // strike bonus of 2 and a modifier of 1 give 7.
                    int calculatedDamage = amount + totalDmgBonus;
                    
                    // Apply the combat damage calculation against opposing cards
                    if (target.isOpponentCard != sourceCard.isOpponentCard) 
                    {
                        // CombatCalculator adjusts the value only when the target is on the
                        // opposing side. Damage to a friendly card is left unchanged.
                        calculatedDamage = CombatCalculator.CalculateDamage(sourceCard, target, calculatedDamage);
                    }

                    // Subtract any temporary damage reduction
                    if (target.temporaryDamageReduction > 0)
                    {
                        // Reduction blocks at most the incoming value and is not used up by the
                        // hit, so it blocks every hit until its removal coroutine runs. Example: 7
                        // incoming with 3 reduction deals 4, and with 10 reduction it deals 0.
                        int blockedAmt = Mathf.Min(calculatedDamage, target.temporaryDamageReduction);
                        calculatedDamage -= blockedAmt;
                        if (blockedAmt > 0 && CombatLogManager.Instance != null)
                        {
                            CombatLogManager.Instance.AddLog($"<color=#3B82F6><b>BLOCKED!</b></color> <color=#F59E0B>{target.currentCardData.name}</color> blocks <color=#3B82F6>{blockedAmt} Damage</color>!");
                        }
                    }

                    if (target.isOpponentCard != sourceCard.isOpponentCard)
                    {
                        // Combat/Interaction Log
                        if (CombatLogManager.Instance != null) CombatLogManager.Instance.AddLog($"<color=#F59E0B>{sourceCard.currentCardData.name}</color> deals <color=#EF4444>{calculatedDamage} Damage</color> to <color=#F59E0B>{target.currentCardData.name}</color>.");
                    }
                    else
                    {
                        // Combat/Interaction Log
                        if (CombatLogManager.Instance != null) CombatLogManager.Instance.AddLog($"<color=#EF4444><b>EFFECT DAMAGE!</b></color> <color=#F59E0B>{sourceCard.currentCardData.name}</color> deals <color=#EF4444>{calculatedDamage} Damage</color> to <color=#F59E0B>{target.currentCardData.name}</color>.");
                    }
                    
                    target.TakeDamage(calculatedDamage);
                    yield return new WaitForSeconds(0.5f); 

                    if (target.currentDamage >= target.currentCardData.integrity && MatchManager.Instance != null)
                    {
                        // The knockout handler receives the source card's side, not the target's.
                        // Each target's knockout is awaited before the next target is hit.
                        yield return StartCoroutine(MatchManager.Instance.HandleKnockoutProtocol(target, isPlayer));
                    }
                }
                break;

            default:
                // An unknown action only logs a warning and returns without any delay.
                Debug.LogWarning($"Interpreter: Unrecognized action tag '{step.action}'");
                break;
        }
    }

    /// <summary>
    /// Waits for the attachment's move animation to finish, or waits a fixed 0.4 seconds when it
    /// has no DraggableCard. It then makes the attachment the first sibling and the host card the
    /// last, so the zone's child order places the host after everything attached to it.
    /// </summary>
    private IEnumerator TuckAttachmentRoutine(BoardCard attachedCard, BoardCard targetPico)
    {
        DraggableCard drag = attachedCard != null ? attachedCard.GetComponent<DraggableCard>() : null;
        if (drag != null) yield return new WaitUntil(() => !drag.isAnimating);
        else yield return new WaitForSeconds(0.4f);

        if (attachedCard != null) attachedCard.transform.SetAsFirstSibling();
        if (targetPico != null) targetPico.transform.SetAsLastSibling();
    }

    /// <summary>
    /// Removes one timed damage bonus after the next turn change. Without a TurnManager it exits at
    /// once and the bonus is never removed. The subtraction is clamped at zero. Example: a modifier
    /// of 5 built from 2 and 3 drops to 3 when the first of them expires.
    /// </summary>
    private IEnumerator RemoveDamageModifierRoutine(BoardCard targetCard, int amount)
    {
        if (TurnManager.Instance == null) yield break;
        var startingTurn = TurnManager.Instance.currentTurn;
        yield return new WaitUntil(() => (TurnManager.Instance.currentTurn != startingTurn)); 
        if (targetCard != null) targetCard.temporaryDamageModifier = Mathf.Max(0, targetCard.temporaryDamageModifier - amount);
    }

    /// <summary>
    /// Damage reduction lasts through two turn changes, not one, so a shield raised on one turn
    /// still holds during the following turn. Like the damage bonus, it is clamped at zero and is
    /// never removed when no TurnManager exists.
    /// </summary>
    private IEnumerator RemoveDamageReductionRoutine(BoardCard targetCard, int amount)
    {
        if (TurnManager.Instance == null) yield break;
        var startingTurn = TurnManager.Instance.currentTurn;
        yield return new WaitUntil(() => (TurnManager.Instance.currentTurn != startingTurn));
        // The turn seen after the first change becomes the new baseline, and the wait below ends
        // only when it changes again.
        var nextTurn = TurnManager.Instance.currentTurn;
        yield return new WaitUntil(() => (TurnManager.Instance.currentTurn != nextTurn));
        if (targetCard != null) targetCard.temporaryDamageReduction = Mathf.Max(0, targetCard.temporaryDamageReduction - amount);
    }
}
