/*
 * Holds one candidate move as a plain data record: the action kind from the enum, the acting card,
 * an optional target card or zone, and a strike index, all fixed by the constructor.
 */
using UnityEngine;

public enum AIActionType
{
    MarkVanguard,
    RideVanguard,
    RideFromHand,
    PlaceRearguard,
    PlaceRearguardDrive,
    UseCommand,
    Attack,
    SteerVanguard,
    ActivateV_Ability,
    ActivateV_AbilityDrive,
    ActivateV_AbilityLogic,
    ActivateV_AbilityVolt_Skip,
    ActivateV_AbilityVolt_Swap,
    PrimeBet,
    PlaceGuardian,
    ForceStrikeChoice,
    ActivateSoul,
    ActivateReflection,
    ActivateOverDress,
    ActivateHPointDrive,
    MarkAsHeal,
    EvaluateChainAbility,
    ResolveChainLogic,
    ResolveSetStrikesLogic,
    InvokeResponse,
    PlayOrigin,
    PlayUpgrade,
    PlayFlux,
    PlayGear,
    PlayAgent,
    PlayDomain,
    UseAbility,
    Strike,
    Recall
}

public class AIAction
{
    public AIActionType Type;
    public BoardCard Card;
    public BoardCard TargetCard;
    public BoardZone TargetZone;
    public int StrikeIndex;

    /// <summary>
    /// The targets default to null and StrikeIndex defaults to 0 when omitted, so code reading an
    /// action must check the targets before using them.
    /// </summary>
    public AIAction(AIActionType type, BoardCard card, BoardCard targetCard = null, BoardZone targetZone = null, int strikeIndex = 0)
    {
        Type = type;
        Card = card;
        TargetCard = targetCard;
        TargetZone = targetZone;
        StrikeIndex = strikeIndex;
    }
}
