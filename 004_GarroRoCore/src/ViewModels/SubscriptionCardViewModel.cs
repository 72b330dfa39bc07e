/*
 * Apply copies a SubscriptionSnapshot onto bindable card text and flags, using the caller's clock
 * for the days-left figure. The status picks a label and a tone, and the tone sets at most one
 * badge flag. Plan details appear only when the snapshot carries info and the status is Active,
 * Expired or Suspended. In every other case the card shows a title and hint and resets each detail
 * field. The field initialisers show the unknown, signed-out state until the first Apply.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using GarroRo.Core.Domain;
using GarroRo.Core.Formatting;
using GarroRo.Core.Localization;

namespace GarroRo.Core.ViewModels;

public sealed partial class SubscriptionCardViewModel : ObservableObject
{
    /// <summary>
    /// HasStatusBadge is computed from Status, so its change is raised together with Status.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasStatusBadge))]
    private SubscriptionStatus _status;

    [ObservableProperty]
    private bool _isStatusSuccess;

    [ObservableProperty]
    private bool _isStatusDanger;

    [ObservableProperty]
    private bool _isStatusWarning;

    [ObservableProperty]
    private bool _hasDetails;

    [ObservableProperty]
    private bool _hasTrafficPercent;

    [ObservableProperty]
    private double _trafficPercent;

    [ObservableProperty]
    private string _title = Strings.SubUnknown;

    [ObservableProperty]
    private string _statusText = Strings.SubUnknown;

    [ObservableProperty]
    private string _hintText = Strings.SubSignInHint;

    [ObservableProperty]
    private string _expiresText = DisplayFormat.Missing;

    [ObservableProperty]
    private string _daysLeftText = DisplayFormat.Missing;

    [ObservableProperty]
    private string _trafficText = DisplayFormat.Missing;

    [ObservableProperty]
    private string _trafficPercentText = string.Empty;

    [ObservableProperty]
    private string _devicesText = DisplayFormat.Missing;

    [ObservableProperty]
    private string _actionText = Strings.ActionBuy;

    public bool HasStatusBadge => Status != SubscriptionStatus.Unknown;

    public void Apply(SubscriptionSnapshot snapshot, DateTimeOffset now, bool signedIn)
    {
        Status = snapshot.Status;
        (StatusText, int tone) = snapshot.Status switch
        {
            SubscriptionStatus.Active => (Strings.SubActive, 1),
            SubscriptionStatus.Expired => (Strings.SubExpired, 2),
            SubscriptionStatus.Error => (Strings.SubError, 2),
            SubscriptionStatus.Suspended => (Strings.SubSuspended, 3),
            SubscriptionStatus.Absent => (Strings.SubAbsent, 0),
            SubscriptionStatus.Loading => (Strings.SubLoading, 0),
            _ => (Strings.SubUnknown, 0),
        };
        // Tone 0, used by Absent, Loading and Unknown, leaves all three badge flags false.
        IsStatusSuccess = tone == 1;
        IsStatusDanger = tone == 2;
        IsStatusWarning = tone == 3;

        SubscriptionInfo? info = snapshot.Info;
        // The `or` pattern applies only to the status, so an Error or Loading snapshot shows no
        // details even when it carries info.
        HasDetails = info is not null
            && snapshot.Status is SubscriptionStatus.Active or SubscriptionStatus.Expired
                or SubscriptionStatus.Suspended;
        // Only an active plan offers renewal; Expired and every other status show the buy action.
        ActionText = snapshot.Status == SubscriptionStatus.Active
            ? Strings.Renew
            : Strings.ActionBuy;

        // Each detail field is reset here so values from an earlier Apply don't remain on the
        // card.
        if (!HasDetails)
        {
            Title = snapshot.Status == SubscriptionStatus.Unknown
                ? Strings.SubUnknown
                : StatusText;
            // Signed-out users always see the sign-in hint, and an Error snapshot shows its own
            // message when one is present.
            HintText = signedIn
                ? snapshot.Status switch
                {
                    SubscriptionStatus.Absent => Strings.SubAbsentHint,
                    SubscriptionStatus.Error => snapshot.Error ?? Strings.SubError,
                    _ => Strings.SubUnknown,
                }
                : Strings.SubSignInHint;
            TrafficText = DevicesText = DisplayFormat.Missing;
            ExpiresText = DaysLeftText = DisplayFormat.Missing;
            HasTrafficPercent = false;
            TrafficPercent = 0;
            TrafficPercentText = string.Empty;
            return;
        }

        // HasDetails already required info to be non-null, so the null-forgiving operator cannot
        // fail here.
        Title = info!.PlanName;
        HintText = string.Empty;

        ExpiresText = DisplayFormat.Date(info.ExpiresAt);
        DaysLeftText = info.ExpiresAt is { } expires
            ? DaysLeft(expires - now)
            : DisplayFormat.Missing;
        TrafficText = DisplayFormat.Bytes(info.TrafficUsedBytes)
            + " / "
            + DisplayFormat.Bytes(info.TrafficLimitBytes);
        // A percentage needs both values and a positive limit, which also rules out dividing by
        // zero.
        HasTrafficPercent = info.TrafficUsedBytes is not null
            && info.TrafficLimitBytes is not null
            && info.TrafficLimitBytes > 0;
        // For example, 512 used of 1024 gives 50 and the text "50%", while 3000 used of 2000 is
        // clamped to 100.
        TrafficPercent = HasTrafficPercent
            ? Math.Clamp(100.0 * info.TrafficUsedBytes!.Value / info.TrafficLimitBytes!.Value, 0, 100)
            : 0;
        TrafficPercentText = HasTrafficPercent
            ? $"{Math.Round(TrafficPercent):0}%"
            : string.Empty;
        DevicesText = (info.DevicesUsed?.ToString() ?? DisplayFormat.Missing)
            + " / "
            + (info.DevicesLimit?.ToString() ?? DisplayFormat.Missing);
    }

    private static string DaysLeft(TimeSpan left)
    {
        // A positive span under one day shows the less-than-a-day text instead of rounding down to
        // 0. Otherwise the days are floored, so 2.9 becomes 2, and a past expiry is held at 0.
        if (left > TimeSpan.Zero && left < TimeSpan.FromDays(1))
            return Strings.LessThanDay;
        return DisplayFormat.Days(Math.Max(0, (int)Math.Floor(left.TotalDays)));
    }
}
