/*
 * Shows a borderless, always-on-top dialog on its own STA thread and completes a task with a
 * sign-in redirect URL. GetRedirectUrlAsync starts that thread and returns the task at once.
 * RunPrompt builds the window and starts a 400 ms timer that polls the clipboard, while the user
 * can also paste into the text box and press the accept button. Both paths go through a local
 * Accept check that needs the redirect prefix and a "code=" parameter, and a match closes the
 * dialog. When the modal loop ends, the task is canceled if the token fired, given the URL if one
 * was accepted, and faulted otherwise.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace DilemmaRemotePlayHost;

// One dark window that matches the rest of DilemmaFN. It watches the clipboard for the
// PlayStation redirect URL the instant it is copied, and offers a paste box for the same
// URL when it was not.
internal static class PsnRedirectPrompt
{
    // The redirect URL we are waiting for must start with this prefix and carry a "code=" parameter.
    internal const string RedirectPrefix = "https://remoteplay.dl.playstation.net/remoteplay/redirect";

    private static readonly Color BgColor = ColorTranslator.FromHtml("#0C0F13");
    private static readonly Color SidebarColor = ColorTranslator.FromHtml("#10141A");
    private static readonly Color PanelColor = ColorTranslator.FromHtml("#151A21");
    private static readonly Color BorderColor = ColorTranslator.FromHtml("#29313C");
    private static readonly Color TextColor = ColorTranslator.FromHtml("#F4F6F8");
    private static readonly Color MutedColor = ColorTranslator.FromHtml("#8E99A8");
    private static readonly Color AccentColor = ColorTranslator.FromHtml("#F4A533");
    private static readonly Color DangerColor = ColorTranslator.FromHtml("#E85B68");

    /// <summary>
    /// DragWindow sends these two Win32 values as a non-client left-button-down on the caption
    /// area, so Windows runs its own move loop and the borderless form can be dragged.
    /// </summary>
    private const int WmNclButtonDown = 0xA1;
    private const int HtCaption = 0x2;

    [DllImport("user32.dll")]
    private static extern bool ReleaseCapture();

    [DllImport("user32.dll")]
    private static extern IntPtr SendMessage(IntPtr hWnd, int msg, int wParam, int lParam);

    /// <summary>
    /// The task completes from the prompt thread with the URL, as canceled with ct, or with
    /// InvalidOperationException when the user dismisses the window. RunContinuationsAsynchronously
    /// keeps awaiting code from running inline on that UI thread while RunPrompt is still on its
    /// stack.
    /// </summary>
    public static Task<string> GetRedirectUrlAsync(CancellationToken ct)
    {
        var tcs = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        // As a background thread it does not keep the process alive if the app exits while the
        // prompt is open.
        var thread = new Thread(() => RunPrompt(tcs, ct))
        {
            IsBackground = true,
            Name = "DilemmaFN PSN Sign-In"
        };
        // Windows Forms and clipboard access need a single-threaded apartment, and the apartment
        // must be set before Start.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return tcs.Task;
    }

    private static void RunPrompt(TaskCompletionSource<string> tcs, CancellationToken ct)
    {
        // No exception leaves this thread: every exit path completes the task through a TrySet
        // call.
        try
        {
            // These are process-wide settings made on this thread before its window is created. The
            // text rendering default can only be set before the process's first window, so a later
            // prompt keeps the one already in force.
            Application.EnableVisualStyles();
            try
            {
                Application.SetCompatibleTextRenderingDefault(false);
            }
            catch (InvalidOperationException)
            {
            }

            // With no border style, the custom title bar and close button stand in for the system
            // caption. The using declaration disposes the form and its child controls after
            // ShowDialog returns.
            using var form = new Form
            {
                Text = "DilemmaFN - PlayStation Sign In",
                Width = 620,
                Height = 250,
                StartPosition = FormStartPosition.CenterScreen,
                FormBorderStyle = FormBorderStyle.None,
                MaximizeBox = false,
                MinimizeBox = false,
                TopMost = true,
                BackColor = BgColor,
                ForeColor = TextColor,
                Font = new Font("Segoe UI", 9F, FontStyle.Regular, GraphicsUnit.Point)
            };

            // The 1 px padding lets this panel's colour show around the docked content as a thin
            // outline.
            var border = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = BorderColor,
                Padding = new Padding(1)
            };

            var content = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = PanelColor
            };

            var titleBar = new Panel
            {
                Dock = DockStyle.Top,
                Height = 42,
                BackColor = SidebarColor
            };

            var titleLabel = new Label
            {
                AutoSize = false,
                Left = 14,
                Top = 0,
                Width = 440,
                Height = titleBar.Height,
                Text = "PlayStation Sign In",
                ForeColor = TextColor,
                Font = new Font("Segoe UI Semibold", 10F, FontStyle.Regular, GraphicsUnit.Point),
                TextAlign = ContentAlignment.MiddleLeft
            };

            // Placed at 568 with width 42, the button ends at 610 inside the 620 px form.
            var close = new Button
            {
                Text = "×",
                Width = 42,
                Height = 30,
                Left = 568,
                Top = 6,
                FlatStyle = FlatStyle.Flat,
                BackColor = DangerColor,
                ForeColor = TextColor,
                TabStop = false
            };
            close.FlatAppearance.BorderSize = 0;
            close.Click += (_, _) =>
            {
                // ShowDialog then returns Cancel and result stays null, so the task is faulted as
                // a canceled sign-in.
                form.DialogResult = DialogResult.Cancel;
                form.Close();
            };
            close.MouseEnter += (_, _) => close.BackColor = ControlPaint.Light(DangerColor, 0.08F);
            close.MouseLeave += (_, _) => close.BackColor = DangerColor;

            // Any failure of the native calls is swallowed, which only leaves the window where it
            // is.
            void DragWindow()
            {
                try
                {
                    // Dropping the capture that mouse-down gave the clicked control lets the
                    // caption message below be handled by the window manager instead.
                    ReleaseCapture();
                    SendMessage(form.Handle, WmNclButtonDown, HtCaption, 0);
                }
                catch
                {
                }
            }

            titleBar.MouseDown += (_, e) =>
            {
                if (e.Button == MouseButtons.Left)
                {
                    DragWindow();
                }
            };

            // The label covers most of the title bar and gets its own mouse events, so it needs
            // the same handler as the bar.
            titleLabel.MouseDown += (_, e) =>
            {
                if (e.Button == MouseButtons.Left)
                {
                    DragWindow();
                }
            };

            titleBar.Controls.Add(titleLabel);
            titleBar.Controls.Add(close);

            var body = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = PanelColor,
                Padding = new Padding(18, 16, 18, 18)
            };

            var instruction = new Label
            {
                Left = 0,
                Top = 0,
                Width = 560,
                Height = 62,
                Text = "Sign in to PlayStation in the browser that just opened. After it redirects to the Remote Play page, copy the full URL from the browser address bar. Dilemma will detect it automatically, or paste it below.",
                ForeColor = TextColor
            };

            // The outer and inner panels repeat the 1 px outline trick around the borderless text
            // box, and the inner padding insets the text.
            var inputBorder = new Panel
            {
                Left = 0,
                Top = 74,
                Width = 560,
                Height = 34,
                BackColor = BorderColor,
                Padding = new Padding(1)
            };

            var inputInner = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = BgColor,
                Padding = new Padding(8, 6, 8, 6)
            };

            var text = new TextBox
            {
                Dock = DockStyle.Fill,
                BorderStyle = BorderStyle.None,
                BackColor = BgColor,
                ForeColor = TextColor,
                Font = new Font("Segoe UI", 9F, FontStyle.Regular, GraphicsUnit.Point)
            };

            inputInner.Controls.Add(text);
            inputBorder.Controls.Add(inputInner);

            var hint = new Label
            {
                Left = 0,
                Top = 116,
                Width = 560,
                Height = 20,
                Text = "Tip: this window will also auto-detect the copied redirect URL.",
                ForeColor = MutedColor
            };

            var cancel = CreateButton("Cancel", 96, false);
            cancel.Left = 358;
            cancel.Top = 150;
            cancel.Click += (_, _) =>
            {
                form.DialogResult = DialogResult.Cancel;
                form.Close();
            };

            // This button sets no DialogResult: it closes the window only through Accept, so text
            // that does not match leaves the window open without a message.
            var ok = CreateButton("Complete Sign In", 170, true);
            ok.Left = 458;
            ok.Top = 150;

            // A Windows Forms timer raises Tick on this UI thread, so Accept can touch the form
            // directly.
            using var timer = new System.Windows.Forms.Timer
            {
                Interval = 400
            };

            // Accept sets this, and it is read after ShowDialog returns.
            string? result = null;

            // Text already on the clipboard when the window opens, such as the redirect URL of an
            // earlier sign-in whose code is used up, is never accepted from the clipboard.
            string? earlierCopy = null;
            try
            {
                // The clipboard can throw while another process holds it open. In that case
                // earlierCopy stays null and no earlier text is excluded.
                earlierCopy = Clipboard.ContainsText() ? Clipboard.GetText() : null;
            }
            catch
            {
            }

            // Applies to both pasted and copied text. For example, text that has the prefix in any
            // letter case plus "code=" is accepted, and text with the prefix but no "code=" is
            // silently ignored.
            void Accept(string? candidate)
            {
                if (string.IsNullOrWhiteSpace(candidate))
                {
                    return;
                }

                // Trimming lets whitespace picked up from the address bar pass, and the trimmed
                // string is what the task returns.
                var trimmed = candidate.Trim();
                if (!trimmed.StartsWith(RedirectPrefix, StringComparison.OrdinalIgnoreCase) ||
                    !trimmed.Contains("code=", StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }

                result = trimmed;
                form.DialogResult = DialogResult.OK;
                form.Close();
            }

            ok.Click += (_, _) => Accept(text.Text);

            timer.Tick += (_, _) =>
            {
                // The token is only checked here, so a cancellation closes the window within about
                // one 400 ms interval.
                if (ct.IsCancellationRequested)
                {
                    form.Close();
                    return;
                }

                // Clipboard errors are swallowed, and the next tick simply tries again.
                try
                {
                    // Any text copied since the window opened goes through Accept, so unrelated
                    // copied text is just ignored until a matching URL appears.
                    if (Clipboard.ContainsText() && Clipboard.GetText() is var copied && copied != earlierCopy)
                    {
                        Accept(copied);
                    }
                }
                catch
                {
                }
            };

            body.Controls.Add(instruction);
            body.Controls.Add(inputBorder);
            body.Controls.Add(hint);
            body.Controls.Add(cancel);
            body.Controls.Add(ok);

            // Windows Forms docks in reverse order of addition, so titleBar, added last, takes the
            // top strip and body fills what remains.
            content.Controls.Add(body);
            content.Controls.Add(titleBar);

            border.Controls.Add(content);
            form.Controls.Add(border);

            // Enter runs the accept check on the text box and Escape cancels.
            form.AcceptButton = ok;
            form.CancelButton = cancel;

            // The dialog's message loop runs the timer ticks, and stopping the timer afterwards
            // ends polling before the form is disposed.
            timer.Start();
            form.ShowDialog();
            timer.Stop();

            // Cancellation wins even if a URL was accepted before the window closed.
            if (ct.IsCancellationRequested)
            {
                tcs.TrySetCanceled(ct);
            }
            else if (!string.IsNullOrWhiteSpace(result))
            {
                tcs.TrySetResult(result);
            }
            else
            {
                // Also reached when the × button, Cancel, Escape or the system close ends the
                // dialog without a match.
                tcs.TrySetException(new InvalidOperationException("PlayStation sign-in was canceled."));
            }
        }
        catch (Exception ex)
        {
            // This covers failures while building or showing the window, which fault the task
            // instead of being lost on this thread.
            tcs.TrySetException(ex);
        }
    }

    private static Button CreateButton(string text, int width, bool accent)
    {
        // Hovering lightens the base colour by 0.08, and leaving restores it.
        var baseColor = accent ? AccentColor : ColorTranslator.FromHtml("#1B222B");
        var button = new Button
        {
            Text = text,
            Width = width,
            Height = 32,
            FlatStyle = FlatStyle.Flat,
            BackColor = baseColor,
            ForeColor = accent ? BgColor : TextColor
        };
        // Accent buttons get an outline in their own fill colour, and the others use the shared
        // border colour.
        button.FlatAppearance.BorderSize = 1;
        button.FlatAppearance.BorderColor = accent ? AccentColor : BorderColor;
        button.MouseEnter += (_, _) => button.BackColor = ControlPaint.Light(baseColor, 0.08F);
        button.MouseLeave += (_, _) => button.BackColor = baseColor;
        return button;
    }
}
