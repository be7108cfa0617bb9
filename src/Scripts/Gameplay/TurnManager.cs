/*
 * Runs the match's turn flow. A setup coroutine deals seven cards to each side and repeats
 * mulligans until both hands hold an Origin-stage Pico. It then gives extra draws to the side with
 * fewer mulligans and waits for both sides to place their starting cards before Player1's first
 * turn. Each turn runs Draw then Main through coroutines; the player ends it with the button, and
 * the opponent through OpponentAI or a timed fallback. Ending a turn resolves between-turns domain
 * effects, gear effects and status damage before the other side begins. SetPhase is the shared
 * point that drives texts, input lock and button visibility.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

public class TurnManager : MonoBehaviour
{
    /// <summary>
    /// Assigned in Awake, so the last TurnManager to wake is the one other scripts reach.
    /// </summary>
    public static TurnManager Instance;

    [Header("Current State")]
    public PlayerTurn currentTurn;
    public TurnPhase currentPhase;
    /// <summary>
    /// Increases only when Player1's turn begins, so a Player1 turn and the Player2 turn after it
    /// share one number; it stays 0 through setup.
    /// </summary>
    public int currentTurnNumber = 0;

    /// <summary>
    /// Per-turn play limits. BeginTurn clears all four at the start of every turn; this class never
    /// sets them to true.
    /// </summary>
    public bool hasPlayedFluxThisTurn = false;
    public bool hasPlayedAgentThisTurn = false;
    public bool hasPlayedDomainThisTurn = false;
    public bool hasRecalledVanguardThisTurn = false;

    [Header("UI References")]
    public TextMeshProUGUI turnText;
    public TextMeshProUGUI turnNumberText;
    public TextMeshProUGUI gamePhaseText;
    public Button endTurnButton;
    public TextMeshProUGUI endTurnButtonText;

    /// <summary>
    /// Setup handshake: the setup coroutine waits first for the player's flag, set by the button,
    /// and then for the opponent's flag, set at the end of AutomateOpponentSetupRoutine.
    /// </summary>
    private bool isPlayerReadyForSetup = false;
    private bool isOpponentReadyForSetup = false;

    private void Awake()
    {
        Instance = this;
    }

    private void Start()
    {
        // One button serves as READY during setup and END TURN afterwards. OnEndTurnButtonClicked
        // tells the two uses apart by currentTurn. It stays hidden until placement begins.
        if (endTurnButton != null)
        {
            endTurnButton.onClick.AddListener(OnEndTurnButtonClicked);
            endTurnButton.gameObject.SetActive(false);
        }
    }

    public void StartSetupPhase()
    {
        StartCoroutine(SetupSequenceRoutine());
    }

    private IEnumerator SetupSequenceRoutine()
    {
        // While currentTurn is Setup, SetPhase and UpdateUI leave texts, input lock and button
        // alone, so this routine sets them itself.
        currentTurn = PlayerTurn.Setup;
        SetPhase(TurnPhase.None);

        CombatLogManager.Instance?.AddLog("<color=#8B5CF6><b>MATCH SETUP COMMENCING...</b></color>");

        turnText.text = "MATCH SETUP";
        turnText.color = Color.yellow;
        if (turnNumberText != null)
            turnNumberText.text = "";
        gamePhaseText.text = "DRAWING INITIAL HANDS...";

        yield return new WaitForSeconds(1f);

        // Deals alternately, one card per side per pass, for seven each. Player draws pass true
        // and opponent draws pass null as the third argument.
        for (int i = 0; i < 7; i++)
        {
            GameController.Instance.DrawCard(GameController.Instance.playerDeckZone, GameController.Instance.playerHandZone, true);
            GameController.Instance.DrawCard(GameController.Instance.opponentDeckZone, GameController.Instance.opponentHandZone, null);
            yield return new WaitForSeconds(0.15f);
        }

        yield return new WaitForSeconds(1.5f);

        int playerMulliganCount = 0;
        int opponentMulliganCount = 0;

        bool playerValid = HasOriginPico(GameController.Instance.playerHandZone);
        bool opponentValid = HasOriginPico(GameController.Instance.opponentHandZone);

        // Only a side whose hand lacks an Origin Pico mulligans: it reveals its hand, returns it
        // to the deck, shuffles and redraws seven. The loop repeats until both hands qualify, so
        // it relies on each deck being able to deal one.
        while (!playerValid || !opponentValid)
        {
            if (!playerValid)
            {
                gamePhaseText.text = "YOU MULLIGAN!";
                string pName = MatchManager.Instance != null ? MatchManager.Instance.playerName : "Player";
                CombatLogManager.Instance?.AddLog($"<color=#3B82F6>{pName}</color> takes a mulligan.");
                RevealHand(GameController.Instance.playerHandZone);
                playerMulliganCount++;
            }
            if (!opponentValid)
            {
                if (!playerValid)
                    gamePhaseText.text = "BOTH PLAYERS MULLIGAN!";
                else
                    gamePhaseText.text = "OPPONENT MULLIGAN!";

                string oName = MatchManager.Instance != null ? MatchManager.Instance.opponentName : "Opponent";
                CombatLogManager.Instance?.AddLog($"<color=#EF4444>{oName}</color> takes a mulligan.");
                RevealHand(GameController.Instance.opponentHandZone);
                opponentMulliganCount++;
            }

            // The pause keeps the revealed hands on screen. The returns animate over 0.3 s and the
            // 0.6 s wait after them lets the cards reach the deck before it is shuffled.
            yield return new WaitForSeconds(2f);

            if (!playerValid) ReturnHandToDeck(GameController.Instance.playerHandZone, GameController.Instance.playerDeckZone);
            if (!opponentValid) ReturnHandToDeck(GameController.Instance.opponentHandZone, GameController.Instance.opponentDeckZone);

            yield return new WaitForSeconds(0.6f);

            if (!playerValid) GameController.Instance.ShuffleDeck(GameController.Instance.playerDeckZone);
            if (!opponentValid) GameController.Instance.ShuffleDeck(GameController.Instance.opponentDeckZone);

            yield return new WaitForSeconds(0.5f);

            gamePhaseText.text = "REDRAWING...";
            for (int i = 0; i < 7; i++)
            {
                if (!playerValid) GameController.Instance.DrawCard(GameController.Instance.playerDeckZone, GameController.Instance.playerHandZone, true);
                if (!opponentValid) GameController.Instance.DrawCard(GameController.Instance.opponentDeckZone, GameController.Instance.opponentHandZone, null);
                yield return new WaitForSeconds(0.15f);
            }

            yield return new WaitForSeconds(1.5f);

            // A side that now qualifies keeps its hand and is skipped on later passes while the
            // other side keeps redrawing.
            playerValid = HasOriginPico(GameController.Instance.playerHandZone);
            opponentValid = HasOriginPico(GameController.Instance.opponentHandZone);
        }

        // HANDLE EXTRA DRAWS
        if (playerMulliganCount > opponentMulliganCount)
        {
            // The side with fewer mulligans draws the difference. For example, player 2 mulligans
            // and opponent 0 gives extraDraws 2 and "OPPONENT DRAWS 2 EXTRA CARDS!". Equal counts
            // give no extra draws.
            int extraDraws = playerMulliganCount - opponentMulliganCount;
            gamePhaseText.text = $"OPPONENT DRAWS {extraDraws} EXTRA CARD{(extraDraws > 1 ? "S" : "")}!";
            string oName = MatchManager.Instance != null ? MatchManager.Instance.opponentName : "Opponent";
            CombatLogManager.Instance?.AddLog($"<color=#EF4444>{oName}</color> draws {extraDraws} extra card(s).");
            for (int i = 0; i < extraDraws; i++)
            {
                GameController.Instance.DrawCard(GameController.Instance.opponentDeckZone, GameController.Instance.opponentHandZone, null);
                yield return new WaitForSeconds(0.15f);
            }
            yield return new WaitForSeconds(1.5f);
        }
        else if (opponentMulliganCount > playerMulliganCount)
        {
            int extraDraws = opponentMulliganCount - playerMulliganCount;
            gamePhaseText.text = $"YOU DRAW {extraDraws} EXTRA CARD{(extraDraws > 1 ? "S" : "")}!";
            string pName = MatchManager.Instance != null ? MatchManager.Instance.playerName : "Player";
            CombatLogManager.Instance?.AddLog($"<color=#3B82F6>{pName}</color> draws {extraDraws} extra card(s).");
            for (int i = 0; i < extraDraws; i++)
            {
                // Passes a fourth argument of true, as the per-turn draw does, unlike the initial
                // deal.
                GameController.Instance.DrawCard(GameController.Instance.playerDeckZone, GameController.Instance.playerHandZone, true, true);
                yield return new WaitForSeconds(0.15f);
            }
            yield return new WaitForSeconds(1.5f);
        }

        gamePhaseText.text = "PLACE VANGUARD & REARGUARDS";
        if (endTurnButtonText != null) endTurnButtonText.text = "READY";
        endTurnButton.gameObject.SetActive(true);
        endTurnButton.interactable = true;

        // The opponent's placement runs alongside the player's, so it may finish before or after
        // the player clicks READY.
        StartCoroutine(AutomateOpponentSetupRoutine());

        // Input is unlocked only for the placement window and relocked once READY is accepted.
        if (GameController.Instance != null) GameController.Instance.isInputLocked = false;

        // Reset before waiting so that no earlier value can skip placement. OnEndTurnButtonClicked
        // sets it only once the player's vanguard zone holds a card.
        isPlayerReadyForSetup = false;
        yield return new WaitUntil(() => isPlayerReadyForSetup == true);

        if (GameController.Instance != null) GameController.Instance.isInputLocked = true;
        endTurnButton.gameObject.SetActive(false);

        // 🎯 WAIT FOR OPPONENT TO LOCK IN
        if (!isOpponentReadyForSetup)
        {
            // Shown only if the opponent's routine is still placing cards when the player clicks
            // READY.
            gamePhaseText.text = "WAITING FOR OPPONENT...";
            yield return new WaitUntil(() => isOpponentReadyForSetup == true);
        }

        gamePhaseText.text = "MATCH START!";
        CombatLogManager.Instance?.AddLog("<color=#8B5CF6><b>MATCH START!</b></color>");
        // Starts the opponent's placed cards animating face-up; the 1.5 s wait below gives them
        // time before the first turn.
        FlipBoardFaceUp();

        yield return new WaitForSeconds(1.5f);

        if (endTurnButtonText != null) endTurnButtonText.text = "END TURN";

        // Player1 always moves first, and BeginTurn raises the turn number from 0 to 1 here.
        BeginTurn(PlayerTurn.Player1);
    }

    private void RevealHand(BoardZone hand)
    {
        // GetComponentsInChildren also finds nested BoardCards, not only direct children of the
        // zone.
        BoardCard[] cards = hand.GetComponentsInChildren<BoardCard>();
        foreach (BoardCard bc in cards) bc.SetFaceUp(true);
    }

    /// <summary>
    /// Returns true at the first card whose data has type "Pico" and stage "Origin". Cards without
    /// data are skipped, and an empty hand gives false.
    /// </summary>
    private bool HasOriginPico(BoardZone hand)
    {
        BoardCard[] cards = hand.GetComponentsInChildren<BoardCard>();
        foreach (BoardCard bc in cards)
        {
            if (bc.currentCardData != null && bc.currentCardData.type == "Pico" && bc.currentCardData.stage == "Origin")
                return true;
        }
        return false;
    }

    private void ReturnHandToDeck(BoardZone hand, BoardZone deck)
    {
        // Only starts the animations and returns at once. Cards without a DraggableCard stay in
        // the hand, and the caller waits before shuffling.
        BoardCard[] cards = hand.GetComponentsInChildren<BoardCard>();
        foreach (BoardCard bc in cards)
        {
            DraggableCard dc = bc.GetComponent<DraggableCard>();
            if (dc != null) dc.AnimateToZone(deck, 0.3f, false);
        }
    }

    /// <summary>
    /// The first Origin Pico in hand order goes to the opponent vanguard. The next two go to
    /// rearguards chosen by GetLowestAvailableRearguard from the first rearguard zone, and any
    /// further ones stay in hand. Random delays space out the moves before the ready flag is set.
    /// </summary>
    private IEnumerator AutomateOpponentSetupRoutine()
    {
        // Cleared first so the setup routine's wait blocks until this routine finishes.
        isOpponentReadyForSetup = false;
        yield return new WaitForSeconds(Random.Range(1f, 2.5f));
        BoardCard[] opponentHand = GameController.Instance.opponentHandZone.GetComponentsInChildren<BoardCard>();
        bool vanguardPlaced = false;
        int rearguardsPlaced = 0;

        foreach (BoardCard bc in opponentHand)
        {
            if (bc.currentCardData != null && bc.currentCardData.type == "Pico" && bc.currentCardData.stage == "Origin")
            {
                yield return new WaitForSeconds(Random.Range(0.5f, 1.5f));
                DraggableCard dc = bc.GetComponent<DraggableCard>();

                if (!vanguardPlaced)
                {
                    dc.AnimateToZone(GameController.Instance.opponentVanguardZone, 0.4f, false);
                    vanguardPlaced = true;
                }
                else if (rearguardsPlaced < 2)
                {
                    BoardZone target = GameController.Instance.GetLowestAvailableRearguard(GameController.Instance.opponentRearguardZones[0], null);
                    dc.AnimateToZone(target, 0.4f, false);
                    rearguardsPlaced++;
                }
            }
        }

        yield return new WaitForSeconds(Random.Range(0.5f, 1.0f));
        isOpponentReadyForSetup = true;
    }

    /// <summary>
    /// Re-animates each card on the opponent's vanguard and rearguard zones into the zone it
    /// already sits in, passing true as the third argument where setup placement passed false. The
    /// player's zones are not touched.
    /// </summary>
    private void FlipBoardFaceUp()
    {
        List<BoardZone> oppZones = new List<BoardZone>();
        oppZones.Add(GameController.Instance.opponentVanguardZone);
        oppZones.AddRange(GameController.Instance.opponentRearguardZones);

        foreach (BoardZone z in oppZones)
        {
            BoardCard[] cards = z.GetComponentsInChildren<BoardCard>();
            foreach (BoardCard bc in cards)
            {
                DraggableCard dc = bc.GetComponent<DraggableCard>();
                if (dc != null) dc.AnimateToZone(z, 0.4f, true);
            }
        }
    }

    /// <summary>
    /// Clears the per-turn flags and the ability-used flag on the incoming side's vanguard and
    /// rearguard Picos only, counts the turn, logs it, then starts the Draw-to-Main sequence. It is
    /// called at the end of setup and from EndTurnRoutine.
    /// </summary>
    public void BeginTurn(PlayerTurn newTurn)
    {
        currentTurn = newTurn;

        hasPlayedFluxThisTurn = false;
        hasPlayedAgentThisTurn = false;
        hasPlayedDomainThisTurn = false;
        hasRecalledVanguardThisTurn = false;

        if (GameController.Instance != null)
        {
            BoardZone vg = (newTurn == PlayerTurn.Player1) ? GameController.Instance.playerVanguardZone : GameController.Instance.opponentVanguardZone;
            BoardZone[] rg = (newTurn == PlayerTurn.Player1) ? GameController.Instance.playerRearguardZones : GameController.Instance.opponentRearguardZones;

            if (vg != null && vg.GetActivePico() != null)
                vg.GetActivePico().hasUsedAbilityThisTurn = false;

            if (rg != null)
            {
                foreach (BoardZone zone in rg)
                {
                    if (zone != null && zone.GetActivePico() != null)
                        zone.GetActivePico().hasUsedAbilityThisTurn = false;
                }
            }
        }

        if (newTurn == PlayerTurn.Player1)
        {
            // Sequence: setup ends, then Player1 turn 1, Player2 turn 1, Player1 turn 2, and so
            // on.
            currentTurnNumber++;
        }

        string color = (newTurn == PlayerTurn.Player1) ? "#3B82F6" : "#EF4444";
        string name = (newTurn == PlayerTurn.Player1) ? (MatchManager.Instance != null ? MatchManager.Instance.playerName : "Player") : (MatchManager.Instance != null ? MatchManager.Instance.opponentName : "Opponent");
        CombatLogManager.Instance?.AddLog($"<color={color}><b>--- {name}'s Turn {currentTurnNumber} ---</b></color>");

        UpdateUI();
        // Not awaited, so BeginTurn returns before the draw happens.
        StartCoroutine(TurnSequenceRoutine());
    }

    private IEnumerator TurnSequenceRoutine()
    {
        // The Draw phase locks input and hides the button through SetPhase.
        SetPhase(TurnPhase.Draw);
        yield return new WaitForSeconds(1f);

        if (currentTurn == PlayerTurn.Player1)
        {
            GameController.Instance.DrawCard(GameController.Instance.playerDeckZone, GameController.Instance.playerHandZone, true, true);
        }
        else if (currentTurn == PlayerTurn.Player2)
        {
            GameController.Instance.DrawCard(GameController.Instance.opponentDeckZone, GameController.Instance.opponentHandZone, null);
        }

        yield return new WaitForSeconds(1.5f);
        // Stopping here keeps SetPhase(Main) from unlocking input or showing the button after the
        // match has ended.
        if (currentTurn == PlayerTurn.GameOver) yield break; // the draw decked out
        SetPhase(TurnPhase.Main);

        // Player1's Main phase simply waits for input; only Player2's turn is automated.
        if (currentTurn == PlayerTurn.Player2)
        {
            StartCoroutine(SimulateOpponentTurn());
        }
    }

    /// <summary>
    /// Moves only from Main. Because SetPhase grants control only in Player1's Main phase, Combat
    /// locks input and hides END TURN. Calls in any other phase are ignored.
    /// </summary>
    public void EnterCombatPhase()
    {
        if (currentPhase == TurnPhase.Main)
        {
            SetPhase(TurnPhase.Combat);
        }
    }

    /// <summary>
    /// During Setup it refuses READY until the vanguard zone is filled. In Player1's Main phase it
    /// ends the turn, but if the vanguard can still strike it first goes through MatchManager's
    /// confirmation, or ends directly when there is no MatchManager. Clicks in any other state are
    /// ignored.
    /// </summary>
    public void OnEndTurnButtonClicked()
    {
        if (currentTurn == PlayerTurn.Setup)
        {
            if (GameController.Instance.playerVanguardZone.IsEmpty())
            {
                gamePhaseText.text = "YOU MUST PLACE A VANGUARD!";
            }
            else
            {
                isPlayerReadyForSetup = true;
            }
        }
        else if (currentTurn == PlayerTurn.Player1 && currentPhase == TurnPhase.Main)
        {
            BoardCard playerVanguard = GameController.Instance.playerVanguardZone.GetActivePico();
            if (playerVanguard != null && playerVanguard.CanStrike())
            {
                if (MatchManager.Instance != null)
                {
                    MatchManager.Instance.ShowEndTurnWarning(() => EndTurn());
                }
                else
                {
                    EndTurn();
                }
            }
            else
            {
                EndTurn();
            }
        }
    }

    /// <summary>
    /// Setting the End phase locks input and hides the button before end-of-turn effects resolve.
    /// </summary>
    public void EndTurn()
    {
        SetPhase(TurnPhase.End);
        StartCoroutine(EndTurnRoutine());
    }

    private IEnumerator EndTurnRoutine()
    {
        // Effects are awaited in full before the next turn starts. If currentTurn is neither
        // Player1 nor Player2 afterwards, no turn begins.
        yield return StartCoroutine(ProcessEndOfTurnEffects(currentTurn == PlayerTurn.Player1));

        if (currentTurn == PlayerTurn.Player1)
            BeginTurn(PlayerTurn.Player2);
        else if (currentTurn == PlayerTurn.Player2)
            BeginTurn(PlayerTurn.Player1);
    }

    /// <summary>
    /// Runs in two passes. First, the between-turns steps of the card in the shared domain zone,
    /// whatever side is ending. Second, each rearguard and the vanguard of the side ending its
    /// turn, with status and gear amounts tallied and then applied once. isPlayerTurn lets
    /// conditions and targets be judged relative to that side.
    /// </summary>
    private IEnumerator ProcessEndOfTurnEffects(bool isPlayerTurn)
    {
        if (GameController.Instance.sharedDomainZone != null)
        {
            BoardCard activeDomain = GameController.Instance.sharedDomainZone.GetComponentInChildren<BoardCard>();
            if (activeDomain != null && activeDomain.currentCardData?.commandLogic != null)
            {
                foreach (var step in activeDomain.currentCardData.commandLogic)
                {
                    // A step counts if its trigger is BETWEEN_TURNS or its parameters carry timing
                    // BETWEEN_TURNS; all other steps are ignored here.
                    bool isEndOfTurn = step.trigger == "BETWEEN_TURNS" || (step.parameters != null && step.parameters["timing"]?.ToString() == "BETWEEN_TURNS");
                    if (isEndOfTurn)
                    {
                        // A failed condition skips only this step, not the rest of the card's
                        // logic.
                        if (step.condition != null && !ConditionEvaluator.Evaluate(step.condition, activeDomain, isPlayerTurn)) continue;

                        // A missing or non-integer amount gives 0; for example, a JSON string "10"
                        // has token type String, so amount becomes 0.
                        int amount = step.amount != null && step.amount.Type == JTokenType.Integer ? step.amount.Value<int>() : 0;

                        List<BoardCard> prioritizedTargets = new List<BoardCard>();
                        // ALL_VANGUARDS is resolved here: the player vanguard first, then the
                        // opponent's, skipping empty zones. Every other target goes to
                        // TargetResolver.
                        if (step.target == "ALL_VANGUARDS")
                        {
                            BoardCard pVG = GameController.Instance.playerVanguardZone.GetActivePico();
                            BoardCard oVG = GameController.Instance.opponentVanguardZone.GetActivePico();
                            if (pVG != null) prioritizedTargets.Add(pVG);
                            if (oVG != null) prioritizedTargets.Add(oVG);
                        }
                        else
                        {
                            prioritizedTargets = TargetResolver.ResolveTargets(step.target, activeDomain, isPlayerTurn);
                        }

                        if (step.action == "HEAL")
                        {
                            // Only damaged targets are healed and logged, and the half-second
                            // pause happens once, only if at least one heal happened.
                            bool healed = false;
                            foreach (var target in prioritizedTargets)
                            {
                                if (target.currentDamage > 0)
                                {
                                    int healAmt = Mathf.Min(amount, target.currentDamage);
                                    CombatLogManager.Instance?.AddLog($"<color=#10B981><b>DOMAIN EFFECT!</b></color> <color=#F59E0B>{activeDomain.currentCardData.name}</color> heals <color=#F59E0B>{target.currentCardData.name}</color> for <color=#10B981>{healAmt}</color>.");
                                    target.Heal(amount);
                                    healed = true;
                                }
                            }
                            if (healed) yield return new WaitForSeconds(0.5f);
                        }
                        else if (step.action == "DEAL_DAMAGE")
                        {
                            // Each target takes damage and is checked against its integrity; a
                            // knockout is awaited before moving to the next target.
                            foreach (var target in prioritizedTargets)
                            {
                                CombatLogManager.Instance?.AddLog($"<color=#EF4444><b>DOMAIN EFFECT!</b></color> <color=#F59E0B>{activeDomain.currentCardData.name}</color> deals <color=#EF4444>{amount} Damage</color> to <color=#F59E0B>{target.currentCardData.name}</color>.");
                                target.TakeDamage(amount);
                                if (target.currentDamage >= target.currentCardData.integrity && MatchManager.Instance != null)
                                {
                                    yield return StartCoroutine(MatchManager.Instance.HandleKnockoutProtocol(target, target.isOpponentCard));
                                }
                            }
                            // Pauses after every damage step, even one with no targets.
                            yield return new WaitForSeconds(0.5f);
                        }
                    }
                }
            }
        }

        // Copies the rearguard array so appending the vanguard does not alter the GameController's
        // array; the vanguard is processed last.
        List<BoardZone> boardZones = new List<BoardZone>(isPlayerTurn ? GameController.Instance.playerRearguardZones : GameController.Instance.opponentRearguardZones);
        boardZones.Add(isPlayerTurn ? GameController.Instance.playerVanguardZone : GameController.Instance.opponentVanguardZone);

        foreach (BoardZone zone in boardZones)
        {
            BoardCard activePico = zone.GetActivePico();
            if (activePico != null)
            {
                // Per-zone tallies, so each Pico receives one Heal call and one TakeDamage call
                // after all sources are counted.
                int totalDamageToZone = 0;
                int totalHealsToZone = 0;

                // Statuses stack: a Pico both POISONED and SCORCHED gets 10 + 20 = 30 tallied
                // damage.
                if (activePico.HasStatus("POISONED"))
                {
                    totalDamageToZone += 10;
                    CombatLogManager.Instance?.AddLog($"<color=#F59E0B>{activePico.currentCardData.name}</color> takes <color=#EF4444>10 Damage</color> from <color=#8B5CF6>POISON</color>.");
                }
                if (activePico.HasStatus("SCORCHED"))
                {
                    totalDamageToZone += 20;
                    CombatLogManager.Instance?.AddLog($"<color=#F59E0B>{activePico.currentCardData.name}</color> takes <color=#EF4444>20 Damage</color> from <color=#8B5CF6>SCORCH</color>.");
                }

                // Only BoardCards that are direct children of the zone's transform are checked as
                // gear sources, not nested ones.
                foreach (Transform child in zone.transform)
                {
                    BoardCard attachedGear = child.GetComponent<BoardCard>();
                    if (attachedGear != null && attachedGear.currentCardData?.commandLogic != null)
                    {
                        foreach (var step in attachedGear.currentCardData.commandLogic)
                        {
                            bool isEndOfTurn = step.trigger == "BETWEEN_TURNS" || (step.parameters != null && step.parameters["timing"]?.ToString() == "BETWEEN_TURNS");
                            if (isEndOfTurn)
                            {
                                if (step.condition != null && !ConditionEvaluator.Evaluate(step.condition, activePico, isPlayerTurn)) continue;

                                int amount = step.amount != null && step.amount.Type == JTokenType.Integer ? step.amount.Value<int>() : 0;

                                if (step.action == "HEAL")
                                {
                                    // The logged heal is capped by damage minus heals already
                                    // tallied. For example, with damage 30 and two gears healing
                                    // 20 each, the first logs 20, and the second sees 10 remaining
                                    // and logs 10. It is skipped once nothing remains.
                                    int currentDmgRemaining = activePico.currentDamage - totalHealsToZone;
                                    if (currentDmgRemaining > 0)
                                    {
                                        int healAmt = Mathf.Min(amount, currentDmgRemaining);
                                        CombatLogManager.Instance?.AddLog($"<color=#10B981><b>GEAR EFFECT!</b></color> <color=#F59E0B>{attachedGear.currentCardData.name}</color> heals <color=#F59E0B>{activePico.currentCardData.name}</color> for <color=#10B981>{healAmt}</color>.");
                                        totalHealsToZone += amount;
                                    }
                                }
                                else if (step.action == "DEAL_DAMAGE")
                                {
                                    CombatLogManager.Instance?.AddLog($"<color=#EF4444><b>GEAR EFFECT!</b></color> <color=#F59E0B>{attachedGear.currentCardData.name}</color> deals <color=#EF4444>{amount} Damage</color> to <color=#F59E0B>{activePico.currentCardData.name}</color>.");
                                    totalDamageToZone += amount;
                                }
                            }
                        }
                    }
                }

                // Heals are applied before damage, so this turn's status and gear damage cannot be
                // offset by that heal.
                if (totalHealsToZone > 0)
                {
                    activePico.Heal(totalHealsToZone);
                }

                if (totalDamageToZone > 0)
                {
                    activePico.TakeDamage(totalDamageToZone);
                    // The knockout check uses the damage reached after TakeDamage, compared with
                    // the card's integrity, after a half-second pause.
                    yield return new WaitForSeconds(0.5f);
                    if (activePico.currentDamage >= activePico.currentCardData.integrity && MatchManager.Instance != null)
                    {
                        yield return StartCoroutine(MatchManager.Instance.HandleKnockoutProtocol(activePico, !isPlayerTurn));
                    }
                }
            }
        }
    }

    /// <summary>
    /// Central gate: the player has input and the END TURN button only in Player1's Main phase.
    /// Every other phase, including Combat and all of Player2's turn, locks input and hides the
    /// button. During Setup nothing here touches input or the button, and None, Setup and GameOver
    /// are not logged.
    /// </summary>
    private void SetPhase(TurnPhase phase)
    {
        currentPhase = phase;
        UpdateUI();

        if (phase != TurnPhase.None && currentTurn != PlayerTurn.Setup && currentTurn != PlayerTurn.GameOver)
        {
            CombatLogManager.Instance?.AddLog($"<color=#9CA3AF>Entered {phase} Phase.</color>");
        }

        bool playerControl = (currentTurn == PlayerTurn.Player1 && currentPhase == TurnPhase.Main);

        if (GameController.Instance != null && currentTurn != PlayerTurn.Setup)
            GameController.Instance.isInputLocked = !playerControl;

        if (endTurnButton != null && currentTurn != PlayerTurn.Setup)
        {
            endTurnButton.gameObject.SetActive(playerControl);
            endTurnButton.interactable = playerControl;
        }
    }

    private void UpdateUI()
    {
        if (turnText != null && currentTurn != PlayerTurn.Setup)
        {
            // Any turn other than Player1, GameOver included, reads "OPPONENT'S TURN".
            turnText.text = (currentTurn == PlayerTurn.Player1) ? "YOUR TURN" : "OPPONENT'S TURN";
            turnText.color = (currentTurn == PlayerTurn.Player1) ? Color.cyan : Color.red;
        }

        if (turnNumberText != null && currentTurn != PlayerTurn.Setup)
        {
            // The "(FIRST TURN)" tag appears only on Player1's turn 1, not on Player2's turn 1.
            if (currentTurnNumber == 1 && currentTurn == PlayerTurn.Player1)
            {
                turnNumberText.text = $"TURN {currentTurnNumber} (FIRST TURN)";
            }
            else
            {
                turnNumberText.text = $"TURN {currentTurnNumber}";
            }
        }

        if (gamePhaseText != null && currentTurn != PlayerTurn.Setup)
        {
            // Built from the enum name, for example Main gives "MAIN PHASE".
            gamePhaseText.text = currentPhase.ToString().ToUpper() + " PHASE";
        }
    }

    private IEnumerator SimulateOpponentTurn()
    {
        // With an OpponentAI, the coroutine runs on the AI's object and is waited on, and this
        // routine does not call EndTurn itself. Without one, it waits 3 s and ends the turn.
        if (OpponentAI.Instance != null)
        {
            yield return OpponentAI.Instance.StartCoroutine(OpponentAI.Instance.ExecuteTurnRoutine());
        }
        else
        {
            yield return new WaitForSeconds(3f);
            EndTurn();
        }
    }

    /// <summary>
    /// This class never assigns GameOver; TurnSequenceRoutine and SetPhase only check for it.
    /// </summary>
    public enum PlayerTurn { Setup, Player1, Player2, GameOver }
    /// <summary>
    /// None is used only during setup.
    /// </summary>
    public enum TurnPhase { None, Draw, Main, Combat, End }
}
