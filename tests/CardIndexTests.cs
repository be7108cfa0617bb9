// J7 card index: the gallery of every card, its hover pop-out, its type toggles, its five sorts, the viewer and the way back.
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;

/// <summary>
/// Drives the card index scene through TestHost and reads the grid as the names of its active slots
/// in sibling order. Each comparison therefore checks both which cards are shown and the order they
/// appear in.
/// </summary>
public class CardIndexTests
{
    private const string Grid = "Canvas/CardIndex/Grid";

    // Slot names for card numbers written as "1-10 22 23 ..."
    private static List<string> Slots(string numbers) => numbers.Split(' ').SelectMany(part =>
    {
        // A single number has one end, so ends[0] and ends[^1] are equal and the range holds just
        // that number. "22" gives Slot_SE-022, and "1-3" gives Slot_SE-001 to Slot_SE-003.
        string[] ends = part.Split('-');
        int first = int.Parse(ends[0]), last = int.Parse(ends[^1]);
        // Ranges must run upward, because a part like "5-3" gives a negative count, which
        // Enumerable.Range rejects.
        return Enumerable.Range(first, last - first + 1);
    }).Select(n => $"Slot_SE-{n:000}").ToList();

    // The active slots under the Grid in sibling order
    private static List<string> VisibleSlots()
    {
        List<string> names = new List<string>();
        // Iterating a Transform walks its direct children in sibling order, which is the order the
        // grid lays them out in.
        foreach (Transform slot in Host.Find(Grid).transform)
        {
            // activeSelf is the slot's own flag, so hidden slots drop out even though the Grid
            // itself stays active.
            if (slot.gameObject.activeSelf) names.Add(slot.name);
        }
        return names;
    }

    /// <summary>
    /// Host.Find can return null, and the type pattern turns that into false instead of throwing.
    /// </summary>
    private static bool Active(string path) => Host.Find(path) is GameObject go && go.activeInHierarchy;

    [Fact]
    public void GalleryShowsEveryCardOpensTheViewerAndReturnsToTitle()
    {
        TestHost.Boot("Title");
        TestHost.Do("click Canvas/TitleMenu/CardsButton", "wait 1");
        // With nothing filtered or sorted, all 28 slots are active in id order.
        Assert.Equal(Slots("1-28"), VisibleSlots());
        foreach (CardData card in CardDatabase.Instance.allCards)
        {
            string view = card.type == "Pico" ? "PicoCard" : card.type == "Command" ? "CommandCard" : "FluxCard";
            string slot = $"{Grid}/Slot_{card.id}";
            // Exactly one of the three views is active in each slot, chosen by type: Pico and
            // Command each have their own view, and every other type uses the Flux view.
            Assert.Equal(new[] { view }, new[] { "PicoCard", "CommandCard", "FluxCard" }.Where(v => Active($"{slot}/{v}")));
            Assert.Contains($"{slot}/{view}/nameText: {card.name}", TestHost.Screen(slot));
        }

        // Clicking a slot opens the enlarged viewer over the background. Escape then closes only
        // the viewer and stays in the card index.
        TestHost.Do("click " + Grid + "/Slot_SE-021", "wait 0.2");
        Assert.Contains("CardRig(Clone)/CommandCard/nameText: Aegis Plate", TestHost.Screen("CardRig(Clone)"));
        Assert.True(Active("Canvas/CardIndex/BackgroundFuzz"));
        TestHost.Do("key escape", "wait 0.2");
        Assert.Null(Host.Find("CardRig(Clone)"));
        Assert.False(Active("Canvas/CardIndex/BackgroundFuzz"));
        Assert.Equal("CardIndex", SceneManager.GetActiveScene().name);

        // Hover pops the slot's card out onto the hover layer; the pointer may move onto the copy, whose click opens the viewer
        const string Layer = "Canvas/GlobalHoverLayer", Copy = Layer + "/HoverDummy_Slot_SE-001";
        TestHost.Do($"hover {Grid}/Slot_SE-001", "wait 0.2");
        Assert.Contains($"{Copy}/PicoCard/nameText: Emberpup", TestHost.Screen(Layer));
        // While the card is popped out, the slot itself no longer shows it.
        Assert.DoesNotContain("Emberpup", TestHost.Screen($"{Grid}/Slot_SE-001"));
        TestHost.Do($"hover {Copy}", $"click {Copy}", "wait 0.2");
        Assert.Contains("CardRig(Clone)/PicoCard/nameText: Emberpup", TestHost.Screen("CardRig(Clone)"));
        TestHost.Do("key escape", "wait 0.2");
        // Escape closes the viewer but the copy remains, because the pointer is still on it.
        Assert.NotNull(Host.Find(Copy));
        // A hover with no target moves the pointer off, which empties the layer and puts the card
        // back in its slot.
        TestHost.Do("hover", "wait 0.2");
        Assert.Equal("", TestHost.Screen(Layer));
        Assert.Contains($"{Grid}/Slot_SE-001/PicoCard/nameText: Emberpup", TestHost.Screen($"{Grid}/Slot_SE-001"));

        // Clicking the card view inside a slot also opens the viewer, and right-clicking the
        // background closes it.
        TestHost.Do("click " + Grid + "/Slot_SE-003/PicoCard", "wait 0.2");
        Assert.Contains("CardRig(Clone)/PicoCard/nameText: Infernox", TestHost.Screen("CardRig(Clone)"));
        TestHost.Do("rclick Canvas/CardIndex/BackgroundFuzz", "wait 0.2");
        Assert.Null(Host.Find("CardRig(Clone)"));

        // With no viewer open, Escape leaves for Title, and the Back button does the same.
        TestHost.Do("key escape", "wait 0.2");
        Assert.Equal("Title", SceneManager.GetActiveScene().name);
        TestHost.Do("click Canvas/TitleMenu/CardsButton", "wait 1", "click Canvas/CardIndex/BackButton", "wait 0.2");
        Assert.Equal("Title", SceneManager.GetActiveScene().name);
        Assert.Contains("SPARK ENIGMA", TestHost.Screen());
        TestHost.NoExceptions();
    }

