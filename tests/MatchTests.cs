// Match jobs J10-J13, J16-J18 through the example's Match scene, and the move and end-of-turn rules they rest on.
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Firebase.Auth;
using GameServerStub;
using UnityEngine;
using UnityEngine.EventSystems;
using Xunit;
using Turn = TurnManager.PlayerTurn;

public class MatchTests
{
    /// <summary>
    /// Hierarchy paths in the Match scene. Rear takes a zone number appended, e.g. Rear + "3".
    /// </summary>
    const string B = "Canvas/Board/", Hand = B + "PlayerHand/", Van = B + "PlayerVanguard", Rear = B + "PlayerRearguards/Rearguard";
    const string End = "Canvas/Hud/EndTurnButton", Prompt = "Canvas/MessagePrompt";
    /// <summary>
    /// Shortcuts to the scene's controller and turn singletons.
    /// </summary>
    static GameController GC => GameController.Instance;
    static TurnManager TM => TurnManager.Instance;

    // The match dealt from a seed; without the AI the opponent's turn only draws and ends (J15 is tested apart)
    static void Deal(int seed = 10, float wait = 12)
    {
        // The AI component is destroyed inside Engine.Run, then the wait lets setup run its
        // course. The defaults are seed 10 and 12 seconds.
        TestHost.Boot("Match", seed);
        Engine.Run(() => Object.Destroy(OpponentAI.Instance));
        TestHost.Do($"wait {wait}");
    }

    // Seed 10: Tracker Finn (hand #2) as Vanguard, READY, on to the first main phase with
    // Short Circuit, Forgekeeper, Terra Flux, Volcanic Rift, Forgekeeper, Battle Stance, Emberpup in hand
    static void Play() { Deal(); TestHost.Do($"drag {Hand}#2 {Van}", "wait 1", $"click {End}", "wait 6"); }

    // Decks spawned, setup stopped, the turn set by hand
    static void Board(Turn turn = Turn.Player1, int number = 2)
    {
        // The short wait lets the decks spawn. Stopping every TurnManager coroutine halts setup,
        // so that the turn fields set next are not overwritten.
        TestHost.Boot("Match");
        TestHost.Do("wait 0.2");
        Engine.Run(() => TM.StopAllCoroutines());
        (TM.currentTurn, TM.currentPhase, TM.currentTurnNumber) = (turn, TurnManager.TurnPhase.Main, number);
    }

    // A card put straight into a zone, as GameController.SpawnCard does
    static BoardCard Put(string id, BoardZone zone, int turnPlayed = -1)
    {
        // The card is created inside Engine.Run, where scene objects are built. It takes its side
        // from the zone.
        BoardCard card = null;
        Engine.Run(() =>
        {
            card = Object.Instantiate(GC.boardCardWrapperPrefab, zone.transform).GetComponent<BoardCard>();
            card.isOpponentCard = zone.isOpponentZone;
            card.Setup(CardDatabase.Instance.GetCardById(id));
            // Besides being parented to the zone, the card's DraggableCard is told the zone. The
            // turn it was played defaults to -1.
            card.GetComponent<DraggableCard>().SetNewZone(zone.transform);
            card.turnPlayed = turnPlayed;
        });
        return card;
    }

    /// <summary>
    /// Rearguard names are looked up under PlayerRearguards, e.g. "Rearguard1" gives
    /// "Canvas/Board/PlayerRearguards/Rearguard1". Every other name,
    /// "OpponentRearguards/Rearguard1" included, sits directly under the board.
    /// </summary>
    static BoardZone Z(string name) => Host.Find(B + (name.StartsWith("Rearguard") ? "PlayerRearguards/" : "") + name).GetComponent<BoardZone>();
    /// <summary>
    /// Keeps only the zone's children that carry a BoardCard, in sibling order.
    /// </summary>
    static List<BoardCard> Cards(string zone) => Enumerable.Range(0, Z(zone).transform.childCount).Select(i => Z(zone).transform.GetChild(i).GetComponent<BoardCard>()).Where(c => c != null).ToList();
    static List<string> Names(string zone) => Cards(zone).Select(c => c.currentCardData.name).ToList();
    static bool Shown(string path) => Host.Find(path).activeInHierarchy;
    /// <summary>
    /// Joins the three HUD texts with '|', so an empty turn number reads as "||", as in "MATCH
    /// SETUP||YOU MUST PLACE A VANGUARD!".
    /// </summary>
    static string Hud => string.Join("|", new[] { "TurnText", "TurnNumberText", "PhaseText" }.Select(t => Host.Find("Canvas/Hud/" + t).GetComponent<TMPro.TMP_Text>().text));
    static string Scene => UnityEngine.SceneManagement.SceneManager.GetActiveScene().name;
    /// <summary>
    /// Each drag is followed by a one-second wait for the move to settle.
    /// </summary>
    static void Drag(Component card, string target) => TestHost.Do($"drag {PathOf(card)} {target}", "wait 1");
    /// <summary>
    /// Builds a path of sibling indexes up from the card to its root, e.g. "Canvas/#3/#0", in the
    /// "#i" form the host's paths accept. It stays valid only while the sibling order does not
    /// change.
    /// </summary>
    static string PathOf(Component c)
    {
        string path = "";
        Transform t = c.transform;
        for (; t.parent != null; t = t.parent) path = "/#" + t.GetSiblingIndex() + path;
        return t.name + path;
    }

