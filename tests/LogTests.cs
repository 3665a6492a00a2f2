/*
 * Tests the static Log class against a real file. The first test names the file through registry
 * values, writes plain, error and header entries as HTML, runs the queue, and checks closing and
 * reopening. The second mirrors a warning into a TextBox. Both tests share Log's static stream,
 * Filename and LogEnabled, so each closes the stream first and restores settings in finally, and
 * parallel test runs are turned off for the assembly.
 */
using System.IO;
using System.Windows.Forms;
using Microsoft.Win32;
using RENTETIA;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BackEnd.Tests
{
    public class LogTests
    {
        const string LoggingKey = @"SOFTWARE\Obrefen\InstallerLogging";

        static string LogText()
        {
            // FileShare.ReadWrite lets this read succeed while Log still holds its own write
            // stream open on the file.
            using (var fs = new FileStream(Log.Filename, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                return new StreamReader(fs).ReadToEnd();
        }

        [Fact]
        public void WritesHtmlToTheFileNamedInTheRegistryAndQueues()
        {
            string file = Path.GetTempFileName();
            // Deleting the new temp file leaves a unique path with no file, so any text read back
            // was written by Log.
            File.Delete(file);
            RegistryKey key = Registry.LocalMachine.CreateSubKey(LoggingKey);
            key.SetValue("LogEnabled", "yes");
            key.SetValue("LogFileName", file);
            try
            {
                Log.CloseStream();
                // Closing the stream and clearing Filename first makes InititializeLogSettings
                // take the name from the registry values just set.
                Log.Filename = null;
                Log.InititializeLogSettings();
                Assert.Equal(file, Log.Filename);

                Log.Output("plain entry");
                Log.OutputError("bad entry");
                Log.OutputHeader("Section", "head");
                string text = LogText();
                Assert.Contains("START OF LOG", text);
                // Plain entries start with a span naming the calling class and method, here this
                // test, and end with <br>.
                Assert.Contains("[LogTests.WritesHtmlToTheFileNamedInTheRegistryAndQueues]</span>plain entry<br>", text);
                Assert.Contains("<span class=\"exception\">", text);
                Assert.Contains("<p class=\"head\"><a name=\"Section\">Section</a></p>", text);
                Assert.Contains("<a href=\"#Section\">Section</a>", Log.Index);

                // ResetQueue throws away what was queued so far, so only entries written after it
                // reach the file, and only when FlushQueue runs.
                Log.EnableQueue();
                Log.Output("dropped entry");
                Log.ResetQueue();
                Log.Output("queued entry");
                Assert.DoesNotContain("queued entry", LogText());
                Log.FlushQueue();
                Log.DisableQueue();
                text = LogText();
                Assert.Contains("queued entry", text);
                Assert.DoesNotContain("dropped entry", text);

                Log.Close();
                Assert.Contains("<H3>End Log</H3>", LogText());
                Log.CloseStream();
                // After CloseStream, the next Output opens the same Filename again and writes to
                // it.
                Log.Output("after reopening");
                Assert.Contains("after reopening", LogText());
                Log.CloseStream();
                Log.Close();
            }
            finally
            {
                Log.CloseStream();
                Log.LogEnabled = false;
                Registry.LocalMachine.DeleteSubKeyTree(LoggingKey);
                File.Delete(file);
            }
        }

        [Fact]
        public void MirrorsPlainTextIntoTheTextBox()
        {
            // The caller's LogEnabled is saved here and put back in finally, because every test
            // sees the same static value.
            bool enabled = Log.LogEnabled;
            string file = Path.GetTempFileName();
            Log.CloseStream();
            Log.Filename = file;
            Log.LogEnabled = true;
            try
            {
                Log.LogTextBox = new TextBox { Multiline = true };
                Log.OutputWarning("  shown in the box");
                // The box gets the bare message, with its leading spaces and a newline, and none
                // of the HTML or caller prefix.
                Assert.Equal("  shown in the box" + System.Environment.NewLine, Log.LogTextBox.Text);
            }
            finally
            {
                Log.LogTextBox = null;
                Log.CloseStream();
                Log.LogEnabled = enabled;
                File.Delete(file);
            }
        }
    }
}
