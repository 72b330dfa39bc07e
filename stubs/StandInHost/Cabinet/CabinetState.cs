// Stand-in for the Bedolaga cabinet's server side: the in-memory state behind the cabinet
// endpoints (Cabinet*.cs), seeded with one user whose balance is zero, an active subscription,
// two registered devices, a tariff catalogue and the top-up methods. Every change the endpoints
// make (sign-ins, deleted devices, invoices, charges) lives here until the host stops.
using System.Buffers.Text;
using System.Security.Cryptography;

namespace GarroRo.StandIns.Cabinet;

public sealed class CabinetState
{
    /// <summary>Seconds a deep-link token stays valid.</summary>
    public const int LoginLifetimeSeconds = 300;

    /// <summary>Seconds an access token stays valid; the client re-mints 60 s early.</summary>
    public const int AccessLifetimeSeconds = 900;

    /// <summary>The bot the deep link sends the user to.</summary>
    public const string BotUsername = "GarroRoStandInBot";

    /// <summary>Price of one extra device slot for 30 days; shorter remainders are prorated.</summary>
    public const long DeviceSlotMonthKopeks = 10000;

    public const int MaxDeviceLimit = 10;

    /// <summary>All state is read and changed under this lock; nothing awaits while holding it.</summary>
    public Lock Sync { get; } = new();

    public TimeProvider Time { get; }

    public CabinetUser User { get; }
    public CabinetSubscription? Subscription { get; set; }
    public List<CabinetDevice> Devices { get; } = [];
    public List<CabinetTariff> Tariffs { get; } = [];
    public List<CabinetPaymentMethod> PaymentMethods { get; } = [];
    public List<CabinetPayment> Payments { get; } = [];
    public List<CabinetTransaction> Transactions { get; } = [];
    public Dictionary<string, LoginRequest> Logins { get; } = [];
    public List<CabinetSession> Sessions { get; } = [];

    /// <summary>Answers of finished tariff purchases by checkout id, so a repeated send is not charged twice.</summary>
    public Dictionary<Guid, TariffPurchase> Checkouts { get; } = [];

    private long _nextId = 7001;

    public CabinetState(TimeProvider time)
    {
        Time = time;
        var now = time.GetUtcNow();

        User = new CabinetUser(1001, 100000001, "garroro_tester", "Тестовый", "Пользователь", "ru");

        Tariffs.Add(new CabinetTariff(1, "Базовый", "Один компьютер или телефон", 50, 1,
            [new("nl-1", "Нидерланды", "NL")], [(30, 12900, null), (90, 34800, 38700), (180, 65800, 77400)]));
        Tariffs.Add(new CabinetTariff(2, "Стандарт", "Для всех устройств дома", 100, 3,
            [new("nl-1", "Нидерланды", "NL"), new("de-1", "Германия", "DE")],
            [(30, 19900, null), (90, 53700, 59700), (180, 101500, 119400), (360, 191000, 238800)]) { IsHighlighted = true });
        Tariffs.Add(new CabinetTariff(3, "Премиум", "Без ограничения трафика", null, 5,
            [new("nl-1", "Нидерланды", "NL"), new("de-1", "Германия", "DE"), new("fi-1", "Финляндия", "FI")],
            [(30, 29900, null), (90, 80700, 89700), (360, 287000, 358800)]));
        Tariffs.Add(new CabinetTariff(4, "Посуточный", "Оплата за каждый день с баланса", 100, 3,
            [new("nl-1", "Нидерланды", "NL")], [(1, 800, null)]) { IsDaily = true });

        // The current 30-day term was paid 13 days ago from a top-up of the same amount, so the
        // history is not empty while the balance is zero.
        var standard = Tariffs[1];
        var paidAt = now.AddDays(-13);
        Subscription = new CabinetSubscription(501, standard, paidAt.AddDays(30), RandomToken(18))
        {
            TrafficUsedGb = 12.4,
        };
        Transactions.Add(new CabinetTransaction(NextId(), "deposit", 19900, "Пополнение через Банковская карта", "yookassa", paidAt.AddMinutes(-2)));
        Transactions.Add(new CabinetTransaction(NextId(), "subscription_payment", -19900, "Оплата тарифа «Стандарт» на 30 дней", null, paidAt));

        Devices.Add(new CabinetDevice("a1f3c9e07b2d4e5f8c61", "Android", "Pixel 7", "Телефон", now.AddDays(-12)));
        Devices.Add(new CabinetDevice("5e0d7c44b1a24f39d0e2", "iOS", "iPhone 13", null, now.AddDays(-9)));

        PaymentMethods.Add(new CabinetPaymentMethod("yookassa", "Банковская карта", "Visa, Mastercard, МИР", 10000, 10000000, true,
            [new("card", "Карта", "Оплата картой"), new("sbp", "СБП", "Система быстрых платежей")], [30000, 50000, 100000, 200000]));
        PaymentMethods.Add(new CabinetPaymentMethod("cryptobot", "Криптовалюта", "USDT, TON, BTC через CryptoBot", 5000, 5000000, true,
            [], [50000, 100000, 300000]));
        PaymentMethods.Add(new CabinetPaymentMethod("stars", "Telegram Stars", "Временно недоступно", 10000, 1000000, false,
            [], [50000]));
    }

