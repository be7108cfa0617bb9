// The game server's deck and collection rules that the deck manager rests on (save-deck, equip-deck,
// delete-deck, a new user's collection), called as the scripts call them.
using System.Linq;
using Firebase.Auth;
using GameServerStub;
using Newtonsoft.Json.Linq;
using Xunit;
using static DeckManagerTests;

public class GameServerTests
{
    // Owned (rich seed): 6 SE-001 and 4 SE-029 (both "Emberpup"), 3 SE-002, 4 of the others, 20 of each Flux
    const string Base = "SE-001:4,SE-003:4,SE-004:4,SE-005:4,SE-006:4,SE-007:4,SE-008:4,SE-009:4,SE-010:4,SE-024:20,SE-025:4";
    const string NoOrigin = "SE-001:0,SE-004:0,SE-006:0,SE-008:0,SE-009:0,SE-010:0,SE-011:4,SE-012:4,SE-013:4,SE-014:4,SE-015:4,SE-016:4";
    private readonly string token;

    public GameServerTests()
    {
        FirebaseAuth.Reset();
        GameServer.Current = RichServer();
        token = NewUser("rules@test.com");
    }

    // Base with `changes` applied over it (a 0 drops the card)
    static string With(string changes)
    {
        JObject list = Cards(Base);
        foreach (JProperty p in Cards(changes).Properties()) list[p.Name] = p.Value;
        return string.Join(",", list.Properties().Where(p => (int)p.Value != 0).Select(p => p.Name + ":" + p.Value));
    }

    JArray Decks() => (JArray)JObject.Parse(Call(token, "get-decks").text)["decks"];

    [Theory]
    [InlineData("Fresh-Deck 2", "", null)]                              // Flux past 4 is fine
    [InlineData("Bad_Name", "", "1-64 letters, numbers, spaces or hyphens")]
    [InlineData(" ", "", "cannot be empty")]
    [InlineData("TAKEN deck", "", "already have a deck named 'TAKEN deck'")]
    [InlineData("Fresh", "SE-025:3", "exactly 60 cards (this one has 59)")]
    [InlineData("Fresh", "SE-025:3,SE-999:1", "Unknown card: SE-999")]
    [InlineData("Fresh", "SE-003:0,SE-002:4", "You own 3 of SE-002")]
    [InlineData("Fresh", "SE-003:3,SE-001:5", "At most 4 cards named 'Emberpup' are allowed (the deck has 5)")]
    [InlineData("Fresh", "SE-003:3,SE-029:1", "At most 4 cards named 'Emberpup' are allowed (the deck has 5)")]
    [InlineData("Fresh", NoOrigin, "at least 1 Origin Pico")]
    public void SaveDeckRules(string name, string changes, string error)
    {
        Assert.Equal(200, SaveDeck(token, "Taken Deck", Base).code);
        WebResponse answer = SaveDeck(token, name, With(changes));
        Assert.Equal(error == null ? 200 : 400, answer.code);
        if (error != null) Assert.Contains(error, (string)JObject.Parse(answer.text)["error"]);
        Assert.Equal(error == null ? 2 : 1, Decks().Count);
    }

    [Fact]
    public void FirstDeckIsActiveEquipMovesItAndSavingUnderItsIdUpdates()
    {
        SaveDeck(token, "One", Base);
        SaveDeck(token, "Two", Base);
        Assert.Equal(new[] { 1, 0 }, Decks().Select(d => (int)d["is_active_deck"]));

        Assert.Equal(200, Call(token, "equip-deck", new JObject { ["deckId"] = 2 }).code);
        Assert.Equal(new[] { 0, 1 }, Decks().Select(d => (int)d["is_active_deck"]));
        Assert.Equal(404, Call(token, "equip-deck", new JObject { ["deckId"] = 99 }).code);

        Assert.Equal(200, SaveDeck(token, "one", Base, 1).code);
        Assert.Equal(new[] { "one", "Two" }, Decks().Select(d => (string)d["deck_name"]));
        Assert.Equal(404, SaveDeck(token, "Three", Base, 99).code);
    }

    [Theory]
    [InlineData(1, 400, "The equipped deck cannot be deleted.")] // the first deck, active
    [InlineData(2, 200, null)]
    [InlineData(99, 404, "Deck not found.")]
    public void DeleteDeckRefusesTheActiveDeckAndUnknownIds(int id, int code, string error)
    {
        SaveDeck(token, "One", Base);
        SaveDeck(token, "Two", Base);
        WebResponse answer = Call(token, "delete-deck", new JObject { ["deckId"] = id });
        Assert.Equal(code, answer.code);
        Assert.Equal(error, (string)JObject.Parse(answer.text)["error"]);
        Assert.Equal(code == 200 ? new[] { "One" } : new[] { "One", "Two" }, Decks().Select(d => (string)d["deck_name"]));
    }

    [Fact]
    public void ANewUserReceivesTheSeedsCollectionAfterSaveUser()
    {
        GameServer.Current = GameServer.FromSeed();
        string fresh = NewUser("new@test.com", false);
        Assert.Empty(JObject.Parse(Call(fresh, "get-collection").text)["collection"]);

        Call(fresh, "save-user", new JObject { ["firebaseUid"] = FirebaseAuth.DefaultInstance.CurrentUser.UserId, ["displayName"] = "Newbie" });
        Assert.True(JToken.DeepEquals(Seed()["newUserCollection"], JObject.Parse(Call(fresh, "get-collection").text)["collection"]));
    }
}
