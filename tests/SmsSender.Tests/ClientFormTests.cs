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
        private string phone = Path.Combine(Path.GetTempPath(), "phone-" + Guid.NewGuid().ToString("N"));
        private ClientForm form = new ClientForm();

        public ClientFormTests()
        {
            string helper = Path.Combine(phone, "Program Files", "SMS Sender");
            string registry = Path.Combine(phone, "Registry", "HKEY_LOCAL_MACHINE", "Software", "Microsoft");
            Directory.CreateDirectory(helper);
            Directory.CreateDirectory(registry);
            File.WriteAllText(Path.Combine(registry, ".NETCompactFramework"), "2.0.7045.0\n3.5.7283.0\n");
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "WinMoSms.exe"), Path.Combine(helper, "WinMoSms.exe"));
            File.WriteAllText(Path.Combine(phone, "Contacts.txt"), "John Smith;John;Smith;+49 170 1234567\nAnna Berg;Anna;Berg;030 12345678\n");
            Environment.SetEnvironmentVariable("RAPI_DEVICE", phone);
            form.Show();
        }

        public void Dispose()
        {
            form.Close();
            Directory.Delete(phone, true);
        }

        [Fact]
        public void ConnectsListsContactsSendsAndSeesTheHelperGo()
        {
            ListBox list = Get<ListBox>("contactsList");
            Get<Button>("connectButton").PerformClick();
            ProtocolServerTests.WaitFor(() => list.Items.Count == 2);
            Assert.Equal("Berg, Anna <030 12345678>", list.GetItemText(list.Items[0]));

            list.SelectedIndex = 1;
            typeof(ListBox).GetMethod("OnDoubleClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(list, new object[] { EventArgs.Empty });
            Get<TextBox>("toBox").Text += ", anna, 0049 171";
            Get<TextBox>("messageBox").Text = "Hello";
            Get<Button>("sendButton").PerformClick();
            ProtocolServerTests.WaitFor(() => Status() == "Message sent.");
            Assert.Equal(new[] { "To +49 170 1234567: Hello", "To 030 12345678: Hello", "To 0049 171: Hello" },
                File.ReadAllLines(Path.Combine(phone, "Messages.txt")));

            Get<TextBox>("toBox").Text = "abc";
            Get<Button>("sendButton").PerformClick();
            ProtocolServerTests.WaitFor(() => Status() == "Error 1 sending to recipient 0: No telephone number in \"abc\"");

            Process.Start("pkill", "-f \"" + phone + "\"").WaitForExit();
            ProtocolServerTests.WaitFor(() => Status() == "Disconnected.");
            Assert.Empty(list.Items);
            Assert.True(Get<Button>("connectButton").Enabled);
            Assert.False(Get<Button>("sendButton").Enabled);
        }

        [Fact]
        public void ConnectWithoutAPhoneSaysSo()
        {
            Environment.SetEnvironmentVariable("RAPI_DEVICE", phone + "-none");
            Get<Button>("connectButton").PerformClick();
            ProtocolServerTests.WaitFor(() => Status() == "Can't connect to mobile device.");
            Assert.True(Get<Button>("connectButton").Enabled);
        }

        private string Status()
        {
            return Get<Label>("statusLabel").Text;
        }

        private T Get<T>(string field)
        {
            return (T)typeof(ClientForm).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
        }
    }
}
