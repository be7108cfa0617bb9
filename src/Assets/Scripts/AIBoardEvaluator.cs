/*
 * Scores the board from the opponent side's point of view: positive totals favour the opponent
 * zones, negative totals favour the player. EvaluateBoard returns one number.
 * EvaluateBoardDetailed returns the same terms keyed by label, and its values sum to
 * EvaluateBoard's result, so a weight changed in one must be changed in the other. Both read
 * sparks from MatchManager and zones from GameController, and both share the private counters.
 * CalculatePicoThreatScore adds value per Pico for attached Flux, attached Gear and strikes that
 * can be paid.
 */
using System.Collections.Generic;
using UnityEngine;

public static class AIBoardEvaluator
{
    /// <summary>
    /// The weights are tiered. A wipeout (100000) outweighs any spark lead, one spark (1000)
    /// outweighs a deck-out (500), and the smaller terms act as tie-breakers. The method returns 0
    /// when a singleton is missing.
    /// </summary>
    public static int EvaluateBoard()
    {
        int score = 0;

        MatchManager mm = MatchManager.Instance;
        GameController gc = GameController.Instance;

        if (mm == null || gc == null) return 0;

        // 1. Sparks (Massive weight)
        int opponentSparks = mm.opponentSparks;
        int playerSparks = mm.playerSparks;
        score += (opponentSparks * 1000);
        score -= (playerSparks * 1000);

        // 2. Card counts on board
        BoardCard opponentVanguard = gc.opponentVanguardZone.GetActivePico();
        BoardCard playerVanguard = gc.playerVanguardZone.GetActivePico();

        int opponentRearguards = GetActiveCardCount(gc.opponentRearguardZones);
        int playerRearguards = GetActiveCardCount(gc.playerRearguardZones);

        // Wipeout condition (if player has no picos, opponent wins possibility is massive)
        if (playerVanguard == null && playerRearguards == 0)
        {
            // If both sides are wiped out, the two wipeout terms cancel.
            score += 100000;
        }

        // Wipeout condition (if AI has no picos, AI LOSES massive penalty)
        if (opponentVanguard == null && opponentRearguards == 0)
        {
            score -= 100000;
        }

        // Deck out condition (if a deck is empty, that side cannot draw)
        int oppDeckCount = GetCardCount(gc.opponentDeckZone);
        int playerDeckCount = GetCardCount(gc.playerDeckZone);
        if (oppDeckCount == 0)
        {
            score -= 500;
        }
        if (playerDeckCount == 0)
        {
            score += 500;
        }

        // Vanguard damage taken
        if (opponentVanguard != null) score -= (opponentVanguard.currentDamage * 10);
        if (playerVanguard != null) score += (playerVanguard.currentDamage * 10);

        // Board presence (Rearguards ready for attack)
        score += (opponentRearguards * 50);
        score -= (playerRearguards * 50);

        // Hand and basic advantage
        score += (GetCardCount(gc.opponentHandZone) * 10);
        score -= (GetCardCount(gc.playerHandZone) * 10);

        // Pico counts on board
        List<BoardCard> opponentPicos = GetAllPicos(true);
        List<BoardCard> playerPicos = GetAllPicos(false);
        score += (opponentPicos.Count * 5);
        score -= (playerPicos.Count * 5);

        // Domain control (+40 if AI controls domain, -40 if Player controls)
        if (gc.sharedDomainZone != null)
        {
            // The first BoardCard found under the domain zone decides control, through its
            // isOpponentCard flag.
            BoardCard domainCard = gc.sharedDomainZone.GetComponentInChildren<BoardCard>();
            if (domainCard != null)
            {
                if (domainCard.isOpponentCard)
                {
                    score += 40;
                }
                else
                {
                    score -= 40;
                }
            }
        }

        // Add Pico-specific strategic value (Equipped Gear, Strikes, Flux attached)
        score += CalculatePicoThreatScore(opponentVanguard, true);
        score -= CalculatePicoThreatScore(playerVanguard, true);

        foreach (var zone in gc.opponentRearguardZones)
        {
            score += CalculatePicoThreatScore(zone.GetActivePico(), false);
        }

        foreach (var zone in gc.playerRearguardZones)
        {
            score -= CalculatePicoThreatScore(zone.GetActivePico(), false);
        }

        return score;
    }

