/*
 * Shows a Windows Forms window that reads a laptop's details, lets the user review and correct
 * them in an editable grid, and uploads them with a form code. In demo mode it uses demo data and
 * short delays instead of reading the device or uploading. CheckLaptop runs the hardware collector
 * on a background task and fills the grid through Populate. SendDetails reads the grid, validates
 * it and freezes the result into a pending envelope before uploading it, so a retry sends exactly
 * the same data. The flags busy, pending, hasChecked and delivered are shared by all handlers, and
 * SetBusy turns them into the enabled state of every control. Reset is the only path that clears
 * them.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace AlvaRio.SellerChecker
{
    internal sealed class CheckerForm : Form
    {
        /// <summary>
        /// When true, no hardware is read and nothing is uploaded: CheckLaptop uses DemoData and
        /// SendDetails only waits 450 ms.
        /// </summary>
        private readonly bool demo;
        private readonly DataGridView grid = new DataGridView();
        private readonly Label status = new Label();
        private readonly Label privacy = new Label();
        private readonly Button check = new Button();
        private readonly Button send = new Button();
        private readonly Button clear = new Button();
        private readonly Button close = new Button();
        private readonly Button paste = new Button();
        private readonly TextBox code = new TextBox();
        private readonly CheckBox consent = new CheckBox();
        private readonly FlowLayoutPanel pairing = new FlowLayoutPanel();
        private readonly Label welcome = new Label();
        private readonly TableLayoutPanel layout = new TableLayoutPanel();
        /// <summary>
        /// Cancellation source for the check or upload in progress, and null when idle. FormClosing
        /// cancels it so the running await ends.
        /// </summary>
        private CancellationTokenSource current;
        /// <summary>
        /// Envelope built on the first send attempt from validated values. While it is set, the
        /// grid, code box and check button stay locked, so each retry resends the same data. Only
        /// Reset clears it.
        /// </summary>
        private UploadEnvelope pending;
        /// <summary>
        /// Starts as the time the form opened and is replaced by the check result's timestamp.
        /// SendDetails puts it into the envelope.
        /// </summary>
        private DateTime collectedAt = DateTime.UtcNow;
        /// <summary>
        /// Set only while Populate writes cells, so the CellValueChanged handler does not untick
        /// the confirmation for values the program filled in.
        /// </summary>
        private bool populating;
        private bool hasChecked;
        private bool busy;
        private bool delivered;
        /// <summary>
        /// Bumped when a check starts, when it finishes and on Reset. Progress callbacks compare it
        /// with the value they captured, so late reports from an earlier check cannot overwrite the
        /// status text.
        /// </summary>
        private int operationVersion;

        internal CheckerForm(bool demo)
        {
            this.demo = demo;
            Text = "AlvaRio laptop checker" + (demo ? " — DEMO (no device access or upload)" : "");
            Font = new Font("Segoe UI", 10F);
            AutoScaleMode = AutoScaleMode.Dpi;
            var screen = Screen.PrimaryScreen.WorkingArea;
            // The window is fitted inside the working area. For example, a 1366×728 working area
            // gives a client size of 1000×658, because 760 exceeds 728 − 70.
            ClientSize = new Size(Math.Min(1000, screen.Width - 40), Math.Min(760, screen.Height - 70));
            MinimumSize = new Size(560, 420);
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Color.FromArgb(246, 247, 250);
            AutoScroll = true;

            layout.Dock = DockStyle.Fill;
            layout.ColumnCount = 1;
            // The rows are intro, check button, status, review area, confirmation, form code and
            // actions. UpdateReviewVisibility collapses rows 4 and 5 to zero height until a check
            // has run.
            layout.RowCount = 7;
            layout.Padding = new Padding(16);
            layout.AutoScroll = true;
            layout.MinimumSize = new Size(520, 560);
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 82));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 54));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 52));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 58));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 58));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 66));

            var intro = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 2, ColumnCount = 1 };
            intro.Controls.Add(new Label { Text = "Let your laptop fill in the details", Dock = DockStyle.Fill, Font = new Font("Segoe UI", 17F, FontStyle.Bold), ForeColor = Color.FromArgb(29, 40, 65) });
            privacy.Text = demo ? "DEMO: all results are made-up. This mode never reads your laptop or connects to the website." : "No installation or administrator access. Nothing is sent until you review the details and choose Send to my form.";
            privacy.Dock = DockStyle.Fill;
            intro.Controls.Add(privacy);
            layout.Controls.Add(intro, 0, 0);

            var top = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false };
            StyleButton(check, "1. Check this laptop", 225, true);
            top.Controls.Add(check);
            top.Controls.Add(new Label { Text = "Photos, battery runtime and any faults are added in the form.", AutoSize = true, Margin = new Padding(18, 14, 0, 0) });
            layout.Controls.Add(top, 0, 1);
            // The hint label at index 1 is hidden when the window is narrower than 850 pixels. The
            // next line applies the same rule once at startup, because Resize has not fired yet.
            Resize += (_, _) => top.Controls[1].Visible = ClientSize.Width >= 850;
            top.Controls[1].Visible = ClientSize.Width >= 850;

            status.Dock = DockStyle.Fill;
            status.Text = "Start on the laptop you want to sell. The check may take up to 45 seconds.";
            status.AutoEllipsis = true;
            status.AccessibleRole = AccessibleRole.StaticText;
            layout.Controls.Add(status, 0, 2);

            grid.Dock = DockStyle.Fill;
            grid.BackgroundColor = Color.White;
            grid.BorderStyle = BorderStyle.FixedSingle;
            grid.AllowUserToAddRows = false;
            grid.AllowUserToDeleteRows = false;
            grid.AllowUserToResizeRows = false;
            grid.RowHeadersVisible = false;
            grid.AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.AllCells;
            grid.DefaultCellStyle.WrapMode = DataGridViewTriState.True;
            grid.DefaultCellStyle.Padding = new Padding(5);
            grid.RowTemplate.MinimumHeight = 32;
            grid.DefaultCellStyle.SelectionBackColor = Color.FromArgb(222, 235, 252);
            grid.DefaultCellStyle.SelectionForeColor = Color.Black;
            grid.ColumnHeadersDefaultCellStyle.Font = new Font(Font, FontStyle.Bold);
            grid.EnableHeadersVisualStyles = false;
            grid.ColumnHeadersDefaultCellStyle.BackColor = Color.FromArgb(225, 234, 247);
            grid.ColumnHeadersDefaultCellStyle.ForeColor = Color.FromArgb(29, 40, 65);
            grid.ColumnHeadersDefaultCellStyle.SelectionBackColor = Color.FromArgb(225, 234, 247);
            grid.ColumnHeadersDefaultCellStyle.SelectionForeColor = Color.FromArgb(29, 40, 65);
            grid.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            grid.ColumnHeadersHeight = 38;
            grid.SelectionMode = DataGridViewSelectionMode.CellSelect;
            grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "detail", HeaderText = "2. Review these details", AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill, FillWeight = 35, ReadOnly = true, SortMode = DataGridViewColumnSortMode.NotSortable });
            grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "value", HeaderText = "You can correct an answer", AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill, FillWeight = 55, SortMode = DataGridViewColumnSortMode.NotSortable });
            grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "help", HeaderText = "Help", AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill, FillWeight = 45, ReadOnly = true, SortMode = DataGridViewColumnSortMode.NotSortable });
            // Each schema field gets one row whose Tag holds the field key. Populate and
            // ReadFields match values to rows by that Tag, not by row position.
            foreach (var field in Schema.Fields)
            {
                var row = grid.Rows.Add(field.Label, "", field.Hint);
                grid.Rows[row].Tag = field.Key;
                // Battery rows other than the health percent are hidden but still exist. Populate
                // fills them and ReadFields reads them; ReadFields then drops cycle count and
                // condition.
                if (field.Key.StartsWith("battery_") && field.Key != "battery_health_percent") grid.Rows[row].Visible = false;
            }
            grid.AccessibleName = "Review and correct laptop details";

            // The welcome label and the grid share this panel, and UpdateReviewVisibility shows
            // exactly one of them depending on hasChecked.
            var reviewHost = new Panel { Dock = DockStyle.Fill, BackColor = Color.White };
            welcome.Dock = DockStyle.Fill;
            welcome.Font = new Font("Segoe UI", 17F);
            welcome.TextAlign = ContentAlignment.MiddleCenter;
            welcome.ForeColor = Color.FromArgb(42, 64, 95);
            welcome.Text = "Click Check this laptop to begin.\r\n\r\nWe will fill in the details automatically.\r\nYou can review and correct them before anything is sent.";
            reviewHost.Controls.Add(welcome);
            reviewHost.Controls.Add(grid);
            layout.Controls.Add(reviewHost, 0, 3);

            consent.Text = "These are my laptop’s details. Send them and the battery capacity readings used for its health percentage to my form.";
            consent.Dock = DockStyle.Fill;
            consent.Enabled = false;
            layout.Controls.Add(consent, 0, 4);

            pairing.Dock = DockStyle.Fill;
            pairing.WrapContents = true;
            pairing.AutoScroll = true;
            pairing.Controls.Add(new Label { Text = "Form code", AutoSize = true, Margin = new Padding(0, 12, 12, 0) });
            code.Font = new Font("Consolas", 17F, FontStyle.Bold);
            code.Width = 190;
            code.MaxLength = 24;
            code.CharacterCasing = CharacterCasing.Upper;
            code.AccessibleName = "Eight-character pairing code shown on your form";
            code.Margin = new Padding(0, 5, 12, 0);
            pairing.Controls.Add(code);
            StyleButton(paste, "Paste code", 130, false);
            pairing.Controls.Add(paste);
            layout.Controls.Add(pairing, 0, 5);

            var actions = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = true, AutoScroll = true, Padding = new Padding(0, 10, 0, 0) };
            StyleButton(send, "Send to my form", 225, true);
            StyleButton(clear, "Clear / start over", 190, false);
            StyleButton(close, "Close", 110, false);
            send.Enabled = false;
            actions.Controls.Add(send);
            actions.Controls.Add(clear);
            actions.Controls.Add(close);
            layout.Controls.Add(actions, 0, 6);

            Controls.Add(layout);
            check.Click += async (_, _) => await CheckLaptop();
            send.Click += async (_, _) => await SendDetails();
            clear.Click += (_, _) => Reset();
            close.Click += (_, _) => Close();
            // Clipboard text goes through Schema.NormalizeCode before it reaches the box. A
            // UserProblem from normalising shows its own message, and any other failure shows a
            // generic clipboard message.
            paste.Click += (_, _) => {
                try { code.Text = Schema.NormalizeCode(Clipboard.GetText()); }
                catch (UserProblem problem) { ShowProblem(problem.Message); }
                catch { ShowProblem("The clipboard is unavailable. Please type the code shown on your form."); }
            };
            // Any user edit to a value unticks the confirmation, so consent always follows the
            // final values. Fills done by Populate and changes made while busy are ignored.
            grid.CellValueChanged += (_, _) => { if (!populating && !busy) consent.Checked = false; };
            // Grid data errors are swallowed so they never surface as exceptions.
            grid.DataError += (_, args) => { args.ThrowException = false; };
            // The in-place editor's text length is capped at the Limit of the schema field whose
            // Key equals the current row's Tag.
            grid.EditingControlShowing += (_, args) => { if (args.Control is TextBox text && grid.CurrentRow != null) text.MaxLength = Schema.Fields.First(f => f.Key == (string)grid.CurrentRow.Tag).Limit; };
            // Cancelling here ends a running check or upload. The IsDisposed checks after each
            // await then stop further UI updates.
            FormClosing += (_, _) => current?.Cancel();
            // Sets the pre-check layout: the welcome text is shown, and the review rows and send
            // controls are hidden.
            UpdateReviewVisibility();
        }

        private static void StyleButton(Button button, string text, int width, bool primary)
        {
            button.Text = text;
            button.Width = width;
            button.Height = 42;
            button.FlatStyle = FlatStyle.Flat;
            button.BackColor = primary ? Color.FromArgb(35, 87, 164) : Color.White;
            button.ForeColor = primary ? Color.White : Color.FromArgb(35, 55, 83);
            button.Margin = new Padding(0, 0, 12, 0);
            button.UseVisualStyleBackColor = false;
        }

        /// <summary>
        /// Recomputes every control's state from the four flags. For example, after a failed upload
        /// (pending set, delivered false, not busy), check and consent are disabled, the grid and
        /// code are read-only, and send and clear stay enabled for a retry.
        /// </summary>
        private void SetBusy(bool value)
        {
            busy = value;
            check.Enabled = !value && pending == null && !delivered;
            grid.ReadOnly = value || pending != null || delivered;
            code.ReadOnly = value || pending != null || delivered;
            paste.Enabled = !code.ReadOnly;
            consent.Enabled = !value && hasChecked && pending == null && !delivered;
            clear.Enabled = !value;
            send.Enabled = !value && hasChecked && !delivered;
            UseWaitCursor = value;
            UpdateReviewVisibility();
        }

        /// <summary>
        /// Everything here depends on hasChecked, except Clear, which also appears whenever a
        /// pending envelope exists.
        /// </summary>
        private void UpdateReviewVisibility()
        {
            grid.Visible = hasChecked;
            welcome.Visible = !hasChecked;
            consent.Visible = hasChecked;
            pairing.Visible = hasChecked;
            send.Visible = hasChecked;
            clear.Visible = hasChecked || pending != null;
            // Collapses the confirmation and form-code rows so the review area takes their space
            // before the first check.
            layout.RowStyles[4].Height = hasChecked ? 58 : 0;
            layout.RowStyles[5].Height = hasChecked ? 58 : 0;
            if (!hasChecked)
                welcome.Text = busy
                    ? "Reading the available laptop details…\r\n\r\nNothing is sent during this check."
                    : "Click Check this laptop to begin.\r\n\r\nWe will fill in the details automatically.\r\nYou can review and correct them before anything is sent.";
        }

        private void ShowProblem(string text)
        {
            status.ForeColor = Color.FromArgb(155, 42, 35);
            status.Text = text;
        }

        /// <summary>
        /// Every row gets the dictionary's value for its key, or an empty string if the key is
        /// absent. Passing an empty dictionary, as Reset does, blanks the whole column.
        /// </summary>
        private void Populate(Dictionary<string, string> fields)
        {
            populating = true;
            foreach (DataGridViewRow row in grid.Rows)
                row.Cells["value"].Value = fields.TryGetValue((string)row.Tag, out var value) ? value : "";
            populating = false;
        }

        private Dictionary<string, string> ReadFields()
        {
            // Commits a cell still being edited so its text is included. A committed change also
            // fires CellValueChanged, which can untick the confirmation.
            grid.EndEdit();
            var fields = new Dictionary<string, string>(StringComparer.Ordinal);
            // The ?? "" keeps every value a non-null string, so a cell that was never filled reads
            // as empty.
            foreach (DataGridViewRow row in grid.Rows) fields[(string)row.Tag] = Convert.ToString(row.Cells["value"].Value, System.Globalization.CultureInfo.InvariantCulture) ?? "";
            // These two battery values are shown to the user but never included in what is
            // validated and sent.
            fields.Remove("battery_cycle_count");
            fields.Remove("battery_condition");
            return fields;
        }

        private async Task CheckLaptop()
        {
            // Ignores repeated clicks during a check, and after an envelope has been frozen for
            // sending.
            if (busy || pending != null) return;
            consent.Checked = false;
            status.ForeColor = Color.FromArgb(29, 40, 65);
            SetBusy(true);
            // The token source cancels itself after the collector's total timeout, and the same
            // limit is also passed to TaskBounds.Within as a second bound.
            current = new CancellationTokenSource(HardwareCollector.TotalTimeoutMs);
            var token = current.Token;
            // Remembers which check this is so that its progress reports can be told apart from
            // those of later operations.
            var thisOperation = ++operationVersion;
            try
            {
                CheckResult result;
                if (demo)
                {
                    status.Text = "Preparing demonstration results. No laptop information is being read…";
                    await Task.Delay(450, token);
                    result = DemoData.Result();
                }
                else
                {
                    // A Progress created on the UI thread posts reports back to that thread. The
                    // handler drops reports once the form is gone, not busy, or the version has
                    // moved on.
                    IProgress<string> progress = new Progress<string>(text => { if (!IsDisposed && busy && operationVersion == thisOperation) status.Text = text; });
                    var collector = new HardwareCollector(new WindowsHardwareSource());
                    // Collection runs on the thread pool so the window keeps repainting during a
                    // check that may take up to 45 seconds.
                    var work = Task.Run(() => collector.Collect(token, text => progress.Report(text)), token);
                    result = await TaskBounds.Within(work, HardwareCollector.TotalTimeoutMs, token);
                }
                // If the form was closed while awaiting, the results are discarded and no control
                // is touched.
                if (IsDisposed) return;
                Populate(result.Fields);
                collectedAt = result.CollectedAtUtc;
                hasChecked = true;
                status.Text = (demo ? "DEMO. " : "") + "Found " + result.Fields.Count + " details. Review or correct them. Blank details were unavailable; add them if you know them, or leave them for the form.";
            }
            catch (OperationCanceledException) { if (!IsDisposed) ShowProblem("The check timed out. You can try again, or enter the details manually in your form. Nothing was sent."); }
            catch (TimeoutException) { if (!IsDisposed) ShowProblem("The check timed out. You can try again, or enter the details manually in your form. Nothing was sent."); }
            catch { if (!IsDisposed) ShowProblem("Windows could not provide the details. You can continue manually in the form. Nothing was sent."); }
            finally
            {
                // Cancels and disposes the token source and bumps the version so any queued
                // progress report from this check is ignored. SetBusy(false) then re-enables
                // controls for success and failure alike.
                if (!IsDisposed)
                {
                    current.Cancel();
                    current.Dispose();
                    current = null;
                    ++operationVersion;
                    SetBusy(false);
                }
            }
        }

        private async Task SendDetails()
        {
            // Ignores clicks while an operation runs or after delivery has succeeded.
            if (busy || delivered) return;
            try
            {
                // Only the first attempt reads, checks and validates the grid. A retry skips
                // straight to uploading the existing pending envelope.
                if (pending == null)
                {
                    var fields = ReadFields();
                    // The grid is read before the consent check, so a pending cell edit committed
                    // by ReadFields unticks the box first and the send is refused.
                    if (!consent.Checked) throw new UserProblem("Review the details, then tick the confirmation before sending them.");
                    var validated = Schema.Validate(fields);
                    // If validation produced a health percent that differs from the grid's, the
                    // validated values are shown and confirmation is required again. For example,
                    // a grid value of "85" against a validated "82" updates the grid, unticks the
                    // box and stops here.
                    if (validated.ContainsKey("battery_health_percent") && fields.TryGetValue("battery_health_percent", out var edited) && edited != validated["battery_health_percent"])
                    {
                        Populate(validated);
                        consent.Checked = false;
                        throw new UserProblem("Battery health has been calculated from the two capacity figures. Review the updated percentage, then tick the confirmation again.");
                    }
                    // The typed code and the validated values are fixed in the envelope from here
                    // on. Later edits are blocked while it exists.
                    pending = new UploadEnvelope(code.Text, validated, collectedAt);
                }
                SetBusy(true);
                status.ForeColor = Color.FromArgb(29, 40, 65);
                status.Text = demo ? "DEMO: simulating delivery. No connection is made…" : "Sending only your reviewed details to AlvaRio…";
                current = new CancellationTokenSource(UploadClient.TotalTimeoutMs);
                var token = current.Token;
                if (demo) await Task.Delay(450, token);
                else
                {
                    // The lambda captures this local copy, so the background upload uses the
                    // envelope as it was when the attempt started.
                    var frozenEnvelope = pending;
                    await TaskBounds.Within(Task.Run(() => { UploadClient.Send(frozenEnvelope, token); return true; }, token), UploadClient.TotalTimeoutMs, token);
                }
                if (IsDisposed) return;
                // Delivered locks check, grid, code, consent and send. Only Clear and Close stay
                // active once the finally block runs SetBusy(false).
                delivered = true;
                status.ForeColor = Color.FromArgb(25, 110, 69);
                status.Text = demo ? "DEMO complete. Nothing was sent. Choose Clear / start over to try again." : "Details sent. Return to your form on your laptop or phone to review them. This has not submitted your laptop for sale.";
                send.Text = "Details sent";
                if (!demo)
                {
                    status.Text = "Success — details sent. Return to your form. This checker will close automatically.";
                    // A WinForms timer ticks on the UI thread. After 2.5 seconds it stops,
                    // disposes itself and closes the form.
                    var closeTimer = new System.Windows.Forms.Timer { Interval = 2500 };
                    closeTimer.Tick += (_, _) => { closeTimer.Stop(); closeTimer.Dispose(); Close(); };
                    closeTimer.Start();
                }
            }
            catch (UserProblem problem) { if (!IsDisposed) ShowProblem(problem.Message); }
            catch (OperationCanceledException) { if (!IsDisposed) ShowProblem("We could not confirm delivery in time. Choose Try sending again; your same reviewed check will be retried safely."); }
            catch (TimeoutException) { if (!IsDisposed) ShowProblem("We could not confirm delivery in time. Choose Try sending again; your same reviewed check will be retried safely."); }
            catch { if (!IsDisposed) ShowProblem("We could not confirm delivery. Check your connection and try sending again."); }
            finally
            {
                // A UserProblem thrown during reading or validation happens before any token
                // source exists, so current may be null here. If an envelope exists but was not
                // delivered, the button is relabelled for a retry.
                if (!IsDisposed)
                {
                    if (current != null) { current.Cancel(); current.Dispose(); current = null; }
                    if (pending != null && !delivered) send.Text = "Try sending again";
                    SetBusy(false);
                }
            }
        }

        /// <summary>
        /// Refused while busy. Otherwise it clears all four flags, blanks the grid and code, and
        /// bumps the version so stray progress reports are ignored. SetBusy(false) then restores
        /// the welcome layout.
        /// </summary>
        private void Reset()
        {
            if (busy) return;
            pending = null; hasChecked = false; delivered = false; ++operationVersion;
            Populate(new Dictionary<string, string>());
            consent.Checked = false;
            code.Text = "";
            send.Text = "Send to my form";
            status.ForeColor = Color.FromArgb(29, 40, 65);
            status.Text = "Cleared. Start a new check on the laptop you want to sell. Nothing is saved by this app.";
            SetBusy(false);
        }
    }
}
