/*
 * Plays the second player's turn as a coroutine. Each pass asks AIActionGenerator for the legal
 * actions, scores them according to the difficulty setting, then runs the winner with its log
 * entry, card animation and TurnManager flags. Easy picks at random, with a lean toward strikes.
 * Normal uses a fixed score for each action type. Hard adds a bonus for flux on a vanguard that
 * cannot strike yet, and VeryHard also weighs the player's next hit. The loop stops after a
 * strike, when no action scores above zero, when no actions remain, or after fifteen passes. The
 * tuck coroutines reorder a zone's children once the card animations have finished.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using TMPro;
using System.Linq;

public class OpponentAI : MonoBehaviour
{
    /// <summary>
    /// Assigned in Awake, so it is only set once this component has woken. With several instances,
    /// the last to wake wins.
    /// </summary>
    public static OpponentAI Instance;
    private void Awake() => Instance = this;

    [Header("AI Intelligence Settings")]
    public AIDifficulty difficulty = AIDifficulty.Normal;
    public enum AIDifficulty { Easy, Normal, Hard, VeryHard }

    /// <summary>
    /// Actions are chosen one at a time, and each one finishes before the next is picked. The valid
    /// actions are regenerated on every pass because the previous action changed the board.
    /// </summary>
    public IEnumerator ExecuteTurnRoutine()
    {
        Debug.Log($"<color=red>Opponent AI ({difficulty}): Analyzing Board State...</color>");
        yield return new WaitForSeconds(1.5f);

        string oName = MatchManager.Instance != null ? MatchManager.Instance.opponentName : "Opponent";
        // Caps the turn at 15 actions, so actions that leave the generator's output unchanged
        // cannot loop forever.
        int safetyBreaker = 0;

        // The loop also stops as soon as the turn is no longer Player2's, for example after an
        // effect has passed the turn.
        while (safetyBreaker < 15 && TurnManager.Instance.currentTurn == TurnManager.PlayerTurn.Player2)
        {
            safetyBreaker++;
            List<AIAction> actions = AIActionGenerator.GetValidActions();
            if (actions.Count == 0) break;

            AIAction chosenAction = ChooseBestAction(actions);
            // Null means every action scored zero or less, so the AI stops acting rather than make
            // a move it rates as harmful.
            if (chosenAction == null) break;

            yield return StartCoroutine(ExecuteAction(chosenAction, oName));

            // Nothing else is tried after a strike. The strike heuristic scores a strike as 1
            // while other useful plays remain, so a strike normally comes last.
            if (chosenAction.Type == AIActionType.Strike) break;
            yield return new WaitForSeconds(0.5f);
        }

        Debug.Log("<color=red>Opponent AI: Turn Complete.</color>");

        // Ends the turn only if it is still Player2's, so a turn already passed by a strike or an
        // effect is not ended twice.
        if (TurnManager.Instance != null && TurnManager.Instance.currentTurn == TurnManager.PlayerTurn.Player2)
            TurnManager.Instance.EndTurn();
    }

    /// <summary>
    /// Easy returns a random action. Other difficulties sum the heuristic with the bonuses for Hard
    /// and VeryHard and keep the highest total, where the first action wins a tie. For example, a
    /// killing strike (about 1580) beats an ability (50).
    /// </summary>
    private AIAction ChooseBestAction(List<AIAction> actions)
    {
        if (difficulty == AIDifficulty.Easy)
        {
            var strikes = actions.Where(a => a.Type == AIActionType.Strike).ToList();
            // Random.Range with ints excludes the max, so it yields 0 to 99. Values above 50 are
            // 51 to 99, a 49% chance of a random strike. Otherwise any action, strikes included,
            // is equally likely.
            if (strikes.Count > 0 && Random.Range(0, 100) > 50)
                return strikes[Random.Range(0, strikes.Count)];

            return actions[Random.Range(0, actions.Count)];
        }

        AIAction bestAction = null;
        // Any action scoring -10000 (a Recall while lethal is available) falls below this start
        // and can never be chosen.
        int bestScore = -9999;

        // Computed once per decision and shared by the heuristic and the threat scoring, so every
        // action is judged against the same lethal check.
        bool aiHasLethal = CheckForLethal(actions);

        foreach (var action in actions)
        {
            int score = EvaluateActionHeuristic(action, actions, aiHasLethal);

            if (difficulty == AIDifficulty.Hard || difficulty == AIDifficulty.VeryHard)
            {
                score += EvaluateLookaheadCombinations(action);
            }

            if (difficulty == AIDifficulty.VeryHard)
            {
                score += EvaluateOpponentThreat(action, aiHasLethal);
            }

            if (score > bestScore)
            {
                bestScore = score;
                bestAction = action;
            }
        }

        if (bestScore <= 0) return null;
        return bestAction;
    }

    /// <summary>
    /// True if any available strike's calculated damage meets or exceeds the remaining integrity of
    /// the player's active vanguard. For example, integrity 100 with 70 damage leaves 30, so a
    /// 30-damage strike is lethal. Returns false when the player has no active vanguard.
    /// </summary>
    private bool CheckForLethal(List<AIAction> actions)
    {
        BoardCard playerPico = GameController.Instance.playerVanguardZone.GetActivePico();
        if (playerPico == null) return false;

        foreach (var action in actions)
        {
            if (action.Type == AIActionType.Strike)
            {
                // StrikeIndex 1 selects s1Damage; any other index selects s2Damage.
                int dmg = action.StrikeIndex == 1 ? action.Card.currentCardData.s1Damage : action.Card.currentCardData.s2Damage;
                int calculatedDmg = CombatCalculator.CalculateDamage(action.Card, playerPico, dmg);
                if ((playerPico.currentCardData.integrity - playerPico.currentDamage) - calculatedDmg <= 0)
                    return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Gives each action type a base score. PlayUpgrade scores 30 for a "Prime" stage and 60 for
    /// any other stage, and UseAbility scores 50. Flux, Recall and Strike are scored by conditions.
    /// </summary>
    private int EvaluateActionHeuristic(AIAction action, List<AIAction> allAvailableActions, bool aiHasLethal)
    {
        int score = 0;
        CardData data = action.Card.currentCardData;

        switch (action.Type)
        {
            case AIActionType.PlayOrigin:
                score += 20;
                break;
            case AIActionType.PlayUpgrade:
                score += data.stage == "Prime" ? 30 : 60;
                break;
            case AIActionType.PlayFlux:
                // Flux the target specifically needs scores 30, or 50 on the AI's active vanguard.
                // Other flux scores 5, or 10 on the vanguard, and 35 if that vanguard is stunned,
                // poisoned or scorched.
                if (AIActionGenerator.IsSpecificFluxNeeded(action.TargetCard, action.Card.currentCardData.element))
                {
                    score += 30;
                    if (action.TargetCard == GameController.Instance.opponentVanguardZone.GetActivePico()) score += 20;
                }
                else
                {
                    score += 5;
                    if (action.TargetCard == GameController.Instance.opponentVanguardZone.GetActivePico())
                    {
                        score += 5;
                        if (action.TargetCard.HasStatus("STUNNED") || action.TargetCard.HasStatus("POISONED") || action.TargetCard.HasStatus("SCORCHED")) score += 25;
                    }
                }
                break;
            case AIActionType.PlayGear:
                score += 30;
                break;
            case AIActionType.PlayAgent:
            case AIActionType.PlayDomain:
                score += 40;
                break;
            case AIActionType.UseAbility:
                score += 50;
                break;
            case AIActionType.Recall:
                // A Recall while lethal is available drops to -10000, so it is never picked.
                if (aiHasLethal)
                {
                    score -= 10000;
                    break;
                }
                // Pulling back a vanguard that can strike and has no status costs 500. A healthy
                // ready vanguard scores -550, and a ready one with 15 integrity left scores -400.
                // Either way ChooseBestAction rejects it.
                if (action.Card.CanStrike() && !action.Card.HasStatus("STUNNED") && !action.Card.HasStatus("POISONED") && !action.Card.HasStatus("SCORCHED")) score -= 500;
                // A stunned, poisoned or scorched vanguard always nets +150. Only status-free
                // cards can take the -500 above.
                if (action.Card.HasStatus("STUNNED") || action.Card.HasStatus("POISONED") || action.Card.HasStatus("SCORCHED")) score += 150;
                else if (action.Card.currentCardData.integrity - action.Card.currentDamage <= 20) score += 100;
                else score -= 50;
                break;
            case AIActionType.Strike:
                bool hasOtherActions = false;
                // Flux, Agent and Domain plays count as pending only while not yet used this turn.
                // Every other play type counts whenever it is offered.
                if (!TurnManager.Instance.hasPlayedFluxThisTurn && allAvailableActions.Any(a => a.Type == AIActionType.PlayFlux)) hasOtherActions = true;
                if (allAvailableActions.Any(a => a.Type == AIActionType.PlayUpgrade)) hasOtherActions = true;
                if (allAvailableActions.Any(a => a.Type == AIActionType.PlayOrigin)) hasOtherActions = true;
                if (!TurnManager.Instance.hasPlayedAgentThisTurn && allAvailableActions.Any(a => a.Type == AIActionType.PlayAgent)) hasOtherActions = true;
                if (!TurnManager.Instance.hasPlayedDomainThisTurn && allAvailableActions.Any(a => a.Type == AIActionType.PlayDomain)) hasOtherActions = true;
                if (allAvailableActions.Any(a => a.Type == AIActionType.PlayGear)) hasOtherActions = true;
                if (allAvailableActions.Any(a => a.Type == AIActionType.UseAbility)) hasOtherActions = true;

                // The score is set to 1, not added to, so the strike ranks below every other
                // positive play. Because of the check at the end of ChooseBestAction, it is still
                // chosen once nothing better remains.
                if (hasOtherActions && !aiHasLethal) score = 1;
                else
                {
                    // Otherwise the strike scores 500, plus twice the calculated damage, plus 1000
                    // if it kills. For example, 40 damage against 30 remaining gives 500 + 80 +
                    // 1000 = 1580.
                    score += 500;
                    int dmg = action.StrikeIndex == 1 ? data.s1Damage : data.s2Damage;
                    BoardCard playerPico = GameController.Instance.playerVanguardZone.GetActivePico();
                    if (playerPico != null)
                    {
                        int calculatedDmg = CombatCalculator.CalculateDamage(action.Card, playerPico, dmg);
                        score += calculatedDmg * 2;
                        if ((playerPico.currentCardData.integrity - playerPico.currentDamage) - calculatedDmg <= 0) score += 1000;
                    }
                }
                break;
        }

        return score;
    }

    private int EvaluateLookaheadCombinations(AIAction action)
    {
        int combinationScore = 0;

        // Adds 800 for flux placed on the AI's active vanguard while that vanguard cannot strike.
        // This outweighs any base heuristic score apart from a strike that is free to go.
        if (action.Type == AIActionType.PlayFlux && action.TargetCard == GameController.Instance.opponentVanguardZone.GetActivePico() && !action.TargetCard.CanStrike())
        {
            combinationScore += 800;
        }

        return combinationScore;
    }

    private int EvaluateOpponentThreat(AIAction action, bool aiHasLethal)
    {
        // Skipped when the AI can win this turn, so defensive bonuses never compete with the
        // lethal strike.
        if (aiHasLethal) return 0;

        int threatScore = 0;

        if (action.Type == AIActionType.Recall || action.Type == AIActionType.PlayUpgrade)
        {
            BoardCard playerPico = GameController.Instance.playerVanguardZone.GetActivePico();
            BoardCard aiPico = GameController.Instance.opponentVanguardZone.GetActivePico();

            if (playerPico != null && aiPico != null)
            {
                // The player's threat is the larger of the two strike damages, run through
                // CombatCalculator against the AI's vanguard.
                int playerMaxHit = Mathf.Max(playerPico.currentCardData.s1Damage, playerPico.currentCardData.s2Damage);
                int maxDmg = CombatCalculator.CalculateDamage(playerPico, aiPico, playerMaxHit);

                // Applies only if that hit would knock out the AI's vanguard, so remaining
                // integrity must be at most the damage. For example, 50 integrity with 30 damage
                // leaves 20, which 25 damage would finish.
                if ((aiPico.currentCardData.integrity - aiPico.currentDamage) <= maxDmg)
                {
                    if (action.Type == AIActionType.Recall)
                    {
                        int candidateHP = action.TargetCard.currentCardData.integrity - action.TargetCard.currentDamage;
                        int incomingCandidateDmg = CombatCalculator.CalculateDamage(playerPico, action.TargetCard, playerMaxHit);

                        // A Recall earns +2500 if the promoted card survives the same hit and
                        // loses 2500 if it would not.
                        if (candidateHP > incomingCandidateDmg) threatScore += 2500;
                        else threatScore -= 2500;
                    }
                    else if (action.Type == AIActionType.PlayUpgrade && action.TargetCard == aiPico)
                    {
                        // The upgrade keeps the old vanguard's damage, so its margin is the new
                        // card's integrity minus that damage. It earns +2500 only if it would
                        // survive, and nothing otherwise.
                        int upgradeHP = action.Card.currentCardData.integrity - aiPico.currentDamage;
                        int incomingUpgradeDmg = CombatCalculator.CalculateDamage(playerPico, action.Card, playerMaxHit);

                        if (upgradeHP > incomingUpgradeDmg) threatScore += 2500;
                    }
                }
            }
        }

        return threatScore;
    }

    /// <summary>
    /// Carries out the chosen action, then waits a fixed delay so the board has settled before the
    /// next decision.
    /// </summary>
    private IEnumerator ExecuteAction(AIAction action, string oName)
    {
        switch (action.Type)
        {
            case AIActionType.PlayOrigin:
                CombatLogManager.Instance?.AddLog($"<color=#EF4444>{oName}</color> plays <color=#F59E0B>{action.Card.currentCardData.name}</color> to Rearguard.");
                // During the AI's own turn this records currentTurnNumber; the value 1 is only
                // used if it somehow runs on Player1's turn.
                action.Card.turnPlayed = TurnManager.Instance.currentTurn == TurnManager.PlayerTurn.Player1 ? 1 : TurnManager.Instance.currentTurnNumber;
                PlayCardToZone(action.Card, action.TargetZone);
                yield return new WaitForSeconds(1.0f);
                break;

            case AIActionType.PlayUpgrade:
                CombatLogManager.Instance?.AddLog($"<color=#EF4444>{oName}</color> upgrades <color=#F59E0B>{action.TargetCard.currentCardData.name}</color> into <color=#F59E0B>{action.Card.currentCardData.name}</color>!");
                action.Card.turnPlayed = TurnManager.Instance.currentTurn == TurnManager.PlayerTurn.Player1 ? 1 : TurnManager.Instance.currentTurnNumber;
                // The upgrade goes into the zone of the card it replaces. The attachments then
                // move to it, and the tuck coroutine runs alongside the one-second wait rather
                // than being awaited.
                BoardZone upgradeZone = action.TargetCard.transform.parent.GetComponent<BoardZone>();

                PlayCardToZone(action.Card, upgradeZone);
                action.Card.TransferAttachmentsFrom(action.TargetCard);
                StartCoroutine(TuckUpgradeRoutine(action.Card, action.TargetCard));
                yield return new WaitForSeconds(1.0f);
                break;

            case AIActionType.PlayFlux:
                BoardZone fluxZone = action.TargetCard.transform.parent.GetComponent<BoardZone>();

                PlayCardToZone(action.Card, fluxZone);
                action.TargetCard.AttachCard(action.Card);
                StartCoroutine(TuckAttachmentRoutine(action.Card, action.TargetCard));
                // Setting the flag stops later strike scoring from treating remaining flux actions
                // as pending plays.
                TurnManager.Instance.hasPlayedFluxThisTurn = true;
                yield return new WaitForSeconds(1.0f);
                break;

            // Handled like flux, but no log entry is written and no turn flag is set, so gear can
            // count as pending every time it is offered.
            case AIActionType.PlayGear:
                BoardZone gearZone = action.TargetCard.transform.parent.GetComponent<BoardZone>();

                PlayCardToZone(action.Card, gearZone);
                action.TargetCard.AttachCard(action.Card);
                StartCoroutine(TuckAttachmentRoutine(action.Card, action.TargetCard));
                yield return new WaitForSeconds(1.0f);
                break;

            case AIActionType.PlayDomain:
                BoardZone dZone = GameController.Instance.sharedDomainZone;
                if (dZone != null)
                {
                    // The existing domain goes face down to its owner's discard zone before the
                    // new one is placed in the shared zone.
                    BoardCard existingDomain = dZone.GetComponentInChildren<BoardCard>();
                    if (existingDomain != null)
                    {
                        BoardZone domainDiscardZone = existingDomain.isOpponentCard ? GameController.Instance.opponentDiscardZone : GameController.Instance.playerDiscardZone;
                        DraggableCard dDrag = existingDomain.GetComponent<DraggableCard>();
                        if (dDrag != null && domainDiscardZone != null) dDrag.AnimateToZone(domainDiscardZone, 0.25f, flipToFaceUp: false);
                    }
                }

                CombatLogManager.Instance?.AddLog($"<color=#EF4444>{oName}</color> plays <color=#F59E0B>{action.Card.currentCardData.name}</color>.");
                PlayCardToZone(action.Card, GameController.Instance.sharedDomainZone);
                TurnManager.Instance.hasPlayedDomainThisTurn = true;
                yield return new WaitForSeconds(1.0f);
                break;

            case AIActionType.PlayAgent:
                CombatLogManager.Instance?.AddLog($"<color=#EF4444>{oName}</color> plays <color=#F59E0B>{action.Card.currentCardData.name}</color>.");
                // The agent is shown in the shared play zone, its command logic runs to
                // completion, and then it is sent to the opponent's discard zone.
                PlayCardToZone(action.Card, GameController.Instance.sharedPlayZone);
                TurnManager.Instance.hasPlayedAgentThisTurn = true;
                yield return new WaitForSeconds(0.5f);

                if (action.Card.currentCardData.commandLogic != null)
                {
                    yield return StartCoroutine(LogicInterpreter.Instance.ExecuteLogicBlock(action.Card.currentCardData.commandLogic, action.Card));
                }

                PlayCardToZone(action.Card, GameController.Instance.opponentDiscardZone);
                yield return new WaitForSeconds(0.5f);
                break;

            case AIActionType.UseAbility:
                CombatLogManager.Instance?.AddLog($"<color=#EF4444>{oName}</color>'s <color=#F59E0B>{action.Card.currentCardData.name}</color> activates ability: <color=#10B981>{action.Card.currentCardData.abilityName}</color>!");
                // The flag is set before the ability logic runs, so the ability counts as used
                // even if its logic is null.
                action.Card.hasUsedAbilityThisTurn = true;

                if (action.Card.currentCardData.abilityLogic != null)
                {
                    yield return StartCoroutine(LogicInterpreter.Instance.ExecuteLogicBlock(action.Card.currentCardData.abilityLogic, action.Card));
                }
                break;

            case AIActionType.Recall:
                CombatLogManager.Instance?.AddLog($"<color=#EF4444>{oName}</color> recalls <color=#F59E0B>{action.Card.currentCardData.name}</color> and promotes <color=#F59E0B>{action.TargetCard.currentCardData.name}</color>!");

                BoardZone currentZone = action.Card.transform.parent.GetComponent<BoardZone>();
                BoardZone candidateZone = action.TargetCard.transform.parent.GetComponent<BoardZone>();
                int recallCost = action.Card.currentCardData.recall;
                // The recall cost is paid from the vanguard zone, and the recalled card's status
                // effects are cleared before the two zones swap contents.
                GameController.Instance.PayRecallCost(currentZone, action.Card, recallCost);

                action.Card.ClearStatusEffects();
                TurnManager.Instance.hasRecalledVanguardThisTurn = true;

                // Both zones' cards are listed before any animation starts, so the swap is based
                // on the board as it was.
                var vanguardCards = new List<DraggableCard>();
                foreach (Transform child in currentZone.transform)
                {
                    DraggableCard dc = child.GetComponent<DraggableCard>();
                    if (dc != null) vanguardCards.Add(dc);
                }

                var candidateCards = new List<DraggableCard>();
                foreach (Transform child in candidateZone.transform)
                {
                    DraggableCard dc = child.GetComponent<DraggableCard>();
                    if (dc != null) candidateCards.Add(dc);
                }

                foreach (var dc in vanguardCards)
                {
                    dc.AnimateToZone(candidateZone, 0.4f, flipToFaceUp: true);
                }

                foreach (var dc in candidateCards)
                {
                    dc.AnimateToZone(currentZone, 0.4f, flipToFaceUp: true);
                }

                // After the swap, each zone's main card is moved last and the other cards in the
                // zone are moved first.
                StartCoroutine(TuckRecallAttachmentsRoutine(currentZone, action.TargetCard));
                StartCoroutine(TuckRecallAttachmentsRoutine(candidateZone, action.Card));

                yield return new WaitForSeconds(1.0f);
                break;

            case AIActionType.Strike:
                MatchManager.Instance.ExecuteStrike(action.Card, action.StrikeIndex);
                yield return new WaitForSeconds(1.5f);
                // Waits out the strike's delay and then any logic still executing, so the next
                // pass does not start mid-effect.
                yield return new WaitWhile(() => LogicInterpreter.Instance.IsExecuting);
                break;
        }
    }

    /// <summary>
    /// Cards without a DraggableCard are not moved at all. Cards land face up except in discard
    /// zones.
    /// </summary>
    private void PlayCardToZone(BoardCard card, BoardZone zone)
    {
        DraggableCard drag = card.GetComponent<DraggableCard>();
        if (drag != null)
        {
            bool showFace = zone.zoneType != BoardZone.ZoneType.Discard;
            drag.AnimateToZone(zone, 0.4f, flipToFaceUp: showFace);
        }
    }

    /// <summary>
    /// Waits for the attachment's animation to end, or 0.6 seconds if it has no DraggableCard. It
    /// then leaves the attachment as the zone's first child and the pico as its last.
    /// </summary>
    private IEnumerator TuckAttachmentRoutine(BoardCard attachedCard, BoardCard targetPico)
    {
        DraggableCard drag = attachedCard != null ? attachedCard.GetComponent<DraggableCard>() : null;
        if (drag != null)
        {
            yield return new WaitUntil(() => !drag.isAnimating);
        }
        else
        {
            yield return new WaitForSeconds(0.6f);
        }

        if (attachedCard != null) attachedCard.transform.SetAsFirstSibling();
        if (targetPico != null) targetPico.transform.SetAsLastSibling();
    }

    /// <summary>
    /// Same wait as the attachment tuck. It then puts the replaced pico first in the zone and the
    /// upgrade last.
    /// </summary>
    private IEnumerator TuckUpgradeRoutine(BoardCard upgradeCard, BoardCard oldPico)
    {
        DraggableCard drag = upgradeCard != null ? upgradeCard.GetComponent<DraggableCard>() : null;
        if (drag != null)
        {
            yield return new WaitUntil(() => !drag.isAnimating);
        }
        else
        {
            yield return new WaitForSeconds(0.6f);
        }

        if (oldPico != null) oldPico.transform.SetAsFirstSibling();
        if (upgradeCard != null) upgradeCard.transform.SetAsLastSibling();
    }

    /// <summary>
    /// Waits for the main card's animation. It then moves that card last and every other BoardCard
    /// in the zone first.
    /// </summary>
    private IEnumerator TuckRecallAttachmentsRoutine(BoardZone targetZone, BoardCard mainPico)
    {
        DraggableCard drag = mainPico != null ? mainPico.GetComponent<DraggableCard>() : null;
        if (drag != null)
        {
            yield return new WaitUntil(() => !drag.isAnimating);
        }
        else
        {
            yield return new WaitForSeconds(0.6f);
        }

        if (mainPico != null) mainPico.transform.SetAsLastSibling();

        if (targetZone != null)
        {
            foreach (Transform child in targetZone.transform)
            {
                var bc = child.GetComponent<BoardCard>();
                if (bc != null && bc.gameObject != mainPico.gameObject)
                {
                    bc.transform.SetAsFirstSibling();
                }
            }
        }
    }
}
