// J15: the opponent AI plays its turns at every difficulty; rules of AIActionGenerator's offers and OpponentAI's choices.
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class AiTests
{
    private static void BootMatch(int seed, OpponentAI.AIDifficulty difficulty)
    {
        Engine.output = null;
        Host.Boot(new HostOptions { scene = "Match", seed = seed, difficulty = difficulty });
    }

    /// <summary>
    /// True only when the object is found, active in the hierarchy, and its Button is interactable,
    /// so a hidden or greyed-out button counts as unusable.
    /// </summary>
    private static bool Usable(string path)
    {
        GameObject go = Host.Find(path);
        return go != null && go.activeInHierarchy && go.GetComponent<Button>().interactable;
    }

    // The player places a Vanguard, then only ends turns and promotes the first Rearguard when asked; returns the prompt's title at the end
    private static string PlayToTheEnd(int seed, OpponentAI.AIDifficulty difficulty)
    {
        BootMatch(seed, difficulty);
        // Polls in half-second steps, at most 100 times (50 seconds), until End Turn can be
        // clicked, which is when the player may first act.
        for (int i = 0; i < 100 && !Usable("Canvas/Hud/EndTurnButton"); i++) TestHost.Do("wait 0.5");
        // First throws if no Pico Origin was dealt, so the seed passed in must deal one to the
        // player's hand.
        BoardCard origin = GameController.Instance.playerHandZone.GetComponentsInChildren<BoardCard>().First(c => c.currentCardData.type == "Pico" && c.currentCardData.stage == "Origin");
        // The drag source path names the card by its sibling index under PlayerHand, so the index
        // is read just before the drag.
        TestHost.Do($"drag Canvas/Board/PlayerHand/#{origin.transform.GetSiblingIndex()} Canvas/Board/PlayerVanguard", "click Canvas/Hud/EndTurnButton");
        // Caps the match at 600 half-second waits (300 seconds) so a stuck turn ends the loop
        // instead of hanging the test.
        for (int step = 0; step < 600 && TurnManager.Instance.currentTurn != TurnManager.PlayerTurn.GameOver; step++)
        {
            TestHost.Do("wait 0.5");
            string title = MatchManager.Instance.messagePromptTitleText.text;
            // The knockout prompt is checked first because it must be answered before anything
            // else: the first card under Rearguard1 is picked, then Button2 confirms the
            // promotion.
            if (Host.Find("Canvas/MessagePrompt").activeInHierarchy && title == "VANGUARD KNOCKED OUT")
                TestHost.Do("click Canvas/Board/PlayerRearguards/Rearguard1/#0", "click Canvas/MessagePrompt/Button2");
            else if (Usable("Canvas/MessagePrompt/Button2") && title == "END TURN?") TestHost.Do("click Canvas/MessagePrompt/Button2");
            else if (Usable("Canvas/Hud/EndTurnButton")) TestHost.Do("click Canvas/Hud/EndTurnButton");
        }
        // An extra second lets the end-of-match prompt appear; null is returned when it is hidden,
        // which makes the Assert.Contains in the caller fail.
        TestHost.Do("wait 1");
        return Host.Find("Canvas/MessagePrompt").activeInHierarchy ? MatchManager.Instance.messagePromptTitleText.text : null;
    }

    [Theory]
    [InlineData(OpponentAI.AIDifficulty.Easy)]
    [InlineData(OpponentAI.AIDifficulty.Normal)]
    [InlineData(OpponentAI.AIDifficulty.Hard)]
    [InlineData(OpponentAI.AIDifficulty.VeryHard)]
    public void OpponentPlaysEveryTurnToTheEndOfTheMatch(OpponentAI.AIDifficulty difficulty)
    {
        // Seed 8 is the one this test relies on to deal the player a Pico Origin.
        string title = PlayToTheEnd(8, difficulty);
        Assert.Contains(title, new[] { "VICTORY!", "DEFEAT..." });
        Assert.True(TestHost.Logged($"Opponent AI ({difficulty}): Analyzing Board State..."));
        Assert.True(TestHost.Logged("Opponent AI: Turn Complete."));
        TestHost.NoExceptions();
    }

    // A board built directly in the loaded Match scene: the match's own coroutines stopped, every card cleared
    private static GameController BoardOf(OpponentAI.AIDifficulty difficulty)
    {
        BootMatch(1, difficulty);
        TestHost.Do("wait 0.5");
        // Both managers' coroutines are stopped first so the match's own flow does not keep
        // dealing or advancing turns over the board the test builds.
        TurnManager.Instance.StopAllCoroutines();
        GameController.Instance.StopAllCoroutines();
        // Destruction is then given a short wait to complete, so the zones start empty before any
        // card is put.
        foreach (BoardCard card in Object.FindObjectsByType<BoardCard>(FindObjectsSortMode.None)) Object.Destroy(card.gameObject);
        TestHost.Do("wait 0.05");
        // The turn state is set directly to Player2's third turn; tests that need the turn to run
        // call BeginTurn themselves.
        TurnManager.Instance.currentTurn = TurnManager.PlayerTurn.Player2;
        TurnManager.Instance.currentTurnNumber = 3;
        return GameController.Instance;
    }

    private static BoardCard Put(string id, BoardZone zone, bool opponent = true)
    {
        BoardCard card = null;
        Engine.Run(() =>
        {
            // The wrapper prefab is instantiated under the zone's transform, and isOpponentCard is
            // set before Setup so the card's setup sees which side owns it.
            card = Object.Instantiate(GameController.Instance.boardCardWrapperPrefab, zone.transform).GetComponent<BoardCard>();
            card.isOpponentCard = opponent;
            card.Setup(CardDatabase.Instance.GetCardById(id));
        });
        return card;
    }

    /// <summary>
    /// Each offer is formatted as type and card name, then "&gt; target card" and "&gt; target
    /// zone" when present, and the strike index only when above 0; for example "PlayOrigin Emberpup
    /// &gt; Rearguard2".
    /// </summary>
    private static string Offers() => string.Join(", ", AIActionGenerator.GetValidActions().Select(a => $"{a.Type} {a.Card.currentCardData.name}" + (a.TargetCard != null ? " > " + a.TargetCard.currentCardData.name : "") + (a.TargetZone != null ? " > " + a.TargetZone.name : "") + (a.StrikeIndex > 0 ? " " + a.StrikeIndex : "")));

    // Lethal: the strike comes before anything else (the Origin stays in hand), the poisoned Vanguard is not recalled
    // and the opponent's turn waits for the player's promotion; without lethal the poisoned Vanguard is recalled and the Origin played
    [Theory]
    [InlineData(OpponentAI.AIDifficulty.Normal, true)]
    [InlineData(OpponentAI.AIDifficulty.Hard, true)]
    [InlineData(OpponentAI.AIDifficulty.VeryHard, true)]
    [InlineData(OpponentAI.AIDifficulty.Normal, false)]
    [InlineData(OpponentAI.AIDifficulty.VeryHard, false)]
    public void LethalStrikeComesFirstAndNoRecallWithLethal(OpponentAI.AIDifficulty difficulty, bool lethal)
    {
        GameController gc = BoardOf(difficulty);
        Put("SE-026", gc.opponentVanguardZone);
        Put("SE-026", gc.opponentVanguardZone);
        // Sparkit goes in last on the Vanguard zone and is the one the lethal case expects
        // GetActivePico to return.
        BoardCard sparkit = Put("SE-006", gc.opponentVanguardZone);
        sparkit.ApplyStatus("POISONED");
        Put("SE-004", gc.opponentRearguardZones[0]);
        BoardCard origin = Put("SE-001", gc.opponentHandZone);
        BoardCard ripplet = Put("SE-004", gc.playerVanguardZone, false);
        ripplet.currentDamage = lethal ? 30 : 0; // Chain Zap deals 40 to Ripplet (weak to Volt)
        Put("SE-001", gc.playerRearguardZones[0], false);
        Put("SE-027", gc.opponentDeckZone);
        Put("SE-027", gc.playerDeckZone, false);

        // The opponent turn is started inside Engine.Run, then 20 seconds of game time let the AI
        // finish its plays.
        Engine.Run(() => TurnManager.Instance.BeginTurn(TurnManager.PlayerTurn.Player2));
        TestHost.Do("wait 20");

        // With lethal, the Origin stays in hand because the strike ends the turn's play; without
        // lethal, it has been played elsewhere.
        Assert.Equal(lethal, origin.transform.parent == gc.opponentHandZone.transform);
        Assert.Equal(!lethal, TestHost.Logged("recalls <color=#F59E0B>Sparkit</color>"));
        Assert.Equal(lethal ? "Sparkit" : "Ripplet", gc.opponentVanguardZone.GetActivePico().currentCardData.name);
        // The knockout of the player's Vanguard awards the opponent one spark; no strike lands
        // without lethal.
        Assert.Equal(lethal ? 1 : 0, MatchManager.Instance.opponentSparks);
        if (lethal)
        {
            Assert.Equal(("VANGUARD KNOCKED OUT", "OPPONENT'S TURN"), (MatchManager.Instance.messagePromptTitleText.text, TurnManager.Instance.turnText.text));
            // The player promotes the first card in Rearguard1 and confirms; the 6-second wait
            // lets the opponent's turn finish and pass to the player.
            TestHost.Do("click Canvas/Board/PlayerRearguards/Rearguard1/#0", "click Canvas/MessagePrompt/Button2", "wait 6");
        }
        Assert.Equal("YOUR TURN", TurnManager.Instance.turnText.text);
        TestHost.NoExceptions();
    }

    // What the generator offers the opponent: Origins to the lowest free Rearguard, upgrades, Flux only where useful
    // (a missing element counts however much other Flux is attached), Gear, one Agent, Domain, Flux and recall a turn, unused abilities;
    // no strike the Vanguard cannot pay for
    [Theory]
    [InlineData("", "-")]
    [InlineData("flux", "PlayFlux")]
    [InlineData("agent", "PlayAgent")]
    [InlineData("domain", "PlayDomain")]
    [InlineData("recall", "Recall")]
    [InlineData("ability", "UseAbility")]
    public void GeneratorOffersLegalAndUsefulPlays(string usedThisTurn, string withheld)
    {
        GameController gc = BoardOf(OpponentAI.AIDifficulty.Normal);
        Put("SE-026", gc.opponentVanguardZone);
        Put("SE-026", gc.opponentVanguardZone);
        Put("SE-004", gc.opponentVanguardZone);
        Put("SE-006", gc.opponentRearguardZones[0]);
        Put("SE-027", gc.opponentRearguardZones[2]);
        Put("SE-027", gc.opponentRearguardZones[2]);
        // Only the "ability" case marks this card's ability as already used, which removes its
        // UseAbility offer.
        Put("SE-008", gc.opponentRearguardZones[2]).hasUsedAbilityThisTurn = usedThisTurn == "ability";
        foreach (string id in new[] { "SE-025", "SE-026", "SE-001", "SE-005", "SE-011", "SE-023", "SE-021" }) Put(id, gc.opponentHandZone);
        Put("SE-001", gc.playerVanguardZone, false);
        TurnManager tm = TurnManager.Instance;
        // At most one flag is set per case; the empty case sets none, so every offer is expected.
        tm.hasPlayedFluxThisTurn = usedThisTurn == "flux";
        tm.hasPlayedAgentThisTurn = usedThisTurn == "agent";
        tm.hasPlayedDomainThisTurn = usedThisTurn == "domain";
        tm.hasRecalledVanguardThisTurn = usedThisTurn == "recall";
        // The expected offers are listed in the generator's own order, since the comparison is an
        // exact string match.
        string all = "PlayFlux Hydro Flux > Ripplet, PlayFlux Hydro Flux > Sparkit, PlayFlux Volt Flux > Sparkit, PlayOrigin Emberpup > Rearguard2, "
            + "PlayUpgrade Torrentail > Ripplet, PlayAgent Harvest the Spark, PlayDomain Verdant Grove, PlayGear Aegis Plate > Ripplet, "
            + "PlayGear Aegis Plate > Sparkit, PlayGear Aegis Plate > Mossling, Recall Ripplet > Sparkit, Recall Ripplet > Mossling, UseAbility Mossling";
        // Every offer whose text starts with the withheld type is dropped; "-" starts none, and
        // "PlayFlux" drops all three Flux offers, leaving 10 of the 13.
        Assert.Equal(string.Join(", ", all.Split(", ").Where(o => !o.StartsWith(withheld))), Offers());
    }
}
