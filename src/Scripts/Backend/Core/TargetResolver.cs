/*
 * Maps a target tag to the active cards it names, relative to the caller's side. When isPlayer is
 * true, "friendly" means the player's zones and "enemy" means the opponent's; when false, the
 * roles swap. Only each zone's active pico is returned, so empty zones add nothing. A null or
 * empty tag, a player tag or an unknown tag all give an empty list, and an unknown tag also logs a
 * warning.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>
/// Resolves targeting tags into active game BoardCard lists.
/// </summary>
public static class TargetResolver
{
    /// <summary>
    /// Resolves a target tag into a list of active BoardCards on the battlefield.
    /// Supported Tags: "SELF", "ENEMY_VANGUARD", "FRIENDLY_VANGUARD", "ALL_ENEMY_PICO", "ALL_FRIENDLY_PICO", "ANY_PICO", etc.
    /// </summary>
    public static List<BoardCard> ResolveTargets(string targetTag, BoardCard sourceCard, bool isPlayer)
    {
        // A new list is built on each call and is always returned, even when it is empty.
        List<BoardCard> targets = new List<BoardCard>();

        if (string.IsNullOrEmpty(targetTag)) return targets;

        // Tags are matched exactly and case-sensitively. Several tags accept both singular and
        // plural spellings.
        switch (targetTag)
        {
            case "SELF":
                if (sourceCard != null)
                {
                    targets.Add(sourceCard);
                }
                break;

            case "FRIENDLY_VANGUARD":
                // For example, isPlayer false makes FRIENDLY_VANGUARD the opponent's vanguard
                // zone.
                BoardZone friendlyVanguard = isPlayer ? GameController.Instance.playerVanguardZone : GameController.Instance.opponentVanguardZone;
                BoardCard activeVan = friendlyVanguard.GetActivePico();
                if (activeVan != null)
                {
                    targets.Add(activeVan);
                }
                break;

            case "ENEMY_VANGUARD":
                BoardZone enemyVanguard = isPlayer ? GameController.Instance.opponentVanguardZone : GameController.Instance.playerVanguardZone;
                BoardCard activeEnemyVan = enemyVanguard.GetActivePico();
                if (activeEnemyVan != null)
                {
                    targets.Add(activeEnemyVan);
                }
                break;

            case "ALL_FRIENDLY_REARGUARD":
            case "ALL_FRIENDLY_REARGUARDS":
                // Cards are returned in the order of the zone array, skipping zones without an
                // active pico.
                BoardZone[] friendlyRearguardZones = isPlayer ? GameController.Instance.playerRearguardZones : GameController.Instance.opponentRearguardZones;
                for (int i = 0; i < friendlyRearguardZones.Length; i++)
                {
                    BoardCard card = friendlyRearguardZones[i].GetActivePico();
                    if (card != null)
                    {
                        targets.Add(card);
                    }
                }
                break;

            case "ALL_ENEMY_REARGUARD":
            case "ALL_ENEMY_REARGUARDS":
                BoardZone[] enemyRearguardZones = isPlayer ? GameController.Instance.opponentRearguardZones : GameController.Instance.playerRearguardZones;
                for (int i = 0; i < enemyRearguardZones.Length; i++)
                {
                    BoardCard card = enemyRearguardZones[i].GetActivePico();
                    if (card != null)
                    {
                        targets.Add(card);
                    }
                }
                break;

            case "ALL_FRIENDLY_PICOS":
            case "ALL_FRIENDLY_PICO":
                BoardZone friendlyVanZone = isPlayer ? GameController.Instance.playerVanguardZone : GameController.Instance.opponentVanguardZone;
                // The vanguard comes first when present, followed by the rearguards in array
                // order.
                if (friendlyVanZone.GetActivePico() != null)
                {
                    targets.Add(friendlyVanZone.GetActivePico());
                }
                BoardZone[] friendlyRearguards = isPlayer ? GameController.Instance.playerRearguardZones : GameController.Instance.opponentRearguardZones;
                for (int i = 0; i < friendlyRearguards.Length; i++)
                {
                    BoardCard card = friendlyRearguards[i].GetActivePico();
                    if (card != null)
                    {
                        targets.Add(card);
                    }
                }
                break;

            case "ALL_ENEMY_PICOS":
            case "ALL_ENEMY_PICO":
                BoardZone enemyVanZone = isPlayer ? GameController.Instance.opponentVanguardZone : GameController.Instance.playerVanguardZone;
                if (enemyVanZone.GetActivePico() != null)
                {
                    targets.Add(enemyVanZone.GetActivePico());
                }
                BoardZone[] enemyRearguards = isPlayer ? GameController.Instance.opponentRearguardZones : GameController.Instance.playerRearguardZones;
                for (int i = 0; i < enemyRearguards.Length; i++)
                {
                    BoardCard card = enemyRearguards[i].GetActivePico();
                    if (card != null)
                    {
                        targets.Add(card);
                    }
                }
                break;

            case "ACTIVE_DOMAIN":
            case "FIELD":
                if (GameController.Instance.sharedDomainZone != null)
                {
                    // Targets the first BoardCard found under the shared domain zone. It adds
                    // nothing if the zone is unset or holds no card.
                    BoardCard activeDomain = GameController.Instance.sharedDomainZone.GetComponentInChildren<BoardCard>();
                    if (activeDomain != null)
                    {
                        targets.Add(activeDomain);
                    }
                }
                break;

            case "ANY_PICO":
            case "ALL_PICOS":
                // Ignores isPlayer. The order is player vanguard, opponent vanguard, player
                // rearguards, then opponent rearguards.
                BoardZone[] allZones = new BoardZone[]
                {
                    GameController.Instance.playerVanguardZone,
                    GameController.Instance.opponentVanguardZone
                }.Concat(GameController.Instance.playerRearguardZones)
                 .Concat(GameController.Instance.opponentRearguardZones).ToArray();

                foreach (var zone in allZones)
                {
                    BoardCard card = zone.GetActivePico();
                    if (card != null)
                    {
                        targets.Add(card);
                    }
                }
                break;

            // These tags name players rather than cards, so they return an empty list without a
            // warning.
            case "PLAYER":
            case "ENEMY_PLAYER":
            case "ALL_PLAYERS":
                // Player targets resolve to no board cards.
                break;

            default:
                // Unknown tags are logged and give an empty list instead of throwing.
                Debug.LogWarning($"TargetResolver: Unrecognized target tag '{targetTag}'");
                break;
        }

        return targets;
    }
}
