/*
 * Keeps the signed-in account for the collaboration server and shows it in two places: a card on
 * the home screen and a title-bar button with a menu. The client is made on first use and dropped
 * on sign-out, so the next sign-in gets a fresh one. SignInAsync, SignOutAsync and CancelSignIn
 * change the fields below and then call RefreshAccount, which draws every visible state from those
 * fields alone. The click handlers and the bridge's AccountUi go through these same jobs, and the
 * menu is rebuilt from the same fields each time it opens.
 */
using System.Net.Http;
using LANVORIO.Collab;
using LANVORIO.Collab.Client;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Parts = LANVORIO.Studio.MainWindow.PanelParts;

namespace LANVORIO.Studio;

/// <summary>The account: signing in to the collaboration server the settings name, through the
/// collab client, shown on the home screen's account card and the title bar's account button and menu.</summary>
public sealed partial class MainWindow
{
    /// <summary>
    /// Created by the Collab property on first use, then disposed and cleared by SignOutAsync.
    /// </summary>
    private CollabClient? _collab;
    /// <summary>
    /// Non-null exactly while signed in; SignedIn, RefreshAccount and FillAccountMenu test it to
    /// pick their branch.
    /// </summary>
    private AccountInfo? _account;
    /// <summary>Set while a sign-in waits for the server; Cancel stops it.</summary>
    private CancellationTokenSource? _signingIn;
    /// <summary>
    /// Text of the last failed sign-in. It is cleared when a sign-in starts or a sign-out finishes,
    /// and AccountUi reports ok as its absence.
    /// </summary>
    private string? _accountError;

    /// <summary>The client for the server the settings (or LANVORIO_COLLAB_URL) name, made on first use; its
    /// constructor refuses when neither names one.</summary>
    private CollabClient Collab => _collab ??= new CollabClient(Settings.CollabServer);

    /// <summary>The client of the signed-in account, or a refusal telling the user to sign in.</summary>
    private CollabClient SignedIn => _account is not null ? Collab
        : throw new InvalidOperationException(Loc.T("Sign in first: live sessions and cloud projects need an account."));

    /// <summary>The name the sign-in offers: the server's stand-in gives an account to any name.</summary>
    private static string DefaultAccountName => Environment.UserName;

    // ── the tree ──

    /// <summary>The home screen's account card: signed out, signing in, signed in, and what went wrong.</summary>
    private Grid BuildHomeAccountCard()
    {
        // Holds three stacked panels for signed out, signing in and signed in, plus an error line;
        // only the signed-out panel starts visible.
        var card = Wire(17, new Grid
        {
            Padding = new Thickness(16),
            CornerRadius = new CornerRadius(8),
            Background = Parts.Brush("LayerFillColorDefaultBrush"),
        });
        var signedOut = Wire(21, new StackPanel { Spacing = 8 });
        signedOut.Children.Add(Parts.Text("Your account", "CaptionStyle"));
        signedOut.Children.Add(Parts.Text("Sign in to work live with others and keep your worlds in the cloud."));
        signedOut.Children.Add(Wire(31, new Button { Content = Loc.T("Sign in…"), Style = Parts.Resource<Style>("AccentButtonStyle"), HorizontalAlignment = HorizontalAlignment.Stretch }));
        signedOut.Children.Add(Wire(32, new Button { Content = Loc.T("Get an Open//77 account"), Style = Parts.Resource<Style>("SubtleButtonStyle"), HorizontalAlignment = HorizontalAlignment.Stretch }));

        var signingIn = Wire(22, new StackPanel { Spacing = 8, Visibility = Visibility.Collapsed });
        signingIn.Children.Add(Parts.Row(new ProgressRing { IsActive = true, Width = 18, Height = 18 }, Parts.Text("Signing in…")));
        signingIn.Children.Add(Wire(30, new Button { Content = Loc.T("Cancel") }));

        var signedIn = Wire(23, new StackPanel { Spacing = 8, Visibility = Visibility.Collapsed });
        // A circle with a centred text block on top; Grid children draw in the order added, so the
        // text stays above the fill.
        var avatar = new Grid { Width = 36, Height = 36, VerticalAlignment = VerticalAlignment.Center };
        avatar.Children.Add(new Ellipse { Fill = Parts.Brush("AccentBrush") });
        avatar.Children.Add(Wire(29, new TextBlock { FontWeight = FontWeights.SemiBold, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center }));
        var who = Parts.Stack(
            Wire(27, new TextBlock { FontWeight = FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis }),
            Wire(28, new TextBlock { Style = Parts.Resource<Style>("CaptionStyle"), TextWrapping = TextWrapping.Wrap }));
        who.Spacing = 2;
        signedIn.Children.Add(Parts.Row(avatar, who));
        signedIn.Children.Add(Wire(33, new Border
        {
            Visibility = Visibility.Collapsed,
            HorizontalAlignment = HorizontalAlignment.Left,
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(8, 2, 8, 2),
            Background = Parts.Brush("AccentSoftBrush"),
            Child = Wire(34, new TextBlock { Style = Parts.Resource<Style>("CaptionStyle") }),
        }));
        signedIn.Children.Add(Parts.Row(
            Wire(25, new HyperlinkButton { Content = Loc.T("Manage the account") }),
            Wire(26, new HyperlinkButton { Content = Loc.T("Sign out") })));

        // The error line sits below all three panels, so it can show together with whichever panel
        // is visible.
        card.Children.Add(Parts.Stack(signedOut, signingIn, signedIn,
            Wire(24, new TextBlock { Foreground = Parts.Brush("DangerBrush"), TextWrapping = TextWrapping.Wrap, Visibility = Visibility.Collapsed })));
        return card;
    }

