using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using WindowsSms;
using Xunit;

namespace SmsSender.Tests
{
    // The main window as a user drives it, on the stand-ins for the phone (librapi.so) and its helper (WinMoSms.exe).
    public class ClientFormTests : IDisposable
    {
        private string phone;
        private ClientForm form;

        /// <summary>
        /// Each test builds its own phone folder and form; this closes the form and deletes the
        /// folder.
        /// </summary>
        public void Dispose()
        {
            form.Close();
            Directory.Delete(phone, true);
        }

        // A phone with two contacts, where installed, with .NET CF 3.5 and the helper; the start's Mono registry.
        internal static string MakePhone(bool installed)
        {
            // A fresh folder per call keeps tests from sharing contacts, messages or installs.
            string phone = Path.Combine(Path.GetTempPath(), "phone-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(phone);
            File.WriteAllText(Path.Combine(phone, "Contacts.txt"), "John Smith;John;Smith;+49 170 1234567\nAnna Berg;Anna;Berg;030 12345678\n");
            if (installed)
            {
                string helper = Path.Combine(phone, "Program Files", "SMS Sender");
                string registry = Path.Combine(phone, "Registry", "HKEY_LOCAL_MACHINE", "Software", "Microsoft");
                Directory.CreateDirectory(helper);
                Directory.CreateDirectory(registry);
                // Both versions are listed. The helper sits in Program Files/SMS Sender.
                File.WriteAllText(Path.Combine(registry, ".NETCompactFramework"), "2.0.7045.0\n3.5.7283.0\n");
                File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "WinMoSms.exe"), Path.Combine(helper, "WinMoSms.exe"));
            }
            // These variables are process-wide, which is one reason the assembly turns off
            // parallel tests.
            Environment.SetEnvironmentVariable("RAPI_DEVICE", phone);
            // Under Mono this points Microsoft.Win32.Registry at the test registry, where the
            // CEAppMgr.exe App Paths entry lives.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "registry"));
            return phone;
        }

        // Clicks the button of that text in the dialog that the window opens next.
        internal static void Answer(string button)
        {
            Timer timer = new Timer();
            timer.Tick += delegate
            {
                foreach (Form dialog in Application.OpenForms)
                {
                    foreach (Control c in dialog.Controls)
                    {
                        if (c is Button && c.Text.Replace("&", "") == button)
                        {
                            timer.Stop();
                            ((Button)c).PerformClick();
                            return;
                        }
                    }
                }
            };
            timer.Start();
        }

        private void Connect(bool installed)
        {
            phone = MakePhone(installed);
            form = new ClientForm();
            form.Show();
            // Connecting goes on in the background, so results are awaited with WaitFor.
            Get<Button>("connectButton").PerformClick();
        }

        [Fact]
        public void ConnectsListsContactsSendsSeesTheHelperGoAndConnectsAgain()
        {
            Connect(true);
            ListBox list = Get<ListBox>("contactsList");
            ProtocolServerTests.WaitFor(() => list.Items.Count == 2);
            // Sorted by last name, so Berg comes before Smith.
            Assert.Equal("Berg, Anna <030 12345678>", list.GetItemText(list.Items[0]));

            list.SelectedIndex = 1;
            // OnDoubleClick is protected; calling it raises the DoubleClick that
            // ContactDoubleClick handles.
            typeof(ListBox).GetMethod("OnDoubleClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(list, new object[] { EventArgs.Empty });
            // "anna" matches one contact and becomes her number; "0049 171" matches none and is
            // sent as typed.
            Get<TextBox>("toBox").Text += ", anna, 0049 171";
            Get<TextBox>("messageBox").Text = "Hello";
            Get<Button>("sendButton").PerformClick();
            ProtocolServerTests.WaitFor(() => Status() == "Message sent.");
            Assert.Equal(new[] { "To +49 170 1234567: Hello", "To 030 12345678: Hello", "To 0049 171: Hello" },
                File.ReadAllLines(Path.Combine(phone, "Messages.txt")));

            Get<TextBox>("toBox").Text = "abc";
            Get<Button>("sendButton").PerformClick();
            ProtocolServerTests.WaitFor(() => Status() == "Error 1 sending to recipient 0: No telephone number in \"abc\"");

            // Kills every process whose command line holds the phone path, i.e. the helper, so
            // that the connection drops.
            Process.Start("pkill", "-f \"" + phone + "\"").WaitForExit();
            ProtocolServerTests.WaitFor(() => Status() == "Disconnected.");
            Assert.Empty(list.Items);
            Assert.True(Get<Button>("connectButton").Enabled);
            Assert.False(Get<Button>("sendButton").Enabled);

            // SetPrefix refilters the retained contacts even though disconnecting emptied the
            // view.
            Get<TextBox>("searchBox").Text = "jo";
            Assert.Equal("Smith, John", ((Contact)Assert.Single(list.Items)).ListingName);
            Get<Button>("connectButton").PerformClick();
            ProtocolServerTests.WaitFor(() => Get<Button>("sendButton").Enabled);
            Get<TextBox>("toBox").Text = "1";
            Get<Button>("sendButton").PerformClick();
            ProtocolServerTests.WaitFor(() => Status() == "Message sent.");
            // The reconnect keeps the "jo" filter, since Connected applies the search text.
            Assert.Equal("Smith, John", ((Contact)Assert.Single(list.Items)).ListingName);
        }

        [Fact]
        public void ConnectWithoutAPhoneSaysSo()
        {
            phone = MakePhone(false);
            // A folder that does not exist stands for no phone attached.
            Environment.SetEnvironmentVariable("RAPI_DEVICE", phone + "-none");
            form = new ClientForm();
            form.Show();
            Get<Button>("connectButton").PerformClick();
            ProtocolServerTests.WaitFor(() => Status() == "Can't connect to mobile device.");
            Assert.True(Get<Button>("connectButton").Enabled);
        }

        [Fact]
        public void InstallsDotNetAndTheHelperOnABarePhoneThenConnects()
        {
            Answer("Yes");
            Connect(false);
            ProtocolServerTests.WaitFor(() => Get<ListBox>("contactsList").Items.Count == 2);
            // Both the question and the wait dialog must have closed by themselves.
            Assert.Single(Application.OpenForms);
        }

        [Fact]
        public void NoToTheInstallationGoesBackToConnect()
        {
            Answer("No");
            Connect(false);
            ProtocolServerTests.WaitFor(() => Get<Button>("connectButton").Enabled);
            Assert.Equal("", Status());
            Assert.False(Directory.Exists(Path.Combine(phone, "Program Files")));
        }

        private string Status()
        {
            return Get<Label>("statusLabel").Text;
        }

        /// <summary>
        /// Reads private fields by name, so renaming a ClientForm field breaks these tests at run
        /// time.
        /// </summary>
        private T Get<T>(string field)
        {
            return (T)typeof(ClientForm).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
        }
    }
}
