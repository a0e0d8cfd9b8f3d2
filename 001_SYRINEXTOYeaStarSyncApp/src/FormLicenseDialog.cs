/*
 * Shows a modal WinForms dialog where the user enters a license key and sees the current license
 * state reported by the Licensing helper. The constructor builds the controls in code and hooks
 * Load, which fills in the machine ID and a first status line. Clicking the check button trims the
 * key, locks the UI, awaits TryRefreshLicenseAsync with the stored API base URL, and then reads
 * validity again. The dialog closes with DialogResult.OK only when the refresh returns true and
 * the validity check that follows passes. Prompt wraps construction, ShowDialog and disposal into
 * one call and returns that outcome as a bool.
 */
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using SYRINEX.Common;

namespace SYRINEX_TO_YeaStar_Sync_App
{
    // Einfacher Lizenz-Dialog für die WinForms-App
    public class FormLicenseDialog : Form
    {
        /// <summary>
        /// Passed unchanged to every refresh call; a null argument is stored as an empty string, so
        /// this field is never null.
        /// </summary>
        private readonly string _apiBaseUrl;

        private Label lblTitle;
        private Label lblInfo;
        private Label lblKey;
        private TextBox txtKey;
        private Button btnCheck;
        private Button btnCancel;
        private Label lblMachine;
        private TextBox txtMachine;
        private Label lblStatus;

        public FormLicenseDialog(string apiBaseUrl)
        {
            _apiBaseUrl = apiBaseUrl ?? "";
            Text = "Lizenzprüfung";
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            ClientSize = new Size(520, 260);
            // Set before BuildUi so that the child controls, and the bold title font derived from
            // Font, use the message box font.
            this.Font = System.Drawing.SystemFonts.MessageBoxFont;
            BuildUi();

            // Standard-Buttons setzen
            this.AcceptButton = btnCheck;
            this.CancelButton = btnCancel;

            // Beim Laden Maschinen-ID und aktuellen Lizenzstatus anzeigen
            Load += FormLicenseDialog_Load;
        }

        private void BuildUi()
        {
            lblTitle = new Label
            {
                AutoSize = false,
                Text = "Lizenz für SYRINEX → Yeastar",
                Font = new Font(Font, FontStyle.Bold),
                Location = new Point(16, 12),
                Size = new Size(480, 22)
            };

            lblInfo = new Label
            {
                AutoSize = false,
                Text = "Bitte geben Sie Ihren Lizenzschlüssel ein und klicken Sie auf „Jetzt prüfen“.\nDie Lizenz wird online überprüft und gespeichert.",
                Location = new Point(16, 38),
                Size = new Size(480, 40)
            };

            lblKey = new Label
            {
                AutoSize = true,
                Text = "Lizenzschlüssel:",
                Location = new Point(16, 88)
            };

            txtKey = new TextBox
            {
                Location = new Point(16, 106),
                Size = new Size(480, 24),
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right
            };

            btnCheck = new Button
            {
                Text = "Jetzt prüfen",
                Location = new Point(16, 204),
                Size = new Size(120, 28)
            };
            // The lambda is async void, so the handler returns at the first await and the UI
            // thread keeps pumping messages while the check runs.
            btnCheck.Click += async (s, e) => await BtnCheck_Click();

            btnCancel = new Button
            {
                Text = "Abbrechen",
                Location = new Point(376, 204),
                Size = new Size(120, 28),
                Anchor = AnchorStyles.Bottom | AnchorStyles.Right,
                DialogResult = DialogResult.Cancel
            };

            lblMachine = new Label
            {
                AutoSize = true,
                Text = "Maschinen-ID:",
                Location = new Point(16, 138)
            };
            txtMachine = new TextBox
            {
                Location = new Point(16, 156),
                Size = new Size(480, 24),
                ReadOnly = true,
                BorderStyle = BorderStyle.FixedSingle
            };

            // Statusanzeige zwischen Prüf-Button und Abbrechen
            lblStatus = new Label
            {
                AutoSize = false,
                Location = new Point(152, 208),
                Size = new Size(216, 22),
                Text = "",
                ForeColor = Color.DimGray,
                TextAlign = ContentAlignment.MiddleLeft
            };

            // Controls are placed at fixed coordinates; the status label spans x=152 to 368,
            // fitting between the check button (16 to 136) and the cancel button, which starts at
            // 376.
            Controls.AddRange(new Control[] { lblTitle, lblInfo, lblKey, txtKey, btnCheck, btnCancel, lblMachine, txtMachine, lblStatus });
        }

