/*
 * Computes strike damage by applying modifiers in a fixed order. First come element weakness and
 * resistance, then Domain damage modifiers, then modifiers from cards in the attacker's zone, then
 * prevention from cards in the defender's zone. Each step that applies writes a colored line
 * through CombatLogManager when it exists. The total is clamped to zero only at the end. Example:
 * base 10 with resist 20 gives -10, a +15 Gear brings it to 5, and 5 is returned.
 */
using Newtonsoft.Json.Linq;
using UnityEngine;

public static class CombatCalculator
{
    public static int CalculateDamage(BoardCard attacker, BoardCard defender, int baseDamage)
    {
        // Missing cards or card data return baseDamage unchanged, with no modifiers and no log
        // lines.
        if (attacker == null || defender == null || attacker.currentCardData == null || defender.currentCardData == null)
        {
            return baseDamage;
        }

        int finalDamage = baseDamage;
        
        // 1. Element Interactions (Vuln/Resist)
        string attackerElement = attacker.currentCardData.element?.ToUpper();
        string defenderVuln = defender.currentCardData.vuln?.ToUpper();
        string defenderResist = defender.currentCardData.resist?.ToUpper();
        string origElement = attacker.currentCardData.element;

        // Element checks are case-insensitive. If vuln and resist name the same element, both
        // apply: multiply first, then subtract.
        if (!string.IsNullOrEmpty(attackerElement))
        {
            if (attackerElement == defenderVuln)
            {
                finalDamage = Mathf.RoundToInt(finalDamage * defender.currentCardData.vulnValue);
                CombatLogManager.Instance?.AddLog($"<color=#EF4444><b>WEAKNESS!</b></color> <color=#F59E0B>{defender.currentCardData.name}</color> is vulnerable to {origElement}. Damage multiplied to <color=#EF4444>{finalDamage}</color>!");
            }
            if (attackerElement == defenderResist)
            {
                // Abs makes a negative resistValue reduce damage just as a positive one does.
                finalDamage -= Mathf.Abs(defender.currentCardData.resistValue);
                CombatLogManager.Instance?.AddLog($"<color=#3B82F6><b>RESISTANCE!</b></color> <color=#F59E0B>{defender.currentCardData.name}</color> resists {origElement}. Damage reduced to <color=#EF4444>{finalDamage}</color>.");
            }
        }

        // 2. Command Card Logic (COMMAND-PHASE, COMMAND-BATTLE)
        // Check for global and local Command cards in play
        
        // Shared Domain Zone
        if (GameController.Instance.sharedDomainZone != null)
        {
            BoardCard domainCard = GameController.Instance.sharedDomainZone.GetComponentInChildren<BoardCard>();
            if (domainCard != null && domainCard.currentCardData?.commandLogic != null)
            {
                foreach (var step in domainCard.currentCardData.commandLogic)
                {
                    if (step.action == "MODIFY_DAMAGE")
                    {
                        // Evaluate if this command targets the attacker or applies globally
                        if (step.target == "ALL_VANGUARDS" || step.target == "ALL_PICOS")
                        {
                            // Check condition
                            if (step.condition == null || ConditionEvaluator.Evaluate(step.condition, attacker, !attacker.isOpponentCard))
                            {
                                // An amount that is absent or not a JSON integer counts as 0.
                                int amount = step.amount != null && step.amount.Type == JTokenType.Integer ? step.amount.Value<int>() : 0;
                                finalDamage += amount;
                                CombatLogManager.Instance?.AddLog($"<color=#10B981><b>DOMAIN BUFF!</b></color> <color=#F59E0B>{domainCard.currentCardData.name}</color> modified damage by {amount}.");
                            }
                        }
                    }
                }
            }
        }

        // Local Zone cards (e.g. Gear cards that boost the attached Pico)
        BoardZone attackerZone = attacker.transform.parent?.GetComponent<BoardZone>();
        if (attackerZone != null)
        {
            // Every card under the attacker's zone is scanned, including the attacker itself. Any
            // MODIFY_DAMAGE step here applies whatever its target.
            foreach (Transform child in attackerZone.transform)
            {
                BoardCard localCard = child.GetComponent<BoardCard>();
                if (localCard != null && localCard.currentCardData?.commandLogic != null)
                {
                    foreach (var step in localCard.currentCardData.commandLogic)
                    {
                        if (step.action == "MODIFY_DAMAGE")
                        {
                            if (step.condition == null || ConditionEvaluator.Evaluate(step.condition, attacker, !attacker.isOpponentCard))
                            {
                                int amount = step.amount != null && step.amount.Type == JTokenType.Integer ? step.amount.Value<int>() : 0;
                                finalDamage += amount;
                                CombatLogManager.Instance?.AddLog($"<color=#10B981><b>GEAR BUFF!</b></color> <color=#F59E0B>{localCard.currentCardData.name}</color> increased damage by {amount}.");
                            }
                        }
                    }
                }
            }
        }

        // Defense Phase effects (PREVENT_DAMAGE on defender's side)
        BoardZone defenderZone = defender.transform.parent?.GetComponent<BoardZone>();
        if (defenderZone != null)
        {
            foreach (Transform child in defenderZone.transform)
            {
                BoardCard localCard = child.GetComponent<BoardCard>();
                if (localCard != null && localCard.currentCardData?.commandLogic != null)
                {
                    foreach (var step in localCard.currentCardData.commandLogic)
                    {
                        if (step.action == "PREVENT_DAMAGE")
                        {
                            // Conditions on this side are checked against the defender. A negative
                            // amount raises the damage.
                            if (step.condition == null || ConditionEvaluator.Evaluate(step.condition, defender, !defender.isOpponentCard))
                            {
                                int amount = step.amount != null && step.amount.Type == JTokenType.Integer ? step.amount.Value<int>() : 0;
                                finalDamage -= amount;
                                CombatLogManager.Instance?.AddLog($"<color=#3B82F6><b>GEAR DEFENSE!</b></color> <color=#F59E0B>{localCard.currentCardData.name}</color> reduced incoming damage by {amount}.");
                            }
                        }
                    }
                }
            }
        }

        return Mathf.Max(0, finalDamage);
    }
}
