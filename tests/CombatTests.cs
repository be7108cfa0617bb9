// J14: strikes, abilities and card effects in the combat phase; the rules under them.
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Xunit;
using static Arena;

// Board states built straight in the Match scene (setup stopped; the player's turn 2, main phase), and card logic run on them
static class Arena
{
    static GameController Gc => GameController.Instance;

    public static void Boot()
    {
        TestHost.Boot("Match", 3);
        // An empty opponent deck means setup has not dealt yet. The wait is capped at 100 frames.
        for (int i = 0; i < 100 && Gc.opponentDeckZone.transform.childCount == 0; i++) Engine.Frame();
        TurnManager t = TurnManager.Instance;
        // Stopping the coroutines halts the running setup and turn flow. The fields are then fixed
        // at the player's main phase of turn 2 with input unlocked, so nothing moves the match
        // while a test builds its board.
        Engine.Frame(() => { t.StopAllCoroutines(); t.currentTurn = TurnManager.PlayerTurn.Player1; t.currentPhase = TurnManager.TurnPhase.Main; t.currentTurnNumber = 2; Gc.isInputLocked = false; });
    }

    /// <summary>
    /// Fixed keys map to the Vanguard, hand, deck, discard, Domain and play zones. Any other key is
    /// read as a Rearguard: its first letter picks the side and its third character the slot, so
    /// "OR2" is opponentRearguardZones[1]. A key reaching that arm with a third character outside
    /// 1-3 indexes out of range.
    /// </summary>
    public static BoardZone Zone(string key) => key switch
    {
        "PV" => Gc.playerVanguardZone, "OV" => Gc.opponentVanguardZone, "PH" => Gc.playerHandZone, "OH" => Gc.opponentHandZone,
        "PD" => Gc.playerDeckZone, "OD" => Gc.opponentDeckZone, "PX" => Gc.playerDiscardZone, "OX" => Gc.opponentDiscardZone,
        "DOM" => Gc.sharedDomainZone, "PLAY" => Gc.sharedPlayZone,
        _ => (key[0] == 'P' ? Gc.playerRearguardZones : Gc.opponentRearguardZones)[key[2] - '1']
    };

    // "PV=SE-001,SE-024 OR1=SE-008": cards into zones, a Pico holding the cards after it; gives each zone's first card
    public static Dictionary<string, BoardCard> Build(string layout)
    {
        // All cards are created inside one Engine.Frame, so the whole layout appears in the same
        // frame. The dictionary keeps each zone's first card, and a key given twice keeps the
        // later one while both sets of cards stay in the zone.
        var first = new Dictionary<string, BoardCard>();
        Engine.Frame(() =>
        {
            foreach (string[] part in layout.Split(' ', System.StringSplitOptions.RemoveEmptyEntries).Select(p => p.Split('=')))
            {
                BoardZone zone = Zone(part[0]);
                List<BoardCard> cards = part[1].Split(',').Select(id =>
                {
                    BoardCard card = Object.Instantiate(Gc.boardCardWrapperPrefab, zone.transform).GetComponent<BoardCard>();
                    // The side comes from the first letter of the key.
                    card.isOpponentCard = part[0][0] == 'O';
                    // Deck cards and the opponent's hand are set up with false and every other
                    // card with true. The action tests read the opponent's hand as 0 up until an
                    // effect reveals it.
                    card.Setup(CardDatabase.Instance.GetCardById(id), zone.zoneType != BoardZone.ZoneType.Deck && part[0] != "OH");
                    // Besides the transform parent, the zone is also handed to the card's
                    // DraggableCard component.
                    card.GetComponent<DraggableCard>().SetNewZone(zone.transform);
                    return card;
                }).ToList();
                first[part[0]] = cards[0];
                // Only a Pico holds the cards after it. In hand, pile, Domain or play zones, every
                // card stays loose in the zone.
                if (cards[0].currentCardData.type != "Pico") continue;
                cards[0].transform.SetAsLastSibling();
                foreach (BoardCard a in cards.Skip(1)) cards[0].AttachCard(a);
            }
        });
        return first;
    }

    /// <summary>
    /// Names only the root, then gives each child's sibling index in the "#n" form that TestHost
    /// commands accept. A card three levels below Canvas, at indexes 2, 0 and 1, comes out as
    /// Canvas/#2/#0/#1.
    /// </summary>
    public static string Path(Transform t) => t.parent == null ? t.name : Path(t.parent) + "/#" + t.GetSiblingIndex();

