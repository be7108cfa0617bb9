// Deck manager jobs J8 (hub) and J9 (editor) through the example's scene, the editor's rules and Save's checks.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Firebase.Auth;
using GameServerStub;
using Newtonsoft.Json.Linq;
using UnityEngine.UI;
using Xunit;
using static TestHost;

public class DeckManagerTests
{
    /// <summary>
    /// Hierarchy paths given to Do, Screen and Host.Find. Grid is the editor's collection grid,
    /// nested under the editor panel.
    /// </summary>
    const string Hub = "Canvas/DeckManager/HubPanel", Ed = "Canvas/DeckManager/EditorPanel", Grid = Ed + "/CollectionScroll/Viewport/Grid", Msg = "Canvas/DeckManager/MessagePrompt";
    /// <summary>
    /// Ten ids at 4 each make 40, plus 20 of SE-024, for 60 cards: the full count that Save needs.
    /// </summary>
    const string Fire = "SE-001:4,SE-002:4,SE-003:4,SE-004:4,SE-005:4,SE-006:4,SE-007:4,SE-008:4,SE-009:4,SE-010:4,SE-024:20";
    // Out of order on purpose: 13 Pico (1 Origin), 8 Agent, 4 Gear, 4 Domain, 31 Flux
    const string Lean = "SE-025:20,SE-022:4,SE-011:4,SE-005:4,SE-024:11,SE-020:4,SE-001:1,SE-012:4,SE-003:4,SE-002:4";

    /// <summary>
    /// Turns an "id:count" list into a JSON object of id to integer, e.g. "SE-001:4,SE-024:20"
    /// gives {"SE-001":4,"SE-024":20}. Empty entries are dropped, so a trailing comma is harmless,
    /// but an entry without a colon throws on p[1].
    /// </summary>
    public static JObject Cards(string spec) => new JObject(spec.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(e => e.Split(':')).Select(p => new JProperty(p[0], int.Parse(p[1]))));

    /// <summary>
    /// A null body makes a GET, any other body a POST. The body's JSON text is posted under a
    /// bearer token to the given endpoint of the API.
    /// </summary>
    public static WebResponse Call(string token, string endpoint, JObject body = null) =>
        GameServer.Current.Handle(body == null ? "GET" : "POST", "https://api.cardgame.example/api/" + endpoint, new Dictionary<string, string> { ["Authorization"] = "Bearer " + token }, body?.ToString());

    /// <summary>
    /// Every caller here keeps the default deckId of -1, so each call saves a new deck.
    /// </summary>
    public static WebResponse SaveDeck(string token, string name, string spec, int id = -1) =>
        Call(token, "save-deck", new JObject { ["deckId"] = id, ["deckName"] = name, ["deckList"] = Cards(spec) });

    // The Auth scene's register job, done directly: auth account, then profile
    public static string NewUser(string email, bool profile = true)
    {
        // Blocks on the sign-up task with a fixed password. The account is created on whichever
        // auth instance the booted scene set up.
        FirebaseUser user = FirebaseAuth.DefaultInstance.CreateUserWithEmailAndPasswordAsync(email, "secret123").Result.User;
        string token = user.TokenAsync(false).Result;
        if (profile) Assert.Equal(200, Call(token, "save-user", new JObject { ["firebaseUid"] = user.UserId, ["displayName"] = email.Split('@')[0] }).code);
        return token;
    }

