/*
 * Runs the client's main window and tray icon. It builds a fixed status view, scans for a signing
 * card through TokenService, and starts the local server loop through Program.RunServerAsync once
 * the form is shown. The server side reports back through the public Set* methods, which move
 * their work onto the UI thread. It asks for interactive login through RequestLoginAsync, which
 * swaps the status controls for a LoginView until the view finishes. In installed mode, closing
 * only hides the window to the tray; ExitApp sets allowExit so the next Close really ends, and
 * FormClosing then cancels cts to stop the server.
 */
using System.Diagnostics;
using System.Drawing;

namespace PridaTix;

internal sealed class MainForm : Form
{
    private const string AppName = "Valvania E-İmza İstemcisi";
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string RunValue = "PridaTix";

    /// <summary>
    /// Cancelled only in FormClosing once a close goes through. Its token stops the server loop,
    /// and ShowLogin refuses new logins after it is cancelled.
    /// </summary>
    private readonly CancellationTokenSource cts = new();
    private readonly bool startInBackground;
    /// <summary>
    /// Set only by ExitApp. While it is false, a close in installed mode is turned into a hide to
    /// tray.
    /// </summary>
    private bool allowExit;
    /// <summary>
    /// The card shown in the status rows. It is null after a failed scan or SetCardMissing, and
    /// then ShowTechnicalInfo asks for a rescan instead.
    /// </summary>
    private CardInfo? currentCard;

    private readonly Label serviceValue;
    private readonly Label cardValue;
    private readonly Label certValue;
    private readonly Label ownerValue;
    private readonly Label message;
    private readonly Button scan;
    private readonly Button technical;
    private readonly CheckBox startup;
    private readonly NotifyIcon tray;
    /// <summary>
    /// The interval is in milliseconds, so 1,200,000 gives one tick every 20 minutes. The timer is
    /// started only in portable mode.
    /// </summary>
    private readonly System.Windows.Forms.Timer portableTimer = new() { Interval = 1_200_000 };
    /// <summary>
    /// Created lazily by ShowMain and released whenever the window hides or a login ends.
    /// </summary>
    private WindowAttention? windowAttention;
    internal void ReleaseWindowAttention() => windowAttention?.Release();
    /// <summary>
    /// The LoginView now on screen. Its Finished handler compares itself with this reference to
    /// tell whether a newer login has replaced it.
    /// </summary>
    private LoginView? activeLogin;