    [Fact]
    public void J10_StartDealsMulligansPlacesAndHandsTurnOneToThePlayer()
    {
        // Seed 11 and a longer 20-second wait, so the mulligan and redraw can finish.
        Deal(11, 20); // the player's first hand has no Origin Pico
        Assert.True(TestHost.Logged("<color=#3B82F6>Player</color> takes a mulligan."));
        // Hand and deck sizes after the mulligan. The opponent's deck is one card shorter.
        Assert.Equal(new[] { 7, 53, 52 }, new[] { "PlayerHand", "PlayerDeck", "OpponentDeck" }.Select(z => Cards(z).Count)); // the other side draws the difference
        TestHost.Do($"click {End}", "wait 0.2");
        // Ending setup with no Vanguard is refused, and the HUD says why.
        Assert.Equal("MATCH SETUP||YOU MUST PLACE A VANGUARD!", Hud);

        BoardCard first = Cards("PlayerHand")[1], second = Cards("PlayerHand")[2]; // two Forgekeepers
        Drag(first, Van);
        Drag(second, Rear + "3");
        // A drop on Rearguard3 lands in Rearguard1.
        Assert.Equal(second, Cards("Rearguard1").Single()); // the lowest free Rearguard
        TestHost.Do($"drag {Hand}#0 {Van}", "wait 1"); // no Flux in setup
        // Dragging the Rearguard's Forgekeeper onto the occupied Vanguard swaps the two.
        Drag(second, Van); // a drop on an occupied zone swaps
        Assert.Equal(second, Cards("PlayerVanguard").Single());
        Assert.Equal(first, Cards("Rearguard1").Single());

        TestHost.Do($"click {End}", "wait 6");
        Assert.Equal((Turn.Player1, 1), (TM.currentTurn, TM.currentTurnNumber));
        // The opponent's Vanguard is face up once setup ends.
        Assert.False(Cards("OpponentVanguard").Single().cardBackVisual.activeSelf);
        Assert.StartsWith("YOUR TURN|TURN 1", Hud);
        TestHost.NoExceptions();
    }

    [Fact]
    public void J10_ThePlayerPlaysTheActiveDeckFromTheServer()
    {
        // Seed 4 and the Title scene. The account and profile are made through the API, so the
        // Play button finds a signed-in user.
        TestHost.Boot("Title", 4);
        FirebaseUser user = FirebaseAuth.DefaultInstance.CreateUserWithEmailAndPasswordAsync("ada@spark.test", "secret1").Result.User;
        var headers = new Dictionary<string, string> { ["Authorization"] = "Bearer " + user.TokenAsync(false).Result };
        foreach ((string endpoint, string body) in new[] {
            ("save-user", $"{{\"firebaseUid\":\"{user.UserId}\",\"displayName\":\"Ada\",\"inviteCode\":\"SPARK-BETA\"}}"),
            ("save-deck", "{\"deckId\":-1,\"deckName\":\"Tide\",\"deckList\":{\"SE-004\":4,\"SE-025\":20,\"SE-026\":20,\"SE-027\":16}}") }) // the first deck is the active one
        {
            Assert.Equal(200, GameServer.Current.Handle("POST", "https://api.cardgame.example/api/" + endpoint, headers, body).code);
        }
        TestHost.Do("wait 0.5", "click Canvas/TitleMenu/PlayButton", "wait 12");
        Assert.True(TestHost.Logged("Successfully loaded equipped deck: Tide"));
        // The profile's display name is shown for the player in the match.
        Assert.Equal("Ada", MatchManager.Instance.playerNameText.text);
        // Every card in the player's hand and deck comes from Tide's four ids, so the server's
        // active deck was used.
        Assert.All(Cards("PlayerHand").Concat(Cards("PlayerDeck")), c => Assert.Contains(c.currentCardData.id, new[] { "SE-004", "SE-025", "SE-026", "SE-027" }));
        Assert.True(TestHost.Logged("Random AI Deck selected! Opponent is using deck index: "));
        TestHost.NoExceptions();
    }