    /// <summary>
    /// Reads seed.json from the test binary's folder, fresh on each call, so edits to the result
    /// never leak between tests.
    /// </summary>
    public static JObject Seed() => JObject.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "seed.json")));

    // The seed, but new users own 6 Emberpup SE-001, 3 Blazehound SE-002 and 4 of SE-029, a second "Emberpup"
    public static GameServer RichServer()
    {
        // The twin is a deep clone, so changing its id leaves the first card untouched.
        JObject seed = Seed(), twin = (JObject)seed["cards"][0].DeepClone();
        twin["id"] = "SE-029";
        ((JArray)seed["cards"]).Add(twin);
        // The first two collection entries are edited by position, which relies on the seed
        // listing SE-001 and SE-002 first.
        JArray owned = (JArray)seed["newUserCollection"];
        owned[0]["quantity"] = 6;
        owned[1]["quantity"] = 3;
        owned.Add(new JObject { ["card_id"] = "SE-029", ["quantity"] = 4 });
        // FromSeed takes a file path, so the edited seed is written to a temp file that only lives
        // for the FromSeed call.
        string path = Path.GetTempFileName();
        File.WriteAllText(path, seed.ToString());
        GameServer server = GameServer.FromSeed(path);
        File.Delete(path);
        return server;
    }

    // Boots, signs up (the Title loads), saves the decks on the server, opens Decks from the Title
    static string Enter(bool rich, params (string name, string spec)[] decks)
    {
        Boot("Auth");
        // The rich server replaces the one Boot installed before any account exists, so the new
        // user gets the rich collection.
        if (rich) GameServer.Current = RichServer();
        string token = NewUser("deck@test.com");
        // The decks are saved through the API before the Decks screen opens, so the hub loads them
        // on entry. Each save must return 200.
        foreach (var deck in decks) Assert.Equal(200, SaveDeck(token, deck.name, deck.spec).code);
        Do("wait 0.5", "click Canvas/TitleMenu/DecksButton", "wait 0.5");
        return token;
    }

    /// <summary>
    /// Screen lines read "path/field: value". Keeps lines whose path ends in the field and returns
    /// what follows the first ": ", e.g. ".../CardCountText: 0/60" gives "0/60".
    /// </summary>
    static string[] Texts(string path, string field) => Screen(path).Split('\n')
        .Where(l => l.Contains("/" + field + ": ")).Select(l => l.Substring(l.IndexOf(": ") + 2)).ToArray();

    /// <summary>
    /// Single throws on zero or several matches, so One also asserts that the field appears exactly
    /// once under the path.
    /// </summary>
    static string One(string path, string field) => Texts(path, field).Single();
    /// <summary>
    /// Tuple order is (Equip, Edit, Delete).
    /// </summary>
    static (bool, bool, bool) HubButtons() => (Shown(Hub + "/EquipButton"), Shown(Hub + "/EditButton"), Shown(Hub + "/DeleteButton"));
    /// <summary>
    /// A missing object counts as hidden rather than throwing.
    /// </summary>
    static bool Shown(string path) => Host.Find(path)?.activeInHierarchy == true;
    /// <summary>
    /// The slot's child is chosen by card type: Pico and Flux have their own, every other type uses
    /// CommandCard. For example, SE-024 gives ".../EditorSlot_SE-024/FluxCard".
    /// </summary>
    static string Slot(string id) => $"{Grid}/EditorSlot_{id}/" + CardDatabase.Instance.GetCardById(id).type switch { "Pico" => "PicoCard", "Flux" => "FluxCard", _ => "CommandCard" };

    // "SE-001:4,SE-024:-2": clicks add (or remove) on each card's slot
    static void Click(string spec)
    {
        foreach (string[] p in spec.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(e => e.Split(':')))
        {
            // A negative count clicks remove |n| times, e.g. "SE-024:-5" clicks remove five times.
            int n = int.Parse(p[1]);
            for (int i = 0; i < Math.Abs(n); i++) Do($"click {Slot(p[0])}/{(n > 0 ? "add" : "remove")}Button");
        }
    }

    /// <summary>
    /// Looks up the deck by name on the server. It returns null when no deck has that name, which
    /// the tests use to confirm a deletion.
    /// </summary>
    static JToken Deck(string token, string name) => JObject.Parse(Call(token, "get-decks").text)["decks"].FirstOrDefault(d => (string)d["deck_name"] == name);

    // --- J8 ---
    [Fact]
    public void HubShowsEquippedDeckAndTilesThenEquipsDeletesAndGoesBack()
    {
        string token = Enter(false, ("Fire Deck", Fire), ("Lean Deck", Lean));
        // Fire Deck was saved first and shows as the equipped deck.
        Assert.Equal("Fire Deck", One(Hub, "EquippedDeckNameText"));
        // Tile #1 is Lean Deck. Each of its lines is stripped to the text after ": ", and the type
        // totals come out in a fixed order whatever the order of the saved spec.
        Assert.Equal(new[] { "Lean Deck", "Pico: 13", "Agent: 8", "Gear: 4", "Domain: 4", "Flux: 31" }, Screen(Hub + "/MyDecks/#1").Split('\n').Select(l => l.Substring(l.IndexOf(": ") + 2)));

        // The equipped deck offers only Edit, since it can be neither equipped again nor deleted.
        // A click on any other tile shows all three buttons.
        Do($"click {Hub}/MyDecks/#0/deckNameText");
        Assert.Equal((false, true, false), HubButtons());
        Do($"click {Hub}/MyDecks/#1");
        Assert.Equal((true, true, true), HubButtons());

        Do($"click {Hub}/EquipButton", "wait 0.2");
        Assert.Equal("Lean Deck", One(Hub, "EquippedDeckNameText"));
        // The equipped list runs by card id (SE-001 Emberpup first, SE-025 Hydro Flux last), not
        // in the order the deck was saved.
        Assert.Equal(new[] { "Emberpup", "Blazehound", "Infernox", "Torrentail", "Harvest the Spark", "Scout Report", "Ember Blade", "Volcanic Rift", "Pyro Flux", "Hydro Flux" }, Texts(Hub + "/EquippedDeck", "cardNameText"));
        // Equipping is also stored on the server, as is_active_deck 1.
        Assert.Equal(1, (int)Deck(token, "Lean Deck")["is_active_deck"]);

        // Fire Deck is no longer equipped, so it can be deleted. It disappears from both the hub
        // and the server.
        Do($"click {Hub}/MyDecks/#0", $"click {Hub}/DeleteButton", "wait 0.2");
        Assert.Equal(new[] { "Lean Deck" }, Texts(Hub + "/MyDecks", "deckNameText"));
        Assert.Null(Deck(token, "Fire Deck"));

        // Both Escape and the hub's BackButton lead back to the Title menu.
        Do("key escape", "wait 0.2");
        Assert.True(Shown("Canvas/TitleMenu"));
        Do("click Canvas/TitleMenu/DecksButton", "wait 0.5", $"click {Hub}/BackButton", "wait 0.2");
        Assert.True(Shown("Canvas/TitleMenu"));
        NoExceptions();
    }

    // --- J9 ---
    [Fact]
    public void EditorBuildsFiltersInspectsCancelsAndSavesANewDeck()
    {
        Enter(false);
        Do($"click {Hub}/NewButton");
        // A new deck starts empty under the placeholder name. The slots show the owned counts: 4
        // Emberpup and 20 Pyro Flux in the plain seed.
        Assert.Equal(("0/60", "[New Deck]"), (One(Ed, "CardCountText"), Screen(Ed + "/DeckNameInput").Split(": ")[1]));
        Assert.Equal(("x4", "x20"), (One(Slot("SE-001"), "quantityText"), One(Slot("SE-024"), "quantityText")));

        // The clicks add 1 + 1 + 2 = 4 cards. The list shows them by card id, not in click order.
        Click("SE-024:1,SE-011:1,SE-001:2");
        Assert.Equal("4/60", One(Ed, "CardCountText"));
        Assert.Equal(new[] { "Emberpup", "Harvest the Spark", "Pyro Flux" }, Texts(Ed + "/CardsInDeck", "cardNameText"));

        // A list row scrolls the grid to its card and pops it
        ScrollRect scroll = Host.Find(Ed + "/CollectionScroll").GetComponent<ScrollRect>();
        // The grid is scrolled to the bottom first, so that the jump back to 1 (the top) can be
        // seen.
        scroll.verticalNormalizedPosition = 0f;
        Do($"click {Ed}/CardsInDeck/#2/cardNameText", "wait 0.3");
        Assert.Equal(1f, scroll.verticalNormalizedPosition);
        Assert.Equal("Pyro Flux", One("Canvas/GlobalHoverLayer/HoverDummy_EditorSlot_SE-024", "nameText"));

        // Toggles and sorts as in the card index
        Do($"toggle {Ed}/Filters/PicoToggle off", $"choose {Ed}/Filters/SortDropdown 2");
        // With Pico hidden, SE-001's slot is inactive. The first three visible slots then read in
        // alphabetical order.
        Assert.False(Shown($"{Grid}/EditorSlot_SE-001"));
        Assert.Equal(new[] { "Aegis Plate", "Battle Stance", "Bio Flux" }, Enumerable.Range(0, 3).Select(i => One($"{Grid}/#{i}", "nameText")));
        // The default filters are restored so that later Slot lookups find the Pico slots again.
        Do($"toggle {Ed}/Filters/PicoToggle on", $"choose {Ed}/Filters/SortDropdown 0");

        // A click on a card inspects it; Escape closes the card only
        Do($"click {Grid}/EditorSlot_SE-020", "wait 0.2");
        Assert.Equal("Ember Blade", One("CardRig(Clone)", "nameText"));
        Do("key escape", "wait 0.1");
        Assert.Null(Host.Find("CardRig(Clone)"));
        Assert.True(Shown(Ed));

        // Cancel with changes asks first
        Do($"click {Ed}/CancelButton");
        // The editor has unsaved changes here, so Cancel asks first. The prompt's own CancelButton
        // keeps the editor open.
        Assert.Equal("Unsaved Changes", One("Canvas/DeckManager/ConfirmPrompt", "TitleText"));
        Do("click Canvas/DeckManager/ConfirmPrompt/CancelButton");
        Assert.True(Shown(Ed));

        // 4 in the deck plus 2+19+20+4+4+4+3 = 56 added makes 60. SE-001 ends at 4 and SE-024 at
        // 20.
        Click("SE-001:2,SE-024:19,SE-025:20,SE-004:4,SE-006:4,SE-008:4,SE-012:3");
        Assert.Equal("60/60", One(Ed, "CardCountText"));
        Do($"type {Ed}/DeckNameInput Spark Rush", $"click {Ed}/SaveButton", "wait 0.2");
        Assert.Equal("Deck Saved", One(Msg, "TitleText"));
        Do($"click {Msg}/OkayButton", "wait 0.2");
        Assert.Equal(new[] { "Spark Rush" }, Texts(Hub + "/MyDecks", "deckNameText"));

        // Edit without changes: Cancel leaves at once
        Do($"click {Hub}/MyDecks/#0", $"click {Hub}/EditButton", $"click {Ed}/CancelButton");
        // The editor closes straight to the hub, with no confirm prompt.
        Assert.Equal((true, false), (Shown(Hub), Shown("Canvas/DeckManager/ConfirmPrompt")));
        NoExceptions();
    }

    // Rich collection: 6 Emberpup, 3 Blazehound, 20 of each Flux
    [Theory]
    [InlineData("SE-001:6", "SE-001", 4)]                           // at most 4 of a name, though 6 owned
    [InlineData("SE-002:5", "SE-002", 3)]                           // no more than owned
    [InlineData("SE-024:25", "SE-024", 20)]                         // Flux past 4, up to owned
    [InlineData("SE-024:20,SE-025:20,SE-026:20,SE-027:2", "SE-027", 0)] // at most 60 cards
    [InlineData("SE-024:3,SE-024:-5", "SE-024", 0)]                 // remove stops at none
    public void EditorAddAndRemoveObeyTheRules(string clicks, string card, int expected)
    {
        Enter(true);
        Do($"click {Hub}/NewButton");
        // The rich server's collection shows 6 owned Emberpup.
        Assert.Equal("x6", One(Slot("SE-001"), "quantityText"));
        Click(clicks);
        // Beyond the target slot, two rules must hold after any clicks: the count text equals the
        // sum of every slot's in-deck number, and the deck list has one row per nonzero slot. In
        // the 60-card row, 20+20+20 fills the deck, so both SE-027 clicks do nothing.
        Assert.Equal(expected.ToString(), One(Slot(card), "qtyInDeckText"));
        string[] inDeck = Texts(Grid, "qtyInDeckText");
        Assert.Equal($"{inDeck.Sum(int.Parse)}/60", One(Ed, "CardCountText"));
        Assert.Equal(inDeck.Count(q => q != "0"), Texts(Ed + "/CardsInDeck", "cardNameText").Length);
        NoExceptions();
    }

    // Edits of the saved "Lean Deck", then Save; "gone": another device deleted it meanwhile, so the server refuses
    [Theory]
    [InlineData("Bad_Name!", "", false, "Invalid Name", "only letters, numbers, spaces, and hyphens")]
    [InlineData("fire DECK", "", false, "Invalid Name", "already have a deck with this name")]
    [InlineData("Lean Deck", "SE-024:-1", false, "Invalid Deck", "This deck has 59/60 cards")]
    [InlineData("Lean Deck", "SE-001:-1,SE-024:1", false, "Invalid Deck", "at least 1 Origin Pico")]
    [InlineData("Lean Two", "SE-002:-1,SE-004:1", false, "Deck Saved", "'Lean Two' was saved")]
    [InlineData("Lean Two", "SE-002:-1,SE-004:1", true, "Save Failed", "Could not save deck:\nDeck not found.")]
    public void SaveChecksTheDeckAndShowsTheServersAnswer(string name, string clicks, bool gone, string title, string body)
    {
        string token = Enter(false, ("Fire Deck", Fire), ("Lean Deck", Lean));
        // Lean Deck is tile #1. Its name is replaced by the row's name before the clicks.
        Do($"click {Hub}/MyDecks/#1", $"click {Hub}/EditButton", $"type {Ed}/DeckNameInput {name}");
        Click(clicks);
        // The deck is deleted through the API while the editor still holds it. Save then meets a
        // server that no longer has the deck.
        if (gone) Assert.Equal(200, Call(token, "delete-deck", new JObject { ["deckId"] = Deck(token, "Lean Deck")["deck_id"] }).code);
        Do($"click {Ed}/SaveButton", "wait 0.2");
        Assert.Equal(title, One(Msg, "TitleText"));
        Assert.Contains(body, Screen(Msg + "/BodyText"));
        Do($"click {Msg}/OkayButton", "wait 0.2");
        // A saved rename replaces Lean Deck in the hub. Every refusal leaves the editor open.
        if (title == "Deck Saved") Assert.Equal(new[] { "Fire Deck", "Lean Two" }, Texts(Hub + "/MyDecks", "deckNameText"));
        else Assert.True(Shown(Ed));
        // Lean Two holds one SE-004 only when it was saved. A missing deck, or a deck without
        // SE-004, reads as 0 through the null checks.
        Assert.Equal(title == "Deck Saved" ? 1 : 0, (int)(Deck(token, "Lean Two")?["deck_list"]["SE-004"] ?? 0));
        NoExceptions();
    }
}