    /// <summary>
    /// The returned task completes with the user's approval. It completes with null when the form
    /// is disposed, shutting down, the challenge has expired, the view was superseded, or showing
    /// it threw. Continuations run asynchronously so the awaiting caller does not resume inside the
    /// UI handler that completes it.
    /// </summary>
    internal Task<LoginApproval?> RequestLoginAsync(List<CardInfo> cards, ChallengeInfo challenge)
    {
        var completion = new TaskCompletionSource<LoginApproval?>(TaskCreationOptions.RunContinuationsAsynchronously);
        // On the UI thread, exceptions from ShowLogin land in this catch. When the call is posted
        // with BeginInvoke, only the posting itself is covered.
        try
        {
            // Tray-only istemci pencereyi gizli tutabilir; etkileşimli girişte bu gizlenme handle'ını geri alır.
            if (InvokeRequired) BeginInvoke(() => ShowLogin());
            else ShowLogin();
        }
        catch
        {
            completion.TrySetResult(null);
        }
        return completion.Task;

        void ShowLogin()
        {
            // Checked again here because time can pass between the request and the posted call
            // running.
            if (IsDisposed || cts.IsCancellationRequested || challenge.Expires <= DateTimeOffset.UtcNow)
            {
                completion.TrySetResult(null);
                return;
            }
            // Yeni giriş varken önceki bekleyen Pin alanını sistem dışında temizle.
            CancelActiveLogin();
            // Bounds, size limits and the visible controls are captured so the Finished handler
            // can restore the status view. The limits are then cleared so the login size is not
            // clamped to the fixed 620x600.
            var oldBounds = Bounds;
            var oldMinimum = MinimumSize;
            var oldMaximum = MaximumSize;
            var original = Controls.Cast<Control>().ToArray();
            foreach (var control in original) control.Visible = false;
            MinimumSize = Size.Empty;
            MaximumSize = Size.Empty;
            var workingArea = Screen.FromControl(this).WorkingArea;
            var dpiScale = ApplicationConfiguration.SystemDpi / 96f;
            // One entry per card plus one per distinct module, slot and token serial. For example,
            // three certificates on two tokens give 3 + 2 = 5, which sizes the login layout.
            var selections = cards.Count + cards.GroupBy(c => (c.ModuleId, c.SlotId, c.TokenSerial)).Count();
            // SizeFromClientSize of an empty client is the window frame; FitClient gets it
            // together with the screen's working area and the DPI scale.
            ClientSize = LoginLayout.FitClient(LoginLayout.MainSize(selections, dpiScale), workingArea.Size, SizeFromClientSize(Size.Empty), dpiScale);
            var view = new LoginView(cards, challenge);
            activeLogin = view;
            // A view that a newer login replaced only blanks its PIN and resolves its own request
            // with null, leaving the window to the newer view.
            view.Finished += approval =>
            {
                if (!ReferenceEquals(activeLogin, view))
                {
                    if (approval is not null) approval.Pin = "";
                    completion.TrySetResult(null);
                    return;
                }
                // The current view undoes ShowLogin: it hides to tray, removes and disposes the
                // view, releases attention, restores limits and bounds, then shows the status
                // controls again.
                activeLogin = null;
                HideToTray();
                Controls.Remove(view);
                view.Dispose();
                ReleaseWindowAttention();
                TopMost = false;
                MinimumSize = oldMinimum;
                MaximumSize = oldMaximum;
                Bounds = oldBounds;
                foreach (var control in original) control.Visible = true;
                completion.TrySetResult(approval);
            };
            // activeLogin is already set at this point, so the ShowMain below goes through
            // activeLogin.FocusPin first.
            Controls.Add(view);
            view.BringToFront();
            TopMost = false;
            ShowMain();
            CenterToScreen();
            Activate();
            view.FocusPrimary();
        }
    }

    /// <summary>
    /// Called before a new login and on close, so no earlier login view stays pending.
    /// </summary>
    private void CancelActiveLogin() => activeLogin?.Cancel();

    internal bool IsPortable { get; }

    /// <summary>
    /// Builds the controls, the tray and the startup option. Scanning and the server start wait for
    /// Shown, so the window exists before any background work reports to it.
    /// </summary>
    public MainForm(bool startInBackground, bool portable = false)
    {
        this.startInBackground = startInBackground;
        IsPortable = portable;
        Text = AppName;
        Width = 620;
        Height = 600;
        MinimumSize = new Size(620, 600);
        MaximumSize = new Size(620, 600);
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        BackColor = Theme.Surface;
        Font = new Font("Segoe UI", 9f);
        Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath) ?? SystemIcons.Application;

        serviceValue = StatusValue("Başlatılıyor...");
        cardValue = StatusValue("Kontrol ediliyor...");
        certValue = StatusValue("Kontrol ediliyor...");
        ownerValue = new Label { AutoSize = true, Text = "—", Font = new Font("Segoe UI", 10.5f, FontStyle.Bold), ForeColor = Theme.Ink };
        message = new Label
        {
            AutoSize = false,
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleLeft,
            Padding = new Padding(12, 0, 12, 0),
            ForeColor = Color.FromArgb(22, 101, 52),
            BackColor = Color.FromArgb(236, 253, 245)
        };
        scan = SecondaryButton("Kartı Yeniden Tara");
        technical = SecondaryButton("Teknik Bilgiler");
        startup = new CheckBox
        {
            AutoSize = true,
            Text = "Windows açıldığında otomatik başlat",
            Font = new Font("Segoe UI", 9f),
            ForeColor = Color.FromArgb(71, 85, 105)
        };
        // The tray first gets a stock shield icon and is then given the form's icon set above.
        tray = new NotifyIcon { Visible = true, Text = AppName, Icon = SystemIcons.Shield };
        tray.Icon = Icon;

        BuildUi();
        BuildTray();

