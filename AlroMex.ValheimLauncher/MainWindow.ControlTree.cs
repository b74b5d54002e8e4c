/*
 * Builds the main window's control tree in code and holds helpers for a visual test run of the
 * world-settings page. Test helpers find controls on the current page by automation id or button
 * label, record each result through Check into a shared list, and save screenshots at fixed sizes.
 * The world-settings run drives real control events, then reloads the draft and navigates normally
 * so later checks see the live page. The firewall routine closes any dialog, applies UDP rules
 * through the runner and reports success or cancellation in a new dialog.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using AlroMex.ValheimLauncher.Core;
using AlroMex.ValheimLauncher.Models;
using SysPath = System.Windows.Shapes.Path;

namespace AlroMex.ValheimLauncher;

public partial class MainWindow : Window
{
    /// <summary>
    /// Sidebar and main area share a two-column grid whose first column sizes to the sidebar. Toast
    /// and Modal span both columns and are added last, so with equal z-index they draw over
    /// everything added before them.
    /// </summary>
    public void InitializeComponent()
    {
        PreviewKeyDown += Window_KeyDown;

        WindowStyle = WindowStyle.None; ResizeMode = ResizeMode.CanMinimize;
        DesignRoot = new Grid { Width = 1672, Height = 941 };
        DesignRoot.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        DesignRoot.ColumnDefinitions.Add(new ColumnDefinition());

        var sidebar = new StackPanel();
        VersionLabel = new TextBlock();
        EditionLabel = new TextBlock();
        NavigationPanel = new StackPanel();
        sidebar.Children.Add(VersionLabel);
        sidebar.Children.Add(EditionLabel);
        sidebar.Children.Add(NavigationPanel);

        var titleBar = new Grid { Background = System.Windows.Media.Brushes.Transparent };
        titleBar.MouseLeftButtonDown += TitleBar_Drag;
        var windowButtons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        var minimizeButton = new Button { Content = "—" };
        minimizeButton.Click += Minimize_Click;
        var closeButton = new Button { Content = "✕" };
        closeButton.Click += Close_Click;
        windowButtons.Children.Add(minimizeButton);
        windowButtons.Children.Add(closeButton);
        titleBar.Children.Add(windowButtons);

        MembershipCards = new Grid();
        // The activation card and the purchase card sit in two rows; in one cell the purchase
        // button would cover the activation button.
        MembershipCards.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        MembershipCards.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        ProActivationCard = new Border();
        ProActivationTitleText = new TextBlock();
        ProActivationDescriptionText = new TextBlock();
        ProActivationButtonText = new TextBlock();
        ActivateProButton = new Button { Content = ProActivationButtonText };
        ActivateProButton.Click += Activation_Click;
        AutomationProperties.SetAutomationId(ActivateProButton, "pro-activate");
        ProCodePlaceholderButton = new Button { Content = "프로코드 받기" };
        AutomationProperties.SetAutomationId(ProCodePlaceholderButton, "pro-code");
        ProCodePlaceholderButton.Click += ProCode_Click;
        var activationContent = new StackPanel();
        activationContent.Children.Add(ProActivationTitleText);
        activationContent.Children.Add(ProActivationDescriptionText);
        activationContent.Children.Add(ActivateProButton);
        activationContent.Children.Add(ProCodePlaceholderButton);
        ProActivationCard.Child = activationContent;
        ProPurchaseCard = new Border();
        Grid.SetRow(ProPurchaseCard, 1);
        PurchaseProButton = new Button { Content = "유튜브 멤버십 가입" };
        PurchaseProButton.Click += Membership_Click;
        AutomationProperties.SetAutomationId(PurchaseProButton, "pro-membership");
        ProPurchaseCard.Child = PurchaseProButton;
        MembershipCards.Children.Add(ProActivationCard);
        MembershipCards.Children.Add(ProPurchaseCard);
        sidebar.Children.Add(MembershipCards);
        DesignRoot.Children.Add(sidebar);

        var main = new DockPanel();
        Grid.SetColumn(main, 1);
        DockPanel.SetDock(titleBar, Dock.Top);
        main.Children.Add(titleBar);
        var header = new StackPanel();
        PageTitle = new TextBlock();
        PageModeLabel = new TextBlock();
        PageSubtitle = new TextBlock();
        PageActions = new StackPanel { Orientation = Orientation.Horizontal };
        header.Children.Add(PageTitle);
        header.Children.Add(PageModeLabel);
        header.Children.Add(PageSubtitle);
        header.Children.Add(PageActions);
        DockPanel.SetDock(header, Dock.Top);
        main.Children.Add(header);
        FooterStatus = new TextBlock();
        DockPanel.SetDock(FooterStatus, Dock.Bottom);
        main.Children.Add(FooterStatus);
        PageHost = new ContentControl();
        PageScroller = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = PageHost };
        main.Children.Add(PageScroller);
        DesignRoot.Children.Add(main);

        ToastText = new TextBlock();
        Toast = new Border { Child = ToastText, Background = B("#FAFAF5"), Padding = new Thickness(16, 10, 16, 10), Visibility = Visibility.Collapsed, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Bottom };
        Grid.SetColumnSpan(Toast, 2);
        DesignRoot.Children.Add(Toast);

        Modal = new Grid { Visibility = Visibility.Collapsed, Background = B("#80152B2E") };
        Grid.SetColumnSpan(Modal, 2);
        ModalCard = new Border { Background = B("#FAFAF5"), Padding = new Thickness(28), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        var modalContent = new StackPanel();
        ModalEditionLabel = new TextBlock();
        ModalTitle = new TextBlock();
        ModalDescription = new TextBlock { TextWrapping = TextWrapping.Wrap };
        ModalBody = new ContentControl();
        ModalButtons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        modalContent.Children.Add(ModalEditionLabel);
        modalContent.Children.Add(ModalTitle);
        modalContent.Children.Add(ModalDescription);
        modalContent.Children.Add(ModalBody);
        modalContent.Children.Add(ModalButtons);
        ModalCard.Child = modalContent;
        Modal.Children.Add(ModalCard);
        DesignRoot.Children.Add(Modal);

        // The design is laid out at its fixed size and scaled into the window the constructor sizes.
        Content = new Viewbox { Child = DesignRoot };
    }

    private void CaptureWorldOptions(string directory, List<string> checks)
    {
        // The screen is built in live mode first, then replaced with LiveModifiers so the check
        // runs against the editable controls; the toast is hidden so it does not appear in
        // captures.
        Navigate("modifiers");
        Toast.Visibility = Visibility.Collapsed;
        PageHost.Content = LiveModifiers(); PageModeLabel.Text = "UI CHECK";
        UpdateLayout();
        Check(Descendants<ComboBox>(PageHost).Count() == 6 && Descendants<CheckBox>(PageHost).Count() == 5, "World UI: seven presets, five modifier selectors and five rules including fire", checks);
        Check(FindControl<ComboBox>("field-preset").Items.Count == 7 && FindControl<Expander>("advanced-world-options").IsExpanded, "World UI: advanced settings start expanded", checks);
        // Each capture uses an explicit pixel size; the 1366x768 shot checks that the expanded
        // section still fits a smaller window.
        SaveCapture(Path.Combine(directory, "world-options.png"), 1672, 941);
        Check(PageScroller.ScrollableHeight > 0 && FindControl<Expander>("advanced-world-options").IsExpanded,
            "World UI: expanded advanced settings are accessible by scrolling", checks);
        SaveCapture(Path.Combine(directory, "world-options-1366x768.png"), 1366, 768);
        FindControl<ComboBox>("field-preset").SelectedValue = "Immersive";
        UpdateLayout();
        Check(FindControl<CheckBox>("toggle-fire").IsChecked == true && FindControl<CheckBox>("toggle-nomap").IsChecked == true && ((WorldChoice)FindControl<ComboBox>("field-portals").SelectedItem).Label.Contains("포탈 사용 안 함"), "World UI: Immersive displays inherited fire, map and portal settings", checks);
        FindControl<CheckBox>("toggle-fire").IsChecked = false; FindControl<CheckBox>("toggle-nomap").IsChecked = false; FindControl<ComboBox>("field-portals").SelectedValue = "default"; UpdateLayout();
        // After fire, map and portals are reset by setting the controls, resolving the draft must
        // yield no keys, proving the control events update the draft.
        Check(!WorldOptions.Resolve(Draft(), true).Keys.Any(), "World UI: actual toggle and selector events remove inherited rules", checks);
        FindControl<Expander>("advanced-world-options").IsExpanded = true; UpdateLayout();
        Check(Descendants<TextBox>(PageHost).Count() == 17, "World UI: all 17 advanced fields render", checks);
        FindControl<TextBox>("field-rate.playerdamage").Text = "1.25"; FindControl<TextBox>("field-rate.eventrate").Text = "0";
        // Multipliers are stored as percentages, so "1.25" resolves to "125" and "0" stays "0".
        Check(WorldOptions.Resolve(Draft(), true).Keys["playerdamage"] == "125" && WorldOptions.Resolve(Draft(), true).Keys["eventrate"] == "0", "World UI: edited multipliers generate server percentages", checks);
        // TranslatePoint gives the expander's top relative to PageHost, so scrolling to that Y
        // puts the section at the top of the viewport.
        PageScroller.ScrollToVerticalOffset(FindControl<Expander>("advanced-world-options").TranslatePoint(new Point(), PageHost).Y);
        UpdateLayout();
        SaveCapture(Path.Combine(directory, "world-options-advanced.png"), 1672, 941);
        PageScroller.ScrollToBottom(); UpdateLayout();
        SaveCapture(Path.Combine(directory, "world-options-advanced-bottom.png"), 1672, 941);
        FindControl<TextBox>("field-rate.worldlevel").Text = "1.5"; UpdateLayout();
        Check(FindControl<TextBlock>("world-validation").Text.Contains("정수"), "World UI: invalid world level shows a validation error", checks);
        FindControl<Button>("reset-world-rates").RaiseEvent(new RoutedEventArgs(Button.ClickEvent)); UpdateLayout();
        Check(!state.Values.Keys.Any(k => k.StartsWith("rate.")) && FindControl<Expander>("advanced-world-options").IsExpanded,
            "World UI: advanced reset clears rates and keeps the section open", checks);
        FindControl<TextBox>("field-rate.playerdamage").Text = "2";
        // SaveDraft must refuse with ProLicenseRequiredException; if it returns, the
        // InvalidOperationException escapes and the run fails.
        try
        {
            R.SaveDraft(new Dictionary<string, string>(state.Values), new Dictionary<string, bool>(state.Flags));
            throw new InvalidOperationException("QA renderer granted PRO access");
        }
        catch (ProLicenseRequiredException)
        {
            Check(!R.LicenseActive, "World UI: visual QA cannot save PRO options or activate a license", checks);
        }
        // Reloading the draft discards the "2" typed above before normal navigation is checked.
        LoadDraft();
        PageModeLabel.Text = "LIVE"; Navigate("modifiers"); UpdateLayout();
        Check(!Descendants<ComboBox>(PageHost).Any() && PageActions.Children.Count == 0 &&
            Descendants<TextBlock>(PageHost).Any(t => t.Text == "PRO 인증 후 사용할 수 있습니다"),
            "World UI: normal navigation still enforces the PRO lock", checks);
        advancedWorldExpanded = true;
    }

    private TextBox LogOutput() => Descendants<TextBox>(PageHost).Single(t => AutomationProperties.GetAutomationId(t) == "live-log-output");
    private CheckBox FollowLogs() => Descendants<CheckBox>(PageHost).Single(t => AutomationProperties.GetAutomationId(t) == "follow-live-logs");
    private async Task RefreshLiveAndStabilizeAsync()
    {
        RefreshLive(); UpdateLayout();
        // Awaiting an empty delegate at ApplicationIdle lets queued dispatcher work finish before
        // the second layout pass.
        await Dispatcher.InvokeAsync(delegate { }, DispatcherPriority.ApplicationIdle); UpdateLayout();
    }
    /// <summary>
    /// Allows two pixels of slack: with extent 1000 and viewport 200, any offset of 798 or more
    /// counts as the bottom.
    /// </summary>
    private bool AtLogBottom() => LogOutput().VerticalOffset >= LogOutput().ExtentHeight - LogOutput().ViewportHeight - 2;

    private void ToastOut(object sender, EventArgs e) { Toast.Visibility = Visibility.Collapsed; toastTimer.Stop(); }
    private void ToastTimerReset(object sender, EventArgs e) { toastTimer.Stop(); }

    /// <summary>
    /// Single throws when no control or more than one control carries the id, so a missing or
    /// duplicated id fails the check run.
    /// </summary>
    private TControl FindControl<TControl>(string id) where TControl : FrameworkElement => Descendants<TControl>(PageHost).Single(c => AutomationProperties.GetAutomationId(c) == id);
    /// <summary>
    /// Matches on the button's Content text, so it finds only buttons whose content converts to
    /// exactly this label.
    /// </summary>
    private Button FindButton(string label) => Descendants<Button>(PageHost).Single(c => c.Content?.ToString() == label);
    private T FindControl<T>(string id, ref bool b) where T : FrameworkElement => Descendants<T>(PageHost).Single(c => AutomationProperties.GetAutomationId(c) == id);
    private void Guard(string label, List<string> checks)
    {
        // Passes only when the modal is open with the running-server warning text; the dialog is
        // closed either way so the next step starts clean.
        Check(Modal.Visibility == Visibility.Visible && ModalDescription.Text == "해당 옵션 조정을 위해서는 동작 중인 서버를 먼저 종료해주세요.", "Edit guard: " + label, checks);
        HideDialog();
    }

    private async Task ConfigureFirewallAsync(ServerProfile profile)
    {
        HideDialog();
        try
        {
            // These settings only supply the port text for the log and dialog; the service itself
            // is given the profile.
            var settings = FirewallSettings.FromProfile(profile) with { Enabled = true };
            // Cancellation reaches the catch below and shows a deferral dialog; any other
            // exception leaves this method.
            await R.ExecuteAsync("UDP 방화벽 설정", ct => FirewallService.ConfigureAsync(Environment.ProcessPath!, profile, ct));
            R.Server.AddLog("INFO", $"Windows 방화벽 UDP 허용 규칙 적용: {settings.Ports}");
            ShowDialog("UDP 방화벽 설정 완료", $"서버 프로그램의 UDP {settings.Ports} 허용 규칙을 확인했습니다.",
                Info("서버를 시작한 뒤 친구의 실제 접속으로 확인해 주세요. 다른 차단 규칙이나 보안 프로그램의 정책은 별도로 적용될 수 있습니다.", false), "확인");
        }
        catch (OperationCanceledException)
        {
            ShowDialog("방화벽 설정 보류", "서버 설치는 유지됩니다. 설치 · 업데이트 화면에서 다시 시도할 수 있습니다.", null, "확인");
        }
    }

    private record StatusScene(string Art, string Title, string Hint, string Symbol, bool Busy = false);
}
