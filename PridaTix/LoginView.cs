/*
 * Runs the identity-login screen: the user enters an operation code, picks a smart-card
 * certificate, and approves with a PIN, after which the Finished event is raised with an approval
 * or with null. The constructor builds every control and registers it by id in the fields
 * dictionary. PlaceControls then sizes each one from rectangles computed by LoginLayout. Send
 * (PrepareRequest) checks the normalized code and the certificate subject against hashes in the
 * challenge, then locks the inputs through LoginFlow.Confirm. Next (ConfirmRequest) repeats both
 * checks before opening the PIN dialog. A timer counts down to the challenge's expiry and cancels
 * at zero, and the finished flag lets Finish do its work only once.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace PridaTix;

/// <summary>Valvania identity login screen hosted inside the main form.</summary>
sealed class LoginView : UserControl
{
    /// <summary>
    /// Not readonly because RefreshCards swaps in a new LoginFlow built from the rescanned cards,
    /// after cancelling the old one.
    /// </summary>
    LoginFlow flow;
    readonly ChallengeInfo challenge;
    readonly TreeView cards;
    readonly Label countdown;
    readonly Label status;
    readonly RichTextBox data;
    readonly RichTextBox details;
    readonly Button send;
    readonly Button refresh;
    readonly Panel viewport;
    readonly Panel canvas;
    readonly ImageList cardImages = new()
    {
        ImageSize = new Size(16, 16),
        ColorDepth = ColorDepth.Depth32Bit
    };
    /// <summary>
    /// PlaceControls looks up every id that LoginLayout.MainBounds returns in this dictionary, so a
    /// layout id with no registered control would throw KeyNotFoundException.
    /// </summary>
    readonly Dictionary<string, Control> fields = [];
    /// <summary>
    /// Ticks every 500 ms, so the mm:ss countdown text changes at least once per second.
    /// </summary>
    readonly System.Windows.Forms.Timer timer = new() { Interval = 500 };
    /// <summary>
    /// Set only while the PIN dialog is shown modally, so that FocusPin, Finish and Dispose can
    /// reach it.
    /// </summary>
    PinDialog? activePin;
    /// <summary>
    /// Latch set by Finish. Once it is true, later Finish calls only blank the PIN of any approval
    /// passed in, and an in-flight refresh stops touching the UI.
    /// </summary>
    bool finished;
    /// <summary>
    /// True while RefreshCards awaits a scan; it keeps Send, Next and a second refresh from
    /// running.
    /// </summary>
    bool scanning;
    /// <summary>
    /// Re-entrancy guard: resizing the canvas and setting bounds can raise ClientSizeChanged, which
    /// would call PlaceControls again.
    /// </summary>
    bool placing;
    /// <summary>
    /// Counts code mismatches over the view's lifetime. Subject mismatches are not counted.
    /// </summary>
    int codeAttempts;

    internal static readonly Color Navy = Color.FromArgb(22, 49, 80);

    internal LoginView(List<CardInfo> available, ChallengeInfo request)
    {
        challenge = request;
        flow = new LoginFlow(available, request);
        // Automatic scaling is turned off because PlaceControls derives its own scale from the
        // system DPI and the font height.
        AutoScaleMode = AutoScaleMode.None;
        Dock = DockStyle.Fill;
        BackColor = Color.FromArgb(218, 221, 227);
        Font = new Font("Tahoma", 8.5f);
        viewport = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = BackColor };
        canvas = new Panel { BackColor = BackColor };
        viewport.Controls.Add(canvas);
        Controls.Add(viewport);

        var header = Caption("Web sitesindeki işlem kodunu girip e-imzanızı seçin ve Gönder düğmesine basın. Giriş açıklamasını kontrol ettikten sonra sağ alttaki İleri düğmesiyle PIN onayına geçin.");
        header.BorderStyle = BorderStyle.FixedSingle;
        header.Padding = new Padding(6);
        header.BackColor = SystemColors.ControlLight;
        Add("header", header);
        Add("codeCaption", Caption("İşlem Kodu", true));
        // The text is only limited and upper-cased here; comparisons go through
        // IdentityGate.NormalizeCode in ReferenceCode.
        Add("code", new TextBox { ReadOnly = false, Text = "", MaxLength = 14, CharacterCasing = CharacterCasing.Upper, Font = new Font("Tahoma", 8.5f), BackColor = Color.White, AccessibleName = "Siteden alınan işlem kodu" });
        var paste = Button("Kodu Yapıştır");
        paste.Click += (_, _) => PasteReference();
        Add("paste", paste);
        send = Button("Gönder");
        send.Click += (_, _) => PrepareRequest();
        Add("send", send);
        Add("cardsCaption", Caption("Takılı Kart Listesi", true));
        var help = Button("Yardım");
        help.Click += (_, _) => MessageBox.Show(this, "İşlem kodunu girip kart listesindeki kişi adını seçin. Gönder ile giriş açıklamasını kontrol edin, sağ alttaki İleri ile PIN onayına geçin. PIN kodu siteye gönderilmez. Birden fazla kart takılı kalabilir.", "Valvania • Yardım", MessageBoxButtons.OK, MessageBoxIcon.Information);
        Add("help", help);
        refresh = Button("Yenile");
        refresh.Click += async (_, _) => await RefreshCards();
        Add("refresh", refresh);
        var certificate = Button("Sertifika");
        certificate.Click += (_, _) => ShowCertificate();
        Add("certificate", certificate);
        // Image index 0 is the folder icon used by token nodes and index 1 is the page icon used
        // by certificate nodes; Populate relies on this order.
        cardImages.Images.Add(TreeIcon(true));
        cardImages.Images.Add(TreeIcon(false));
        cards = new TreeView
        {
            ImageList = cardImages,
            HideSelection = false,
            FullRowSelect = true,
            ShowLines = true,
            ShowRootLines = true,
            BorderStyle = BorderStyle.FixedSingle,
            AccessibleName = "Takılı kartlar ve sertifika sahipleri"
        };
        cards.AfterSelect += (_, _) => UpdateCard();
        Add("cards", cards);

        Add("dataCaption", Caption("İmzalanacak Veri", true));
        data = ReadOnlyText("");
        data.BackColor = Color.White;
        data.AccessibleName = "Giriş isteğinin onay özeti";
        Add("data", data);
        details = ReadOnlyText("");
        details.BorderStyle = BorderStyle.None;
        details.BackColor = BackColor;
        details.AccessibleName = "Sertifika bilgileri";
        Add("details", details);
        countdown = Caption("");
        Add("countdown", countdown);
        status = Caption("Web sitesinde verilen işlem kodunu girin.");
        Add("status", status);
        var logs = Button("İşlem Kayıtları");
        logs.Click += (_, _) => ShowDiagnostics();
        Add("logs", logs);
        var cancel = Button("İptal");
        cancel.Click += (_, _) => Cancel();
        Add("cancel", cancel);
        var next = Button("İleri");
        next.Click += (_, _) => ConfirmRequest();
        Add("next", next);

        fields["cardsCaption"].ForeColor = Theme.Accent;
        fields["dataCaption"].ForeColor = Theme.Accent;
        // Must run after every Add, because UpdateCard inside Populate reads the send, next and
        // certificate controls.
        Populate(available);
        timer.Tick += (_, _) => Tick();
        timer.Start();
        // Each of these events re-runs the layout; the placing flag absorbs the nested calls they
        // trigger.
        viewport.ClientSizeChanged += (_, _) => PlaceControls();
        FontChanged += (_, _) => PlaceControls();
        HandleCreated += (_, _) => PlaceControls();
        PlaceControls();
    }

    void Add(string id, Control control)
    {
        // Dictionary.Add throws on a duplicate key, so each id can be registered only once.
        fields.Add(id, control);
        canvas.Controls.Add(control);
    }

    void PlaceControls()
    {
        if (placing || IsDisposed)
        {
            return;
        }

        placing = true;
        try
        {
            // Takes the larger of the DPI factor and the font-height factor. For example, 144 DPI
            // gives 1.5, and a font 17 pixels high gives 1.0, so the scale is 1.5.
            var scale = Math.Max(ApplicationConfiguration.SystemDpi / 96f, Font.Height / 17f);
            // The row count includes every token node plus its certificate nodes. For example, two
            // tokens holding three certificates between them give 5 rows.
            var required = LoginLayout.MainSize(cards.Nodes.Cast<TreeNode>().Sum(node => 1 + node.Nodes.Count), scale);
            var width = Math.Max((int)Math.Ceiling(400 * scale), viewport.ClientSize.Width);
            var height = Math.Max(required.Height, viewport.ClientSize.Height);
            // When the content is taller than the viewport, AutoScroll shows a vertical scrollbar,
            // so the width is reduced by that bar's width to avoid horizontal scrolling. The floor
            // of 400 × scale still applies.
            if (height > viewport.ClientSize.Height)
            {
                width = Math.Max((int)Math.Ceiling(400 * scale), viewport.ClientSize.Width - SystemInformation.VerticalScrollBarWidth);
            }
            canvas.Size = new Size(width, height);
            var bounds = LoginLayout.MainBounds(width, height, scale);
            canvas.SuspendLayout();
            foreach (var item in bounds)
            {
                var control = fields[item.Key];
                var rectangle = item.Value;
                // Centres the single-line text box vertically in its slot at its preferred height.
                // For example, a 30-pixel slot with a 21-pixel preferred height moves Y down by
                // 9/2 = 4.
                if (item.Key == "code")
                {
                    var preferred = control.PreferredSize.Height;
                    rectangle.Y += (rectangle.Height - preferred) / 2;
                    rectangle.Height = preferred;
                }
                control.Bounds = rectangle;
            }
            // Row height is the larger of the font height plus 4 and 22 scaled, so rows stay
            // readable at both high DPI and with large fonts.
            cards.ItemHeight = Math.Max(Font.Height + 4, (int)Math.Ceiling(22 * scale));
            // Passes false because every bound has already been set explicitly, so no extra layout
            // pass is needed.
            canvas.ResumeLayout(false);
        }
        finally
        {
            placing = false;
        }
    }

    static Label Caption(string text, bool bold = false)
        => new()
        {
            Text = text,
            AutoSize = false,
            ForeColor = Color.Black,
            Font = new Font("Tahoma", 8.5f, bold ? FontStyle.Bold : FontStyle.Regular),
            UseMnemonic = false,
            TextAlign = ContentAlignment.MiddleLeft
        };
    internal static Button Button(string text, bool primary = false)
        => new()
        {
            Text = text,
            AutoSize = false,
            FlatStyle = FlatStyle.System,
            UseVisualStyleBackColor = true,
            Font = new Font("Tahoma", 8.5f),
            Cursor = Cursors.Hand
        };

    /// <summary>
    /// The same normalized code is hashed in the checks, shown in the summary and stored on the
    /// approval.
    /// </summary>
    string ReferenceCode() => IdentityGate.NormalizeCode(fields["code"].Text);

    void PasteReference()
    {
        // Clipboard errors are caught and reported in the status line. The pasted text is only
        // trimmed; normalization happens when it is checked.
        try { fields["code"].Text = Clipboard.GetText().Trim(); status.Text = "Kodu doğrulamak için Gönder düğmesine basın."; }
        catch { status.Text = "Pano okunamadı."; }
    }

    void ShowDiagnostics()
    {
        var file = ClientDiagnostics.LogFile;
        // Shows at most the last 20 lines of the client log. Any read error falls through to a
        // generic message.
        try { MessageBox.Show(this, File.Exists(file) ? string.Join(Environment.NewLine, File.ReadLines(file).TakeLast(20)) : "Henüz istemci kaydı yok.", "Valvania • İstemci kayıtları", MessageBoxButtons.OK, MessageBoxIcon.Information); }
        catch { MessageBox.Show(this, "Kayıt dosyası okunamadı.", "Valvania"); }
    }

    static RichTextBox ReadOnlyText(string text)
        => new()
        {
            Text = text,
            ReadOnly = true,
            DetectUrls = false,
            BackColor = Color.FromArgb(248, 250, 252),
            ForeColor = Color.FromArgb(51, 65, 85),
            BorderStyle = BorderStyle.FixedSingle,
            ScrollBars = RichTextBoxScrollBars.Vertical,
            TabStop = false
        };

    /// <summary>
    /// Null when a token node is selected, because only certificate nodes carry a CardInfo in Tag,
    /// or when nothing is selected.
    /// </summary>
    CardInfo? Selected => cards.SelectedNode?.Tag as CardInfo;

    void Populate(List<CardInfo> available)
    {
        cards.BeginUpdate();
        cards.Nodes.Clear();
        // Groups by module, slot and token serial, so all certificates on one physical token
        // appear under a single parent node.
        foreach (var tokenGroup in available.GroupBy(card => (card.ModuleId, card.SlotId, card.TokenSerial)))
        {
            var first = tokenGroup.First();
            // Two module ids, matched case-insensitively, get fixed display names; any other id is
            // shown unchanged.
            var provider = first.ModuleId.Equals("safenet", StringComparison.OrdinalIgnoreCase) ? "SafeNet"
                : first.ModuleId.Equals("akis", StringComparison.OrdinalIgnoreCase) ? "AKİS" : first.ModuleId;
            var tokenNode = new TreeNode($"Slot {first.SlotId} {provider}") { ForeColor = Color.Black, ImageIndex = 0, SelectedImageIndex = 0 };
            foreach (var card in tokenGroup)
            {
                var cardNode = new TreeNode(Owner(card.Subject))
                {
                    Tag = card,
                    ForeColor = Color.Black,
                    ImageIndex = 1,
                    SelectedImageIndex = 1
                };
                tokenNode.Nodes.Add(cardNode);
            }
            cards.Nodes.Add(tokenNode);
            tokenNode.Expand();
        }
        cards.EndUpdate();
        // Every group holds at least one card, so whenever a token node exists, Nodes[0].Nodes[0]
        // exists too.
        if (cards.Nodes.Count > 0) cards.SelectedNode = cards.Nodes[0].Nodes[0];
        UpdateCard();
        PlaceControls();
    }

    void UpdateCard()
    {
        var card = Selected;
        // Send needs a selected certificate, no scan in progress and no confirmed card. Next needs
        // a confirmed card, so the two are mutually exclusive.
        send.Enabled = !scanning && flow.ConfirmedCard is null && card is not null;
        fields["next"].Enabled = !scanning && flow.ConfirmedCard is not null;
        fields["certificate"].Enabled = card is not null;
        details.Text = card is null ? "İmzalamak için kartın altındaki sertifika sahibini seçin." :
            $"Geçerlilik Tarihi : {card.ValidFrom:dd.MM.yyyy} – {card.ValidUntil:dd.MM.yyyy}\r\nSertifika Sağlayıcı : {Provider(card.Issuer)}\r\nİmzalama : SHA-256 / RSA\r\nİstemci : Windows x64 / .NET 8";
    }

    void ShowCertificate()
    {
        var card = Selected;
        if (card is null) return;
        MessageBox.Show(this, $"Sertifika sahibi: {Owner(card.Subject)}\nSağlayıcı: {Provider(card.Issuer)}\nGeçerlilik: {card.ValidFrom:dd.MM.yyyy} – {card.ValidUntil:dd.MM.yyyy}\nKart seri no: {card.TokenSerial}\nSertifika seri no: {card.Serial}\nSertifika parmak izi: {card.Thumbprint}", "Valvania • Sertifika bilgileri", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    async Task RefreshCards()
    {
        // Ignored after a card is confirmed, so a refresh cannot replace the flow that the
        // confirmation summary belongs to.
        if (finished || scanning || flow.ConfirmedCard is not null) return;
        scanning = true;
        refresh.Enabled = false;
        send.Enabled = false;
        fields["next"].Enabled = false;
        cards.Enabled = false;
        status.Text = "Takılı kartlar okunuyor…";
        try
        {
            var refreshed = await TokenService.ScanAsync();
            // The view may have finished or been disposed while the scan was awaited; in that case
            // nothing is updated.
            if (finished || IsDisposed) return;
            flow.Cancel();
            flow = new LoginFlow(refreshed, challenge);
            Populate(refreshed);
            status.Text = $"{refreshed.Count} sertifika bulundu.";
        }
        catch
        {
            if (!finished && !IsDisposed)
            {
                status.Text = "Kartlar okunamadı. Yenile ile tekrar deneyin.";
            }
        }
        finally
        {
            // Controls are re-enabled only while the view is still live; after Finish they stay
            // disabled.
            if (!finished && !IsDisposed)
            {
                scanning = false;
                refresh.Enabled = true;
                cards.Enabled = true;
                UpdateCard();
            }
        }
    }

    void PrepareRequest()
    {
        // An expired or inactive flow ends the whole login rather than only rejecting this click.
        if (!Active()) { Cancel(); return; }
        if (scanning || Selected is not { } card) return;
        if (!IdentityGate.CodeMatches(ReferenceCode(), challenge.CodeHash))
        {
            codeAttempts++;
            status.Text = "İşlem kodu eşleşmiyor. Sitedeki kodu kontrol edin.";
            fields["code"].Focus();
            // The fifth mismatch ends the login. For example, after four wrong codes the next one
            // raises codeAttempts to 5, shows the limit message and calls Cancel.
            if (codeAttempts >= 5)
            {
                MessageBox.Show(this, "Kod deneme sınırı doldu. Siteden yeni giriş başlatın.", "Valvania");
                Cancel();
            }
            return;
        }
        if (!IdentityGate.SubjectMatches(card.Subject, challenge.TcknHash))
        {
            status.Text = "Seçilen e-imza girişte yazılan TCKN'ye ait değil. Doğru kartı seçin.";
            return;
        }
        // If the flow refuses the card, nothing is locked and the screen stays editable.
        if (!flow.Confirm(card)) return;
        // Locks the card list, code, paste and refresh, so the summary shown to the user matches
        // what the PIN dialog will approve.
        cards.Enabled = false;
        send.Enabled = false;
        refresh.Enabled = false;
        fields["paste"].Enabled = false;
        ((TextBox)fields["code"]).ReadOnly = true;
        fields["next"].Enabled = true;
        data.Text = $"E-İMZA İLE GİRİŞ ONAYI{Environment.NewLine}Giriş yapılacak site: {challenge.Origin}{Environment.NewLine}Sertifika sahibi: {Owner(card.Subject)}{Environment.NewLine}İşlem kodu: {ReferenceCode()}{Environment.NewLine}{Environment.NewLine}Bu işlem, belirtilen sitedeki hesabınıza e-imzanızla giriş yapmanız içindir. Bilgileri kontrol edip İleri ile devam edin. PIN kodunuz yalnızca bilgisayarınızdaki imzalama işleminde kullanılır.";
        status.Text = "Kod ve kimlik eşleşti. Açıklamayı kontrol edip İleri düğmesine basın.";
        fields["next"].Focus();
    }

    void ConfirmRequest()
    {
        if (!Active()) { Cancel(); return; }
        if (scanning || flow.ConfirmedCard is not { } card) return;
        // Both hash checks are repeated against the current code and the confirmed card before a
        // PIN is requested.
        if (!IdentityGate.CodeMatches(ReferenceCode(), challenge.CodeHash) ||
            !IdentityGate.SubjectMatches(card.Subject, challenge.TcknHash))
        {
            status.Text = "Giriş bilgileri eşleşmiyor. İşlemi yeniden başlatın.";
            return;
        }
        fields["next"].Enabled = false;
        status.Text = "Seçilen kart için PIN penceresi açıldı.";
        (FindForm() as MainForm)?.ReleaseWindowAttention();
        // The dialog is disposed when the method returns. activePin is cleared in the finally
        // block even if ShowDialog throws.
        using var pin = new PinDialog(flow, challenge, Owner(card.Subject), FindForm());
        activePin = pin;
        try { pin.ShowDialog(FindForm()); }
        finally { activePin = null; }
        // Finish may have run while the dialog was open, through a timeout or Cancel; in that case
        // any approval is cleared and not passed on.
        if (finished || IsDisposed)
        {
            pin.ClearApproval();
            return;
        }
        var approval = pin.TakeApproval();
        if (approval is not null)
        {
            // The operation code is attached here from the normalized input rather than inside the
            // dialog.
            approval.OperationCode = ReferenceCode();
            Finish(approval);
        }
        else
        {
            // The dialog closed without an approval. If the flow has expired the login is
            // cancelled; otherwise flow.Back reverses the confirmation and the inputs are unlocked
            // for another try.
            if (!Active()) { Cancel(); return; }
            flow.Back();
            cards.Enabled = true;
            refresh.Enabled = true;
            fields["paste"].Enabled = true;
            ((TextBox)fields["code"]).ReadOnly = false;
            data.Text = "";
            UpdateCard();
            status.Text = "PIN penceresi kapatıldı. Kartı seçip tekrar Gönder'e basabilirsiniz.";
            cards.Focus();
        }
    }

    bool Active() => !finished && flow.IsActive();

    void Tick()
    {
        // Rounds the remaining seconds up and clamps at zero. For example, 125.3 s becomes 126,
        // which is displayed as 02:06.
        var remaining = Math.Max(0, (int)Math.Ceiling((challenge.Expires - DateTimeOffset.UtcNow).TotalSeconds));
        countdown.Text = $"{challenge.Origin.Replace("https://", "")}   •   Kalan süre: {remaining / 60:00}:{remaining % 60:00}";
        // Reaching zero cancels the login, and Finish then stops this timer.
        if (remaining == 0) Cancel();
    }

    internal bool FocusPin()
    {
        // Returns whether a PIN dialog was open to bring forward.
        if (activePin is null || activePin.IsDisposed) return false;
        activePin.BringForward();
        return true;
    }

    internal void FocusPrimary()
        => fields["code"].Focus();

    internal event Action<LoginApproval?>? Finished;

    internal void Cancel()
    {
        // The flow is cancelled even when the view has already finished; the Finish call that
        // follows then does nothing.
        flow.Cancel();
        Finish(null);
    }

    /// <summary>
    /// Raises Finished at most once, with either an approval or null. A later call carrying an
    /// approval only blanks that approval's Pin.
    /// </summary>
    void Finish(LoginApproval? approval)
    {
        if (finished)
        {
            if (approval is not null) approval.Pin = "";
            return;
        }
        finished = true;
        timer.Stop();
        // Closes a PIN dialog that is still open, so it cannot produce an approval after the login
        // has ended.
        activePin?.Abort();
        Finished?.Invoke(approval);
    }

    protected override void Dispose(bool disposing)
    {
        // Stops the timer so Tick cannot fire on a disposed view, aborts any open PIN dialog and
        // releases the image list.
        if (disposing)
        {
            timer.Stop();
            timer.Dispose();
            activePin?.Abort();
            cardImages.Dispose();
        }
        base.Dispose(disposing);
    }

    static Bitmap TreeIcon(bool folder)
    {
        // Draws a 16×16 icon on a transparent background. The folder variant is a small tab above
        // a larger body; the other is a page with two text lines.
        var icon = new Bitmap(16, 16);
        using var graphics = Graphics.FromImage(icon);
        graphics.Clear(Color.Transparent);
        using var line = new Pen(Color.FromArgb(95, 115, 135));
        using var fill = new SolidBrush(folder ? Color.FromArgb(206, 222, 235) : Color.White);
        if (folder)
        {
            graphics.FillRectangle(fill, 2, 3, 6, 3);
            graphics.DrawRectangle(line, 2, 3, 6, 3);
            graphics.FillRectangle(fill, 1, 6, 13, 8);
            graphics.DrawRectangle(line, 1, 6, 13, 8);
        }
        else
        {
            graphics.FillRectangle(fill, 3, 1, 10, 13);
            graphics.DrawRectangle(line, 3, 1, 10, 13);
            graphics.DrawLine(line, 6, 5, 10, 5);
            graphics.DrawLine(line, 6, 8, 10, 8);
        }
        return icon;
    }

    /// <summary>
    /// Uses the subject's CN, or a generic label when no CN can be parsed.
    /// </summary>
    static string Owner(string dn) => Part(dn, "CN") ?? "Sertifika kullanıcısı";

    static string Provider(string dn)
    {
        // The issuer text is upper-cased and searched for two known provider names. If neither is
        // found, it falls back to the issuer's CN, then its O, then a generic label.
        var upper = dn.ToUpperInvariant();
        if (upper.Contains("AYYILDIZ")) return "Ayyıldız İmza";
        if (upper.Contains("E-GUVEN") || upper.Contains("E-GÜVEN")) return "E-Güven";
        return Part(dn, "CN") ?? Part(dn, "O") ?? "E-imza sağlayıcısı";
    }

    static string? Part(string dn, string key)
    {
        // Decodes the distinguished name with one attribute per line and returns the value of the
        // first line whose key matches case-insensitively, with spaces and quotes trimmed. For
        // example, for key CN the line CN=Example User yields Example User. A parse failure
        // returns null.
        try
        {
            return new System.Security.Cryptography.X509Certificates.X500DistinguishedName(dn).Decode(System.Security.Cryptography.X509Certificates.X500DistinguishedNameFlags.UseNewLines)
                .Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries).Select(p => p.Trim())
                .FirstOrDefault(p => p.StartsWith(key + "=", StringComparison.OrdinalIgnoreCase))?[(key.Length + 1)..].Trim().Trim('"');
        }
        catch { return null; }
    }
}
