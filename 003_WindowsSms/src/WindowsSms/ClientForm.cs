using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using CustomInstaller;

namespace WindowsSms
{
    /// <summary>
    /// Every callback here hands its work to the UI thread with Invoke or BeginInvoke before
    /// touching a control.
    /// </summary>
    class ClientForm : Form, ConnectionCallback, MessagingCallback
    {
        private ConnectionMgr mgr;
        private ContactList contacts;
        private Button connectButton;
        private Label statusLabel;
        private TextBox searchBox;
        private ListBox contactsList;
        private TextBox toBox;
        private TextBox messageBox;
        private Button sendButton;

        public ClientForm()
        {
            Text = "SMS Sender";
            ClientSize = new Size(420, 500);
            connectButton = (Button)Add(this, new Button(), "Connect", 10, 10, 90, 25);
            statusLabel = (Label)Add(this, new Label(), "", 110, 10, 300, 40);
            Add(this, new Label(), "Search:", 10, 58, 60, 20);
            searchBox = (TextBox)Add(this, new TextBox(), "", 70, 55, 340, 20);
            contactsList = (ListBox)Add(this, new ListBox(), "", 10, 85, 400, 200);
            Add(this, new Label(), "To:", 10, 298, 60, 20);
            toBox = (TextBox)Add(this, new TextBox(), "", 70, 295, 340, 20);
            Add(this, new Label(), "Message:", 10, 325, 60, 20);
            messageBox = (TextBox)Add(this, new TextBox(), "", 70, 325, 340, 130);
            sendButton = (Button)Add(this, new Button(), "Send", 320, 465, 90, 25);

            messageBox.Multiline = true;
            // The list shows each Contact's ListingEntry, e.g. "Berg, Anna <030 12345678>".
            contactsList.DisplayMember = "ListingEntry";
            // Stays off until Connected has built the ContactList that SendClick looks names up
            // in.
            sendButton.Enabled = false;
            connectButton.Click += new EventHandler(ConnectClick);
            searchBox.TextChanged += new EventHandler(SearchChanged);
            contactsList.DoubleClick += new EventHandler(ContactDoubleClick);
            sendButton.Click += new EventHandler(SendClick);
            FormClosing += new FormClosingEventHandler(ClientFormClosing);

            mgr = new ConnectionMgr(this);
        }

        private static Control Add(Control parent, Control c, string text, int x, int y, int width, int height)
        {
            c.Text = text;
            c.SetBounds(x, y, width, height);
            parent.Controls.Add(c);
            return c;
        }

        #region ConnectionCallback Members

        public bool ConnectionConfirmInstallation()
        {
            // Invoke rather than BeginInvoke because the caller needs the answer. Its thread stays
            // blocked through both dialogs and the wait for the helper.
            return (bool)Invoke(new BoolAction(ConfirmInstallation));
        }

        public void ConnectionComplete(string errormsg)
        {
            // True re-enables Connect so the user can try again after the error.
            BeginInvoke(new StatusUpdate(ShowStatus), errormsg, true);
        }

        public void ConnectionComplete()
        {
            BeginInvoke(new FormCallback(Connected));
        }

        public void Disconnected()
        {
            BeginInvoke(new UpdateStatus(ShowDisconnected));
        }

        public void Status(string msg)
        {
            BeginInvoke(new StatusUpdate(ShowStatus), msg, false);
        }

        #endregion

        #region MessagingCallback Members

        public void MessageCompleteSuccess()
        {
            BeginInvoke(new FormCallback(MessageSent));
        }

        public void MessageCompleteFail(int error_code, int rec_index, string message)
        {
            BeginInvoke(new MessageCompleteFail_del(ShowSendingError), error_code, rec_index, message);
        }

        #endregion

        private void ShowStatus(string message, bool enableButton)
        {
            statusLabel.Text = message;
            connectButton.Enabled = enableButton;
        }

        private void Connected()
        {
            statusLabel.Text = "Connected.";
            // Each connection starts from an empty list and a new ContactList.
            contactsList.Items.Clear();
            contacts = new ContactList(mgr.GetPs(), contactsList, contactsList.Items);
            // The current search text is applied before FetchAll, so contacts are filtered as they
            // arrive.
            contacts.SetPrefix(searchBox.Text);
            contacts.FetchAll();
            sendButton.Enabled = true;
        }

        private void ShowDisconnected()
        {
            statusLabel.Text = "Disconnected.";
            contacts.ClearView();
            connectButton.Enabled = true;
            sendButton.Enabled = false;
        }

