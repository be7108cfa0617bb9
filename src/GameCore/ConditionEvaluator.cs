/*
 * Decides whether a trigger effect's condition holds by reading a JSON object whose "type" string
 * selects one branch of a switch. Each branch reads its own keys from that same object. Card-based
 * branches resolve targets through TargetResolver, relative to the source card and the isPlayer
 * side, and check only the first card returned. Count-based branches read hand, deck and rearguard
 * zones from the GameController singleton through the two private counting helpers. The random
 * branches draw from Unity's generator and log each outcome.
 */
using System.Linq;
using UnityEngine;
using Newtonsoft.Json.Linq;

/// <summary>
/// Evaluates conditional logic for trigger engine effects
/// </summary>
public static class ConditionEvaluator
{
    /// <summary>
    /// Evaluate a condition
    /// </summary>
    public static bool Evaluate(JObject conditionData, BoardCard sourceCard, bool isPlayer)
    {
        // A missing condition is treated as met, so effects without one always fire.
        if (conditionData == null) return true;

        // A missing "type" yields null, which matches no case and falls through to the default
        // branch.
        string type = conditionData.Value<string>("type");

        switch (type)
        {
            case "COIN_FLIP":
            case "CHANCE_COIN":
                // The outcome is heads or tails with equal odds, and only heads (0) meets the
                // condition.
                int coinResult = UnityEngine.Random.Range(0, 2); // 0 or 1
                Debug.Log($"Coin Flip: {(coinResult == 0 ? "HEADS! (Condition Met)" : "TAILS! (Condition Failed)")}");
                return coinResult == 0;

            case "CHANCE_D6":
                // The integer overload of Range excludes its upper bound, so this rolls 1 to 6.
                int rollResult = UnityEngine.Random.Range(1, 7);
                var successValues = (JArray)conditionData["parameters"]?["successOn"];
                if (successValues != null)
                {
                    // With successOn [5, 6], a roll of 5 returns true and a roll of 2 returns
                    // false.
                    var values = successValues.Select(v => (int)v).ToList();
                    bool met = values.Contains(rollResult);
                    Debug.Log($"D6 Roll: {rollResult}. Condition Met: {met}");
                    return met;
                }
                return false;

            case "ELEMENT_MATCH":
            case "ELEMENT_CHECK":
                // Both element strings are upper-cased, so "fire" matches "FIRE". A missing
                // element key returns false.
                string requiredElement = conditionData.Value<string>("element")?.ToUpper();
                string targetType = conditionData.Value<string>("target") ?? "SELF";
                var targets = TargetResolver.ResolveTargets(targetType, sourceCard, isPlayer);
                var target = targets.FirstOrDefault();
                if (target != null && target.currentCardData != null && !string.IsNullOrEmpty(requiredElement))
                {
                    string cardElement = target.currentCardData.element?.ToUpper();
                    return cardElement == requiredElement;
                }
                return false;

            case "TARGET_HAS_STATUS":
            case "TARGET_HAS_EFFECT":
                // The status name is read from "statusType" first, with "effect" used when that
                // key is absent.
                string statusType = conditionData.Value<string>("statusType") ?? conditionData.Value<string>("effect");
                string statusTarget = conditionData.Value<string>("target") ?? "ENEMY_VANGUARD";
                var statusTargets = TargetResolver.ResolveTargets(statusTarget, sourceCard, isPlayer);
                var statusTargetCard = statusTargets.FirstOrDefault();
                return statusTargetCard != null && !string.IsNullOrEmpty(statusType) && statusTargetCard.HasStatus(statusType);

            case "TARGET_IS_STAGE":
                string stage = conditionData.Value<string>("stage")?.ToUpper();
                string stageTargetKey = conditionData.Value<string>("target") ?? "ENEMY_VANGUARD";
                var stageTargets = TargetResolver.ResolveTargets(stageTargetKey, sourceCard, isPlayer);
                var stageTarget = stageTargets.FirstOrDefault();
                if (stageTarget != null && stageTarget.currentCardData != null && !string.IsNullOrEmpty(stage))
                {
                    // The stage comparison ignores case. A null stage on the card never equals the
                    // non-empty required stage.
                    return stageTarget.currentCardData.stage?.ToUpper() == stage;
                }
                return false;

            case "SELF_HAS_GEAR":
            case "TARGET_HAS_ATTACHMENT":
            case "HAS_ATTACHMENT":
                string gearTargetKey = conditionData.Value<string>("target") ?? "SELF";
                var gearTargets = TargetResolver.ResolveTargets(gearTargetKey, sourceCard, isPlayer);
                var gearTarget = gearTargets.FirstOrDefault();
                // Gear is counted on the BoardZone that directly parents the target card. A card
                // with no parent or no zone fails the check.
                if (gearTarget != null && gearTarget.transform.parent != null)
                {
                    BoardZone zone = gearTarget.transform.parent.GetComponent<BoardZone>();
                    if (zone != null)
                    {
                        int gearCount = GameController.Instance.GetAttachedGearCount(zone);
                        return gearCount > 0;
                    }
                }
                return false;

            case "HAND_SIZE_COMPARISON":
            case "HAND_SIZE_CHECK":
                string op = conditionData.Value<string>("operator")?.ToUpper();
                
                // "Player" here means the evaluating side. With isPlayer false, playerHandCount
                // holds the opponent hand zone's count.
                int playerHandCount = CountRealCardsInZone(isPlayer ? GameController.Instance.playerHandZone : GameController.Instance.opponentHandZone);
                int opponentHandCount = CountRealCardsInZone(isPlayer ? GameController.Instance.opponentHandZone : GameController.Instance.playerHandZone);

                if (op == "GREATER_THAN_OPPONENT") return playerHandCount > opponentHandCount;
                if (op == "LESS_THAN_OPPONENT") return playerHandCount < opponentHandCount;
                
                // -1 marks a missing "value", so EQUALS without a value returns false.
                int requiredHandSize = conditionData.Value<int?>("value") ?? -1;
                if (requiredHandSize != -1 && op == "EQUALS") 
                {
                    string handTarget = conditionData.Value<string>("target");
                    // Only "ENEMY_PLAYER" selects the other side's hand, and any other target
                    // compares the evaluating side's hand.
                    int comparedHandCount = handTarget == "ENEMY_PLAYER" ? opponentHandCount : playerHandCount;
                    return comparedHandCount == requiredHandSize;
                }
                return false;

            case "COMPARISON_DECK_SIZE":
                int pDeckCount = CountRealCardsInZone(isPlayer ? GameController.Instance.playerDeckZone : GameController.Instance.opponentDeckZone);
                int oDeckCount = CountRealCardsInZone(isPlayer ? GameController.Instance.opponentDeckZone : GameController.Instance.playerDeckZone);
                string dOp = conditionData.Value<string>("operator")?.ToUpper();
                
                // These operators read from the other side's view. With 20 cards in the evaluating
                // side's deck and 15 in the other deck, LESS_THAN_PLAYER returns true.
                if (dOp == "LESS_THAN_PLAYER") return oDeckCount < pDeckCount;
                if (dOp == "GREATER_THAN_PLAYER") return oDeckCount > pDeckCount;
                return false;

            case "REARGUARD_COUNT_LESS_THAN_OPPONENT":
                // Both counts come from fixed zones and are then swapped according to isPlayer, so
                // "self" is always the evaluating side.
                int playerRearCount = CountActivePicos(GameController.Instance.playerRearguardZones);
                int opponentRearCount = CountActivePicos(GameController.Instance.opponentRearguardZones);
                
                int selfRearCount = isPlayer ? playerRearCount : opponentRearCount;
                int oppRearCount = isPlayer ? opponentRearCount : playerRearCount;
                
                return selfRearCount < oppRearCount;

            case "HAS_NO_ABILITY":
                if (sourceCard != null && sourceCard.currentCardData != null)
                {
                    // A null abilityLogic yields a null string, which counts as no ability, just
                    // as an empty string form does.
                    return string.IsNullOrEmpty(sourceCard.currentCardData.abilityLogic?.ToString());
                }
                return false;

            case "ZONE_CHECK":
                // A missing "zone" leaves reqZone null, which never equals an enum name, so the
                // check fails.
                string reqZone = conditionData.Value<string>("zone")?.ToUpper();
                if (sourceCard != null && sourceCard.transform.parent != null)
                {
                    BoardZone zone = sourceCard.transform.parent.GetComponent<BoardZone>();
                    if (zone != null)
                    {
                        // Compare the enum name (e.g. "VANGUARD", "DISCARD").
                        return zone.zoneType.ToString().ToUpper() == reqZone;
                    }
                }
                return false;

            case "INTEGRITY_IS_FULL":
            case "HAS_DAMAGE":
            case "RECEIVED_DAMAGE_LAST_TURN":
                return true;

            case "ON_KNOCKOUT":
                return true;

            case "OPTIONAL_COST_PAID":
                return true;

            default:
                Debug.LogWarning($"ConditionEvaluator: Unrecognized condition type '{type}'");
                return true; // Default to true for unrecognized conditions
        }
    }

    /// <summary>
    /// Counts the zone's direct children that carry a BoardCard, skipping any child named "Frame".
    /// Deeper descendants are not visited.
    /// </summary>
    private static int CountRealCardsInZone(BoardZone zone)
    {
        int count = 0;
        foreach (Transform t in zone.transform)
        {
            if (t.name != "Frame" && t.GetComponent<BoardCard>() != null)
            {
                count++;
            }
        }
        return count;
    }

    /// <summary>
    /// Counts the zones whose GetActivePico returns a non-null result, giving at most one per zone.
    /// </summary>
    private static int CountActivePicos(BoardZone[] zones)
    {
        int count = 0;
        foreach (var z in zones)
        {
            if (z.GetActivePico() != null)
            {
                count++;
            }
        }
        return count;
    }
}
