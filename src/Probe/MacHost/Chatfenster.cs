/*
 * Shows a floating chat panel for the current helper session. Verbinde subscribes to the service's
 * chat and session events and moves all UI work onto the main thread. The first incoming message
 * builds the panel lazily through Baue. A session state of null closes the panel and clears the
 * static fields, so the next message builds a fresh one.
 */
using AppKit;
using CoreGraphics;
using Foundation;

namespace ElvaVik.Probe.MacHost;

/// <summary>
/// Einfaches Chatfenster rechts unten am sichtbaren Bildschirmbereich. Es öffnet sich bei
/// der ersten Nachricht und schließt sich, wenn die Sitzung endet.
/// </summary>
internal static class Chatfenster
{
    private static Vermittlungsdienst? _dienst;
    private static NSPanel? _fenster;
    private static NSTextView? _verlauf;
    private static NSTextField? _eingabe;

    private static string T(string s) => Host.Windows.Hostsprache.Text(s);

    public static void Verbinde(Vermittlungsdienst dienst)
    {
        _dienst = dienst;
        // Incoming messages are labelled as from the helper and appended on the main thread,
        // because AppKit views must not be touched from the event's thread.
        dienst.ChatEmpfangen += text => NSApplication.SharedApplication.BeginInvokeOnMainThread(() => Zeile(T("H.Chat.Helfer"), text));
        dienst.Sitzungsstand += stand =>
        {
            if (stand is null)
            {
                NSApplication.SharedApplication.BeginInvokeOnMainThread(() =>
                {
                    // Clearing the references after closing lets Baue build a new panel for the
                    // next session.
                    _fenster?.Close();
                    _fenster = null;
                    _verlauf = null;
                    _eingabe = null;
                });
            }
        };
    }

    private static void Zeile(string wer, string text)
    {
        // Baue does nothing if the panel already exists, so it is safe to call before every
        // message.
        Baue();
        var attr = new NSMutableAttributedString();
        attr.Append(new NSAttributedString(wer + "\n", new NSStringAttributes
        {
            Font = NSFont.BoldSystemFontOfSize(12),
            ForegroundColor = NSColor.SecondaryLabel,
        }));
        attr.Append(new NSAttributedString(text + "\n\n", new NSStringAttributes
        {
            Font = NSFont.SystemFontOfSize(14),
            ForegroundColor = NSColor.Label,
        }));
        _verlauf!.TextStorage.Append(attr);
        // Scrolling to a zero-length range at the text end keeps the newest message visible.
        _verlauf.ScrollRangeToVisible(new NSRange(_verlauf.TextStorage.Length, 0));
        _fenster!.OrderFrontRegardless();
        _fenster.MakeKeyWindow();
        _eingabe?.Window?.MakeFirstResponder(_eingabe);
    }

    private static void Baue()
    {
        if (_fenster is not null)
        {
            return;
        }

        var rahmen = new CGRect(0, 0, 380, 420);
        var fenster = new NSPanel(
            rahmen,
            NSWindowStyle.Titled | NSWindowStyle.Closable | NSWindowStyle.Resizable,
            NSBackingStore.Buffered,
            false)
        {
            Title = T("H.Chat.Fenstertitel"),
            Level = NSWindowLevel.Floating,
            ReleasedWhenClosed = false,
            HidesOnDeactivate = false,
            MinSize = new CGSize(300, 260),
        };

        var inhalt = fenster.ContentView!;
        // The history sits above the input row, which ends at y 42, and grows in both directions
        // when the panel is resized.
        var scroll = new NSScrollView(new CGRect(12, 56, 356, 352))
        {
            HasVerticalScroller = true,
            AutoresizingMask = NSViewResizingMask.WidthSizable | NSViewResizingMask.HeightSizable,
            BorderType = NSBorderType.NoBorder,
        };
        var verlauf = new NSTextView(new CGRect(0, 0, 356, 352))
        {
            Editable = false,
            Selectable = true,
            DrawsBackground = false,
            AutoresizingMask = NSViewResizingMask.WidthSizable,
            TextContainerInset = new CGSize(4, 6),
        };
        scroll.DocumentView = verlauf;

        var eingabe = new NSTextField(new CGRect(12, 14, 264, 28))
        {
            PlaceholderString = T("H.Chat.Eingabe"),
            AutoresizingMask = NSViewResizingMask.WidthSizable,
        };
        var senden = new NSButton(new CGRect(284, 12, 84, 32))
        {
            Title = T("H.Chat.Senden"),
            BezelStyle = NSBezelStyle.Rounded,
            KeyEquivalent = "\r",
            AutoresizingMask = NSViewResizingMask.MinXMargin,
        };
        senden.Activated += (_, _) =>
        {
            var text = eingabe.StringValue?.Trim() ?? "";
            if (text.Length == 0 || _dienst is null)
            {
                return;
            }
            // The field is cleared and the message shown as the user's own only if the service
            // accepted it; otherwise the text stays for another try.
            if (_dienst.SendeChat(text))
            {
                eingabe.StringValue = "";
                Zeile(T("H.Chat.Ich"), text);
            }
        };

        inhalt.AddSubview(scroll);
        inhalt.AddSubview(eingabe);
        inhalt.AddSubview(senden);

        var schirm = NSScreen.MainScreen;
        if (schirm is not null)
        {
            var sicht = schirm.VisibleFrame;
            // Places the panel 24 points in from the bottom-right corner of the visible area; with
            // Right 1440 the x origin is 1440 − 380 − 24 = 1036.
            fenster.SetFrameOrigin(new CGPoint(sicht.Right - rahmen.Width - 24, sicht.Y + 24));
        }

        _fenster = fenster;
        _verlauf = verlauf;
        _eingabe = eingabe;
    }
}