    /// <summary>
    /// The dictionary holds every key with its value, even when the value is 0. It is empty only if
    /// a singleton is missing.
    /// </summary>
    public static Dictionary<string, int> EvaluateBoardDetailed()
    {
        Dictionary<string, int> breakdown = new Dictionary<string, int>();

        MatchManager mm = MatchManager.Instance;
        GameController gc = GameController.Instance;

        if (mm == null || gc == null) return breakdown;

        // 1. Sparks
        int opponentSparks = mm.opponentSparks;
        int playerSparks = mm.playerSparks;
        breakdown[$"Opponent Sparks"] = opponentSparks * 1000;
        breakdown[$"Player Sparks"] = playerSparks * -1000;

        // 2. Card counts on board
        BoardCard opponentVanguard = gc.opponentVanguardZone.GetActivePico();
        BoardCard playerVanguard = gc.playerVanguardZone.GetActivePico();

        int opponentRearguards = GetActiveCardCount(gc.opponentRearguardZones);
        int playerRearguards = GetActiveCardCount(gc.playerRearguardZones);

        breakdown[$"Opponent Wipeout Win"] = (playerVanguard == null && playerRearguards == 0) ? 100000 : 0;
        breakdown[$"Player Wipeout Win"] = (opponentVanguard == null && opponentRearguards == 0) ? -100000 : 0;

        int oppDeckCount = GetCardCount(gc.opponentDeckZone);
        int playerDeckCount = GetCardCount(gc.playerDeckZone);
        breakdown[$"Opponent Deck Out Risk"] = (oppDeckCount == 0) ? -500 : 0;
        breakdown[$"Player Deck Out Risk"] = (playerDeckCount == 0) ? 500 : 0;

        breakdown[$"Opponent Vanguard Damage"] = (opponentVanguard != null) ? (opponentVanguard.currentDamage * -10) : 0;
        breakdown[$"Player Vanguard Damage"] = (playerVanguard != null) ? (playerVanguard.currentDamage * 10) : 0;

        breakdown[$"Opponent Rearguard Advantage"] = opponentRearguards * 50;
        breakdown[$"Player Rearguard Advantage"] = playerRearguards * -50;

        breakdown[$"Opponent Hand Advantage"] = GetCardCount(gc.opponentHandZone) * 10;
        breakdown[$"Player Hand Advantage"] = GetCardCount(gc.playerHandZone) * -10;

        // Pico counts on board
        List<BoardCard> opponentPicos = GetAllPicos(true);
        List<BoardCard> playerPicos = GetAllPicos(false);
        breakdown[$"Opponent Card Presence"] = opponentPicos.Count * 5;
        breakdown[$"Player Card Presence"] = playerPicos.Count * -5;
        breakdown[$"Domain Control"] = 0;

        // Domain control
        if (gc.sharedDomainZone != null)
        {
            BoardCard domainCard = gc.sharedDomainZone.GetComponentInChildren<BoardCard>();
            if (domainCard != null)
            {
                breakdown[$"Domain Control"] = domainCard.isOpponentCard ? 40 : -40;
            }
        }

        // Pico Threat Scores
        breakdown[$"Opponent Vanguard Threat (Flux/Gear/Strike)"] = CalculatePicoThreatScore(opponentVanguard, true);
        // Player terms are stored already negated, so summing all values reproduces EvaluateBoard.
        breakdown[$"Player Vanguard Threat (Flux/Gear/Strike)"] = -CalculatePicoThreatScore(playerVanguard, true);

        int oppRearguardThreat = 0;
        foreach (var zone in gc.opponentRearguardZones)
        {
            oppRearguardThreat += CalculatePicoThreatScore(zone.GetActivePico(), false);
        }
        breakdown[$"Opponent Rearguard Threat (Flux/Gear/Strike)"] = oppRearguardThreat;

        int playerRearguardThreat = 0;
        foreach (var zone in gc.playerRearguardZones)
        {
            playerRearguardThreat += CalculatePicoThreatScore(zone.GetActivePico(), false);
        }
        breakdown[$"Player Rearguard Threat (Flux/Gear/Strike)"] = -playerRearguardThreat;

        return breakdown;
    }