    [Fact]
    public void J11_TurnsCycleWithFirstTurnLimitsAndTheEndTurnWarning()
    {
        Play();
        Assert.Equal("YOUR TURN|TURN 1 (FIRST TURN)|MAIN PHASE", Hud);
        // Hand #5 is the Agent Battle Stance. After the refused drop it stays in its place.
        TestHost.Do($"drag {Hand}#5 {B}PlayZone", "wait 1"); // no Agent on the first turn
        Assert.Equal("Battle Stance", Names("PlayerHand")[5]);
        // Hand #2 is Terra Flux, attached to the Vanguard. No strike is possible on turn 1, so End
        // Turn gives no warning.
        TestHost.Do($"drag {Hand}#2 {Van}", "wait 1", $"click {End}", "wait 0.2"); // no strike on the first turn: no warning
        Assert.False(Shown(Prompt));
        Assert.Equal("OPPONENT'S TURN|TURN 1|DRAW PHASE", Hud);

        int frames = 0; // the player's draw is first shown large in the middle
        // Advances frame by frame until the player's turn has come back and a board card sits
        // directly under the Canvas scaled above 2.4, the enlarged draw. It fails after 400 frames
        // rather than hanging.
        while (TM.currentTurn != Turn.Player1 || !Host.Find("Canvas").GetComponentsInChildren<BoardCard>().Any(c => c.transform.parent.name == "Canvas" && c.transform.localScale.x > 2.4f)) { Engine.Frame(); Assert.True(++frames < 400); }
        TestHost.Do("wait 3");
        Assert.Equal("YOUR TURN|TURN 2|MAIN PHASE", Hud);
        // Seven cards in hand: seven at the start, minus Terra Flux, plus the turn-2 draw.
        Assert.Equal(7, Cards("PlayerHand").Count);

        BoardCard finn = GC.playerVanguardZone.GetActivePico();
        // Poison gives the end of turn something to apply. The Vanguard, with its Flux, can still
        // strike, so ending the turn triggers the warning.
        finn.ApplyStatus("POISONED");
        TestHost.Do($"click {End}", "wait 0.2");
        Assert.Contains("Your Vanguard can still Strike!", TestHost.Screen(Prompt));
        Assert.Contains("Button2/Label: YES", TestHost.Screen(Prompt));
        TestHost.Do($"click {Prompt}/Button1", "wait 0.2"); // NO: the turn goes on
        Assert.False(Shown(Prompt));
        Assert.Equal(TurnManager.TurnPhase.Main, TM.currentPhase);
        TestHost.Do($"click {End}", "wait 0.2", $"click {Prompt}/Button2", "wait 1"); // YES: the end of turn applies the poison
        // YES ends the turn. The poison deals 10 and the opponent's turn begins.
        Assert.Equal((10, Turn.Player2), (finn.currentDamage, TM.currentTurn));
        TestHost.NoExceptions();
    }

    // Notes the zone frame's scale as the pointer enters the zone, after the zone's own handler
    class EnterProbe : MonoBehaviour, IPointerEnterHandler
    {
        /// <summary>
        /// Records the frame's scale as the pointer enters. The probe is added after the zone's own
        /// handler, so it sees the scale that handler set.
        /// </summary>
        public Vector3 scale;
        public void OnPointerEnter(PointerEventData eventData) => scale = GetComponent<BoardZone>().frameImage.transform.localScale;
    }