    public static void Run(List<LogicStep> logic, BoardCard source, params string[] answers)
    {
        // The logic block runs as a coroutine on the interpreter, started inside a frame. Answer
        // then handles its prompts and waits for the block to finish.
        Engine.Frame(() => LogicInterpreter.Instance.StartCoroutine(LogicInterpreter.Instance.ExecuteLogicBlock(logic, source)));
        Answer(answers);
    }

    // Each answer once a prompt or the card picker is open: a zone key clicks its Pico, "PH0" the first hand card,
    // "pick0" the first picker slot; then CONFIRM. Then waits for the logic to end.
    public static void Answer(params string[] answers)
    {
        foreach (string answer in answers)
        {
            // Each answer waits up to 400 frames for a prompt to appear. The assert message names
            // the answer that found none.
            for (int i = 0; i < 400 && !Asking(); i++) Engine.Frame();
            Assert.True(Asking(), "no prompt for " + answer);
            // Only the single character after "pick" is read, so slots past #9 can't be chosen
            // this way. PH0 is handled before Zone is called, because Zone("PH0") would fall to
            // the Rearguard arm and index slot -1.
            if (answer.StartsWith("pick")) TestHost.Do($"click Canvas/CardPicker/Content/#{answer[4]}/ClickOverlay", "click Canvas/CardPicker/ConfirmButton");
            else TestHost.Do("click " + Path(answer == "PH0" ? Zone("PH").transform.GetChild(0) : Zone(answer).GetActivePico().transform), "click Canvas/MessagePrompt/Button2");
        }
        // The wait for the interpreter is capped at 600 frames, so logic still running after that
        // lets the test continue, and the board assertions then catch the difference.
        for (int i = 0; i < 600 && LogicInterpreter.Instance.IsExecuting; i++) Engine.Frame();
        Host.Wait(1.5f);
    }

    /// <summary>
    /// A prompt counts as open in either form: the targeting phase or the card picker panel.
    /// </summary>
    static bool Asking() => TargetingPromptManager.Instance.isTargetingPhase || CardPickerManager.Instance.pickerPanel.activeSelf;

    /// <summary>
    /// Keeps only cards parented directly to the zone and leaves out any BoardCard nested deeper
    /// under another object in it. Without its flag, GetComponentsInChildren also skips inactive
    /// cards.
    /// </summary>
    static List<BoardCard> In(string key) => Zone(key).GetComponentsInChildren<BoardCard>().Where(c => c.transform.parent == Zone(key).transform).ToList();

    // The board in one line: each Pico zone's cards, the Pico's damage, statuses, modifier, block; pile sizes; Domain; sparks
    public static string Board()
    {
        List<string> parts = new List<string>();
        // The order is fixed, each Vanguard before its Rearguards, so one expected substring can
        // span neighbouring zones, as "OV Mossling -0; OR1 ..." does.
        foreach (string key in new[] { "PV", "PR1", "PR2", "PR3", "OV", "OR1", "OR2", "OR3" })
        {
            // A zone without an active Pico adds nothing, so an empty Rearguard is simply absent
            // from the line.
            BoardCard p = Zone(key).GetActivePico();
            // A Pico zone reads like "PV Emberpup,Pyro Flux -30 POISONED mod20". The zone's cards
            // come in sibling order, then the damage after the minus sign, then the statuses. The
            // modifier and block appear only when non-zero.
            if (p != null) parts.Add($"{key} {string.Join(",", In(key).Select(c => c.currentCardData.name))} -{p.currentDamage}" + string.Concat(p.activeStatuses.Select(s => " " + s))
                + (p.temporaryDamageModifier != 0 ? $" mod{p.temporaryDamageModifier}" : "") + (p.temporaryDamageReduction != 0 ? $" block{p.temporaryDamageReduction}" : ""));
        }
        // Piles show counts only. The opponent's hand also counts the cards whose back is hidden,
        // as in "OH 3 (0 up)".
        foreach (string key in new[] { "PH", "PD", "PX", "OH", "OD", "OX" }) parts.Add($"{key} {In(key).Count}" + (key == "OH" ? $" ({In(key).Count(c => !c.cardBackVisual.activeSelf)} up)" : ""));
        // Sparks are written player first, so "sparks 1-0" means the player has one.
        parts.Add($"DOM {string.Join(",", In("DOM").Select(c => c.currentCardData.name))}; sparks {MatchManager.Instance.playerSparks}-{MatchManager.Instance.opponentSparks}");
        return string.Join("; ", parts);
    }

