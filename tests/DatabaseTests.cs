/*
 * Checks that the card database fills from the game server stub and serves lookups by id,
 * returning null for unknown ids. With no server it must stay unloaded and log the load error.
 */
using GameServerStub;
using UnityEngine;
using Xunit;

public class DatabaseTests
{
    [Fact]
    public void CardDatabaseLoadsEveryCardFromTheServer()
    {
        TestHost.Boot("Auth");
        TestHost.Do("wait 0.5");
        Assert.True(CardDatabase.Instance.isLoaded);
        // Counts the server's cards by splitting its raw get-all-cards JSON on the "id" key, so n
        // cards give n+1 pieces, hence the minus one.
        Assert.Equal(GameServer.Current.Handle("GET", "https://api.cardgame.example/api/get-all-cards", new System.Collections.Generic.Dictionary<string, string>(), null).text.Split("\"id\"").Length - 1, CardDatabase.Instance.allCards.Count);
        Assert.Equal("Tracker Finn", CardDatabase.Instance.GetCardById("SE-009").name);
        Assert.Null(CardDatabase.Instance.GetCardById("nope"));
        TestHost.NoExceptions();
    }

    [Fact]
    public void CardDatabaseStaysUnloadedWhenTheServerIsOffline()
    {
        Engine.output = null;
        Engine.Reset();
        GameServer.Current = null;
        Engine.Run(() => new GameObject("CardDatabase").AddComponent<CardDatabase>());
        Engine.Frame();
        Engine.Frame();
        Assert.False(CardDatabase.Instance.isLoaded);
        Assert.True(TestHost.Logged("[Error] Failed to load database from API"));
    }
}