    /// <summary>
    /// Each toggle hides exactly its own id range; for example, GearToggle off leaves 1-19 and
    /// 22-28. Turning it back on restores all 28 slots in order.
    /// </summary>
    [Theory]
    [InlineData("PicoToggle", "1-10")]
    [InlineData("AgentToggle", "11-19")]
    [InlineData("GearToggle", "20-21")]
    [InlineData("DomainToggle", "22-23")]
    [InlineData("FluxToggle", "24-28")]
    public void EachTypeToggleHidesAndShowsItsCards(string toggle, string its)
    {
        // The first card is popped out by the pointer when its toggle hides it, and comes back with its view
        string popped = $"{Grid}/{Slots(its)[0]}";
        TestHost.Boot("CardIndex");
        TestHost.Do("wait 1", $"hover {popped}", "wait 0.2", $"toggle Canvas/CardIndex/Filters/{toggle} off", "wait 0.2");
        Assert.Equal(Slots("1-28").Except(Slots(its)), VisibleSlots());
        // Hiding the hovered card also clears its copy from the hover layer.
        Assert.Equal("", TestHost.Screen("Canvas/GlobalHoverLayer"));
        TestHost.Do($"toggle Canvas/CardIndex/Filters/{toggle} on");
        Assert.Equal(Slots("1-28"), VisibleSlots());
        Assert.Contains("/nameText: ", TestHost.Screen(popped));
        TestHost.NoExceptions();
    }

    // A view set up again for a card whose art is not found shows no art rather than the previous card's released one
    [Theory]
    [InlineData("SE-001")]
    [InlineData("SE-021")]
    public void AViewSetUpAgainDropsThePreviousCardsArt(string id)
    {
        TestHost.Boot("CardIndex");
        TestHost.Do("wait 1");
        GameObject slot = Host.Find($"{Grid}/Slot_{id}");
        CardUI pico = slot.GetComponentInChildren<CardUI>();
        CommandCardUI command = slot.GetComponentInChildren<CommandCardUI>();
        Image art = pico != null ? pico.cardArtImage : command.cardArtImage;
        Assert.NotNull(art.sprite);
        // The JSON round trip makes a separate copy, so the rename leaves the database entry
        // untouched. The name is the only field that differs.
        CardData artless = JsonConvert.DeserializeObject<CardData>(JsonConvert.SerializeObject(CardDatabase.Instance.GetCardById(id)));
        artless.name = "Unpainted";
        // Inside one frame, only the view component this slot actually has is set up again.
        Engine.Frame(() => { pico?.SetupCard(artless); command?.SetupCard(artless); });
        Assert.Null(art.sprite);
        Assert.Contains("nameText: Unpainted", TestHost.Screen(Grid + "/Slot_" + id));
    }

    /// <summary>
    /// Sort 0 is id order, and sorts 1 to 4 rearrange the same 28 slots. The last two rows show
    /// that a type toggled off removes its slots while the remaining slots keep the sorted order.
    /// </summary>
    [Theory]
    [InlineData(0, "", "1-28")]
    [InlineData(1, "", "11-19 22 23 20 21 24-28 1-10")]
    [InlineData(2, "", "21 16 27 2 15 20 1 10 11 25 3 17 8 24 14 18 4 13 12 19 6 7 28 5 9 23 22 26")]
    [InlineData(3, "", "3 2 5 7 10 1 8 9 4 6 11-28")]
    [InlineData(4, "", "1 4 6 8 9 10 11-28 2 5 7 3")]
    [InlineData(2, "PicoToggle", "21 16 27 15 20 11 25 17 24 14 18 13 12 19 28 23 22 26")]
    [InlineData(3, "FluxToggle", "3 2 5 7 10 1 8 9 4 6 11-23")]
    public void EachSortOrdersTheVisibleSlots(int sort, string off, string expected)
    {
        TestHost.Boot("CardIndex");
        TestHost.Do("wait 1", $"choose Canvas/CardIndex/Filters/SortDropdown {sort}");
        // The toggle is applied after the sort is chosen.
        if (off != "") TestHost.Do($"toggle Canvas/CardIndex/Filters/{off} off");
        Assert.Equal(Slots(expected), VisibleSlots());
        TestHost.NoExceptions();
    }
}
