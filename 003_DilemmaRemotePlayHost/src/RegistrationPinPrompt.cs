/*
 * Asks for an 8-digit code in a borderless, topmost WinForms dialog running on its own STA
 * background thread, and hands the outcome back through a Task. GetPinAsync starts that thread and
 * returns the TaskCompletionSource's task. RunPrompt builds the form, strips non-digits as they
 * are typed, and finishes the task with the code, a cancellation or an exception. A 250 ms timer
 * polls the cancellation token, since the modal loop has no other link to it. CreateButton
 * supplies the shared flat button style with hover lightening.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using WinFormsTimer = System.Windows.Forms.Timer;

namespace DilemmaRemotePlayHost;

internal static class RegistrationPinPrompt
{
    private static readonly Color BgColor = ColorTranslator.FromHtml("#0C0F13");
    private static readonly Color SidebarColor = ColorTranslator.FromHtml("#10141A");
    private static readonly Color PanelColor = ColorTranslator.FromHtml("#151A21");
    private static readonly Color Panel2Color = ColorTranslator.FromHtml("#1B222B");
    private static readonly Color BorderColor = ColorTranslator.FromHtml("#29313C");
    private static readonly Color TextColor = ColorTranslator.FromHtml("#F4F6F8");
    private static readonly Color MutedColor = ColorTranslator.FromHtml("#8E99A8");
    private static readonly Color AccentColor = ColorTranslator.FromHtml("#F4A533");
    private static readonly Color DangerColor = ColorTranslator.FromHtml("#E85B68");
    /// <summary>
    /// Sending WM_NCLBUTTONDOWN with HTCAPTION makes Windows treat a click as one on the title bar,
    /// so the borderless form can be moved.
    /// </summary>
    private const int WmNclButtonDown = 0x00A1;
    private const int HtCaption = 0x2;

    [DllImport("user32.dll")]
    private static extern bool ReleaseCapture();

    [DllImport("user32.dll")]
    private static extern IntPtr SendMessage(IntPtr hWnd, int msg, int wParam, int lParam);

    public static Task<string> GetPinAsync(string hostName, CancellationToken ct = default)
    {
        // Continuations run asynchronously so awaiting code does not resume on the prompt thread
        // when RunPrompt completes the task.
        var tcs = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        // WinForms needs an STA thread, and IsBackground keeps this thread from holding the
        // process open.
        var thread = new Thread(() => RunPrompt(hostName, tcs, ct))
        {
            IsBackground = true,
            Name = "DilemmaFN PS5 Registration",
        };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return tcs.Task;
    }

    /// <summary>
    /// Each path ends in one TrySet call: cancellation, the code, a canceled-by-user exception, or
    /// any exception thrown while building or showing the form.
    /// </summary>
    private static void RunPrompt(string hostName, TaskCompletionSource<string> tcs, CancellationToken ct)
    {
        try
        {
            Application.EnableVisualStyles();
            // Settable only before the process's first window; a later prompt keeps the one in force.
            try { Application.SetCompatibleTextRenderingDefault(false); }
            catch (InvalidOperationException) { }

            using var form = new Form
            {
                Text = "DilemmaFN - Register PlayStation 5",
                Width = 560,
                Height = 265,
                StartPosition = FormStartPosition.CenterScreen,
                FormBorderStyle = FormBorderStyle.None,
                MaximizeBox = false,
                MinimizeBox = false,
                TopMost = true,
                BackColor = BgColor,
                ForeColor = TextColor,
                Font = new Font("Segoe UI", 9F, FontStyle.Regular, GraphicsUnit.Point),
            };

            // The border-colored root with 1 px padding shows as a one-pixel frame around shell.
            var root = new Panel { Dock = DockStyle.Fill, BackColor = BorderColor, Padding = new Padding(1) };
            var shell = new Panel { Dock = DockStyle.Fill, BackColor = PanelColor };
            var header = new Panel { Dock = DockStyle.Top, Height = 42, BackColor = SidebarColor };
            var title = new Label
            {
                AutoSize = false,
                Left = 14,
                Top = 0,
                Width = 420,
                Height = 42,
                Text = string.IsNullOrWhiteSpace(hostName) ? "Register PlayStation 5" : $"Register {hostName}",
                ForeColor = TextColor,
                Font = new Font("Segoe UI Semibold", 10.5F, FontStyle.Regular, GraphicsUnit.Point),
                TextAlign = ContentAlignment.MiddleLeft,
            };
            var close = new Button
            {
                Text = "×",
                Width = 42,
                Height = 30,
                Left = 508,
                Top = 6,
                FlatStyle = FlatStyle.Flat,
                BackColor = DangerColor,
                ForeColor = TextColor,
                TabStop = false,
            };
            close.FlatAppearance.BorderSize = 0;
            // DialogResult is set to Cancel before closing so ShowDialog reports Cancel.
            close.Click += (_, _) => { form.DialogResult = DialogResult.Cancel; form.Close(); };
            close.MouseEnter += (_, _) => close.BackColor = ControlPaint.Light(DangerColor, 0.08F);
            close.MouseLeave += (_, _) => close.BackColor = DangerColor;
            void startDragging()
            {
                // Releasing the control's mouse capture lets the caption message start a window
                // drag. A failure is swallowed, so the dialog stays usable without dragging.
                try { ReleaseCapture(); SendMessage(form.Handle, WmNclButtonDown, HtCaption, 0); }
                catch { }
            }
            header.MouseDown += (_, e) => { if (e.Button == MouseButtons.Left) startDragging(); };
            title.MouseDown += (_, e) => { if (e.Button == MouseButtons.Left) startDragging(); };
            header.Controls.Add(title);
            header.Controls.Add(close);

            var body = new Panel { Dock = DockStyle.Fill, BackColor = PanelColor, Padding = new Padding(18, 16, 18, 18) };
            var description = new Label
            {
                Left = 0,
                Top = 0,
                Width = 500,
                Height = 56,
                Text = "On your PS5, open Settings > System > Remote Play > Link Device. Enter the 8-digit code shown on the PS5 below. This is only required once.",
                ForeColor = TextColor,
            };
            // Same one-pixel frame trick as root, here around the code box.
            var pinWrap = new Panel { Left = 0, Top = 70, Width = 500, Height = 40, BackColor = BorderColor, Padding = new Padding(1) };
            var pinInner = new Panel { Dock = DockStyle.Fill, BackColor = BgColor, Padding = new Padding(8, 5, 8, 5) };
            var pin = new TextBox
            {
                Dock = DockStyle.Fill,
                BorderStyle = BorderStyle.None,
                BackColor = BgColor,
                ForeColor = TextColor,
                MaxLength = 8,
                TextAlign = HorizontalAlignment.Center,
                Font = new Font("Segoe UI", 14F, FontStyle.Regular, GraphicsUnit.Point),
            };
            var hint = new Label
            {
                Left = 0,
                Top = 118,
                Width = 500,
                Height = 18,
                Text = "Enter the 8-digit Link Device code from your PS5.",
                ForeColor = MutedColor,
            };
            var validation = new Label { Left = 0, Top = 138, Width = 500, Height = 18, Text = string.Empty, ForeColor = DangerColor };
            var cancel = CreateButton("Cancel", 96, accent: false);
            cancel.Left = 304;
            cancel.Top = 172;
            cancel.Click += (_, _) => { form.DialogResult = DialogResult.Cancel; form.Close(); };
            var register = CreateButton("Register", 110, accent: true);
            register.Left = 390;
            register.Top = 172;

            // A WinForms timer ticks on this thread's message loop, so its handler can call
            // form.Close directly.
            using var cancellationPoll = new WinFormsTimer { Interval = 250 };
            // Stays null unless Register accepts a valid code.
            string? result = null;
            register.Click += (_, _) =>
            {
                // Non-digits are dropped before the length check: "1234-5678" becomes "12345678"
                // and is accepted.
                var sanitized = new string(pin.Text.Where(char.IsDigit).ToArray());
                // The form stays open after a bad code; the message shows and the text is selected
                // for retyping.
                if (sanitized.Length != 8)
                {
                    validation.Text = "Enter the 8-digit Link Device code shown on your PS5.";
                    pin.Focus();
                    pin.SelectAll();
                    return;
                }
                result = sanitized;
                form.DialogResult = DialogResult.OK;
                form.Close();
            };
            pin.TextChanged += (_, _) =>
            {
                var sanitized = new string(pin.Text.Where(char.IsDigit).ToArray());
                if (pin.Text != sanitized)
                {
                    // Assigning Text moves the caret, so it is clamped and restored. Typing "a"
                    // after "123" gives text "123a" with SelectionStart 4; the text becomes "123"
                    // with the caret at 3. The assignment raises TextChanged again, but that pass
                    // finds nothing to strip.
                    var selectionStart = Math.Min(sanitized.Length, pin.SelectionStart);
                    pin.Text = sanitized;
                    pin.SelectionStart = selectionStart;
                }
                // Any edit clears the previous validation message.
                validation.Text = string.Empty;
            };
            cancellationPoll.Tick += (_, _) =>
            {
                // Closing here makes ShowDialog return Cancel; the token check after the dialog
                // decides the task outcome.
                if (ct.IsCancellationRequested)
                    form.Close();
            };

            pinInner.Controls.Add(pin);
            pinWrap.Controls.Add(pinInner);
            body.Controls.Add(description);
            body.Controls.Add(pinWrap);
            body.Controls.Add(hint);
            body.Controls.Add(validation);
            body.Controls.Add(cancel);
            body.Controls.Add(register);
            shell.Controls.Add(body);
            // The header is added after body so docking places it at the top first and body fills
            // the remaining space; added first, it would be covered.
            shell.Controls.Add(header);
            root.Controls.Add(shell);
            form.Controls.Add(root);
            // Enter triggers Register and Escape triggers Cancel.
            form.AcceptButton = register;
            form.CancelButton = cancel;
            // Focus is set on Shown because controls cannot take focus before the form is visible.
            form.Shown += (_, _) => pin.Focus();
            cancellationPoll.Start();
            // Blocks this thread in a modal loop until the form closes.
            var dialogResult = form.ShowDialog();
            cancellationPoll.Stop();

            // The token is checked first, so a cancel during the dialog gives a canceled task even
            // if Register was clicked. A user cancel instead faults the task with
            // OperationCanceledException.
            if (ct.IsCancellationRequested)
                tcs.TrySetCanceled(ct);
            else if (dialogResult == DialogResult.OK && result is not null)
                tcs.TrySetResult(result);
            else
                tcs.TrySetException(new OperationCanceledException("PlayStation registration was canceled."));
        }
        catch (Exception ex)
        {
            tcs.TrySetException(ex);
        }
    }

    /// <summary>
    /// Position is left to the caller. The accent style uses dark text on the accent fill; both
    /// styles lighten slightly on hover and restore the base color on leave.
    /// </summary>
    private static Button CreateButton(string text, int width, bool accent)
    {
        var baseColor = accent ? AccentColor : Panel2Color;
        var button = new Button
        {
            Text = text,
            Width = width,
            Height = 32,
            FlatStyle = FlatStyle.Flat,
            BackColor = baseColor,
            ForeColor = accent ? BgColor : TextColor,
        };
        button.FlatAppearance.BorderSize = 1;
        button.FlatAppearance.BorderColor = accent ? AccentColor : BorderColor;
        button.MouseEnter += (_, _) => button.BackColor = ControlPaint.Light(baseColor, 0.08F);
        button.MouseLeave += (_, _) => button.BackColor = baseColor;
        return button;
    }
}
