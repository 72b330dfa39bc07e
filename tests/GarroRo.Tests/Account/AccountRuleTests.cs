/*
 * Checks the account rules at their edges: top-up amount limits, a quote replaced while a purchase
 * waits on the balance check, how a failed tariff purchase or renewal settles, and which action
 * StorePolicy picks. The cabinet's Before and After hooks hold back or replace requests and
 * answers. A hook that returns null leaves the exchange as it is, while Answer(status) stands in
 * for the cabinet's reply. The StorePolicy theory needs no cabinet and builds its catalog by hand.
 */
using System.Net;
using GarroRo.Core.Domain;
using GarroRo.Core.Localization;
using GarroRo.Core.Services;
using GarroRo.Core.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using Xunit;
using static GarroRo.Tests.Account.StandInCabinet;

namespace GarroRo.Tests.Account;

public class AccountRuleTests
{
    /// <summary>The stand-in's limits: card 100 ₽ to 100 000 ₽, crypto from 50 ₽.</summary>
    [Theory]
    [InlineData("yookassa", "100", null)]
    [InlineData("yookassa", "100 000", null)]
    [InlineData("yookassa", "99,99", nameof(Strings.BalanceLimitsViolated))]
    [InlineData("yookassa", "100000.01", nameof(Strings.BalanceLimitsViolated))]
    [InlineData("cryptobot", "60", null)]
    [InlineData("yookassa", "150,005", nameof(Strings.BalanceAmountInvalid))]
    [InlineData("yookassa", "0", nameof(Strings.BalanceAmountInvalid))]
    public async Task TopUpAmountMustBeWithinTheMethodsLimits(string method, string typed, string? error)
    {
        // Each case loads the methods from the cabinet before picking one by id, so the limits
        // come from the cabinet.
        await using var cabinet = await StartAsync();
        var page = cabinet.Get<BalanceViewModel>();
        await page.RefreshCommand.ExecuteAsync(null);
        page.SelectMethodCommand.Execute(page.Methods.Single(m => m.Method.Id == method));

        // The input is validated on assignment, so AmountError and CanExecute are checked right
        // after it. "99,99" is below the 100 ₽ minimum, while "150,005" is rejected as an invalid
        // amount rather than out of range.
        page.AmountText = typed;

        // A null error name means the amount must be accepted with no error text.
        Assert.Equal(error is null ? null : Strings.ResourceManager.GetString(error), page.AmountError);
        // Invoice creation is possible exactly when the amount has no error.
        Assert.Equal(error is null, page.CreateInvoiceCommand.CanExecute(null));
    }

    [Fact]
    public async Task BuyOpensNoConfirmationForAQuoteReplacedDuringTheBalanceCheck()
    {
        await using var cabinet = await StartAsync();
        // 200 ₽ are enough for a slot, so the purchase would reach the confirmation if the quote
        // were still current.
        await cabinet.FundAsync(20000);
        using var page = ActivatorUtilities.CreateInstance<DevicesViewModel>(cabinet.App);
        await page.RefreshCommand.ExecuteAsync(null);
        using var asked = new ManualResetEventSlim();
        using var release = new ManualResetEventSlim();
        // The hook parks the balance request until `release` is set and returns no answer of its
        // own, so the request then goes through unchanged.
        cabinet.Before = request =>
        {
            if (request.RequestUri!.AbsolutePath.EndsWith("/cabinet/balance")) { asked.Set(); release.Wait(); }
            return null;
        };

        // The buy runs on another task because its balance request blocks inside the hook.
        var buy = Task.Run(() => page.BuyCommand.ExecuteAsync(null), Ct);
        asked.Wait(Ct);
        // Changing the slot count while the balance check is parked makes the page fetch a new
        // quote.
        page.SlotCount = 2;
        // The stale quote is only released once the page holds the new two-slot quote.
        await Until(() => page.Quote?.Count == 2);
        release.Set();
        await buy;

        // The buy, started with the old quote, must not open a confirmation for the new one, and
        // the command stays usable.
        Assert.False(page.IsConfirmingPurchase);
        Assert.True(page.BuyCommand.CanExecute(null));
    }