    /// <summary>The title bar's right side: the live session button, the Open//77 button and the account button with its menu.</summary>
    private StackPanel BuildAccountAndCollabButtons()
    {
        // Lays a small dot over the icon-and-label row. The negative top and right margins push
        // the dot past the row's corner, and it starts collapsed.
        var collabContent = new Grid();
        collabContent.Children.Add(Parts.Row(
            Wire(702, new FontIcon { Glyph = "\uE716", FontSize = 14 }),
            Wire(701, new TextBlock { Text = Loc.T("Live"), VerticalAlignment = VerticalAlignment.Center })));
        collabContent.Children.Add(Wire(703, new Ellipse
        {
            Width = 7, Height = 7,
            Visibility = Visibility.Collapsed,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, -2, -6, 0),
        }));
        var collab = Wire(693, new Button { Content = collabContent, Style = Parts.Resource<Style>("SubtleButtonStyle") });
        ToolTipService.SetToolTip(collab, Loc.T("Live session"));

        var open77 = Wire(695, new Button { Content = "Open//77", Style = Parts.Resource<Style>("SubtleButtonStyle") });
        ToolTipService.SetToolTip(open77, Loc.T("Open the Open//77 site"));

        // Stacks a filled circle, a text block and an icon in one cell; the circle starts
        // collapsed and the icon shows, which is the signed-out look.
        var face = new Grid { Width = 24, Height = 24 };
        face.Children.Add(Wire(697, new Ellipse { Fill = Parts.Brush("AccentBrush"), Visibility = Visibility.Collapsed }));
        face.Children.Add(Wire(698, new TextBlock { FontSize = 12, FontWeight = FontWeights.SemiBold, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center }));
        face.Children.Add(Wire(699, new FontIcon { Glyph = "\uE77B", FontSize = 16 }));
        // The flyout is built empty and opens below, aligned to the button's right edge.
        var account = Wire(694, new Button
        {
            Style = Parts.Resource<Style>("SubtleButtonStyle"),
            Content = Parts.Row(face, Wire(696, new TextBlock { Text = Loc.T("Sign in"), VerticalAlignment = VerticalAlignment.Center, MaxWidth = 160, TextTrimming = TextTrimming.CharacterEllipsis })),
            Flyout = Wire(700, new MenuFlyout { Placement = FlyoutPlacementMode.BottomEdgeAlignedRight }),
        });
        ToolTipService.SetToolTip(account, Loc.T("Account"));
        // The title bar loads once the whole tree is built: the live and account parts then show their first state.
        account.Loaded += (_, _) => RefreshLive();

