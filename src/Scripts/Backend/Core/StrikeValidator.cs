using System.Linq;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Validates card activation and attack costs based on symbols attached to a card.
/// </summary>
public static class StrikeValidator
{
    /// <summary>
    /// An empty or null cost is always affordable. Specific symbols each consume one matching Flux
    /// (compared in uppercase); the Flux left over must then cover NULL/ANY. Example: cost [FIRE,
    /// ANY, ANY] with FIRE and WATER attached leaves 1 Flux for 2 generic symbols, so this returns
    /// false.
    /// </summary>
    public static bool CanAffordStrike(BoardCard attackingPico, List<string> strikeCost)
    {
        if (attackingPico == null || strikeCost == null || strikeCost.Count == 0)
        {
            return true; // No activation cost
        }

        DraggableCard drag = attackingPico.GetComponent<DraggableCard>();
        // While the card is being inspected or dragged, its real zone is originalParent.
        Transform parent = (drag != null && drag.originalParent != null && (drag.isInspecting || drag.isDragging)) 
                           ? drag.originalParent 
                           : attackingPico.transform.parent;

        BoardZone zone = parent?.GetComponent<BoardZone>();
        if (zone == null)
        {
            // A card that is not in a zone cannot pay any cost.
            return false;
        }

        // Gather all Flux attached to this Pico
        List<string> attachedFluxElements = new List<string>();
        foreach (Transform child in zone.transform)
        {
            BoardCard attachedCard = child.GetComponent<BoardCard>();
            if (attachedCard != null && attachedCard.currentCardData != null && attachedCard.currentCardData.type == "Flux")
            {
                attachedFluxElements.Add(attachedCard.currentCardData.element.ToUpper());
            }
        }

        // Categorize the activation cost array
        List<string> specificSymbols = strikeCost
            .Where(c => c.ToUpper() != "NULL" && c.ToUpper() != "ANY")
            .Select(c => c.ToUpper())
            .ToList();

        int genericAnySymbolsNeeded = strikeCost.Count(c => c.ToUpper() == "NULL" || c.ToUpper() == "ANY");

        // Deduct specific symbols
        foreach (string symbol in specificSymbols)
        {
            if (attachedFluxElements.Contains(symbol))
            {
                attachedFluxElements.Remove(symbol);
            }
            else
            {
                // Entire requirement fails if a specific required symbol is missing from attachment
                return false; 
            }
        }

        // Verify if we still have enough remaining attached Flux to satisfy generic 'NULL' or 'ANY' symbols
        return attachedFluxElements.Count >= genericAnySymbolsNeeded;
    }
}