    [Fact]
    public void J12_ThePlayerMovesCardsByDragToTheLegalZones()
    {
        Play();
        // Hand #2 is Terra Flux. Flux can go on the Vanguard or be discarded, so only those two
        // frames light.
        BoardCard flux = Cards("PlayerHand")[2];
        string[] zones = { "PlayerVanguard", "PlayerDiscard", "PlayZone", "Rearguard1", "OpponentVanguard" };
        // A zone counts as lit when its frame has the legal highlight color. The order of the
        // result follows the zones array.
        bool[] Lit() => zones.Select(z => Z(z).frameImage.color == Z(z).legalHighlightColor).ToArray();
        var data = new PointerEventData { button = PointerEventData.InputButton.Left };
        // Pointer down alone lights the legal zones, and pointer up clears them, without any drag.
        Engine.Frame(() => ExecuteEvents.ExecuteHierarchy(flux.gameObject, data, ExecuteEvents.pointerDownHandler));
        Assert.Equal(new[] { true, true, false, false, false }, Lit());
        Engine.Frame(() => ExecuteEvents.ExecuteHierarchy(flux.gameObject, data, ExecuteEvents.pointerUpHandler));
        Assert.DoesNotContain(true, Lit());

        EnterProbe probe = Z("PlayerVanguard").gameObject.AddComponent<EnterProbe>();
        // The drags run from high index to low (Emberpup #6, Terra Flux #2, Short Circuit #0), so
        // each removal leaves the earlier indexes unchanged.
        TestHost.Do($"drag {Hand}#6 {Rear}3", "wait 1", $"drag {Hand}#2 {Van}", "wait 1", $"drag {Hand}#0 {B}PlayerDiscard", "wait 1");
        Assert.Equal(Vector3.one * Z("PlayerVanguard").hoverScale, probe.scale); // the legal zone grows as the Flux is dragged over it
        // The frame is back to normal size after the drop.
        Assert.Equal(Vector3.one, Z("PlayerVanguard").frameImage.transform.localScale);
        Assert.Equal(new[] { "Emberpup" }, Names("Rearguard1")); // an Origin goes to the lowest free Rearguard
        Assert.Equal(new[] { "Terra Flux", "Tracker Finn" }, Names("PlayerVanguard"));
        Assert.Equal(new[] { "Short Circuit" }, Names("PlayerDiscard"));
        // The hand is now Forgekeeper, Volcanic Rift, Forgekeeper, Battle Stance, so #1 is the
        // Domain Volcanic Rift. The opponent's Vanguard is then dragged to its discard.
        TestHost.Do($"drag {Hand}#1 {B}PlayZone", "wait 3", $"drag {B}OpponentVanguard/#0 {B}OpponentDiscard", "wait 1");
        Assert.Equal(new[] { "Volcanic Rift" }, Names("DomainZone"));
        Assert.Equal((1, 0), (Cards("OpponentVanguard").Count, Cards("OpponentDiscard").Count)); // the opponent's cards do not move
        // The 12-second wait covers the opponent's turn and the start of the player's turn 2.
        TestHost.Do($"click {End}", "wait 12");

        // Three cards are put straight into the hand: Blazehound, Ember Blade and Verdant Grove.
        BoardCard blazehound = Put("SE-002", GC.playerHandZone), blade = Put("SE-020", GC.playerHandZone), grove = Put("SE-023", GC.playerHandZone);
        Drag(blazehound, Rear + "1"); // onto the Emberpup played last turn
        Drag(blade, Van);
        Assert.Equal(new[] { "Emberpup", "Blazehound" }, Names("Rearguard1"));
        Assert.Equal(1, GC.GetAttachedGearCount(GC.playerVanguardZone));
        // The recall swaps the Blazehound stack with Tracker Finn and Finn's Ember Blade. Terra
        // Flux is spent on it and goes to the discard.
        Drag(blazehound, Van); // recall, paying the Vanguard's Flux
        Drag(blazehound, Rear + "1"); // once a turn
        Assert.Equal(blazehound, GC.playerVanguardZone.GetActivePico());
        // The names are sorted because only the cards in Rearguard1 are checked, not their order.
        Assert.Equal(new[] { "Tracker Finn", "Ember Blade" }, Names("Rearguard1").OrderByDescending(n => n));
        Drag(grove, B + "PlayZone");
        // After Verdant Grove resolves, Battle Stance is found by name, as the earlier drops have
        // shifted its index. On turn 2 the Agent is allowed.
        TestHost.Do("wait 2", $"drag {Hand}#{Names("PlayerHand").IndexOf("Battle Stance")} {B}PlayZone", "wait 3");
        Assert.Equal(new[] { "Verdant Grove" }, Names("DomainZone")); // the Domain on the field is replaced
        // The discard holds its cards in the order they arrived.
        Assert.Equal(new[] { "Short Circuit", "Terra Flux", "Volcanic Rift", "Battle Stance" }, Names("PlayerDiscard")); // and the Agent follows
        TestHost.NoExceptions();
    }