    /// <summary>
    /// Each part between " &amp; " only has to appear somewhere in the line, so an expectation can
    /// name just the zones it cares about. A part may also stop mid-entry, as "PH &amp; PX 5" only
    /// checks that PH appears.
    /// </summary>
    public static void Shows(string expected) => Assert.All(expected.Split(" & "), part => Assert.Contains(part, Board()));
}

public class CombatTests
{
    /// <summary>
    /// Plays the opening turns through the real UI, then strikes from the inspect view. The strike
    /// enters the combat phase and hides End Turn, and a hand card dropped on a Rearguard during
    /// combat stays in hand. The opponent's Vanguard takes 20, and the turn passes to the AI
    /// without End Turn being pressed.
    /// </summary>
    [Fact]
    public void StrikeFromTheInspectButtonsIsTheCombatPhaseAndEndsTheTurn()
    {
        TestHost.Boot("Match", 3);
        TestHost.Do("wait 12", "drag Canvas/Board/PlayerHand/#0 Canvas/Board/PlayerVanguard", "wait 1", "click Canvas/Hud/EndTurnButton", "wait 8",
            "drag Canvas/Board/PlayerHand/#4 Canvas/Board/PlayerVanguard", "wait 1", "click Canvas/Hud/EndTurnButton", "wait 15",
            "rclick Canvas/Board/PlayerVanguard/#1", "wait 0.2");
        BoardCard enemy = GameController.Instance.opponentVanguardZone.GetActivePico();
        int damage = enemy.currentDamage, hand = GameController.Instance.playerHandZone.transform.childCount;
        TestHost.Do("click Canvas/BoardCard(Clone)/PicoCard/strike1Button", "wait 0.3");
        Assert.Contains("PhaseText: COMBAT PHASE", TestHost.Screen("Canvas/Hud"));
        Assert.DoesNotContain("EndTurnButton", TestHost.Screen("Canvas/Hud"));
        Assert.True(TestHost.Logged("<color=#3B82F6>Player</color>'s <color=#F59E0B>Emberpup</color> uses <color=#F59E0B>Ember Nip</color>"));
        TestHost.Do("drag Canvas/Board/PlayerHand/#0 Canvas/Board/PlayerRearguards/Rearguard1", "wait 0.5");
        Assert.Equal(hand, GameController.Instance.playerHandZone.transform.childCount);
        Assert.Equal(damage + 20, enemy.currentDamage);
        Assert.Contains("FloatingText(Clone)/Text: -20", TestHost.Screen("Canvas/Board/OpponentVanguard"));
        TestHost.Do("wait 2");
        Assert.True(TestHost.Logged("AI Opponent's Turn 2"));
        TestHost.NoExceptions();
    }

    /// <summary>
    /// Each attached Flux pays one cost entry: a single Flux can't cover two entries, and two of
    /// the same kind fail the mixed Pyro,Null cost. An empty cost is met, and opening the inspect
    /// view first changes nothing.
    /// </summary>
    [Theory]
    [InlineData("SE-024", "Pyro", false, true)]
    [InlineData("SE-025", "Pyro", false, false)]
    [InlineData("SE-025", "Null", false, true)]
    [InlineData("SE-026", "Any", false, true)]
    [InlineData("SE-024", "Pyro,Null", false, false)]
    [InlineData("SE-028,SE-024", "Pyro,Null", false, true)]
    [InlineData("SE-028,SE-028", "Pyro,Null", false, false)]
    [InlineData("SE-028", "", false, true)]
    [InlineData("SE-024", "Pyro", true, true)]
    public void StrikeCostIsPaidByAttachedFlux(string flux, string cost, bool inspecting, bool affordable)
    {
        Boot();
        BoardCard pico = Build("PV=SE-001," + flux)["PV"];
        if (inspecting) TestHost.Do("rclick " + Path(pico.transform));
        // The cost string is split with empty entries removed, so "" becomes an empty list rather
        // than one blank entry.
        Assert.Equal(affordable, StrikeValidator.CanAffordStrike(pico, cost.Split(',', System.StringSplitOptions.RemoveEmptyEntries).ToList()));
    }

