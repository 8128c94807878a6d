using TMPro;
using UnityEngine;
using UnityEngine.UI;
using VN;
using Xunit;

/// <summary>The worlds the story enters, and the potion shop's rules.</summary>
public sealed class WorldTests : GameTest
{
    static string Text(string name) => Named(name).GetComponent<TMP_Text>().text;

    /// <summary>One client: a question, two ingredients, brew, serve, next client.</summary>
    void Serve(string question, string first, string second)
    {
        Do("click " + question, "click " + first, "click " + second, "click Сварить", "click Продать", "click Следующий");
    }

    void AssertStats(int money, int reputation, int suspicion)
    {
        Assert.Equal($"Деньги: {money}", Text("Money"));
        Assert.Equal($"Репутация: {reputation}", Text("Reputation"));
        Assert.Equal($"Подозрение: {suspicion}", Text("Suspicion"));
    }

    [Fact]
    public void ShopAndForestHandTheirResultsBackToTheStoryAtTheReturnLabels()
    {
        ToFirstMenu();
        Do("click The potion shop");
        NextUntilScene("Shop");

        Do("click Начать");
        Serve("Давно", "Лунная", "Роса");
        Serve("Страшно", "Пепел", "Соль");
        Serve("Много", "Лунная", "Роса");
        Do("click Вернуться");
        Assert.Equal("Game", SceneName);
        Assert.Equal("A good night's trade! We have 50 coins now.", Body);

        NextUntilScene("Forest");
        Do("touch GroveDoor");
        Assert.Equal("Game", SceneName);
        Assert.Equal("You found the grove, and Mira trusted you all the way.", Body);
    }

    [Fact]
    public void ASaveAfterAWorldReturnKeepsTheMenuChoicesMadeBeforeIt()
    {
        ToFirstMenu();
        Do("click The forest path");
        NextUntilScene("Forest");
        Do("touch GroveDoor", "f5", "f9");
        // The load replays the forest path: Mira stays at the left, where the shop path's
        // "show mira smile at right" would have moved her.
        Assert.Equal(-500f, Actor("mira").rectTransform.anchoredPosition.x);
        Assert.Equal("You found the grove, and Mira trusted you all the way.", Body);
    }

    [Fact]
    public void ARightPotionATrustedFakeAndACaughtFakeMoveTheStatsAsWritten()
    {
        Player.Start("Shop");
        Do("click Начать");
        Serve("Давно", "Лунная", "Роса");
        AssertStats(100, 10, 0);
        // Trust 70 passes a wrong potion as genuine: reward plus bonus.
        Serve("Страшно", "Лунная", "Роса");
        AssertStats(220, 8, 10);
        // Trust 30 gets it caught: half the reward.
        Serve("А магистр", "Пепел", "Соль");
        AssertStats(270, -2, 35);
        Assert.Equal("Богатый шарлатан", Text("EndingTitle"));
        Named("ReturnToNovel").GetComponent<Button>().Click();
        Assert.Equal("happy", VNBoot.PendingResultId);
        Assert.True(VNBoot.ReturningFromWorld);
    }

    [Theory]
    [InlineData("Давно|Лунная|Роса;Страшно|Пепел|Соль;Много|Лунная|Роса", "Честный колдун", "happy")]
    [InlineData("Платите|Пепел|Соль;Стража|Лунная|Роса;А магистр|Пепел|Соль", "Разоблачение", "bad")]
    public void TheEndingsAreCheckedInPriorityOrder(string clients, string title, string result)
    {
        // Three right potions earn 300 with reputation 30: honest, not the rich charlatan.
        // Three caught fakes earn 150 with reputation -30, yet exposure comes first.
        Player.Start("Shop");
        Do("click Начать");
        foreach (var client in clients.Split(';'))
        {
            var c = client.Split('|');
            Serve(c[0], c[1], c[2]);
        }
        Assert.Equal(title, Text("EndingTitle"));
        Named("ReturnToNovel").GetComponent<Button>().Click();
        Assert.Equal(result, VNBoot.PendingResultId);
    }

    [Fact]
    public void TheShopDoorReturnsTheManagersResultWhoseMoneyRouteNeedsNoLowReputation()
    {
        Player.Start("Shop");
        Do("click Начать");
        Serve("Давно", "Лунная", "Роса");
        Serve("Страшно", "Пепел", "Соль");
        AssertStats(200, 20, 0);
        EngineHost.TriggerEnter(Named("ShopDoor"), Named("Player").GetComponent<Collider>());
        Assert.Equal("happy", VNBoot.PendingResultId);
        Frames(1);
        Assert.Equal("Game", SceneName);
    }
}