    [Fact]
    public void J13_RightClickInspectsWithTheUsableButtonsOnly()
    {
        Play();
        // The right-clicked card is lifted under the Canvas for inspection, still as the same
        // object, named "BoardCard(Clone)" like every spawned card.
        TestHost.Do($"rclick {Van}/#0", "wait 0.2");
        BoardCard finn = Host.Find("Canvas/BoardCard(Clone)").GetComponent<BoardCard>();
        bool[] Buttons() => new[] { finn.picoUI.abilityButton, finn.picoUI.strike1Button, finn.picoUI.strike2Button }.Select(b => b.gameObject.activeInHierarchy).ToArray();
        Assert.Equal(new[] { true, false, false }, Buttons()); // no strike on turn 1
        TestHost.Do("key escape", "wait 0.2");
        // Escape returns the card to the Vanguard zone, hides its buttons and does not also open
        // the escape menu.
        Assert.Equal(GC.playerVanguardZone.transform, finn.transform.parent);
        Assert.DoesNotContain(true, Buttons());
        Assert.False(Shown("Canvas/EscapeMenu"));

        // With Terra Flux attached at #0, Tracker Finn sits at #1.
        TestHost.Do($"drag {Hand}#2 {Van}", "wait 1", $"click {End}", "wait 12", $"rclick {Van}/#1", "wait 0.2");
        Assert.Equal(new[] { true, true, false }, Buttons()); // one Terra Flux pays Pebble Shot only
        // A right click anywhere ends the inspection just as Escape does.
        TestHost.Do("rclick Canvas/Board", "wait 0.2"); // a right click ends the inspection
        Assert.Equal(GC.playerVanguardZone.transform, finn.transform.parent);
        TestHost.Do($"rclick {B}OpponentVanguard/#0", "wait 0.2");
        // An opponent's card is shown without its ability button.
        Assert.False(Host.Find("Canvas/BoardCard(Clone)").GetComponent<BoardCard>().picoUI.abilityButton.gameObject.activeSelf);
        TestHost.NoExceptions();
    }

    [Fact]
    public void J16_EscapeMenuQuitAndDeckOutEndTheMatch()
    {
        Play();
        TestHost.Do("key escape", "wait 0.2");
        // The menu names both sides of the match.
        Assert.Equal("Canvas/EscapeMenu/MatchInfoText: Player Vs AI Opponent", TestHost.Screen("Canvas/EscapeMenu/MatchInfoText"));
        TestHost.Do("click Canvas/EscapeMenu/BackToGameButton", "wait 0.2");
        Assert.False(Shown("Canvas/EscapeMenu"));
        TestHost.Do("key escape", "click Canvas/EscapeMenu/QuitMatchButton", "wait 0.2");
        Assert.Contains("TitleText: QUIT MATCH?", TestHost.Screen(Prompt));
        Assert.Contains("Button1/Label: BACK TO GAME", TestHost.Screen(Prompt));
        // BACK TO GAME keeps the match running. The second Quit is confirmed with Button2 and
        // leads to the Title scene.
        TestHost.Do($"click {Prompt}/Button1", "wait 0.2", "key escape", "click Canvas/EscapeMenu/QuitMatchButton");
        Assert.Equal("Match", Scene);
        TestHost.Do($"click {Prompt}/Button2", "wait 0.2");
        Assert.Equal("Title", Scene);

        Play();
        // The opponent's deck is emptied, so its draw phase ends the match at once.
        Engine.Run(() => Cards("OpponentDeck").ForEach(c => Object.Destroy(c.gameObject)));
        TestHost.Do($"click {End}", "wait 4", "key escape", "wait 0.2");
        Assert.Equal($"{Prompt}/TitleText: VICTORY!\n{Prompt}/BodyText: DECK OUT!\nOPPONENT HAS NO CARDS LEFT.\n{Prompt}/Button2/Label: OKAY", TestHost.Screen(Prompt));
        // The HUD stays on the opponent's draw phase.
        Assert.Equal("OPPONENT'S TURN|TURN 1|DRAW PHASE", Hud); // the turn stops at its draw
        Assert.False(Shown("Canvas/EscapeMenu")); // no menu once the match is over
        TestHost.Do($"click {Prompt}/Button2", "wait 0.2");
        Assert.Equal("Title", Scene);

        // The AI's own draw of two decks it out: the match ends once and the AI plays no more
        TestHost.Boot("Match", 10);
        // The Play steps are repeated without destroying the AI, so the AI takes part in this
        // match.
        TestHost.Do("wait 12", $"drag {Hand}#2 {Van}", "wait 1", $"click {End}", "wait 6");
        // One card is left in the AI's deck, its hand is emptied, and one Agent is put into that
        // hand.
        Engine.Run(() => Cards("OpponentDeck").Skip(1).Concat(Cards("OpponentHand")).ToList().ForEach(c => Object.Destroy(c.gameObject)));
        Put("SE-011", GC.opponentHandZone);
        TestHost.Do($"click {End}", "wait 20");
        // MATCH END is logged exactly once, and no AI Opponent entry follows it.
        Assert.Single(Engine.log, l => l.Contains("MATCH END!"));
        int end = Engine.log.FindIndex(l => l.Contains("MATCH END!"));
        Assert.DoesNotContain(Engine.log.Skip(end), l => l.Contains("AI Opponent</color>"));
        TestHost.NoExceptions();
    }