    /// <summary>
    /// Each tag is resolved once from the player's Vanguard and once from the opponent's, so
    /// friendly and enemy swap with the side. ANY_PICO and ACTIVE_DOMAIN give the same cards from
    /// both sides, and ENEMY_PLAYER gives none.
    /// </summary>
    [Theory]
    [InlineData("ENEMY_VANGUARD", "Sparkit", "Emberpup")]
    [InlineData("FRIENDLY_VANGUARD", "Emberpup", "Sparkit")]
    [InlineData("ALL_ENEMY_PICOS", "Sparkit,Mossling,Tracker Finn", "Emberpup,Ripplet")]
    [InlineData("ALL_FRIENDLY_PICO", "Emberpup,Ripplet", "Sparkit,Mossling,Tracker Finn")]
    [InlineData("ALL_ENEMY_REARGUARDS", "Mossling,Tracker Finn", "Ripplet")]
    [InlineData("ANY_PICO", "Emberpup,Sparkit,Ripplet,Mossling,Tracker Finn", "Emberpup,Sparkit,Ripplet,Mossling,Tracker Finn")]
    [InlineData("SELF", "Emberpup", "Sparkit")]
    [InlineData("ACTIVE_DOMAIN", "Verdant Grove", "Verdant Grove")]
    [InlineData("ENEMY_PLAYER", "", "")]
    public void TargetTagsResolveToThePicosOfEachSide(string tag, string forPlayer, string forOpponent)
    {
        Boot();
        var cards = Build("PV=SE-001,SE-024 PR1=SE-004 OV=SE-006,SE-026 OR1=SE-008 OR2=SE-009 DOM=SE-023");
        // Names come back in resolution order and are compared as one joined string, so order
        // matters as well as membership.
        string Names(bool isPlayer) => string.Join(",", TargetResolver.ResolveTargets(tag, cards[isPlayer ? "PV" : "OV"], isPlayer).Select(c => c.currentCardData.name));
        Assert.Equal((forPlayer, forOpponent), (Names(true), Names(false)));
    }

    /// <summary>
    /// CalculateDamage is called directly on the built attacker and defender, with a Domain card in
    /// play only when one is given, and the damage dealt is left unapplied.
    /// </summary>
    [Theory]
    [InlineData("SE-001", "SE-008", "", 20, 40)]        // weakness multiplies
    [InlineData("SE-001", "SE-004", "", 30, 10)]        // resistance subtracts
    [InlineData("SE-001", "SE-004", "", 10, 0)]         // never below 0
    [InlineData("SE-001,SE-020", "SE-006", "", 20, 40)] // Gear: +10, +10 more for a Pyro holder
    [InlineData("SE-006,SE-020", "SE-001", "", 20, 30)]
    [InlineData("SE-001,SE-020", "SE-008", "", 20, 60)] // weakness before the Gear bonus
    [InlineData("SE-001", "SE-006,SE-021", "", 20, 10)] // the defender's Gear prevents 10
    [InlineData("SE-001", "SE-006", "SE-022", 20, 30)]  // Domain: Pyro +10
    [InlineData("SE-006", "SE-001", "SE-022", 20, 20)]
    [InlineData("SE-001", "SE-006", "SE-023", 20, 30)]  // Domain: Origin +10
    [InlineData("SE-002", "SE-006", "SE-023", 20, 20)]
    public void DamageFollowsElementsGearAndDomain(string attacker, string defender, string domain, int baseDamage, int expected)
    {
        Boot();
        var cards = Build($"PV={attacker} OV={defender}" + (domain != "" ? " DOM=" + domain : ""));
        Assert.Equal(expected, CombatCalculator.CalculateDamage(cards["PV"], cards["OV"], baseDamage));
    }

