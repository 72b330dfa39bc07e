using System.Net;
using GarroRo.Core.Domain;
using GarroRo.Core.Formatting;
using GarroRo.Core.Localization;
using GarroRo.Core.Services;
using GarroRo.Core.ViewModels;
using Xunit;
using static GarroRo.Tests.Account.StandInCabinet;

namespace GarroRo.Tests.Account;

/// <summary>The account pages against the stand-in's seeded user: balance zero, «Стандарт» with 17 days left.</summary>
public class AccountJobTests
{
    [Fact]
    public async Task HomeCardAndSubscriptionPageShowThePlanFromTheCabinet()
    {
        // Each test gets its own cabinet and app, so seeded state never leaks between tests;
        // `await using` disposes both when the test ends.
        await using var cabinet = await StartAsync();
        var home = cabinet.Get<DashboardViewModel>();
        var page = cabinet.Get<SubscriptionPageViewModel>();

        // The home card and the subscription page load through separate commands, so each must be
        // run before its card holds cabinet data.
        await home.LoadCommand.ExecuteAsync(null);
        await page.RefreshCommand.ExecuteAsync(null);

        // Both cards are filled from the same cabinet answer, so every field must read the same on
        // each.
        foreach (var card in new[] { home.Subscription, page.Card })
        {
            Assert.Equal(("Стандарт", Strings.SubActive), (card.Title, card.StatusText));
            Assert.Equal(DisplayFormat.Date(cabinet.State.Subscription!.EndDate), card.ExpiresText);
            Assert.Equal(DisplayFormat.Days(17), card.DaysLeftText);
            // Devices are shown as used / limit, matching the two devices and the limit of three
            // that the device test reads from the cabinet.
            Assert.Equal("2 / 3", card.DevicesText);
            Assert.Equal("12%", card.TrafficPercentText);
        }
    }

    [Fact]
    public async Task RenewalAsksForFundsThenChargesOnlyTheConfirmedPrice()
    {
        await using var cabinet = await StartAsync();
        var page = cabinet.Get<SubscriptionPageViewModel>();
        await page.RefreshCommand.ExecuteAsync(null);
        // The cabinet offers four periods and the page preselects the longest, so the test
        // switches to the 30-day option before renewing.
        Assert.Equal([30, 90, 180, 360], page.Options.Select(o => o.Option.PeriodDays));
        Assert.Equal(360, page.SelectedOption!.Option.PeriodDays);
        var month = page.Options[0];
        page.SelectOptionCommand.Execute(month);

        // With a zero balance the renewal stops before asking for confirmation and offers a top-up
        // instead, naming 199 ₽ required against 0 ₽ held.
        await page.RenewCommand.ExecuteAsync(null);
        Assert.False(page.IsConfirming);
        Assert.True(page.ShowTopUp);
        Assert.Equal(Insufficient(19900, 0), page.StatusMessage);

        // Funding twice the monthly price leaves 199 ₽ after one renewal, which the refused second
        // renewal below must leave untouched.
        await cabinet.FundAsync(2 * 19900);
        // The end date is captured before the renewal so the new one can be checked as exactly 30
        // days later.
        var end = cabinet.State.Subscription!.EndDate;
        await page.RenewCommand.ExecuteAsync(null);
        // A funded renewal only asks for confirmation; nothing is charged until
        // ConfirmRenewalCommand runs.
        Assert.True(page.IsConfirming);
        await page.ConfirmRenewalCommand.ExecuteAsync(null);
        Assert.Equal(end.AddDays(30), cabinet.State.Subscription.EndDate);
        Assert.Equal(DisplayFormat.Format(Strings.SubscriptionRenewed, DisplayFormat.Date(end.AddDays(30)), DisplayFormat.Rubles(19900)),
            page.StatusMessage);
        // 17 days left plus the 30 just bought gives 47.
        Assert.Equal(DisplayFormat.Days(47), page.Card.DaysLeftText);

        // The cabinet raises the price between the question and the answer: nothing is charged.
        page.SelectOptionCommand.Execute(page.Options.Single(o => o.Option.PeriodDays == 30));
        // RenewCommand quotes the old price of 199 ₽, then the tariff is swapped under the
        // cabinet's lock before the confirmation.
        await page.RenewCommand.ExecuteAsync(null);
        lock (cabinet.State.Sync)
            cabinet.State.Subscription.Tariff = cabinet.State.Subscription.Tariff with { Periods = [(30, 24900, null)] };
        // The confirmation sends the quoted price, and the cabinet now wants 249 ₽, so the charge
        // is refused.
        await page.ConfirmRenewalCommand.ExecuteAsync(null);
        Assert.Equal(Strings.DevicesBuyPriceChanged, page.StatusMessage);
        // The balance is still 199 ₽ (39 800 funded minus the one 19 900 renewal), which shows the
        // refused confirmation charged nothing.
        Assert.Equal(19900, cabinet.State.User.BalanceKopeks);
        // After the refusal the page reloads its options, so only the new single 30-day period at
        // 249 ₽ remains.
        Assert.Equal(24900, Assert.Single(page.Options).Option.PriceKopeks);
    }

