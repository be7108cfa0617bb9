/*
 * Builds the list of legal moves for the side that owns the opponent zones. It reads that side's
 * hand and board from the GameController singleton and the per-turn limits from the TurnManager
 * singleton. GetValidActions goes through hand cards first, then the Picos on board, and adds one
 * AIAction for each playable card and target pair. The private helpers filter Flux plays and check
 * whether a Strike can be paid, counting Flux cards that are children of a Pico's zone. Nothing in
 * the scene is changed.
 */
using System.Collections.Generic;
using UnityEngine;

public static class AIActionGenerator
{

    /// <summary>
    /// Returns a new list on each call, empty if either singleton is missing. Entries come in this
    /// order: hand plays, then abilities, then Strikes and Recalls. Board Picos are visited
    /// vanguard first, then rearguards in array order.
    /// </summary>
    public static List<AIAction> GetValidActions()
    {
        List<AIAction> actions = new List<AIAction>();

        GameController gc = GameController.Instance;
        TurnManager tm = TurnManager.Instance;

        if (gc == null || tm == null) return actions;

        // True only when the turn number is 1 and Player1 is to move. Turn 1 with any other side
        // to move counts as a normal turn.
        bool isFirstTurn = tm.currentTurnNumber == 1 && tm.currentTurn == TurnManager.PlayerTurn.Player1;

        BoardZone opponentHand = gc.opponentHandZone;
        BoardZone opponentVan = gc.opponentVanguardZone;
        BoardZone[] opponentRLs = gc.opponentRearguardZones;

        BoardCard vanguard = opponentVan.GetActivePico();
        List<BoardCard> handCards = new List<BoardCard>(opponentHand.GetComponentsInChildren<BoardCard>());
        // Vanguard first, then occupied rearguards. This list is the target pool for upgrades,
        // Flux and Gear, and the actor list for section 2.
        List<BoardCard> boardPicos = new List<BoardCard>();

        if (vanguard != null) boardPicos.Add(vanguard);

        foreach (BoardZone rz in opponentRLs)
        {
            BoardCard rl = rz.GetActivePico();
            if (rl != null) boardPicos.Add(rl);
        }

        // 1. HAND CARDS: Pico, Flux, Command
        foreach (BoardCard handCard in handCards)
        {
            CardData data = handCard.currentCardData;
            if (data == null) continue;

            if (data.type == "Pico")
            {
                if (data.stage == "Origin")
                {
                    // Only allow Origins to be played on the lowest available Rearguard
                    BoardZone lowestRearguardZone = gc.GetLowestAvailableRearguard(opponentRLs[0]);
                    // The zone is used only if it exists and is empty. Every Origin in hand gets
                    // its own action into this same zone, so two Origins give two actions for one
                    // slot.
                    if (lowestRearguardZone != null && lowestRearguardZone.IsEmpty())
                    {
                        actions.Add(new AIAction(AIActionType.PlayOrigin, handCard, null, lowestRearguardZone));
                    }
                }
                else
                {
                    foreach (BoardCard target in boardPicos)
                    {
                        if (gc.IsValidUpgrade(handCard, target))
                        {
                            actions.Add(new AIAction(AIActionType.PlayUpgrade, handCard, target, null));
                        }
                    }
                }
            }
            else if (data.type == "Flux")
            {
                // After a Flux has been played this turn, no Flux action is offered for any
                // target. Before that, each target is checked separately by IsFluxUseful.
                if (!tm.hasPlayedFluxThisTurn)
                {
                    foreach (BoardCard target in boardPicos)
                    {
                        if (IsFluxUseful(handCard, target))
                        {
                            actions.Add(new AIAction(AIActionType.PlayFlux, handCard, target, null));
                        }
                    }
                }
            }
            else if (data.type == "Command")
            {
                // A Command with any other subtype, or a card of any other type, adds no action.
                if (data.subtype == "Gear")
                {
                    foreach (BoardCard target in boardPicos)
                    {
                        if (gc.IsValidAttachment(handCard, target))
                        {
                            actions.Add(new AIAction(AIActionType.PlayGear, handCard, target, null));
                        }
                    }
                }
                else if (data.subtype == "Agent")
                {
                    // An Agent needs an unused Agent play and a turn other than the first; a
                    // Domain needs only its per-turn flag. Neither takes a target.
                    if (!tm.hasPlayedAgentThisTurn && !isFirstTurn)
                    {
                        actions.Add(new AIAction(AIActionType.PlayAgent, handCard, null, null));
                    }
                }
                else if (data.subtype == "Domain")
                {
                    if (!tm.hasPlayedDomainThisTurn)
                    {
                        actions.Add(new AIAction(AIActionType.PlayDomain, handCard, null, null));
                    }
                }
            }
        }

        // 2. BATTLE CARDS: Pico Abilities, Strikes, Recalls (Vanguard Only)
        foreach (BoardCard pico in boardPicos)
        {
            CardData data = pico.currentCardData;

            // Active Abilities can be used by any Pico on board
            if (!string.IsNullOrEmpty(data.abilityName))
            {
                // The ability type is compared case-insensitively. A null abilityType fails the
                // check.
                if (data.abilityType?.ToUpper() == "ACTIVE" && !pico.hasUsedAbilityThisTurn)
                {
                    actions.Add(new AIAction(AIActionType.UseAbility, pico, null, null));
                }
            }

            // Only the vanguard can Strike or Recall, and a STUNNED vanguard can do neither.
            if (pico == vanguard && !pico.HasStatus("STUNNED"))
            {
                BoardCard playerVanguard = gc.playerVanguardZone.GetActivePico();

                // STRIKES
                if (!isFirstTurn && playerVanguard != null)
                {
                    // Strike 1
                    if (!string.IsNullOrEmpty(data.s1Name) && CanAffordStrike(pico, 1))
                    {
                        // A strike with an empty name counts as absent. Every Strike targets the
                        // player's vanguard.
                        actions.Add(new AIAction(AIActionType.Strike, pico, playerVanguard, null, strikeIndex: 1));
                    }
                    // Strike 2
                    if (!string.IsNullOrEmpty(data.s2Name) && CanAffordStrike(pico, 2))
                    {
                        actions.Add(new AIAction(AIActionType.Strike, pico, playerVanguard, null, strikeIndex: 2));
                    }
                }

                // RECALL
                if (!tm.hasRecalledVanguardThisTurn && gc.GetAttachedFluxCount(opponentVan) >= data.recall)
                {
                    // Recall needs the Flux count in the vanguard zone to reach the recall value
                    // (recall 2 with 2 Flux passes). It then yields one action for each occupied
                    // rearguard.
                    foreach (BoardZone rz in opponentRLs)
                    {
                        BoardCard rl = rz.GetActivePico();
                        if (rl != null)
                        {
                            actions.Add(new AIAction(AIActionType.Recall, vanguard, rl, null));
                        }
                    }
                }
            }
        }

        return actions;
    }