    /// <summary>
    /// The last two rows succeed on every face or on none, so the die roll can't change their
    /// result.
    /// </summary>
    [Theory]
    [InlineData("'TARGET_HAS_STATUS','statusType':'SCORCHED','target':'ENEMY_VANGUARD'", true, false)]
    [InlineData("'HAS_ATTACHMENT','target':'SELF'", true, false)]
    [InlineData("'REARGUARD_COUNT_LESS_THAN_OPPONENT'", true, false)]
    [InlineData("'HAND_SIZE_COMPARISON','operator':'LESS_THAN_OPPONENT'", true, false)]
    [InlineData("'COMPARISON_DECK_SIZE','operator':'LESS_THAN_PLAYER'", true, false)]
    [InlineData("'ELEMENT_MATCH','element':'Pyro','target':'SELF'", true, false)]
    [InlineData("'TARGET_IS_STAGE','stage':'Origin','target':'SELF'", true, false)]
    [InlineData("'CHANCE_D6','parameters':{'successOn':[1,2,3,4,5,6]}", true, true)]
    [InlineData("'CHANCE_D6','parameters':{'successOn':[0,7]}", false, false)]
    public void ConditionsAreJudgedFromTheSourcesSide(string condition, bool forPlayer, bool forOpponent)
    {
        Boot();
        // The player has one Rearguard, one hand card and one extra deck card. The opponent has
        // two Rearguards and three hand cards. Each LESS_THAN comparison therefore holds only when
        // judged from the player's side.
        var cards = Build("PV=SE-001,SE-024,SE-020 PR1=SE-004 OV=SE-005,SE-025 OR1=SE-008 OR2=SE-006 PH=SE-024 OH=SE-024,SE-025,SE-026 PD=SE-024");
        // The opponent's Vanguard is Scorched, so the status condition holds when the player's
        // side looks at its enemy Vanguard.
        Engine.Frame(() => cards["OV"].ApplyStatus("SCORCHED"));
        // The condition text completes a JSON object written with single quotes, which
        // JObject.Parse accepts. The source card and isPlayer decide which side counts as
        // friendly.
        bool Met(bool isPlayer) => ConditionEvaluator.Evaluate(JObject.Parse("{'type':" + condition + "}"), cards[isPlayer ? "PV" : "OV"], isPlayer);
        Assert.Equal((forPlayer, forOpponent), (Met(true), Met(false)));
    }

    // Each action on seed cards that use it, run by the player's Vanguard (30 damage, Poisoned) or by a Command card in play
    [Theory]
    [InlineData("SE-004", "s1", "", "Ripplet -30 POISONED block10 & Sparkit -0")]
    [InlineData("SE-011", "", "", "PH 4; PD 58")]
    [InlineData("SE-009", "s2", "", "Sparkit -40 & OH 3 (3 up)")]
    [InlineData("SE-010", "s2", "", "OV Mossling -0; PH 2; PD 60; PX 3; OH 3 (0 up); OD 59; OX 4 & sparks 1-0")]
    [InlineData("SE-015", "", "", "PH 5; PD 55; PX 5")]
    [InlineData("SE-010", "ability", "PH0", "PH 3; PD 58; PX 4")]
    [InlineData("SE-012", "", "", "OH 2 (2 up); OD 60; OX 1")]
    [InlineData("SE-014", "", "", "PH 4; PD 58; PX 3; OH 4 (0 up); OD 59")]
    [InlineData("SE-009", "ability", "pick0", " Flux,Pyro Flux,Terra Flux,Tracker Finn -30 & PD 59")]
    [InlineData("SE-013", "", "pick0", "PH 3; PD 60; PX 2")]
    [InlineData("SE-003", "s2", "", "PV Infernox -30 POISONED & OV Mossling -0; PH & PX 5 & OX 3 & sparks 1-0")]
    [InlineData("SE-019", "", "OV", "OV Volt Flux,Sparkit -0 & PX 4 & OX 1 & DOM ;")]
    [InlineData("SE-018", "", "OR1", "Sparkit -0; PH & OH 4")]
    [InlineData("SE-005", "s1", "PR2", "PV Mossling -0; PR1 Ripplet -0; PR2 Terra Flux,Pyro Flux,Torrentail -30 POISONED; OV Volt Flux,Ember Blade,Sparkit -10")]
    [InlineData("SE-017", "", "OR1", "OV Mossling -0; OR1 Ember Blade,Volt Flux,Sparkit -0")]
    [InlineData("SE-004", "s2", "", "OV Mossling -0; OR1 Ember Blade,Volt Flux,Sparkit -0")]
    [InlineData("SE-007", "s1", "", "PV Volt Flux,Pyro Flux,Terra Flux,Stormlynx & OV Ember Blade,Sparkit -30")]
    [InlineData("SE-008", "ability", "PV", "PV Pyro Flux,Terra Flux,Mossling -30;")]
    [InlineData("SE-005", "ability", "PV", "Torrentail -10 POISONED")]
    [InlineData("SE-003", "s1", "", "Sparkit -50; OR1 Mossling -30")]
    [InlineData("SE-006", "s2", "OR1", "Sparkit -20; OR1 Mossling -10")]
    [InlineData("SE-003", "ability", "OR1", "Infernox -40 POISONED & OR1 Mossling -0 SCORCHED")]
    public void EveryActionWorksOnTheCardsThatUseIt(string id, string which, string answer, string expected)
    {
        // A Pico runs its own logic as the player's Vanguard. Any other card is placed in play
        // with SE-001 as Vanguard and runs from the play zone.
        Boot();
        CardData data = CardDatabase.Instance.GetCardById(id);
        bool command = data.type != "Pico";
        var cards = Build("PR1=SE-004 PR2=SE-008 OV=SE-006,SE-026,SE-020 OR1=SE-008 PH=SE-024,SE-011 OH=SE-024,SE-025,SE-026 PX=SE-001,SE-028,SE-011 DOM=SE-022"
            + $" PV={(command ? "SE-001" : id)},SE-024,SE-028" + (command ? " PLAY=" + id : ""));
        // The starting 30 damage and Poisoned let the expected strings show whether an action kept
        // them or changed them, as with the recurring -30 POISONED.
        Engine.Frame(() => { cards["PV"].currentDamage = 30; cards["PV"].ApplyStatus("POISONED"); });
        // which selects s1, s2 or the ability logic, and anything else selects the command logic.
        // An empty answer means no prompt is answered.
        Run(which switch { "s1" => data.s1Logic, "s2" => data.s2Logic, "ability" => data.abilityLogic, _ => data.commandLogic }, cards[command ? "PLAY" : "PV"], answer == "" ? new string[0] : new[] { answer });
        Shows(expected);
        TestHost.NoExceptions();
    }