    [Fact]
    public async Task TopUpOpensTheInvoiceWhichStaysPendingUntilPaid()
    {
        await using var cabinet = await StartAsync();
        var page = cabinet.Get<BalanceViewModel>();
        await page.RefreshCommand.ExecuteAsync(null);
        Assert.Equal(DisplayFormat.Rubles(0), page.BalanceText);
        // The seeded cabinet has two payment methods, two options for the first method, four quick
        // amounts and two past transactions.
        Assert.Equal(["yookassa", "cryptobot"], page.Methods.Select(m => m.Method.Id));
        Assert.Equal(["card", "sbp"], page.Options.Select(o => o.Option.Id));
        Assert.Equal([30000L, 50000, 100000, 200000], page.QuickAmounts.Select(a => a.Kopeks));
        Assert.Equal(2, page.Transactions.Count);

        // Quick amount index 1 is 500 ₽ (50 000 kopeks); the first payment option, card, stays
        // selected.
        page.UseQuickAmountCommand.Execute(page.QuickAmounts[1]);
        // Creating the invoice only opens the confirmation step; the invoice is sent by
        // ConfirmInvoiceCommand.
        page.CreateInvoiceCommand.Execute(null);
        Assert.True(page.IsConfirming);
        await page.ConfirmInvoiceCommand.ExecuteAsync(null);

        // Exactly one payment exists in the cabinet after the confirmation, with the chosen amount
        // and option.
        var invoice = Assert.Single(cabinet.State.Payments);
        Assert.Equal((50000L, "card"), (invoice.AmountKopeks, invoice.Option!.Id));
        // The app opens the cabinet's payment URL for that invoice, built from its identifier.
        Assert.Equal(new Uri($"https://localhost/pay/{invoice.Identifier}"), Assert.Single(cabinet.Opened));
        // Checking an unpaid invoice leaves the balance at zero and says it is not paid yet.
        await page.CheckCommand.ExecuteAsync(Assert.Single(page.Pending));
        Assert.Equal(Strings.BalanceNotPaidYet, page.StatusMessage);
        Assert.Equal(DisplayFormat.Rubles(0), page.BalanceText);

        // Once the cabinet marks the invoice paid, the same check credits 500 ₽ and reports it.
        await cabinet.MarkPaidAsync(invoice.Id);
        await page.CheckCommand.ExecuteAsync(page.Pending.Single());
        Assert.Equal(DisplayFormat.Format(Strings.BalancePaid, DisplayFormat.Rubles(50000)), page.StatusMessage);
        Assert.Equal(DisplayFormat.Rubles(50000), page.BalanceText);
    }

    [Fact]
    public async Task DevicesAreListedDeletedAndExtraSlotsBought()
    {
        await using var cabinet = await StartAsync();
        var devices = cabinet.Get<IDeviceService>();
        var changed = 0;
        // Changed is counted to check that only the actions that alter devices raise it: the
        // delete and the purchase, for two in total.
        devices.Changed += (_, _) => changed++;

        var list = await devices.GetDevicesAsync(Ct);
        Assert.Equal((2, 3), (list.Total, list.Limit));
        Assert.Equal(ThisHwid, Assert.Single(list.Devices, d => d.IsThisComputer).Hwid);
        // Deleting the other device leaves only this computer's hardware id in the list.
        await devices.DeleteAsync(list.Devices.Single(d => !d.IsThisComputer).Hwid, Ct);
        Assert.Equal(ThisHwid, Assert.Single((await devices.GetDevicesAsync(Ct)).Devices).Hwid);

        // 100 ₽ a slot for 30 days, 17 days left: 57 ₽ a slot.
        var quote = (await devices.QuoteAsync(2, Ct)).Quote!;
        // Two slots at 57 ₽ each make 114 ₽. The quote also carries the current limit of 3 that
        // the purchase builds on.
        Assert.Equal((11400L, 3), (quote.TotalPriceKopeks, quote.CurrentLimit));
        var refused = await Assert.ThrowsAsync<DevicePurchaseException>(() => devices.PurchaseAsync(quote, Ct));
        // The refusal reports the balance it saw, 0, along with the InsufficientFunds error.
        Assert.Equal((DevicePurchaseError.InsufficientFunds, 0L), (refused.Error, refused.BalanceKopeks));

        // Funding exactly the quoted total lets the purchase through and leaves the balance at 0.
        await cabinet.FundAsync(quote.TotalPriceKopeks);
        var bought = await devices.PurchaseAsync(quote, Ct);
        // The limit goes from 3 to 5 with the two bought slots.
        Assert.Equal((PurchaseOutcome.Completed, 5, 0L), (bought.Outcome, bought.NewLimit, bought.BalanceKopeks));
        Assert.Equal(2, changed);
    }