    /// <summary>
    /// A final answer is shown as the cabinet words it; an answer lost on the way back (502 in
    /// place of what the cabinet said) is settled by reading the subscription, and while it stays
    /// unknown the next quote keeps the same checkout id, so the cabinet cannot charge twice.
    /// </summary>
    [Theory]
    [InlineData(HttpStatusCode.BadRequest, true, "Rejected", false)]
    [InlineData(HttpStatusCode.BadGateway, true, "Completed", false)]
    [InlineData(HttpStatusCode.BadGateway, false, "Unknown", true)]
    public async Task TariffPurchaseFailureIsFinalOrReconciled(HttpStatusCode lostWith, bool funded, string outcome, bool sameCheckout)
    {
        // Cases: a 400 on a funded purchase is final and comes back as Rejected. A 502 on a funded
        // purchase is reconciled as Completed, since the cabinet did buy. A 502 on an unfunded one
        // cannot be settled and stays Unknown.
        await using var cabinet = await StartAsync();
        if (funded)
            await cabinet.FundAsync(34800);
        // 18 days on, the 17-day subscription has run out, so the basic tariff can be bought in
        // the app.
        cabinet.Time.Advance(TimeSpan.FromDays(18));
        var store = cabinet.Get<IStoreService>();
        var catalog = await store.GetCatalogAsync(Ct);
        var basic = catalog.Tariffs[0];
        var quarter = basic.Periods.Single(p => p.Days == 90);
        var quote = await store.QuoteAsync(catalog, basic, quarter, Ct);
        // The hook leaves the cabinet to handle the purchase, then replaces only its answer, so
        // the cabinet's state shows what really happened.
        cabinet.After = (request, _) => request.RequestUri!.AbsolutePath.EndsWith("/purchase-tariff") ? Answer(lostWith) : null;

        Assert.Equal(outcome, await OutcomeAsync(() => store.PurchaseAsync(quote, Ct), r => r.Outcome));

        cabinet.After = null;
        // After an Unknown outcome, the next quote must reuse the checkout id so a retry cannot
        // charge twice; after a settled outcome it gets a new one.
        Assert.Equal(sameCheckout, (await store.QuoteAsync(catalog, basic, quarter, Ct)).CheckoutId == quote.CheckoutId);
    }

    /// <summary>0: the cabinet's own answer reaches the client.</summary>
    [Theory]
    [InlineData((HttpStatusCode)0, false, "InsufficientFunds")]
    [InlineData(HttpStatusCode.BadRequest, true, "Rejected")]
    [InlineData(HttpStatusCode.BadGateway, true, "Completed")]
    [InlineData(HttpStatusCode.BadGateway, false, "Unknown")]
    public async Task RenewalFailureIsFinalOrReconciled(HttpStatusCode lostWith, bool funded, string outcome)
    {
        await using var cabinet = await StartAsync();
        if (funded)
            await cabinet.FundAsync(19900);
        var renewal = cabinet.Get<IRenewalService>();
        var month = (await renewal.GetOptionsAsync(Ct)).Single(o => o.PeriodDays == 30);
        // A zero status adds no hook, so the cabinet's own refusal, InsufficientFunds, reaches the
        // client as a BillingException.
        cabinet.After = (request, _) => lostWith != 0 && request.RequestUri!.AbsolutePath.EndsWith("/renew") ? Answer(lostWith) : null;

        Assert.Equal(outcome, await OutcomeAsync(() => renewal.RenewAsync(month, Ct), r => r.Outcome));
    }

    [Theory]
    [InlineData(false, "active", true, true, false, 1, StoreAction.InCabinet)]
    [InlineData(true, "expired", false, false, false, 1, StoreAction.Unavailable)]
    [InlineData(true, "expired", false, true, false, 0, StoreAction.Unavailable)]
    [InlineData(true, null, false, true, true, 1, StoreAction.InCabinet)]
    [InlineData(true, "active", true, true, false, 1, StoreAction.Renew)]
    [InlineData(true, "limited", true, true, false, 1, StoreAction.Renew)]
    [InlineData(true, "active", false, true, false, 1, StoreAction.InCabinet)]
    [InlineData(true, "expired", true, true, false, 1, StoreAction.Buy)]
    [InlineData(true, null, false, true, false, 1, StoreAction.Buy)]
    [InlineData(true, "trial", false, true, false, 1, StoreAction.Buy)]
    [InlineData(true, "disabled", false, true, false, 1, StoreAction.InCabinet)]
    public void StorePolicyOffersWhatTheAccountMayDo(
        bool tariffsMode, string? status, bool current, bool available, bool daily, int periods, StoreAction expected)
    {
        // A tariff with `periods` identical 30-day periods; current, available and daily come
        // straight from the case.
        var tariff = new StoreTariff(1, "Тариф", null, false, null, true, null, null, [],
            [.. Enumerable.Repeat(new StorePeriod(30, "1 месяц", 19900, null, false, null, null), periods)],
            current, available, daily);
        // A subscription exists whenever a status is given, and the current tariff id is 1 only
        // when the case marks this tariff current.
        var catalog = new StoreCatalog(tariffsMode, [tariff], 0, status is not null, status, current ? 1 : null);

        // Cases, by the data: tariff mode off gives InCabinet; unavailable or without periods
        // gives Unavailable; daily gives InCabinet; current and active or limited gives Renew;
        // current and expired, none, or trial gives Buy; active not current, or disabled, gives
        // InCabinet.
        Assert.Equal(expected, StorePolicy.ActionFor(catalog, tariff));
    }

    /// <summary>
    /// Turns both ways a purchase can end, a returned outcome or a BillingException, into one
    /// string so one theory column can name either.
    /// </summary>
    private static async Task<string> OutcomeAsync<T>(Func<Task<T>> purchase, Func<T, PurchaseOutcome> outcome)
    {
        try { return outcome(await purchase()).ToString(); }
        catch (BillingException ex) { return ex.Error.ToString(); }
    }
}