        if (!IsPortable)
        {
            // An existing Run entry is rewritten with the current path, so a moved executable
            // still starts. The handler is attached after Checked is set, so setting Checked does
            // not write the registry again.
            if (IsStartupEnabled()) SetStartup(true);
            startup.Checked = IsStartupEnabled();
            startup.CheckedChanged += (_, _) => SetStartup(startup.Checked);
        }
        else
        {
            startup.Visible = false;
            // A tick exits only when OperationGate reports a count of 1. ScanNowAsync lowers that
            // count while it holds the gate, so a tick during a scan does nothing.
            portableTimer.Tick += (_, _) =>
            {
                if (Program.OperationGate.CurrentCount == 1) ExitApp();
            };
            portableTimer.Start();
        }
        scan.Click += async (_, _) => await ScanNowAsync();
        technical.Click += (_, _) => ShowTechnicalInfo();
        // ScanNowAsync handles its own errors, and the server and update tasks are not awaited.
        // This catch therefore mostly sees what reading TokenService.Status throws.
        Shown += async (_, _) =>
        {
            if (startInBackground) HideToTray();
            try
            {
                _ = TokenService.Status;
                await ScanNowAsync();
                _ = WatchServerAsync();
                if (!IsPortable) _ = CheckUpdatesAsync(false);
            }
            catch (Exception ex)
            {
                serviceValue.Text = "Başlatılamadı";
                serviceValue.ForeColor = Color.FromArgb(185, 28, 28);
                SetMessage($"İstemci başlatılamadı: {Friendly(ex.Message)}", false);
            }
        };
        // A pending login is cancelled first in every case. If the close goes through, the tray
        // icon is hidden, the timer is stopped and cts is cancelled to end the server.
        FormClosing += (_, e) =>
        {
            CancelActiveLogin();
            if (!allowExit && !IsPortable)
            {
                e.Cancel = true;
                HideToTray();
                return;
            }
            tray.Visible = false;
            portableTimer.Stop();
            portableTimer.Dispose();
            cts.Cancel();
        };
    }
    /// <summary>
    /// Posted with BeginInvoke so it can be called from the server's thread. It does nothing in
    /// installed mode or before the handle exists.
    /// </summary>
    internal void FinishPortableRequest()
    {
        if (IsPortable && !IsDisposed && IsHandleCreated)
            BeginInvoke(ExitApp);
    }

    /// <summary>
    /// Cancellation during shutdown is silent. Any other failure shows a red banner; in portable
    /// mode the app also warns and exits.
    /// </summary>
    private async Task WatchServerAsync()
    {
        try { await Program.RunServerAsync(this, cts.Token); }
        catch (OperationCanceledException) when (cts.IsCancellationRequested) { }
        catch (Exception)
        {
            // The filter above catches OperationCanceledException only during shutdown. Other
            // errors that arrive after cancellation are dropped here as well.
            if (cts.IsCancellationRequested) return;
            SetMessage("Yerel servis başlatılamadı. Açık Valvania uygulamasından Çıkış yapıp yeniden deneyin.", false);
            if (IsPortable)
            {
                MessageBox.Show(this, "Yerel bağlantı açılamadı. Açık Valvania uygulamasından Çıkış yapın ve taşınabilir dosyayı yeniden açın.", AppName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                ExitApp();
            }
        }
    }

    /// <summary>
    /// Lays controls out at fixed 96-DPI coordinates scaled by P. For example, at 144 DPI the scale
    /// is 1.5 and P(14) gives 21.
    /// </summary>
    private void BuildUi()
    {
        BackColor = Color.White;

        Panel root;
        Panel surface;
        var scale = ApplicationConfiguration.SystemDpi / 96f;
        // Rounds up, so 15 at a scale of 1.25 gives 18.75 and becomes 19.
        int P(int n) => (int)Math.Ceiling(n * scale);
        // Overrides dock and auto-size so the scaled bounds hold, then adds the control straight
        // to root.
        void Put(Control control, int x, int y, int w, int h)
        {
            control.Dock = DockStyle.None;
            control.AutoSize = false;
            control.Bounds = new Rectangle(P(x), P(y), P(w), P(h));
            root.Controls.Add(control);
        }
        // Rows go into surface, so y counts from the top of that panel. Row closes over surface
        // and works only after surface is assigned.
        void Row(string title, Label value, int y)
        {
            var caption = Ui(title, 10f, Theme.Ink);
            caption.SetBounds(P(14), P(y), P(176), P(30));
            surface.Controls.Add(caption);
            value.AutoSize = false;
            value.AutoEllipsis = true;
            value.SetBounds(P(196), P(y), P(242), P(30));
            surface.Controls.Add(value);
        }

        // Arayüz 96 DPI düzeniyle tasarlanır; sistem yakınlaştırması düzenin kendisini büyütür.
        var original = new Size(P(500), P(508));
        // The constructor's limits are cleared so ClientSize can take the fitted size. If the
        // client ends up smaller than root, AutoScroll on scroll lets the user reach the rest.
        MinimumSize = Size.Empty;
        MaximumSize = Size.Empty;
        ClientSize = LoginLayout.FitClient(original, Screen.FromControl(this).WorkingArea.Size, SizeFromClientSize(Size.Empty), scale);
        var scroll = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = Color.White };
        root = new Panel { Size = original, BackColor = Color.White };
        scroll.Controls.Add(root);
        Controls.Add(scroll);

        Put(Ui("VALVANIA", 10f, Theme.Accent, true), 24, 18, 350, 22);
        Put(Ui("E-imza istemcisi", 21f, Theme.Ink), 24, 44, 452, 42);
        Put(Ui("Giriş işlemini web sitesinden başlatın.", 10f, Color.FromArgb(83, 102, 118)), 24, 90, 452, 28);
        surface = new Panel { BackColor = Theme.Surface };
        Put(surface, 24, 132, 452, 146);
        Row("Yerel imzalama servisi", serviceValue, 12);
        Row("E-imza kartı", cardValue, 56);
        Row("Sertifika", certValue, 100);

        Put(Ui("SON OKUNAN SERTİFİKA", 9f, Color.FromArgb(83, 102, 118)), 24, 294, 452, 22);
        ownerValue.AutoEllipsis = true;
        Put(ownerValue, 24, 320, 452, 30);
        // Re-set here with scaled values, replacing the unscaled padding given in the constructor.
        message.Padding = new Padding(P(12), 0, P(12), 0);
        message.Text = "İstemci hazırlanıyor…";
        Put(message, 24, 362, 452, 40);
        Put(scan, 24, 416, 210, 38);
        Put(technical, 246, 416, 230, 38);
        Put(startup, 24, 470, 452, 24);
    }

    /// <summary>
    /// Each item that shows data calls ShowMain first. The update item is left out in portable
    /// mode, just as the constructor skips update checks there.
    /// </summary>
    private void BuildTray()
    {
        var menu = new ContextMenuStrip();
        menu.Items.Add("Valvania E-İmza İstemcisini Aç", null, (_, _) => ShowMain());
        menu.Items.Add("Kartı Yeniden Tara", null, async (_, _) => { ShowMain(); await ScanNowAsync(); });
        menu.Items.Add("Teknik Bilgiler", null, (_, _) => { ShowMain(); ShowTechnicalInfo(); });
        if (!IsPortable) menu.Items.Add("Güncellemeleri Denetle", null, async (_, _) => await CheckUpdatesAsync(true));
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Çıkış", null, (_, _) => ExitApp());
        tray.ContextMenuStrip = menu;
        tray.DoubleClick += (_, _) => ShowMain();
    }

    /// <summary>
    /// Starts as auto-size; Row later switches it to a fixed size with ellipsis.
    /// </summary>
    private static Label StatusValue(string text) => new()
    {
        AutoSize = true,
        Text = text,
        Font = new Font("Segoe UI", 9f, FontStyle.Bold),
        ForeColor = Color.FromArgb(71, 85, 105)
    };

    private static Panel CardPanel() => new()
    {
        Dock = DockStyle.Fill,
        BackColor = Color.White,
        Margin = new Padding(0, 10, 0, 0)
    };

    /// <summary>
    /// Reuses LoginView's button styling, with false as its second argument.
    /// </summary>
    private static Button SecondaryButton(string text) => LoginView.Button(text, false);

    /// <summary>
    /// Places a marker, a caption at x 42 and the value at x 285, all at the given unscaled top.
    /// </summary>
    private static void AddStatusRow(Control parent, int top, string caption, Label value)
    {
        parent.Controls.Add(new Label
        {
            Text = "●",
            AutoSize = true,
            Left = 20,
            Top = top + 1,
            ForeColor = Color.FromArgb(16, 185, 129),
            Font = new Font("Segoe UI", 8f)
        });
        parent.Controls.Add(new Label
        {
            Text = caption,
            AutoSize = true,
            Left = 42,
            Top = top,
            ForeColor = Color.FromArgb(71, 85, 105)
        });
        value.Left = 285;
        value.Top = top;
        parent.Controls.Add(value);
    }

    /// <summary>
    /// The button is disabled before waiting on OperationGate, so another click cannot queue a
    /// second scan. The finally releases the gate and re-enables the button on both outcomes.
    /// </summary>
    private async Task ScanNowAsync()
    {
        scan.Enabled = false;
        await Program.OperationGate.WaitAsync();
        cardValue.Text = "Taranıyor...";
        certValue.Text = "Kontrol ediliyor...";
        try
        {
            // Only the first card returned is shown. An empty result throws with a card text here,
            // so the "not found" branch shows Friendly's card message.
            currentCard = (await TokenService.ScanAsync()).FirstOrDefault() ?? throw new InvalidOperationException("Takılı e-imza kartı bulunamadı.");
            cardValue.Text = "Hazır";
            cardValue.ForeColor = Color.FromArgb(22, 163, 74);
            // Expiry is compared with local time. For example, a certificate valid until yesterday
            // shows "Süresi dolmuş" in red.
            certValue.Text = currentCard.ValidUntil < DateTime.Now
                ? "Süresi dolmuş"
                : $"Geçerli • {currentCard.ValidUntil:dd.MM.yyyy} tarihine kadar";
            certValue.ForeColor = currentCard.ValidUntil < DateTime.Now
                ? Color.FromArgb(185, 28, 28)
                : Color.FromArgb(22, 163, 74);
            ownerValue.Text = CertificateOwner(currentCard.Subject);
            SetMessage("E-İmza kartınız kullanıma hazır.", true);
        }
        catch (Exception ex)
        {
            // Resets the same fields as SetCardMissing, and also puts the friendly error in the
            // banner.
            currentCard = null;
            cardValue.Text = "Bulunamadı";
            cardValue.ForeColor = Color.FromArgb(185, 28, 28);
            certValue.Text = "—";
            ownerValue.Text = "—";
            SetMessage(Friendly(ex.Message), false);
        }
        finally
        {
            Program.OperationGate.Release();
            scan.Enabled = true;
        }
    }

    /// <summary>
    /// Uses blocking Invoke, so a caller on another thread waits until the labels are updated.
    /// Unlike ScanNowAsync, it leaves the message banner alone.
    /// </summary>
    public void SetCardReady(CardInfo card)
    {
        if (InvokeRequired)
        {
            Invoke(() => SetCardReady(card));
            return;
        }
        currentCard = card;
        cardValue.Text = "Hazır";
        cardValue.ForeColor = Color.FromArgb(22, 163, 74);
        certValue.Text = card.ValidUntil < DateTime.Now
            ? "Süresi dolmuş"
            : $"Geçerli • {card.ValidUntil:dd.MM.yyyy} tarihine kadar";
        certValue.ForeColor = card.ValidUntil < DateTime.Now ? Color.FromArgb(185, 28, 28) : Color.FromArgb(22, 163, 74);
        ownerValue.Text = CertificateOwner(card.Subject);
    }

    /// <summary>
    /// Also uses blocking Invoke from other threads, and clears the card so technical info asks for
    /// a rescan.
    /// </summary>
    public void SetCardMissing()
    {
        void Set()
        {
            currentCard = null;
            cardValue.Text = "Bulunamadı";
            cardValue.ForeColor = Color.FromArgb(185, 28, 28);
            certValue.Text = "—";
            ownerValue.Text = "—";
        }
        if (InvokeRequired) Invoke(Set);
        else Set();
    }

    /// <summary>
    /// Posts with BeginInvoke, so the caller does not wait for the label update.
    /// </summary>
    public void SetServiceReady()
    {
        void Set()
        {
            serviceValue.Text = "Hazır";
            serviceValue.ForeColor = Color.FromArgb(22, 163, 74);
        }
        if (InvokeRequired) BeginInvoke(Set);
        else Set();
    }

    /// <summary>Yerel sunucu ilerlemesini istemci arayüzüne aktarır.</summary>
    public void SetStatus(string text)
    {
        if (InvokeRequired)
        {
            BeginInvoke(() => SetStatus(text));
            return;
        }
        // Any text starting with "Hata" marks the service as errored; any other text marks it
        // ready. For example, "Hata: C_Login failed" shows the status "Hata", and after the prefix
        // is stripped, Friendly turns it into the PIN message.
        var error = text.StartsWith("Hata", StringComparison.OrdinalIgnoreCase);
        serviceValue.Text = error ? "Hata" : "Hazır";
        serviceValue.ForeColor = error ? Color.FromArgb(185, 28, 28) : Color.FromArgb(22, 163, 74);
        // A success text sets a green banner. Other non-error text leaves the banner unchanged.
        if (text.Contains("başarıyla imzalandı", StringComparison.OrdinalIgnoreCase))
            SetMessage("İmzalama işlemi başarıyla tamamlandı.", true);
        else if (error)
            SetMessage(Friendly(text.Replace("Hata:", "").Trim()), false);
    }

    /// <summary>
    /// Posts to the UI thread without waiting; this lets server code set the banner directly.
    /// </summary>
    public void SetOperationMessage(string text, bool success)
    {
        if (InvokeRequired) BeginInvoke(() => SetOperationMessage(text, success));
        else SetMessage(text, success);
    }

    /// <summary>
    /// Needs a scanned card; otherwise it only asks the user to insert the card and rescan.
    /// </summary>
    private void ShowTechnicalInfo()
    {
        if (currentCard is null)
        {
            MessageBox.Show("Önce e-imza kartını takıp yeniden tarayın.", AppName, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        MessageBox.Show($"Sertifika sahibi:\r\n{currentCard.Subject}\r\n\r\nVeren:\r\n{currentCard.Issuer}\r\n\r\nSeri No: {currentCard.Serial}\r\nGeçerlilik: {currentCard.ValidFrom:dd.MM.yyyy HH:mm} - {currentCard.ValidUntil:dd.MM.yyyy HH:mm}\r\nParmak izi: {currentCard.Thumbprint}\r\n\r\nPKCS#11: {currentCard.Library}\r\nYerel servis: 127.0.0.1:17321",
            "Valvania • Teknik Bilgiler", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    /// <summary>
    /// Automatic checks stay silent unless an update exists, and errors are shown only when the
    /// user asked. The download page opens through the shell only after Yes, and only when a URI is
    /// given.
    /// </summary>
    private async Task CheckUpdatesAsync(bool userInitiated)
    {
        try
        {
            var result = await UpdateService.CheckAsync();
            if (!result.Configured)
            {
                if (userInitiated) MessageBox.Show("Güncelleme sunucusu henüz yapılandırılmadı. İstemci normal çalışmaya devam eder.", "Valvania • Güncelleme", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            if (!result.UpdateAvailable)
            {
                if (userInitiated) MessageBox.Show("Valvania E-İmza İstemcisi güncel.", "Valvania • Güncelleme", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            var critical = result.Critical ? "KRİTİK GÜVENLİK GÜNCELLEMESİ\r\n\r\n" : "";
            var openNow = MessageBox.Show($"{critical}Yeni sürüm hazır: {result.LatestVersion}\r\n\r\n{result.Notes}\r\n\r\nValvania indirme sayfasını açmak ister misiniz?", "Valvania • Yeni Sürüm", MessageBoxButtons.YesNo, result.Critical ? MessageBoxIcon.Warning : MessageBoxIcon.Information);
            if (openNow == DialogResult.Yes && result.DownloadUri is not null)
                Process.Start(new ProcessStartInfo(result.DownloadUri.ToString()) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            if (userInitiated) MessageBox.Show("Güncelleme denetimi tamamlanamadı: " + ex.Message, "Valvania • Güncelleme", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    /// <summary>
    /// Green text on a pale green background for success, red on pale red otherwise.
    /// </summary>
    private void SetMessage(string text, bool success)
    {
        message.Text = text;
        message.ForeColor = success ? Color.FromArgb(22, 101, 52) : Color.FromArgb(153, 27, 27);
        message.BackColor = success ? Color.FromArgb(236, 253, 245) : Color.FromArgb(254, 242, 242);
    }

    private void HideToTray()
    {
        // Attention is released before hiding, so nothing keeps pulling the hidden window forward.
        ReleaseWindowAttention();
        // ShowInTaskbar goes first: under Mono, changing it recreates the handle and maps the
        // window again, even when it was already hidden.
        ShowInTaskbar = false;
        Hide();
    }

    private void ShowMain()
    {
        // While a login is shown and FocusPin reports true, the window is left alone. Otherwise
        // the taskbar entry returns, and one WindowAttention is created and then reused.
        if (activeLogin?.FocusPin() == true) return;
        ShowInTaskbar = true;
        (windowAttention ??= new WindowAttention(this)).Show();
    }
    /// <summary>
    /// Setting allowExit before Close lets FormClosing go through instead of hiding to tray.
    /// </summary>
    private void ExitApp() { allowExit = true; Close(); }

    /// <summary>
    /// Returns the first CN= value of the comma-split subject, or a generic label when the subject
    /// is empty or has no CN. For example, "CN=Example User, O=Org" gives "Example User". A literal
    /// escape sequence in the name is swapped for "İ".
    /// </summary>
    private static string CertificateOwner(string subject)
    {
        if (string.IsNullOrWhiteSpace(subject)) return "Sertifika kullanıcısı";
        foreach (var part in subject.Split(','))
        {
            var item = part.Trim();
            if (item.StartsWith("CN=", StringComparison.OrdinalIgnoreCase))
                return item[3..].Replace("\\xC4\\xB0", "İ").Trim();
        }
        return "Sertifika kullanıcısı";
    }

    /// <summary>
    /// Checks run in order and the first match wins, so text with both "C_Login" and "token" gives
    /// the PIN message. ScanNowAsync's empty-result text contains "kart", so it maps to the card
    /// message. Unmatched text is returned unchanged.
    /// </summary>
    private static string Friendly(string raw)
    {
        if (raw.Contains("C_Login", StringComparison.OrdinalIgnoreCase)) return "PIN doğrulanamadı. PIN kodunuzu kontrol edip tekrar deneyin.";
        if (raw.Contains("kart", StringComparison.OrdinalIgnoreCase) || raw.Contains("token", StringComparison.OrdinalIgnoreCase) || raw.Contains("SLOT", StringComparison.OrdinalIgnoreCase)) return "E-İmza kartı bulunamadı. Kartı takıp yeniden deneyin.";
        if (raw.Contains("akisp11", StringComparison.OrdinalIgnoreCase)) return "AKİS bileşeni bulunamadı. AKİS kurulumunu kontrol edin.";
        if (raw.Contains("Challenge", StringComparison.OrdinalIgnoreCase)) return "Giriş isteğinin süresi dolmuş veya geçersiz. Tarayıcıdan tekrar giriş başlatın.";
        return raw;
    }

    private static bool IsStartupEnabled()
    {
        // Opened read-only. A missing key or a non-string value counts as disabled.
        using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RunKey, false);
        return key?.GetValue(RunValue) is string;
    }

    private static void SetStartup(bool enabled)
    {
        try
        {
            // CreateSubKey creates the key if it is missing. Any failure is shown as a warning
            // rather than thrown, including when the constructor calls this.
            using var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(RunKey, true);
            if (enabled)
            {
                // Windows açılışı izne bağlı kart bileşenlerini beklememek için arka plana geçirilir.
                var path = Environment.ProcessPath ?? Application.ExecutablePath;
                // The path is quoted so spaces survive, and --background makes the startup launch
                // go straight to the tray.
                key.SetValue(RunValue, $"\"{path}\" --background");
            }
            else
            {
                // Passing false means a missing value is not an error.
                key.DeleteValue(RunValue, false);
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show("Başlangıç ayarı değiştirilemedi: " + ex.Message, AppName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    /// <summary>
    /// UseMnemonic is false, so an "&amp;" in the text shows literally instead of marking an access
    /// key.
    /// </summary>
    internal static Label Ui(string text, float size, Color color, bool bold = false) => new()
    {
        Text = text,
        Font = new Font("Segoe UI", size, bold ? FontStyle.Bold : FontStyle.Regular),
        ForeColor = color,
        TextAlign = ContentAlignment.MiddleLeft,
        UseMnemonic = false
    };
}