    // A discard from the player's hand that names no chooser drops at random
    [Fact]
    public void ADiscardWithNoChooserStillDiscards()
    {
        Boot();
        var cards = Build("PV=SE-001 PH=SE-024,SE-011");
        // The single-quoted JSON list holds one step with only an action, a target and an amount.
        Run(JsonConvert.DeserializeObject<List<LogicStep>>("[{'action':'DISCARD_FROM_HAND','target':'PLAYER','amount':1}]"), cards["PV"]);
        // Two hand cards become one and the discard gains one, while the deck stays at 60.
        Shows("PH 1; PD 60; PX 1");
    }

    [Fact]
    public void StrikeBonusesGearAndBlocksAddUpAndTheTurnsBonusEnds()
    {
        Boot();
        var cards = Build("PV=SE-010,SE-028,SE-028,SE-020 OV=SE-005,SE-025,SE-021 PLAY=SE-016");
        Run(cards["PLAY"].currentCardData.commandLogic, cards["PLAY"]);
        // The block is set after Battle Stance has run and before the strike, so the strike is the
        // hit it reduces.
        Engine.Frame(() => cards["OV"].temporaryDamageReduction = 15);
        Run(cards["PV"].currentCardData.s1Logic, cards["PV"]);
        // 30 + 20 (Gear attached) + 20 (Battle Stance) + 10 (Ember Blade) - 10 (Aegis Plate) - 15 blocked
        Assert.Equal(55, cards["OV"].currentDamage);
        Assert.True(TestHost.Logged("blocks <color=#3B82F6>15 Damage</color>"));
        // Handing the turn to the opponent clears the strike bonus within 0.1 seconds.
        Engine.Frame(() => TurnManager.Instance.currentTurn = TurnManager.PlayerTurn.Player2);
        Host.Wait(0.1f);
        Assert.Equal(0, cards["PV"].temporaryDamageModifier);
    }