    [Fact]
    public void J17_HShowsTheHeuristicsRefreshedWhileOpen()
    {
        Play();
        // H opens the panels. The score shown is the absolute sum of the detailed heuristics,
        // formatted with N0.
        TestHost.Do("key h", "wait 0.2");
        Dictionary<string, int> before = AIBoardEvaluator.EvaluateBoardDetailed();
        Assert.Contains(Mathf.Abs(before.Values.Sum()).ToString("N0") + "</color>", TestHost.Screen("Canvas/HeuristicScore"));
        // The log gets one row per nonzero heuristic.
        Assert.Equal(before.Count(kv => kv.Value != 0), Host.Find("Canvas/HeuristicsLog/ScrollView/Content").transform.childCount);
        Assert.Same(HeuristicsUIManager.Instance.heuristicsLogContent, HeuristicsUIManager.Instance.heuristicsLogScrollView.content);
        // Playing Emberpup to Rearguard1 changes the total, and the open panel shows the new value
        // without being reopened.
        TestHost.Do($"drag {Hand}#6 {Rear}1", "wait 1");
        int total = AIBoardEvaluator.EvaluateBoardDetailed().Values.Sum();
        Assert.NotEqual(before.Values.Sum(), total);
        Assert.Contains(Mathf.Abs(total).ToString("N0") + "</color>", TestHost.Screen("Canvas/HeuristicScore"));
        TestHost.Do("key h", "wait 0.2");
        // A second H hides both panels.
        Assert.False(Shown("Canvas/HeuristicScore") || Shown("Canvas/HeuristicsLog"));
        TestHost.NoExceptions();
    }

    [Fact]
    public void J18_TheCombatLogTagsEveryEntryAndKeepsTheLast100()
    {
        Play();
        // A one-second wait into the opponent's turn adds entries tagged for it.
        TestHost.Do($"click {End}", "wait 1");
        Transform content = Host.Find("Canvas/CombatLog/Content").transform;
        Assert.Same(content, CombatLogManager.Instance.scrollRect.content);
        string Entry(int i) => content.GetChild(i).GetComponent<TMPro.TMP_Text>().text;
        // Pulls the tag that follows each entry's grey timestamp. An entry that does not match
        // yields "", which would break the distinct-tag check below.
        var tags = Enumerable.Range(0, content.childCount).Select(i => Regex.Match(Entry(i), @"^<color=#9CA3AF>\[\d\d:\d\d:\d\d\] \[(\w+)\]</color> ").Groups[1].Value);
        // Distinct keeps the order in which tags first appear, so setup, the player's turn 1 and
        // the opponent's turn 1 must come in that order.
        Assert.Equal(new[] { "SETUP", "PT1", "OT1" }, tags.Distinct());
        // 150 notes alone exceed the 100-entry cap. Every earlier entry and notes 0 to 49 are
        // dropped, so the oldest left is note 50.
        Engine.Frame(() => { for (int i = 0; i < 150; i++) CombatLogManager.Instance.AddLog("note " + i); });
        Assert.Equal(100, content.childCount);
        Assert.EndsWith("note 50", Entry(0));
        // Once the match has ended, new entries carry the END tag. Entry 99 is the newest.
        Engine.Frame(() => { MatchManager.Instance.TriggerDeckOut(true); CombatLogManager.Instance.AddLog("after"); });
        Assert.EndsWith("[END]</color> after", Entry(99));
    }

    // --- Rules ---

    [Theory]
    [InlineData("SE-002", "SE-001", 1, 2, true)] // Blazehound onto an Emberpup played a turn before
    [InlineData("SE-002", "SE-001", 2, 2, false)] // not in the turn it was played
    [InlineData("SE-002", "SE-001", -1, 1, false)] // not on the first turn
    [InlineData("SE-003", "SE-001", 1, 2, false)] // Infernox upgrades Blazehound only
    [InlineData("SE-002", "SE-004", 1, 2, false)]
    [InlineData("SE-024", "SE-001", 1, 2, false)]
    public void UpgradeNeedsTheStageBelowPlayedInAnEarlierTurn(string upgrade, string pico, int played, int turn, bool valid)
    {
        // The upgrade needs a Pico put on an earlier turn than the current one. For example,
        // played 1 and turn 2 is valid, while played 2 and turn 2 is not.
        Board(number: turn);
        BoardCard target = Put(pico, GC.playerRearguardZones[0], played);
        Assert.Equal(valid, GC.IsValidUpgrade(Put(upgrade, GC.playerHandZone), target));
    }

