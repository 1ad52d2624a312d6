/*
 * Shows the one-page uninstall window. Ticking the box to also delete data means the user must
 * type DELETE and then answer Yes in a warning whose default button is No. On Uninstall, the
 * newest backup is saved first when data is to go, and then an Uninstaller runs for the given
 * folder. Removed turns true only if that run does not throw. Program reads Removed after the
 * window closes.
 */
using System;
using System.IO;
using System.Windows.Forms;

namespace DMAIProSetup
{
    internal class UninstallWindow : SetupWindow
    {
        /// <summary>
        /// TabStop false keeps Tab navigation from landing on the box.
        /// </summary>
        readonly CheckBox del = new CheckBox { Text = "Also delete my data (messages, customers, settings, backups and licence) — this cannot be undone", Left = 28, Top = 150, Width = 584, Height = 40, TabStop = false };
        /// <summary>
        /// Hidden until the box is ticked; the CheckedChanged handler shows and hides it together
        /// with the text box.
        /// </summary>
        readonly Label typeLbl = new Label { Text = "To delete the data, type DELETE here:", Left = 46, Top = 196, AutoSize = true, Visible = false };
        readonly TextBox typed = new TextBox { Left = 46, Top = 220, Width = 200, Visible = false };
        /// <summary>Set once the program was removed; Program deletes Uninstall.exe only then.</summary>
        public bool Removed;

        /// <summary>
        /// dir is the install folder, and it is passed on to both SaveNewestBackup and Uninstaller.
        /// </summary>
        public UninstallWindow(string dir)
            : base("Uninstall DMAI Pro")
        {
            Page("Uninstall DMAI Pro", dir, Para("This stops DMAI Pro and removes the program, its shortcuts and «start with Windows».\r\n\r\nYour data (the «data» folder) is kept, so a later install continues where you left off — unless you tick the box below.", 0, 130), del, typeLbl, typed);
            // The window has a single page, so there is nowhere to go back to.
            back.Visible = false;
            next.Text = "Uninstall";
            AcceptButton = cancel; // Enter must press Cancel, never the irreversible Uninstall
            cancel.Click += delegate { Close(); }; // closes without removing anything
            // Putting focus on Cancel at start, along with AcceptButton, means a stray Enter
            // cannot start the removal.
            Shown += delegate { cancel.Focus(); };
            // The text is cleared on every toggle, so unticking and ticking again needs DELETE
            // typed once more.
            del.CheckedChanged += delegate { typeLbl.Visible = typed.Visible = del.Checked; typed.Text = ""; if (del.Checked) typed.Focus(); };
            next.Click += delegate
            {
                if (del.Checked)
                {
                    // Surrounding spaces are trimmed, but the compare is case-sensitive, so
                    // "delete" is rejected.
                    if (typed.Text.Trim() != "DELETE")
                    {
                        MessageBox.Show(this, "To delete your data too, type DELETE in the box (capital letters). Or untick the box to keep your data.", "Uninstall DMAI Pro", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        typed.Focus();
                        return;
                    }
                    // Button2 (No) is the default. Any answer other than Yes, including closing
                    // the dialog, returns and leaves everything in place.
                    if (MessageBox.Show(this, "Delete all your DMAI Pro data for good?" + "\r\n\r\n" + "The newest backup is first copied to Documents\\DMAI Pro backups.", "Uninstall DMAI Pro", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
                }
                // Both buttons are disabled so neither a second Uninstall nor Cancel can be
                // pressed while the removal runs.
                next.Enabled = false; cancel.Enabled = false; Cursor = Cursors.WaitCursor;
                // The backup is saved before Run, because Run with DeleteData set removes the
                // data. If this returns null, the message below leaves out the backup line.
                string backupDir = del.Checked ? Uninstaller.SaveNewestBackup(dir) : null; // data goes next
                Uninstaller u = new Uninstaller { Dir = dir, DeleteData = del.Checked };
                string err = null;
                // Removed is set only after Run returns normally. On any exception, its message is
                // kept for the dialog below.
                try { u.Run(); Removed = true; } catch (Exception ex) { err = ex.Message; }
                Cursor = Cursors.Default;
                // There are four outcomes: a failure shows the error; data deleted with a backup
                // shows the backup folder; data deleted without one shows only "removed"; data
                // kept shows the data folder, for example C:\DMAiPro\data.
                MessageBox.Show(this, err == null ? ("DMAI Pro was removed." + (del.Checked ? (backupDir != null ? ("\r\n\r\nYour newest backup was kept in " + backupDir + " (it opens only with your recovery code).") : "") : ("\r\n\r\nYour data is still in " + Path.Combine(dir, "data") + "."))) : ("Uninstall did not finish: " + err), "Uninstall DMAI Pro");
                // The window closes on success and on failure alike, so Application.Run returns
                // and Removed can be read.
                Close();
            };
        }
    }
}