    public long NextId() => _nextId++;

    public CabinetTariff? CurrentTariff => Subscription?.Tariff;

    /// <summary>Takes the amount from the balance, or leaves everything as it was and returns false.</summary>
    public bool TryCharge(long amountKopeks, string description)
    {
        if (User.BalanceKopeks < amountKopeks)
            return false;
        User.BalanceKopeks -= amountKopeks;
        Transactions.Add(new CabinetTransaction(NextId(), "subscription_payment", -amountKopeks, description, null, Time.GetUtcNow()));
        return true;
    }

    /// <summary>What the payment system does once the user has paid: the invoice turns paid and credits the balance.</summary>
    public void MarkPaid(CabinetPayment payment)
    {
        if (payment.PaidAt is not null)
            return;
        payment.PaidAt = Time.GetUtcNow();
        User.BalanceKopeks += payment.AmountKopeks;
        Transactions.Add(new CabinetTransaction(NextId(), "deposit", payment.AmountKopeks,
            "Пополнение через " + payment.Method.Name, payment.Method.Id, payment.PaidAt.Value));
    }

    public CabinetSession OpenSession()
    {
        var session = new CabinetSession(RandomToken(32), RandomToken(32), Time.GetUtcNow().AddSeconds(AccessLifetimeSeconds));
        Sessions.Add(session);
        return session;
    }

    public bool IsAccessValid(string accessToken)
        => Sessions.Any(s => s.AccessToken == accessToken && Time.GetUtcNow() < s.AccessExpiresAt);

    /// <summary>URL-safe random text: 24 bytes give 32 characters, inside the client's token pattern.</summary>
    public static string RandomToken(int bytes) => Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(bytes));
}

public sealed class CabinetUser(long id, long telegramId, string username, string firstName, string lastName, string language)
{
    public long Id { get; } = id;
    public long TelegramId { get; } = telegramId;
    public string Username { get; } = username;
    public string FirstName { get; } = firstName;
    public string LastName { get; } = lastName;
    public string Language { get; } = language;
    public long BalanceKopeks { get; set; }
}

public sealed record CabinetServer(string Uuid, string Name, string CountryCode);

public sealed record CabinetTariff(
    int Id,
    string Name,
    string Description,
    int? TrafficLimitGb,
    int DeviceLimit,
    IReadOnlyList<CabinetServer> Servers,
    IReadOnlyList<(int Days, long PriceKopeks, long? OriginalPriceKopeks)> Periods)
{
    public bool IsDaily { get; init; }
    public bool IsHighlighted { get; init; }
}

public sealed class CabinetSubscription(long id, CabinetTariff tariff, DateTimeOffset endDate, string feedToken)
{
    public long Id { get; } = id;
    public CabinetTariff Tariff { get; set; } = tariff;
    public DateTimeOffset EndDate { get; set; } = endDate;
    public int DeviceLimit { get; set; } = tariff.DeviceLimit;
    public double TrafficUsedGb { get; set; }

    /// <summary>The secret part of the subscription feed address (/feed/{token}).</summary>
    public string FeedToken { get; } = feedToken;
}

public sealed record CabinetDevice(string Hwid, string Platform, string DeviceModel, string? LocalName, DateTimeOffset CreatedAt);

public sealed record CabinetPaymentOption(string Id, string Name, string Description);

public sealed record CabinetPaymentMethod(
    string Id,
    string Name,
    string Description,
    long MinAmountKopeks,
    long MaxAmountKopeks,
    bool IsAvailable,
    IReadOnlyList<CabinetPaymentOption> Options,
    IReadOnlyList<long> QuickAmounts);

public sealed class CabinetPayment(long id, CabinetPaymentMethod method, CabinetPaymentOption? option, long amountKopeks, string identifier, DateTimeOffset createdAt)
{
    public long Id { get; } = id;
    public CabinetPaymentMethod Method { get; } = method;
    public CabinetPaymentOption? Option { get; } = option;
    public long AmountKopeks { get; } = amountKopeks;
    public string Identifier { get; } = identifier;
    public DateTimeOffset CreatedAt { get; } = createdAt;
    public DateTimeOffset? PaidAt { get; set; }

    /// <summary>Whether the last check already reported the paid state (status_changed is true only once).</summary>
    public bool PaidReported { get; set; }
}

public sealed record CabinetTransaction(long Id, string Type, long AmountKopeks, string Description, string? PaymentMethod, DateTimeOffset CreatedAt);

public sealed class LoginRequest(DateTimeOffset expiresAt)
{
    public DateTimeOffset ExpiresAt { get; } = expiresAt;

    /// <summary>Set by the first poll; the stand-in Telegram approves the login from then on.</summary>
    public bool Polled { get; set; }
}

public sealed class CabinetSession(string accessToken, string refreshToken, DateTimeOffset accessExpiresAt)
{
    public string AccessToken { get; set; } = accessToken;
    public string RefreshToken { get; set; } = refreshToken;
    public DateTimeOffset AccessExpiresAt { get; set; } = accessExpiresAt;
}

public sealed record TariffPurchase(string Message, long ChargedAmount);