    [Fact]
    public async Task StoreActsAsStorePolicySaysAndBuysOnlyWithFunds()
    {
        await using var cabinet = await StartAsync();
        var store = cabinet.Get<StoreViewModel>();
        await store.RefreshCommand.ExecuteAsync(null);
        // While the «Стандарт» subscription is active, only the current tariff, index 1, can be
        // renewed in the app; the others are left to the cabinet.
        Assert.Equal([StoreAction.InCabinet, StoreAction.Renew, StoreAction.InCabinet, StoreAction.InCabinet],
            store.Tariffs.Select(t => t.Action));
        // Renew on the current tariff navigates to the subscription page instead of buying.
        await store.ActCommand.ExecuteAsync(store.Tariffs[1]);
        Assert.Equal(AppPage.Subscription, cabinet.Get<INavigationService>().Current);
        // An InCabinet tariff opens the cabinet's base URL in the browser.
        await store.ActCommand.ExecuteAsync(store.Tariffs[0]);
        Assert.Equal(cabinet.Options.BaseUrl, Assert.Single(cabinet.Opened));

        // Once the subscription has run out every tariff but the daily one is bought here.
        cabinet.Time.Advance(TimeSpan.FromDays(18));
        // The refresh is needed so the store recomputes each tariff's action from the new time.
        await store.RefreshCommand.ExecuteAsync(null);
        Assert.Equal([StoreAction.Buy, StoreAction.Buy, StoreAction.Buy, StoreAction.InCabinet], store.Tariffs.Select(t => t.Action));
        var basic = store.Tariffs[0];
        // The basic tariff's 90-day period costs 348 ₽ after its discount.
        store.SelectPeriodCommand.Execute(basic.Periods.Single(p => p.Period.Days == 90));
        await store.ActCommand.ExecuteAsync(basic);
        // With no funds no quote is kept, and the message names 348 ₽ required against 0 ₽ held.
        Assert.Null(store.PendingQuote);
        Assert.Equal(Insufficient(34800, 0), store.StatusMessage);

        await cabinet.FundAsync(34800);
        await store.ActCommand.ExecuteAsync(basic);
        // The funded attempt yields a pending quote of 348 ₽ with a 39 ₽ discount, taken from the
        // cabinet's preview.
        Assert.Equal((34800L, 3900L, true), (store.PendingQuote!.TotalKopeks, store.PendingQuote.DiscountKopeks, store.PendingQuote.FromPreview));
        // Spent from another device before the user confirms.
        lock (cabinet.State.Sync)
            cabinet.State.TryCharge(20000, "elsewhere");
        // Of the 348 ₽ funded, 200 ₽ were spent elsewhere, leaving 148 ₽. The confirmation is
        // therefore refused as 200 ₽ short.
        await store.ConfirmCommand.ExecuteAsync(null);

        Assert.True(store.ShowTopUp);
        Assert.Null(store.PendingQuote);
        Assert.EndsWith("Недостаточно средств на балансе. Не хватает 200 ₽", store.StatusMessage);
        // The tariff name is unchanged, so the refused purchase did not switch the subscription.
        Assert.Equal("Стандарт", cabinet.State.Subscription!.Tariff.Name);
    }

    [Fact]
    public async Task SupportAndCabinetLinksOpenTheCabinetsPages()
    {
        await using var cabinet = await StartAsync();
        var home = cabinet.Get<DashboardViewModel>();
        await home.OpenSupportCommand.ExecuteAsync(null);
        await cabinet.Get<SubscriptionPageViewModel>().OpenCabinetCommand.ExecuteAsync(null);

        // Support opens the cabinet's /support page and the cabinet link opens its base URL, in
        // that order.
        Assert.Equal([new Uri("https://localhost/support"), cabinet.Options.BaseUrl], cabinet.Opened);
        foreach (var page in cabinet.Opened)
            Assert.Equal(HttpStatusCode.OK, await cabinet.BrowseAsync(page));
    }

    /// <summary>
    /// Builds the insufficient-funds message the page is expected to show, with both sums formatted
    /// as rubles.
    /// </summary>
    private static string Insufficient(long required, long balance)
        => DisplayFormat.Format(Strings.DevicesBuyInsufficient, DisplayFormat.Rubles(required), DisplayFormat.Rubles(balance));
}