    [Theory]
    [InlineData("SE-024", "SE-009", 0, false, true)] // a Flux on any Pico
    [InlineData("SE-025", "SE-001", 0, false, true)]
    [InlineData("SE-024", "SE-009", 0, true, false)] // one Flux a turn
    [InlineData("SE-020", "SE-009", 0, false, true)] // one Gear
    [InlineData("SE-021", "SE-009", 1, false, false)]
    [InlineData("SE-021", "SE-010", 1, false, true)] // two on Forgekeeper
    [InlineData("SE-020", "SE-010", 2, false, false)]
    [InlineData("SE-011", "SE-009", 0, false, false)] // no Agent
    [InlineData("SE-024", "SE-020", 0, false, false)] // onto a Pico only
    public void AttachmentsFollowTheFluxAndGearLimits(string card, string target, int gears, bool fluxPlayed, bool valid)
    {
        Board();
        // The flag stands for a Flux already played this turn.
        TM.hasPlayedFluxThisTurn = fluxPlayed;
        // The gears go into the Vanguard zone before the target Pico.
        for (int i = 0; i < gears; i++) Put("SE-020", GC.playerVanguardZone);
        BoardCard pico = Put(target, GC.playerVanguardZone);
        Assert.Equal(valid, GC.IsValidAttachment(Put(card, GC.playerHandZone), pico));
    }

    // Vanguard Tracker Finn (recall 1), Rearguard1 Emberpup; with no card id, the Pico in `from` moves
    [Theory]
    [InlineData("SE-001", "PlayerHand", "Rearguard2", "", true)]
    [InlineData("SE-002", "PlayerHand", "Rearguard2", "", false)] // an Origin only on an empty zone
    [InlineData("SE-001", "PlayerHand", "Rearguard2", "opponent", false)]
    [InlineData("SE-001", "PlayerHand", "OpponentRearguards/Rearguard1", "", false)]
    [InlineData("SE-024", "PlayerHand", "PlayerVanguard", "", true)]
    [InlineData("SE-013", "PlayerHand", "PlayerDiscard", "", true)]
    [InlineData("SE-013", "PlayerHand", "PlayZone", "", true)]
    [InlineData("SE-013", "PlayerHand", "PlayZone", "turn 1", false)] // no Agent on the first turn
    [InlineData("SE-013", "PlayerHand", "PlayZone", "agent", false)] // one a turn
    [InlineData("SE-020", "PlayerHand", "PlayZone", "", false)]
    [InlineData("SE-022", "PlayerHand", "DomainZone", "", false)]
    [InlineData("SE-022", "PlayerHand", "PlayZone", "domain SE-023", true)] // a Domain replaces another
    [InlineData("SE-022", "PlayerHand", "PlayZone", "domain SE-022", false)] // not the same one
    [InlineData("SE-002", "PlayerHand", "PlayerVanguard", "setup", false)] // setup: Origins only
    [InlineData("SE-001", "PlayerHand", "PlayerVanguard", "setup", true)]
    [InlineData("", "Rearguard1", "PlayerVanguard", "", false)] // recall pays the Vanguard's Flux
    [InlineData("", "Rearguard1", "PlayerVanguard", "flux", true)]
    [InlineData("", "Rearguard1", "PlayerVanguard", "flux recalled", false)] // once a turn
    [InlineData("", "PlayerVanguard", "Rearguard1", "flux", true)]
    [InlineData("", "PlayerVanguard", "Rearguard2", "flux", false)]
    [InlineData("", "Rearguard1", "PlayerDiscard", "", true)]
    [InlineData("SE-001", "PlayerDiscard", "PlayerHand", "", false)]
    public void LegalMovesFollowTheTurnAndTheZones(string id, string from, string to, string state, bool legal)
    {
        // The state text sets the scene. "setup" and "opponent" choose the turn, "turn 1" the turn
        // number, "agent" and "recalled" the once-a-turn flags.
        Board(state == "setup" ? Turn.Setup : state == "opponent" ? Turn.Player2 : Turn.Player1, state == "turn 1" ? 1 : 2);
        (TM.hasPlayedAgentThisTurn, TM.hasRecalledVanguardThisTurn) = (state == "agent", state.Contains("recalled"));
        BoardCard finn = Put("SE-009", GC.playerVanguardZone), ember = Put("SE-001", GC.playerRearguardZones[0]);
        // States starting "flux" add SE-028 to the Vanguard to pay for a recall. "domain X" puts X
        // in the shared Domain zone, since Substring(7) strips "domain ".
        if (state.StartsWith("flux")) Put("SE-028", GC.playerVanguardZone);
        if (state.StartsWith("domain")) Put(state.Substring(7), GC.sharedDomainZone);
        // With an empty id, the Pico already in `from` moves: Finn from the Vanguard, otherwise
        // the Emberpup.
        BoardCard card = id != "" ? Put(id, Z(from)) : from == "PlayerVanguard" ? finn : ember;
        Assert.Equal(legal, GC.IsLegalMove(card, Z(to)));
    }

