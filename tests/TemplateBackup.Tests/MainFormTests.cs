/*
 * These tests drive the real MainForm through its private controls: Get fetches non-public fields
 * by name, the tests set text boxes and check boxes, and Click presses a button and pumps messages
 * until the Backup and Restore buttons are both enabled again. Each test then checks the output
 * text, the connection label or the saved settings. Click waits for at most 10 seconds, so a job
 * that never re-enables the buttons leads to a failed assertion rather than a hang. Clocks and
 * backup folders come from ClockFiles, with a port for each test.
 */
using System;
using System.Configuration;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace TemplateBackup.Tests
{
    // Drives the form as a user would, through its own controls; needs a display (xvfb-run).
    public class MainFormTests
    {
        static T Get<T>(MainForm form, string name)
        {
            // The name must match a private field of MainForm exactly; a name that matches no
            // field makes GetField return null, and the call then throws NullReferenceException.
            return (T)typeof(MainForm).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(form);
        }

        static MainForm Open()
        {
            // Set before the form exists so that work posted to the form's context runs on this
            // thread when Click calls Application.DoEvents.
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            var form = new MainForm();
            form.Show();
            return form;
        }

        // Clicks the button and pumps messages until both buttons are enabled again; returns the output.
        static string Click(MainForm form, string button)
        {
            Get<Button>(form, button).PerformClick();
            // If the click has already finished and both buttons are enabled, the loop ends at
            // once without pumping.
            for (var until = DateTime.Now.AddSeconds(10); DateTime.Now < until && !(Get<Button>(form, "BackupButton").Enabled && Get<Button>(form, "RestoreButton").Enabled);)
                Application.DoEvents();
            return Get<TextBox>(form, "OutputTextBox").Text;
        }

        static void Enter(MainForm form, string address, string port)
        {
            Get<TextBox>(form, "IPAddressTextBox").Text = address;
            Get<TextBox>(form, "IPPortTextBox").Text = port;
        }

        [Fact]
        public void Start_ShowsTheLocationAndStatusAndTheAddressAndPortOfTheLastRun()
        {
            // A random port from 0 to 65535 keeps a value left over from an earlier run from
            // passing the check by chance.
            var port = new Random().Next(65536).ToString();
            using (var form = Open())
            {
                Enter(form, "127.0.0.2", port);
                // The test relies on closing the form to store the entered address and port in the
                // application settings.
                form.Close();
            }
            // Reload re-reads the stored settings, so the second form shows what was saved rather
            // than values still held in memory.
            var settings = typeof(MainForm).Assembly.GetType("TemplateBackup.Properties.Settings").GetProperty("Default").GetValue(null);
            ((ApplicationSettingsBase)settings).Reload();

            using (var form = Open())
            {
                var location = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"Contoso Clockworks\TemplateBackup");
                Assert.Equal(location, Get<TextBox>(form, "LocationTextBox").Text);
                Assert.Equal("127.0.0.2", Get<TextBox>(form, "IPAddressTextBox").Text);
                Assert.Equal(port, Get<TextBox>(form, "IPPortTextBox").Text);
                Assert.Equal("Disconnected", Get<Label>(form, "ConnectionLabel").Text);
                Assert.Equal(Color.Red, Get<Label>(form, "ConnectionLabel").ForeColor);
            }
        }

        [Fact]
        public void Mistakes_AreReportedAndBothButtonsComeBack()
        {
            // Port 4380 is a non-TFT clock and 4388 a TFT clock. Port 4389 has no file, so
            // Connect_Net fails. 65536 is one past the largest port. With 4388 the connection
            // succeeds, but the job then fails on the location, which is a file, so the log must
            // show the disconnect.
            ClockFiles.Write(4380, "BW", "User|1|Ann||0|True");
            ClockFiles.Write(4388, "TFT", "User|1|Ann||0|True");
            var mistakes = new[]
            {
                new[] { "not an address", "4380", "Invalid IP address." },
                new[] { "127.0.0.1", "port", "Invalid IP port." },
                new[] { "127.0.0.1", "65536", "IP port is out of range." },
                new[] { "127.0.0.1", "4389", "Connection failed." },
                new[] { "127.0.0.1", "4380", "Only TFT clocks are supported." },
                new[] { "127.0.0.1", "4388", "Disconnecting." }
            };

            using (var form = Open())
            {
                // A file, not a folder: nothing can be written to it or read from it.
                Get<TextBox>(form, "LocationTextBox").Text = Path.GetTempFileName();
                // Every mistake is tried with both buttons, and after each one both buttons must
                // be usable and the label must read Disconnected.
                foreach (var button in new[] { "BackupButton", "RestoreButton" })
                {
                    foreach (var mistake in mistakes)
                    {
                        Enter(form, mistake[0], mistake[1]);
                        // Clearing first makes Contains look only at this click's output.
                        Get<TextBox>(form, "OutputTextBox").Clear();

                        Assert.Contains(mistake[2], Click(form, button));
                        Assert.True(Get<Button>(form, "BackupButton").Enabled && Get<Button>(form, "RestoreButton").Enabled);
                        Assert.Equal("Disconnected", Get<Label>(form, "ConnectionLabel").Text);
                    }
                }
            }
        }

        [Fact]
        public void ClearOutput_EmptiesTheLog()
        {
            using (var form = Open())
            {
                // An invalid address makes the click log an error without needing any clock.
                Enter(form, "not an address", "4370");
                Assert.NotEmpty(Click(form, "BackupButton"));

                Assert.Empty(Click(form, "ClearOutputButton"));
            }
        }

        [Fact]
        public void Restore_LogsEachTickedPartAsItStarts()
        {
            var folder = ClockFiles.WriteBackup(new[] { "1|Ann||0|True" }, new[] { "1|0|F0" }, new[] { "1|FACE1" });
            // A TFT clock with no records, so every restore starts from an empty clock.
            ClockFiles.Write(4381, "TFT");
            var ticks = new[]
            {
                new { Fingerprints = true, Faceprints = false, Parts = new[] { "users", "fingerprints" } },
                new { Fingerprints = false, Faceprints = true, Parts = new[] { "users", "faceprints" } },
                new { Fingerprints = true, Faceprints = true, Parts = new[] { "users", "fingerprints", "faceprints" } }
            };

            using (var form = Open())
            {
                Enter(form, "127.0.0.1", "4381");
                Get<TextBox>(form, "LocationTextBox").Text = folder;
                foreach (var tick in ticks)
                {
                    Get<CheckBox>(form, "FingerprintCheckBox").Checked = tick.Fingerprints;
                    Get<CheckBox>(form, "FaceprintCheckBox").Checked = tick.Faceprints;
                    Get<TextBox>(form, "OutputTextBox").Clear();

                    var log = Click(form, "RestoreButton").Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
                    // Users are always restored first, followed by the ticked template kinds in
                    // order. Unticked kinds must log no line, and the general "Restoring
                    // information." line is left out of the comparison.
                    Assert.Equal(tick.Parts.Select(part => "Restoring " + part + "."), log.Where(line => line.StartsWith("Restoring ") && line != "Restoring information."));
                    // The finish message must come after every part's line.
                    Assert.Equal("Restoration finished.", log.Last());
                }
            }
        }
    }
}