    /// <summary>
    /// Checks run in this order. Any discard or consume effect on the Pico makes every Flux useful.
    /// Next, a Flux of an element still lacking for a strike is useful. Otherwise the Flux is
    /// useful only while the total attached Flux is below the largest of strike 1 cost, strike 2
    /// cost and recall. Example: costs 3 and 4 with recall 2 give maxCost 4; with 4 Flux already
    /// attached the result is false.
    /// </summary>
    private static bool IsFluxUseful(BoardCard fluxCard, BoardCard pico)
    {
        CardData picoData = pico.currentCardData;
        string element = fluxCard.currentCardData.element.ToUpper();

        // 1. CONSUME SYNERGY
        // If the card has an effect that consumes flux (like a strike that nullifies the opponent's flux)
        if (HasConsumeEffect(picoData))
        {
            return true; // Flux cards are good pitch fodder and consumption targets
        }

        // 2. COST EFFICIENCY: Don't put flux on a Pico if it already has enough to cover its max cost
        int s1Cost = picoData.s1CostPyro + picoData.s1CostTerra + picoData.s1CostVolt + picoData.s1CostBio + picoData.s1CostHydro + picoData.s1CostAether + picoData.s1CostNull;
        int s2Cost = picoData.s2CostPyro + picoData.s2CostTerra + picoData.s2CostVolt + picoData.s2CostBio + picoData.s2CostHydro + picoData.s2CostAether + picoData.s2CostNull;
        int maxCost = Mathf.Max(s1Cost, s2Cost, picoData.recall);

        // Flux of an element a strike still lacks is useful however much other Flux is attached
        if (IsSpecificFluxNeeded(pico, element)) return true;

        int attached = 0;
        // With no zone parent, attached stays 0, so the Flux counts as useful unless maxCost is 0.
        BoardZone picoZone = pico.transform.parent?.GetComponent<BoardZone>();
        if (picoZone != null)
        {
            attached = GameController.Instance.GetAttachedFluxCount(picoZone);
        }

        if (attached >= maxCost)
        {
            return false; // Don't over-flux
        }

        return true; // It's under max cost, so it is useful to pay costs
    }

    /// <summary>
    /// Compares how much of one element the more demanding strike needs with how many Flux of that
    /// element sit in the Pico's zone. Example: strike 1 needs 1 Hydro, strike 2 needs 2, and 1
    /// Hydro is attached, so 1 &lt; 2 gives true. NULL or an unlisted element costs 0 here and
    /// always gives false.
    /// </summary>
    public static bool IsSpecificFluxNeeded(BoardCard pico, string fluxElement)
    {
        CardData picoData = pico.currentCardData;
        string element = fluxElement.ToUpper();

        int needed = Mathf.Max(GetSpecificCost(picoData, element, 1), GetSpecificCost(picoData, element, 2));
        int attached = 0;

        // Count how many of this specific element the Pico already has attached
        BoardZone picoZone = pico.transform.parent?.GetComponent<BoardZone>();
        if (picoZone != null)
        {
            foreach (Transform child in picoZone.transform)
            {
                BoardCard attachedCard = child.GetComponent<BoardCard>();
                if (attachedCard != null && attachedCard.currentCardData != null && attachedCard.currentCardData.type == "Flux")
                {
                    if (attachedCard.currentCardData.element.ToUpper() == element)
                    {
                        attached++;
                    }
                }
            }
        }

        // We need it only if the attached count is less than required count
        return attached < needed;
    }

