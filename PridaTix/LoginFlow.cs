/*
 * Runs one login challenge as a small state machine: a card from the offered list is confirmed,
 * then a non-blank PIN approves it and ends the flow, all before the challenge expires. Back
 * clears the card choice and Cancel ends the flow for good, so Approve returns an approval at most
 * once. LoginLayout turns fixed design sizes into DPI-scaled pixel rectangles for the main and PIN
 * windows and places popups on screen.
 */
using System.Drawing;

namespace PridaTix;

/// <summary>Tek aktif girişte kart seçimi ve PIN onayı.</summary>
internal sealed class LoginFlow {
    private readonly IReadOnlyList<CardInfo> available;
    private readonly ChallengeInfo challenge;
    private bool completed;
    internal CardInfo? ConfirmedCard { get; private set; }
    /// <summary>
    /// The cards are copied, so later changes to the caller's list do not change which cards can be
    /// confirmed.
    /// </summary>
    internal LoginFlow(IReadOnlyList<CardInfo> cards, ChallengeInfo request) { available = cards.ToArray(); challenge = request; }
    /// <summary>
    /// Expiry is strict, so at exactly Expires the flow is inactive; now lets a caller pass a fixed
    /// time.
    /// </summary>
    internal bool IsActive(DateTimeOffset? now = null) => !completed && (now ?? DateTimeOffset.UtcNow) < challenge.Expires;
    internal bool Confirm(CardInfo card, DateTimeOffset? now = null) {
        // A different card can only be confirmed after Back, and membership uses CardInfo's
        // equality.
        if (!IsActive(now) || ConfirmedCard is not null || !available.Contains(card)) return false;
        ConfirmedCard = card; return true;
    }
    /// <summary>Yalnız PIN adımına dönüş; PIN/onay sonucu tamamlanmaz.</summary>
    internal void Back() { if (!completed) ConfirmedCard = null; }
    internal LoginApproval? Approve(string pin, DateTimeOffset? now = null) {
        // completed is set here, so any later Confirm or Approve fails.
        if (!IsActive(now) || ConfirmedCard is null || string.IsNullOrWhiteSpace(pin)) return null;
        completed = true; return new(ConfirmedCard, pin);
    }
    internal void Cancel() { completed = true; ConfirmedCard = null; }
}
internal sealed class LoginApproval {
    internal CardInfo Card { get; }
    internal string Pin { get; set; }
    internal string OperationCode { get; set; } = "";
    internal LoginApproval(CardInfo card, string pin) { Card = card; Pin = pin; }
}
/// <summary>Giriş penceresi fiziksel piksel koordinatları; yüksek DPI'da kart/PIN alanları örtüşmez.</summary>
internal static class LoginLayout {
    /// <summary>
    /// Rounds up, so 12 at scale 1.5 gives 18 and 10 at 1.25 gives 13.
    /// </summary>
    private static int U(int value, float scale) => (int)Math.Ceiling(value * scale);
    /// <summary>
    /// The card area is rows*22+8 clamped to 86..132, so 3 rows give 86 and a 440 by 574 window at
    /// scale 1, while 10 rows give 132.
    /// </summary>
    internal static Size MainSize(int rows, float scale) => new(U(440, scale), U(488 + Math.Clamp(rows * 22 + 8, 86, 132), scale));
    /// <summary>
    /// Each side is limited to the working area less the frame and a scaled 24-pixel margin, and
    /// never drops below 1.
    /// </summary>
    internal static Size FitClient(Size desired, Size workingArea, Size frame, float scale) { int margin = U(24, scale); return new(Math.Max(1, Math.Min(desired.Width, workingArea.Width - frame.Width - margin)), Math.Max(1, Math.Min(desired.Height, workingArea.Height - frame.Height - margin))); }
    internal static Dictionary<string, Rectangle> MainBounds(int width, int height, float scale) {
        int margin = U(12, scale), w = width - margin * 2, y = U(10, scale); var r = new Dictionary<string, Rectangle>();
        void row(string id, int h, int gap = 0) { r[id] = new(margin, y, w, U(h, scale)); y += U(h, scale) + U(gap, scale); }
        row("header", 66, 8);
        r["codeCaption"] = new(margin, y, U(70, scale), U(26, scale)); r["code"] = new(margin + U(74, scale), y, w - U(252, scale), U(26, scale)); r["paste"] = new(width - margin - U(170, scale), y, U(96, scale), U(26, scale)); r["send"] = new(width - margin - U(68, scale), y, U(68, scale), U(26, scale)); y += U(42, scale);
        r["cardsCaption"] = new(margin, y, w - U(220, scale), U(26, scale)); r["help"] = new(width - margin - U(216, scale), y, U(64, scale), U(26, scale)); r["refresh"] = new(width - margin - U(146, scale), y, U(66, scale), U(26, scale)); r["certificate"] = new(width - margin - U(74, scale), y, U(74, scale), U(26, scale)); y += U(34, scale);
        // The card list takes what is left after reserving 322 scaled pixels for the rows below;
        // at scale 1 and height 574, y is 160 here, so the list is 92 high.
        int cardsHeight = height - y - U(322, scale);
        r["cards"] = new(margin, y, w, cardsHeight); y += cardsHeight + U(6, scale);
        row("dataCaption", 18, 2); row("data", 126, 10); row("details", 70, 4); row("countdown", 18, 2);
        row("status", 22, 6); r["logs"] = new(margin, y, U(110, scale), U(26, scale)); r["cancel"] = new(width - margin - U(144, scale), y, U(68, scale), U(26, scale)); r["next"] = new(width - margin - U(70, scale), y, U(70, scale), U(26, scale));
        return r;
    }
    internal static Dictionary<string, Rectangle> Pin(int width, float scale) {
        int margin = U(20, scale), w = width - margin * 2, y = U(18, scale); var r = new Dictionary<string, Rectangle>();
        void row(string id, int h, int gap = 8) { r[id] = new(margin, y, w, U(h, scale)); y += U(h, scale) + U(gap, scale); }
        row("heading", 30, 10); row("identity", 52, 12); row("prompt", 20, 4); row("pin", 32, 6); row("show", 22, 8); row("status", 34, 10);
        // Cancel and sign share the last row, cancel at the left edge and sign at the right.
        r["cancel"] = new(margin, y, U(78, scale), U(34, scale)); r["sign"] = new(width - margin - U(172, scale), y, U(172, scale), U(34, scale));
        return r;
    }
    /// <summary>Açılır pencereyi sahibine göre ortalar; sınırlar desteklenen monitörün çalışma alanıdır.</summary>
    internal static Point CenterPopup(Rectangle owner, Size popup, Rectangle area) {
        int left = owner.Left + (owner.Width - popup.Width) / 2;
        int top = owner.Top + (owner.Height - popup.Height) / 2;
        // Math.Max keeps the upper bound from falling below the lower, so Clamp never throws and a
        // popup wider than the area is pinned to its left edge; an owner at 1800 with width 300, a
        // 400-wide popup and area 0 to 1920 give 1750, clamped to 1520.
        return new(Math.Clamp(left, area.Left, Math.Max(area.Left, area.Right - popup.Width)),
                   Math.Clamp(top, area.Top, Math.Max(area.Top, area.Bottom - popup.Height)));
    }
}