        private void MessageSent()
        {
            statusLabel.Text = "Message sent.";
            messageBox.Clear();
        }

        private void ShowSendingError(int error_code, int rec_index, string message)
        {
            statusLabel.Text = "Error " + error_code + " sending to recipient " + rec_index + ": " + message;
        }

        /// <summary>
        /// True only once the device reports the helper installed. False for No, a failed start,
        /// Cancel in the wait dialog or a CustomInstallException.
        /// </summary>
        private bool ConfirmInstallation()
        {
            if (MessageBox.Show(this, "The helper program is not installed on your device. Install it now?", Text, MessageBoxButtons.YesNo) != DialogResult.Yes)
            {
                return false;
            }
            try
            {
                Device d = mgr.GetDevice();
                if (!d.HasNetCf())
                {
                    // The .NET CF setup is started but not waited for; d.Install() follows at
                    // once.
                    new ProgramInstaller().InstallDotNet();
                }
                if (!d.Install())
                {
                    MessageBox.Show(this, "Could not start the installation of the helper program.", Text);
                    return false;
                }

                Form waitForm = new Form();
                waitForm.Text = Text;
                waitForm.ClientSize = new Size(300, 90);
                waitForm.FormBorderStyle = FormBorderStyle.FixedDialog;
                Add(waitForm, new Label(), "Waiting for the helper program to be installed on your device", 10, 10, 280, 40);
                Button cancelButton = (Button)Add(waitForm, new Button(), "Cancel", 110, 55, 80, 25);
                cancelButton.DialogResult = DialogResult.Cancel;
                WaitCloser closer = null;
                // The WaitCloser is made only once the form is shown, because its thread Invokes
                // on this form. Its continuation sets DialogResult OK, which closes the modal
                // dialog.
                waitForm.Shown += delegate
                {
                    closer = new WaitCloser(waitForm, new WaitCondition(d.HasInstalled), new Continue(delegate { waitForm.DialogResult = DialogResult.OK; }));
                };
                if (waitForm.ShowDialog(this) == DialogResult.OK)
                {
                    return true;
                }
                // closer is set by then, since Shown fires before Cancel can be clicked.
                // Cancelling stops its polling thread.
                closer.Cancel();
                return false;
            }
            catch (CustomInstallException e)
            {
                MessageBox.Show(this, e.Message, Text);
                return false;
            }
        }

        private void ConnectClick(object sender, EventArgs e)
        {
            // Stays disabled until ConnectionComplete(errormsg) or Disconnected turns it back on.
            connectButton.Enabled = false;
            mgr.Connect();
        }

        private void SearchChanged(object sender, EventArgs e)
        {
            // Before the first connection there is no ContactList. The typed text still counts,
            // since Connected applies it.
            if (contacts != null)
            {
                contacts.SetPrefix(searchBox.Text);
            }
        }

        private void ContactDoubleClick(object sender, EventArgs e)
        {
            Contact c = contactsList.SelectedItem as Contact;
            if (c != null)
            {
                // Trailing spaces and commas are dropped before ", " is added, so "x ,  " plus an
                // entry gives "x, " and the entry. An empty box takes the entry alone.
                toBox.Text = (toBox.Text.Trim() == "" ? "" : toBox.Text.TrimEnd(' ', ',') + ", ") + c.DisplayEntry;
            }
        }

        /// <summary>
        /// Each comma-separated part gives one number. It is the text between the first '&lt;' and
        /// the last '&gt;', else the telephone of the only contact matching the part, else the part
        /// as typed. Empty parts are skipped.
        /// </summary>
        private void SendClick(object sender, EventArgs e)
        {
            List<string> numbers = new List<string>();
            foreach (string part in toBox.Text.Split(','))
            {
                string entry = part.Trim();
                int start = entry.IndexOf('<');
                int end = entry.LastIndexOf('>');
                if (start != -1 && end > start)
                {
                    numbers.Add(entry.Substring(start + 1, end - start - 1));
                }
                else if (entry != "")
                {
                    List<Contact> matches = contacts.GetMatches(entry);
                    numbers.Add(matches.Count == 1 ? matches[0].Telephone : entry);
                }
            }
            statusLabel.Text = "Sending message...";
            mgr.GetPs().SendSms(this, numbers.ToArray(), messageBox.Text);
        }

        private void ClientFormClosing(object sender, FormClosingEventArgs e)
        {
            mgr.disconnect();
            mgr.Stop();
        }
    }
}