    // Infernox's Cinder Storm (40 to the Vanguard, 10 to each Rearguard) from the inspect buttons
    [Theory]
    [InlineData("OR1=SE-008 OR2=SE-004", 55, 0, 0, "OV Mossling -0; OR1 Ripplet -0; PH & OX 1 & sparks 1-0", "")]
    [InlineData("OR1=SE-008 OR2=SE-004", 0, 55, 0, "OV Sparkit -40; OR1 Ripplet -0; PH & OX 1 & sparks 1-0", "")]
    [InlineData("", 55, 0, 0, "sparks 1-0", "TOTAL WIPEOUT! OPPONENT HAS NO REARGUARDS.")]
    [InlineData("OR1=SE-008", 55, 45, 4, "OR1 Mossling -65 & sparks 5-0", "YOU REACHED 5 SPARKS!")]
    public void KnockoutsDiscardEarnSparksPromoteOrEndTheMatch(string rearguards, int vanguardDamage, int rearguardDamage, int sparks, string expected, string gameOver)
    {
        Boot();
        // Infernox has three SE-024 cards attached. Each row sets the damage already on the
        // opponent's cards and the player's sparks, so Cinder Storm's 40 or 10 decides which card
        // is knocked out. In the last row, the fifth spark wins the match while the Rearguard
        // survives at 65.
        var cards = Build("PV=SE-003,SE-024,SE-024,SE-024 OV=SE-006 " + rearguards);
        Engine.Frame(() =>
        {
            MatchManager.Instance.playerSparks = sparks;
            cards["OV"].currentDamage = vanguardDamage;
            if (cards.ContainsKey("OR1")) cards["OR1"].currentDamage = rearguardDamage;
            // The Rearguard is Scorched only in the winning row, so the missing SCORCH log shows
            // that no between-turns step ran after victory.
            if (cards.ContainsKey("OR1") && gameOver != "") cards["OR1"].activeStatuses.Add("SCORCHED");
        });
        TestHost.Do("rclick " + Path(cards["PV"].transform), "click Canvas/BoardCard(Clone)/PicoCard/strike1Button", "wait 6");
        Shows(expected);
        // The prompt is compared as one string with its path prefixes removed and newlines turned
        // into bars. When there is no prompt, the screen text is empty.
        Assert.Equal(gameOver == "" ? "" : $"TitleText: VICTORY!|BodyText: {gameOver}|Button2/Label: OKAY", TestHost.Screen("Canvas/MessagePrompt").Replace("Canvas/MessagePrompt/", "").Replace("\n", "|"));
        if (gameOver != "")
        {
            // the winning strike ends no turn: no between-turns scorch, knockout or second game over behind VICTORY!
            Assert.Contains("TurnText: YOUR TURN", TestHost.Screen("Canvas/Hud"));
            Assert.Single(Engine.log, l => l.Contains("MATCH END!"));
            Assert.False(TestHost.Logged("SCORCH"));
        }
        TestHost.NoExceptions();
    }

    /// <summary>
    /// The AI's strike starts in a frame on the opponent's turn with the player's Vanguard already
    /// at 60. The phase is Combat straight after the call, and once the Vanguard is knocked out the
    /// player chooses which Rearguard replaces it.
    /// </summary>
    [Fact]
    public void TheAisStrikeIsCombatTooAndThePlayerPromotesTheirChoice()
    {
        Boot();
        var cards = Build("PV=SE-001 PR1=SE-004 PR2=SE-008 OV=SE-006,SE-026");
        Engine.Frame(() =>
        {
            TurnManager.Instance.currentTurn = TurnManager.PlayerTurn.Player2;
            cards["PV"].currentDamage = 60;
            MatchManager.Instance.ExecuteStrike(cards["OV"], 1);
        });
        Assert.Equal(TurnManager.TurnPhase.Combat, TurnManager.Instance.currentPhase);
        TestHost.Do("wait 2");
        Assert.Contains("TitleText: VANGUARD KNOCKED OUT", TestHost.Screen("Canvas/MessagePrompt"));
        Answer("PR2");
        // The chosen PR2 card becomes the Vanguard, the knocked-out card goes to discard, and the
        // opponent earns one spark.
        Shows("PV Mossling -0 & PR1 Ripplet -0; OV & PX 1 & sparks 0-1");
    }

    [Fact]
    public void AnAbilityRunsOnceATurn()
    {
        Boot();
        BoardCard finn = Build("PV=SE-009")["PV"];
        TestHost.Do("rclick " + Path(finn.transform), "click Canvas/BoardCard(Clone)/PicoCard/abilityButton");
        Answer("pick0");
        Assert.True(TestHost.Logged("activates ability: <color=#10B981>Pick Up the Trail</color>"));
        Shows("Flux,Tracker Finn -0; PH");
        // Once the ability has run this turn, reopening the inspect view no longer offers its
        // button.
        TestHost.Do("rclick " + Path(finn.transform));
        Assert.DoesNotContain("abilityButton", TestHost.Screen("Canvas/BoardCard(Clone)"));
    }
}
