/*
 * Turns a session snapshot into bindable text and flags for a profile card. Apply derives the
 * pending, signed-in and error flags from the session state, then picks the name and detail line.
 * ShowError changes only the error flag and the detail text. ShowSignInButton is re-announced
 * whenever either flag it reads changes.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using GarroRo.Core.Domain;
using GarroRo.Core.Formatting;
using GarroRo.Core.Localization;

namespace GarroRo.Core.ViewModels;

/// <summary>Presentation of post-login profile card with Telegram account ID.</summary>
public sealed partial class ProfileCardViewModel : ObservableObject
{
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowSignInButton))]
    private bool _isSignedIn;

    [ObservableProperty]
    private string _displayName = Strings.Guest;

    [ObservableProperty]
    private string _detailText = Strings.NotSignedIn;

    [ObservableProperty]
    private long? _telegramId;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowSignInButton))]
    private bool _isLoginPending;

    [ObservableProperty]
    private bool _isLoginAvailable;

    [ObservableProperty]
    private bool _hasError;

    public bool ShowSignInButton => !IsSignedIn && !IsLoginPending;

    public string SignInText => Strings.SignInTelegram;

    public string? SignInHint => IsLoginAvailable ? null : Strings.NotConfiguredHint;

    public string CopyIdHint => Strings.CopyId;

    public string ReopenText => Strings.LoginReopen;

    public string CancelText => Strings.LoginCancel;

    public string SignOutText => Strings.SignOut;

    public void Apply(SessionSnapshot session, bool loginAvailable)
    {
        IsLoginAvailable = loginAvailable;
        // SignInHint depends on IsLoginAvailable but is not listed as a dependent, so its change
        // is raised by hand.
        OnPropertyChanged(nameof(SignInHint));

        IsLoginPending = session.State == SessionState.AuthorizationPending;
        // An authenticated session without a profile still counts as signed out, which keeps the
        // later Profile! access valid.
        IsSignedIn = session.State == SessionState.Authenticated && session.Profile is not null;
        HasError = session.Error is not null;

        if (!IsSignedIn)
        {
            DisplayName = Strings.Guest;
            // Pending takes precedence over an error message, and with neither the not-signed-in
            // text is shown.
            DetailText = IsLoginPending ? Strings.LoginPending : session.Error ?? Strings.NotSignedIn;
            TelegramId = null;
            return;
        }

        // A signed-in session clears any error flag set just above.
        HasError = false;
        DisplayName = session.Profile!.DisplayName;
        TelegramId = session.Profile.TelegramId;
        // A null Telegram ID leaves the detail line empty.
        DetailText = TelegramId is { } id
            ? DisplayFormat.Format(Strings.IdFormat, id)
            : string.Empty;
    }

    public void ShowError(string message)
    {
        HasError = true;
        DetailText = message;
    }
}