    /// <summary>
    /// Example: strike costs of 2 and 3 with recall 1 give maxCost 4. With 6 Flux attached, 4 are
    /// useful (+20) and 2 are overflow (-4). One Gear adds 20, and if both strikes can be paid they
    /// add 30 + 60. The total is 126, doubled to 252 for a vanguard. Flux is counted by card type
    /// alone, whatever its element.
    /// </summary>
    private static int CalculatePicoThreatScore(BoardCard pico, bool isVanguard)
    {
        if (pico == null || pico.currentCardData == null) return 0;

        CardData data = pico.currentCardData;
        int threatScore = 0;

        // Power: Attached Flux count + Attached Gear count
        int gearCount = 0;
        int fluxCount = 0;

        BoardZone picoZone = pico.transform.parent?.GetComponent<BoardZone>();
        if (picoZone != null)
        {
            foreach (Transform child in picoZone.transform)
            {
                BoardCard attachedCard = child.GetComponent<BoardCard>();
                if (attachedCard != null && attachedCard.currentCardData != null)
                {
                    if (attachedCard.currentCardData.type == "Flux")
                    {
                        fluxCount++;
                    }
                    else if (attachedCard.currentCardData.type == "Command" && attachedCard.currentCardData.subtype == "Gear")
                    {
                        gearCount++;
                    }
                }
            }
        }

        // Get reqs for both strikes to optimize flux usage
        List<string> s1Costs = GetStrikeCostList(data, 1);
        List<string> s2Costs = GetStrikeCostList(data, 2);
        // Recall is added on top of the larger strike cost, not compared against it.
        int maxCost = Mathf.Max(s1Costs.Count, s2Costs.Count) + data.recall;

        // Cards spent on max cost are good (+5 per useful card)
        int usefulCards = Mathf.Min(fluxCount, maxCost);
        // Overflow cards are bad / useless for this Pico (-2 per useless card)
        int overflowCards = Mathf.Max(0, fluxCount - maxCost);

        threatScore += (usefulCards * 5);
        threatScore -= (overflowCards * 2);

        threatScore += (gearCount * 20); // Gear is highly powerful

        // Strikes: Prefer higher strikes: Strike 2 > Strike 1
        if (!string.IsNullOrEmpty(data.s1Name) && StrikeValidator.CanAffordStrike(pico, s1Costs))
        {
            threatScore += 30;
        }
        if (!string.IsNullOrEmpty(data.s2Name) && StrikeValidator.CanAffordStrike(pico, s2Costs))
        {
            threatScore += 60;
        }

        // Extra weight on Vanguards because they are the primary attackers and defenders
        if (isVanguard)
        {
            threatScore *= 2;
        }

        return threatScore;
    }

    /// <summary>
    /// Expands a cost into one entry per Flux needed, so Count is the strike's total cost. For
    /// example, 2 Pyro and 1 Null give Pyro, Pyro, Null. A strikeNumber other than 1 or 2 gives an
    /// empty list.
    /// </summary>
    private static List<string> GetStrikeCostList(CardData data, int strikeNumber)
    {
        List<string> costs = new List<string>();
        if (data == null) return costs;

        if (strikeNumber == 1)
        {
            for (int i = 0; i < data.s1CostPyro; i++) costs.Add("Pyro");
            for (int i = 0; i < data.s1CostTerra; i++) costs.Add("Terra");
            for (int i = 0; i < data.s1CostVolt; i++) costs.Add("Volt");
            for (int i = 0; i < data.s1CostBio; i++) costs.Add("Bio");
            for (int i = 0; i < data.s1CostHydro; i++) costs.Add("Hydro");
            for (int i = 0; i < data.s1CostAether; i++) costs.Add("Aether");
            for (int i = 0; i < data.s1CostNull; i++) costs.Add("Null");
        }
        else if (strikeNumber == 2)
        {
            for (int i = 0; i < data.s2CostPyro; i++) costs.Add("Pyro");
            for (int i = 0; i < data.s2CostTerra; i++) costs.Add("Terra");
            for (int i = 0; i < data.s2CostVolt; i++) costs.Add("Volt");
            for (int i = 0; i < data.s2CostBio; i++) costs.Add("Bio");
            for (int i = 0; i < data.s2CostHydro; i++) costs.Add("Hydro");
            for (int i = 0; i < data.s2CostAether; i++) costs.Add("Aether");
            for (int i = 0; i < data.s2CostNull; i++) costs.Add("Null");
        }
        return costs;
    }

    private static int GetActiveCardCount(BoardZone[] zones)
    {
        int count = 0;
        foreach (var zone in zones)
        {
            if (zone.GetActivePico() != null)
            {
                count++;
            }
        }
        return count;
    }

    /// <summary>
    /// A null zone counts 0.
    /// </summary>
    private static int GetCardCount(BoardZone zone)
    {
        if (zone == null) return 0;

        int count = 0;
        foreach (Transform child in zone.transform)
        {
            if (child.name != "Frame")
            {
                count++;
            }
        }
        return count;
    }

    private static List<BoardCard> GetAllPicos(bool isOpponent)
    {
        List<BoardCard> picos = new List<BoardCard>();

        BoardZone vanguardZone = isOpponent ? GameController.Instance.opponentVanguardZone : GameController.Instance.playerVanguardZone;
        BoardZone[] rearguardZones = isOpponent ? GameController.Instance.opponentRearguardZones : GameController.Instance.playerRearguardZones;

        BoardCard van = vanguardZone.GetActivePico();
        if (van != null) picos.Add(van);

        foreach (var zone in rearguardZones)
        {
            BoardCard rl = zone.GetActivePico();
            if (rl != null) picos.Add(rl);
        }

        return picos;
    }
}