        var buttons = Parts.Row(collab, open77, account);
        buttons.VerticalAlignment = VerticalAlignment.Center;
        buttons.Margin = new Thickness(0, 0, 8, 0);
        return buttons;
    }

    // ── handlers ──

    private async void OnAccountSignIn(object sender, RoutedEventArgs e)
    {
        // The login name starts fully selected, so typing replaces it; for a five-letter name
        // SelectionLength is 5.
        var box = new TextBox { Header = Loc.T("Account name"), Text = DefaultAccountName, SelectionStart = 0, SelectionLength = DefaultAccountName.Length };
        // Sign-in runs only when the dialog is confirmed and the trimmed name is non-empty, so a
        // name of only spaces does nothing; the trimmed name is the one used.
        if (await Parts.Ask(this, "Sign in", box, "Sign in") && box.Text.Trim() is { Length: > 0 } name)
            await SignInAsync(name);
    }

    /// <summary>
    /// Waits for the whole sign-out, including leaving any live session.
    /// </summary>
    private async void OnAccountSignOut(object sender, RoutedEventArgs e) => await SignOutAsync();

    private void OnAccountManage(object sender, RoutedEventArgs e) => ManageAccount();

    private void OnAccountCancel(object sender, RoutedEventArgs e) => CancelSignIn();

    /// <summary>The account menu is filled as it opens, from the account's state at that moment.</summary>
    private void OnAccountMenuOpening(object? sender, object e) => FillAccountMenu();

    private void FillAccountMenu()
    {
        // Cleared first, so each opening shows only the current state's items and never the items
        // left from the last opening.
        var items = AccountMenu.Items;
        items.Clear();
        // The branches go in priority order: an account wins over a pending sign-in, which wins
        // over signed out.
        if (_account is { } account)
        {
            // The name heads the menu as a disabled item, so it is shown but cannot be clicked.
            items.Add(new MenuFlyoutItem { Text = account.DisplayName, IsEnabled = false, Icon = new FontIcon { Glyph = "\uE77B" } });
            items.Add(new MenuFlyoutSeparator());
            items.Add(Parts.MenuItem("Live session", (_, _) => ShowLivePanel(), null, "\uE716"));
            items.Add(Parts.MenuItem("Open from the cloud…", OnOpenFromCloud, null, "\uE753"));
            items.Add(Parts.MenuItem("Manage the account", OnAccountManage));
            items.Add(new MenuFlyoutSeparator());
            items.Add(Parts.MenuItem("Sign out", OnAccountSignOut, null, "\uF3B1"));
        }
        else if (_signingIn is not null)
        {
            items.Add(new MenuFlyoutItem { Text = Loc.T("Signing in…"), IsEnabled = false });
            items.Add(Parts.MenuItem("Cancel", OnAccountCancel));
        }
        else
            items.Add(Parts.MenuItem("Sign in…", OnAccountSignIn, null, "\uE77B"));
    }

    // ── the jobs, shared by the handlers and the bridge's "account" ──

    /// <summary>Signs in under <paramref name="name"/>; false when it failed (the error shows on the card) or was cancelled.</summary>
    private async Task<bool> SignInAsync(string name)
    {
        // A new sign-in cancels any pending one before replacing the source, so only the newest
        // request stays live.
        _signingIn?.Cancel();
        var signing = _signingIn = new CancellationTokenSource();
        _accountError = null;
        // Refreshing here, with _signingIn set and the error cleared, shows the signing-in look
        // before the await.
        RefreshAccount();
        try
        {
            // _account is set only on success; a failure leaves its earlier value in place.
            _account = await Collab.SignInAsync(name, signing.Token);
            App.Breadcrumb("Signed in");
            return true;
        }
        catch (OperationCanceledException) when (signing.IsCancellationRequested)
        {
            // Cancelled through this call's own token, so no error text is set.
            return false;
        }
        catch (Exception error) when (error is CollabApiException or HttpRequestException or InvalidOperationException or UriFormatException or OperationCanceledException)
        {
            // An OperationCanceledException that reaches here did not come from this call's token,
            // for example a timeout, so it is shown as a failure. Exception types not listed are
            // not caught and leave the method.
            _accountError = Loc.F("Could not sign in: {0}", error.Message);
            return false;
        }
        finally
        {
            // Cleared only if no newer sign-in has replaced it, so a newer request keeps its
            // source and can still be cancelled and shown as signing in.
            if (_signingIn == signing) _signingIn = null;
            signing.Dispose();
            RefreshAccount();
        }
    }

    private void CancelSignIn()
    {
        // This only cancels. SignInAsync's finally clears _signingIn later, so this refresh can
        // still show signing in until that runs.
        _signingIn?.Cancel();
        RefreshAccount();
    }

    /// <summary>Leaves the live session, then signs out; the account is forgotten here even when the server cannot be reached.</summary>
    private async Task SignOutAsync()
    {
        // Returns without refreshing when there is no account, since nothing has changed.
        if (_account is null) return;
        // The live session is left first, while the account is still set.
        if (_live is not null)
            await LeaveLiveAsync();
        try
        {
            await Collab.SignOutAsync();
        }
        catch (Exception error) when (error is CollabApiException or HttpRequestException)
        {
            // A server or HTTP failure is only logged; the sign-out still goes ahead locally.
            App.Breadcrumb("Sign-out not confirmed: " + error.Message);
        }
        // Disposing and clearing the client makes Collab build a new one on the next sign-in, from
        // the settings as they are then.
        _collab?.Dispose();
        _collab = null;
        _account = null;
        _accountError = null;
        App.Breadcrumb("Signed out");
        RefreshAccount();
    }

    /// <summary>The account lives on Open//77: its site is where it is managed.</summary>
    private static void ManageAccount() => Brand.OpenOpen77Site();

    /// <summary>Shows the account's state on the home card, the title bar and the Live panel's hint.</summary>
    private void RefreshAccount()
    {
        // Every control is set from the fields alone, so this can run after any change and in any
        // order.
        bool signingIn = _signingIn is not null;
        // Exactly one panel shows: signed in wins, and otherwise signingIn picks between the other
        // two.
        HomeSignedOut.Visibility = Parts.Shown(_account is null && !signingIn);
        HomeSigningIn.Visibility = Parts.Shown(_account is null && signingIn);
        HomeSignedIn.Visibility = Parts.Shown(_account is not null);
        HomeAccountError.Text = _accountError ?? "";
        HomeAccountError.Visibility = Parts.Shown(_accountError is not null);

        // The first character upper-cased, so "river" gives "R"; an empty or missing name gives an
        // empty initial instead of a range error.
        string initial = _account is { DisplayName: { Length: > 0 } shown } ? shown[..1].ToUpperInvariant() : "";
        HomeAccountName.Text = _account?.DisplayName ?? "";
        // The home card and the title bar get the same initial.
        HomeAccountInitial.Text = AccountInitial.Text = initial;
        HomeAccountDetail.Text = _account is null ? "" : Loc.T("Live sessions and cloud projects are open to you.");
        HomeAccountBadge.Visibility = Parts.Shown(_live is not null);
        HomeAccountBadgeText.Text = _live is { } live ? Loc.F("Live · {0}", live.Code) : "";

        // The label falls back from the account name to "Signing in…" and then to "Sign in".
        AccountLabel.Text = _account?.DisplayName ?? (signingIn ? Loc.T("Signing in…") : Loc.T("Sign in"));
        AccountAvatar.Visibility = Parts.Shown(_account is not null);
        AccountIcon.Visibility = Parts.Shown(_account is null);
        LiveAccountHint.Text = _account is null
            ? Loc.T("Sign in to start or join a live session, and to keep this world in the cloud.")
            : Loc.F("Signed in as {0}.", _account.DisplayName);
    }

    /// <summary>The bridge's <c>account</c>: state, sign-in (under the user's name), sign-out, cancel, manage or menu.</summary>
    internal async Task<object> AccountUi(string action)
    {
        // Every action except menu breaks to the shared state report, so the caller sees the state
        // after its action.
        switch (action)
        {
            case "state":
                break;
            case "sign-in":
                // Signs in under the login name without the dialog. The bool result is dropped,
                // because the report below carries any error.
                await SignInAsync(DefaultAccountName);
                break;
            case "sign-out":
                await SignOutAsync();
                break;
            case "cancel":
                CancelSignIn();
                break;
            case "manage":
                ManageAccount();
                break;
            case "menu":
                FillAccountMenu();
                // Separators are not MenuFlyoutItem, so they drop out and only item texts are
                // listed.
                return new { ok = true, items = AccountMenu.Items.OfType<MenuFlyoutItem>().Select(i => i.Text).ToArray() };
            default:
                throw new ArgumentException("action: state, sign-in, sign-out, cancel, manage or menu.");
        }
        // ok is false while a sign-in error is held, even for state or manage.
        return new
        {
            ok = _accountError is null,
            signedIn = _account is not null,
            signingIn = _signingIn is not null,
            name = _account?.DisplayName,
            account = _account?.AccountId,
            error = _accountError,
            live = _live?.Code,
        };
    }
}