    // The end of the player's turn on their Vanguard, Tracker Finn (integrity 70)
    [Theory]
    [InlineData("POISONED", null, null, 0, 10)]
    [InlineData("SCORCHED", null, null, 0, 20)]
    [InlineData("POISONED SCORCHED", null, null, 0, 30)]
    [InlineData("", "SE-020", null, 0, 10)] // Ember Blade burns its holder
    [InlineData("", "SE-021", null, 30, 20)] // Aegis Plate heals
    [InlineData("", null, "SE-022", 0, 10)] // Volcanic Rift hits each Vanguard
    [InlineData("", null, "SE-023", 30, 20)] // Verdant Grove heals each Vanguard
    [InlineData("POISONED", "SE-021", "SE-023", 30, 20)]
    [InlineData("SCORCHED", null, null, 60, 80)] // knocked out: the opponent earns a spark
    [InlineData("", null, "SE-022", 60, 70)] // the Domain's damage knocks out too
    public void EndOfTurnEffectsApplyToTheTurnPlayersPicos(string statuses, string gear, string domain, int damage, int expected)
    {
        Board();
        // Any gear goes into the Vanguard zone before Finn.
        if (gear != null) Put(gear, GC.playerVanguardZone);
        BoardCard finn = Put("SE-009", GC.playerVanguardZone);
        if (domain != null) Put(domain, GC.sharedDomainZone);
        // The damage is set before the statuses and the end of turn, so expected = damage + the
        // end-of-turn effects, e.g. 60 + 20 scorch = 80.
        finn.currentDamage = damage;
        foreach (string s in statuses.Split(' ', System.StringSplitOptions.RemoveEmptyEntries)) finn.ApplyStatus(s);
        Engine.Run(() => TM.EndTurn());
        TestHost.Do("wait 2");
        // An expected total of 70 or more is a knockout. Finn's damage reads 0 and the opponent
        // has one spark.
        bool knockedOut = expected >= 70; // its damage is cleared as it leaves the board
        Assert.Equal((knockedOut ? 0 : expected, knockedOut ? 1 : 0), (finn.currentDamage, MatchManager.Instance.opponentSparks));
    }

    [Theory]
    [InlineData(true, "DEFEAT...", "YOU HAVE NO CARDS LEFT TO DRAW.")]
    [InlineData(false, "VICTORY!", "OPPONENT HAS NO CARDS LEFT.")]
    public void DrawingFromAnEmptyDeckLosesTheMatch(bool player, string title, string reason)
    {
        Board();
        (BoardZone empty, BoardZone full) = player ? (GC.playerDeckZone, GC.opponentDeckZone) : (GC.opponentDeckZone, GC.playerDeckZone);
        // The short wait lets the destroyed cards leave the zone before the draws.
        Engine.Run(() => Cards(empty.name).ForEach(c => Object.Destroy(c.gameObject)));
        TestHost.Do("wait 0.1");
        // A draw from the full deck leaves the match going.
        Engine.Run(() => GC.DrawCard(full, GC.playerHandZone, true));
        Assert.Equal(Turn.Player1, TM.currentTurn);
        // A draw from the empty deck ends the match. The prompt's title and reason name the side
        // that ran out.
        Engine.Run(() => GC.DrawCard(empty, GC.opponentHandZone, null));
        Assert.Equal((Turn.GameOver, title), (TM.currentTurn, MatchManager.Instance.messagePromptTitleText.text));
        Assert.EndsWith(reason, MatchManager.Instance.messagePromptText.text);
    }
}
