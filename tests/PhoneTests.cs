/*
 * Drives the phone's OPPS app through typed host commands and checks the printed screen text:
 * opening it from the home icon, switching tabs, leaving by its own back button or by the phone's,
 * and opening it with the hotkey. Each test builds a fresh Game, so settings start from their
 * defaults and nothing carries over between tests. The reset test also looks in the ledger folder,
 * because confirming a reset must leave an archived copy beside the save's ledger.
 */
using System.IO;
using Xunit;

namespace Schedule1Opps.Tests;

/// <summary>The OPPS app on the phone.</summary>
public class PhoneTests
{
    [Fact]
    public void The_icon_opens_the_ledger_page_with_its_tabs_and_back_returns_home()
    {
        using var game = new Game();
        // The waits give the save time to load and the phone time to open, so the home screen
        // already lists the app before anything is tapped.
        game.Run("save slot_1", "day 3", "wait 3", "phone", "wait 1");
        AssertHome(game.Run("screen"));

        // On day 3 with no crimes yet, the header shows heat 0; each tab check taps a tab and
        // reads that tab's empty-state text.
        string street = game.Run("tap OPPS", "wait 0.5", "screen");
        Assert.Contains("THE LEDGER", street);
        Assert.Contains("DAY 3 / HEAT 0 - cold", street);
        Assert.Contains("THE STREET REMEMBERS", street);
        Assert.Contains("Nobody hates you yet.", game.Run("tap OPPS 0", "screen"));
        Assert.Contains("Nobody is keeping count. Yet.", game.Run("tap WATCHED", "screen"));
        Assert.Contains("THE RULES UNDER THE STORY", game.Run("tap RULES", "screen"));
        Assert.Contains("Nothing written down yet.", game.Run("tap LOG", "screen"));

        string back = game.Run("tap BACK", "screen");
        Assert.DoesNotContain("THE LEDGER", back);
        AssertHome(back);
        Assert.Contains("THE LEDGER", game.Run("tap OPPS", "wait 0.5", "screen"));
        Assert.DoesNotContain("THE LEDGER", game.Run("click 960,70", "wait 0.5", "screen")); // the phone's own button

        // Put away with the page open (closed, F7, or a reload), the phone comes back on its home screen.
        AssertHome(game.Run("tap OPPS", "wait 0.5", "phone close", "phone", "wait 1", "screen"));
        // F7 is the hotkey named in the startup report; pressing it with the page open puts the
        // phone away, so reopening must land on home and not on the ledger.
        AssertHome(game.Run("tap OPPS", "wait 0.5", "key F7", "wait 0.5", "phone", "wait 1", "screen"));
        // Going to the menu and loading the slot again counts as the reload case.
        AssertHome(game.Run("tap OPPS", "wait 0.5", "menu", "save slot_1", "wait 3", "phone", "wait 1", "screen"));
        Assert.Contains("THE LEDGER", game.Run("tap OPPS", "wait 0.5", "screen"));

        // With the mod switched off, the icon leaves the home screen.
        Assert.DoesNotContain("[OPPS]", game.Run("set Enabled false", "wait 1", "screen"));
    }

    private static void AssertHome(string screen)
    {
        // The app counts as home only when its icon appears and comes before the Messages icon;
        // the whole screen text is the failure message, so a failed run shows what was printed.
        int opps = screen.IndexOf("[OPPS]");
        Assert.True(opps >= 0 && opps < screen.IndexOf("[Messages]"), screen);
    }

    [Fact]
    public void The_hotkey_opens_the_phone_on_the_ledger_and_puts_it_away()
    {
        using var game = new Game();
        game.Run("save slot_1", "day 3", "wait 3");
        string open = game.Run("key F7", "wait 1", "screen");
        Assert.Contains("phone: open", open);
        Assert.Contains("THE LEDGER", open);
        string closed = game.Run("key F7", "wait 1", "screen");
        Assert.Contains("phone: closed", closed);
        Assert.DoesNotContain("THE LEDGER", closed);
    }

    [Fact]
    public void Reset_asks_once_more_then_archives_the_ledger()
    {
        using var game = new Game();
        // One short deal of 0 of 2 units with this customer is enough for the OPPS tab to count 1
        // before the reset.
        game.Run("save slot_1", "day 3", "customer c1 Kyle Cooley rel=3", "wait 1", "deal c1 units=0/2", "wait 3",
            "phone", "wait 1", "tap OPPS", "wait 0.5", "tap REFRESH");
        Assert.Contains("Reloaded this save's ledger from disk.", game.Run("screen"));
        // Cancelling the confirmation must leave the count at 1 and the folder with no archive.
        Assert.Contains("[OPPS 1]", game.Run("tap RULES", "tap RESET THIS", "tap CANCEL", "screen"));
        Assert.Empty(Directory.GetFiles(game.Ledgers, "*.old-*"));
        string reset = game.Run("tap RESET THIS", "tap YES", "screen");
        Assert.Contains("Ledger reset", reset);
        Assert.Contains("[OPPS 0]", reset);
        // Exactly one archive file after YES shows the old ledger was moved aside while the live
        // count dropped to 0.
        Assert.Single(Directory.GetFiles(game.Ledgers, "*.old-*"));
    }
}
