/*
 * Shows a fixed-size dialog that names the server and login taken from SERVER_PROP and
 * USERNAME_PROP. While it loads, it opens and closes one SqlConnection built from the same session
 * by CustomActions.MasterConnectionString. The outcome goes into Success and into the result
 * label, and the OK button closes the dialog with DialogResult.OK.
 */
using Microsoft.Deployment.WindowsInstaller;
using System;
using System.Data.SqlClient;
using System.Drawing;
using System.Windows.Forms;

namespace lanleRa.Installer.Custom
{
    /// <summary>
    /// Shows the server and administrator login the setup will use, tries to connect to master
    /// with them when it loads, and shows the outcome until the user closes it.
    /// </summary>
    public class FormValidateSqlConnection : Form
    {
        private readonly Session _session;
        private readonly Label _labelResult;

        /// <summary>
        /// Stays false unless OnLoad's connection opens, so after the dialog closes it tells
        /// whether the attempt worked.
        /// </summary>
        public bool Success { get; private set; }

        public FormValidateSqlConnection(Session session)
        {
            _session = session;

            Text = "SQL Server connection";
            ClientSize = new Size(420, 170);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MaximizeBox = false;
            MinimizeBox = false;

            var labelLogin = new Label
            {
                Location = new Point(12, 12),
                Size = new Size(396, 40),
                Text = $"Server: {session["SERVER_PROP"]}\nLogin: {session["USERNAME_PROP"]}"
            };
            // Empty until OnLoad writes the outcome; its 60-pixel height leaves room for a wrapped
            // exception message.
            _labelResult = new Label
            {
                Location = new Point(12, 60),
                Size = new Size(396, 60)
            };
            var buttonClose = new Button
            {
                Location = new Point(320, 132),
                Size = new Size(88, 26),
                Text = "OK",
                DialogResult = DialogResult.OK
            };
            Controls.AddRange(new Control[] {labelLogin, _labelResult, buttonClose});
            // AcceptButton makes Enter press OK too.
            AcceptButton = buttonClose;
        }

        /// <summary>
        /// OnLoad runs before the form first appears and holds the UI thread, so the dialog shows
        /// only once Open has returned or thrown.
        /// </summary>
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            try
            {
                // The using block closes the connection at once, because only whether it opens
                // matters.
                using (var connection = new SqlConnection(CustomActions.MasterConnectionString(_session)))
                {
                    connection.Open();
                }
                // This is reached only when Open returns, so a throw skips it and leaves Success
                // false.
                Success = true;
                _labelResult.Text = "The connection to SQL Server succeeded.";
            }
            catch (Exception ex)
            {
                // Every exception ends here with its message shown, whether it is a refused login
                // or a bad connection string, instead of leaving the dialog.
                _labelResult.Text = "The connection to SQL Server failed: " + ex.Message;
            }
        }
    }
}