    /// <summary>
    /// A case-insensitive match of "discard" or "consume" in any effect text is enough. Failing
    /// that, the structured logic steps are searched.
    /// </summary>
    private static bool HasConsumeEffect(CardData data)
    {
        if (data.s1Effect != null)
        {
            string eff = data.s1Effect.ToLower();
            if (eff.Contains("discard") || eff.Contains("consume"))
                return true;
        }
        if (data.s2Effect != null)
        {
            string eff = data.s2Effect.ToLower();
            if (eff.Contains("discard") || eff.Contains("consume"))
                return true;
        }
        if (data.abilityEffect != null)
        {
            string eff = data.abilityEffect.ToLower();
            if (eff.Contains("discard") || eff.Contains("consume"))
                return true;
        }

        // Check JSON logic directly
        if (CheckLogicForDiscard(data.s1Logic)) return true;
        if (CheckLogicForDiscard(data.s2Logic)) return true;
        if (CheckLogicForDiscard(data.abilityLogic)) return true;

        return false;
    }

    private static bool CheckLogicForDiscard(List<LogicStep> logic)
    {
        if (logic == null) return false;
        foreach (var step in logic)
        {
            if (step.action == "DISCARD_FROM_PLAY" || step.action == "DISCARD_ATTACHED")
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Expects an upper-case element. A strikeIndex of 1 reads strike 1; any other value reads
    /// strike 2.
    /// </summary>
    private static int GetSpecificCost(CardData data, string element, int strikeIndex)
    {
        switch (element)
        {
            case "PYRO": return strikeIndex == 1 ? data.s1CostPyro : data.s2CostPyro;
            case "TERRA": return strikeIndex == 1 ? data.s1CostTerra : data.s2CostTerra;
            case "VOLT": return strikeIndex == 1 ? data.s1CostVolt : data.s2CostVolt;
            case "BIO": return strikeIndex == 1 ? data.s1CostBio : data.s2CostBio;
            case "HYDRO": return strikeIndex == 1 ? data.s1CostHydro : data.s2CostHydro;
            case "AETHER": return strikeIndex == 1 ? data.s1CostAether : data.s2CostAether;
        }
        return 0;
    }

    /// <summary>
    /// Each colored cost must be met by Flux of exactly that element. Whatever is left over of
    /// every element, plus NULL Flux, then pays the Null cost. Example: a cost of 2 Pyro + 1 Null
    /// with 2 Pyro and 1 Volt attached passes Pyro; the surplus is 0 + 1 = 1, which covers the Null
    /// cost.
    /// </summary>
    private static bool CanAffordStrike(BoardCard pico, int strikeIndex)
    {
        CardData data = pico.currentCardData;
        BoardZone picoZone = pico.transform.parent.GetComponent<BoardZone>();
        if (picoZone == null) return false;

        Dictionary<string, int> attached = new Dictionary<string, int>
        {
            {"PYRO", 0}, {"TERRA", 0}, {"VOLT", 0}, {"BIO", 0}, {"HYDRO", 0}, {"AETHER", 0}, {"NULL", 0}
        };

        foreach (Transform child in picoZone.transform)
        {
            BoardCard attachedCard = child.GetComponent<BoardCard>();
            if (attachedCard != null && attachedCard.currentCardData != null && attachedCard.currentCardData.type == "Flux")
            {
                string elem = attachedCard.currentCardData.element.ToUpper();
                // Flux with an element outside these seven keys counts toward nothing.
                if (attached.ContainsKey(elem)) attached[elem]++;
            }
        }

        int rP = strikeIndex == 1 ? data.s1CostPyro : data.s2CostPyro;
        int rT = strikeIndex == 1 ? data.s1CostTerra : data.s2CostTerra;
        int rV = strikeIndex == 1 ? data.s1CostVolt : data.s2CostVolt;
        int rB = strikeIndex == 1 ? data.s1CostBio : data.s2CostBio;
        int rH = strikeIndex == 1 ? data.s1CostHydro : data.s2CostHydro;
        int rA = strikeIndex == 1 ? data.s1CostAether : data.s2CostAether;
        int rN = strikeIndex == 1 ? data.s1CostNull : data.s2CostNull;

        if (attached["PYRO"] < rP) return false;
        if (attached["TERRA"] < rT) return false;
        if (attached["VOLT"] < rV) return false;
        if (attached["BIO"] < rB) return false;
        if (attached["HYDRO"] < rH) return false;
        if (attached["AETHER"] < rA) return false;

        // Every term here is non-negative, because the checks above returned early on any
        // shortfall.
        int surplus = (attached["PYRO"] - rP) + (attached["TERRA"] - rT) +
                      (attached["VOLT"] - rV) + (attached["BIO"] - rB) +
                      (attached["HYDRO"] - rH) + (attached["AETHER"] - rA) +
                      attached["NULL"];

        if (surplus < rN) return false;

        return true;
    }
}