        /// <summary>
        /// Runs once when the form is first shown, so the machine ID and status reflect the stored
        /// license before any key is entered.
        /// </summary>
        private void FormLicenseDialog_Load(object sender, EventArgs e)
        {
            // Maschinen-ID anzeigen
            txtMachine.Text = Licensing.GetMachineId();

            // Aktuellen Lizenzstatus anzeigen
            string reason;
            if (Licensing.IsLicenseValid(out reason))
            {
                lblStatus.Text = "Lizenz: gültig";
                lblStatus.ForeColor = Color.ForestGreen;
            }
            else
            {
                lblStatus.Text = "Lizenz: ungültig – " + reason;
                lblStatus.ForeColor = Color.Firebrick;
            }
        }

        /// <summary>
        /// Input that is empty or only whitespace, e.g. "   ", trims to length 0 and is rejected
        /// before any network call, leaving the UI enabled.
        /// </summary>
        private async Task BtnCheck_Click()
        {
            // Schlüssel ohne führende/abschließende Leerzeichen prüfen
            string key = (txtKey.Text ?? "").Trim();
            if (key.Length == 0)
            {
                MessageBox.Show(this, "Bitte geben Sie einen Lizenzschlüssel ein.", "Hinweis",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                txtKey.Focus();
                return;
            }

            // Während der Prüfung alles sperren und die Wartemaus zeigen, sonst
            // könnte der Nutzer versehentlich doppelt drücken oder zwischendurch schließen
            ToggleUi(false);
            lblStatus.Text = "Prüfe Lizenz …";
            lblStatus.ForeColor = Color.DimGray;

            // Stays false when the refresh throws, so the failure branch below runs and re-enables
            // the UI.
            bool ok = false;
            try
            {
                ok = await Licensing.TryRefreshLicenseAsync(_apiBaseUrl, key);
            }
            catch (Exception ex)
            {
                lblStatus.Text = "Fehler: " + ex.Message;
                lblStatus.ForeColor = Color.Firebrick;
            }

            string reason = "";
            // Because of the short-circuit, IsLicenseValid is consulted only after a refresh that
            // returned true; when ok is false, reason stays "" and the status falls back to
            // "Unbekannter Fehler".
            if (ok && Licensing.IsLicenseValid(out reason))
            {
                lblStatus.Text = "Lizenz: gültig";
                lblStatus.ForeColor = Color.ForestGreen;

                // ShowDialog in Prompt returns this value, which Prompt maps to true.
                DialogResult = DialogResult.OK;
                Close();
            }
            else
            {
                lblStatus.Text = "Lizenz ungültig: " + (string.IsNullOrEmpty(reason) ? "Unbekannter Fehler" : reason);
                lblStatus.ForeColor = Color.Firebrick;
                // Dialog bleibt offen (nicht OK)
                ToggleUi(true);
                txtKey.Focus();
                txtKey.SelectAll();
            }
        }

        // UI während langwieriger Abläufe sperren/entsperren – so kann der Nutzer nicht
        // mehrere gleichzeitige Anfragen auslösen oder den Dialog zwischendurch verlassen
        private void ToggleUi(bool enabled)
        {
            txtKey.Enabled = enabled;
            btnCheck.Enabled = enabled;
            btnCancel.Enabled = enabled;
            // UseWaitCursor also applies the wait cursor to child controls, while Cursor sets the
            // form's own cursor; both are restored when enabled is true.
            UseWaitCursor = !enabled;
            Cursor = enabled ? Cursors.Default : Cursors.WaitCursor;
        }

        // Hilfsmethode für statische/einfache Aufrufe (optional)
        public static bool Prompt(IWin32Window owner, string apiBaseUrl)
        {
            // The using block disposes the dialog and its controls after ShowDialog returns,
            // because a form shown modally is not disposed when it closes.
            using (var dlg = new FormLicenseDialog(apiBaseUrl))
            {
                var res = dlg.ShowDialog(owner);
                return res == DialogResult.OK;
            }
        }
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(FormLicenseDialog));
            this.SuspendLayout();
            // 
            // FormLicenseDialog
            // 
            this.ClientSize = new System.Drawing.Size(284, 261);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "FormLicenseDialog";
            this.ResumeLayout(false);
        }
    }
}
