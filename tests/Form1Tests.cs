/*
 * Tests the program's version check end to end by calling its real entry point against a local
 * HTTP server, whose address is passed through VERSION_URL. Each test gets a fresh temporary
 * working directory, so version.txt is absent unless the test writes it. Run drives the whole
 * program on one shared STA thread. A timer captures and dismisses any dialog, and the stayed
 * field reports whether the window outlived two seconds.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace Bootstrapper_Executor
{
    public class Form1Tests
    {
        // Mono's forms serve one thread a process: every run is made on this one.
        private static readonly BlockingCollection<Action> runs = new BlockingCollection<Action>();
        /// <summary>
        /// Run writes this and the test reads it right after each call.
        /// </summary>
        private bool stayed;

        static Form1Tests()
        {
            // The consuming loop blocks forever; being a background thread, it never keeps the
            // test process alive.
            Thread thread = new Thread(() =>
            {
                foreach (Action run in runs.GetConsumingEnumerable())
                {
                    run();
                }
            });
            thread.IsBackground = true;
            // Windows Forms needs an STA thread, and the state must be set before Start.
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
        }

        public Form1Tests()
        {
            // xUnit builds a new instance per test, so each test starts in an empty directory.
            Environment.CurrentDirectory = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
        }

        // Starts the program against a server that answers body (none if null); returns the dialog shown, or
        // null, and sets stayed when the window is still open after two seconds.
        private string Run(string body)
        {
            // Port 0 makes the OS pick a free port, released before HttpListener binds it.
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            string url = "http://127.0.0.1:" + ((IPEndPoint)free.LocalEndpoint).Port + "/";
            free.Stop();
            HttpListener server = new HttpListener();
            server.Prefixes.Add(url);
            // With a null body nothing listens at url, so the program's request fails.
            if (body != null)
            {
                server.Start();
                // Only the first request is answered.
                server.BeginGetContext(result =>
                {
                    HttpListenerResponse response = server.EndGetContext(result).Response;
                    byte[] bytes = Encoding.UTF8.GetBytes(body);
                    response.OutputStream.Write(bytes, 0, bytes.Length);
                    response.Close();
                }, null);
            }
            Environment.SetEnvironmentVariable("VERSION_URL", url + "raw/version.json");
            string dialog = null;
            stayed = false;
            Task task = new Task(() =>
            {
                // A Forms timer ticks on the message loop's own thread; 20 ticks at 100 ms make
                // two seconds.
                System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 100 };
                int ticks = 0;
                timer.Tick += (sender, e) =>
                {
                    foreach (Form shown in Application.OpenForms.Cast<Form>().Where(f => !(f is Form1)).ToList())
                    {
                        // Mono keeps a message box's text here.
                        dialog = shown.Text + ": " + shown.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(shown);
                        // Setting DialogResult closes the modal box, so the program continues.
                        shown.DialogResult = DialogResult.OK;
                    }
                    // Reaching 20 means the program's message loop was still running; Exit ends it
                    // so Invoke returns.
                    if (++ticks == 20)
                    {
                        stayed = true;
                        Application.Exit();
                    }
                };
                timer.Start();
                typeof(Form1).Assembly.EntryPoint.Invoke(null, null);
                timer.Dispose();
            });
            // Wait blocks the test thread until the STA thread finishes the run and rethrows its
            // exceptions.
            runs.Add(task.RunSynchronously);
            task.Wait();
            server.Close();
            return dialog;
        }

        [Fact]
        public void FirstRunSavesTheBaselineAndTheSameNumberShowsNoDialog()
        {
            Assert.Null(Run("{\"SoftwareVersion\": \"1.0.0\"}"));
            Assert.True(stayed);
            Assert.Equal("1.0.0", File.ReadAllText("version.txt"));

            // A trailing CRLF in the saved file must still count as the same number.
            File.AppendAllText("version.txt", "\r\n");
            Assert.Null(Run("{\"SoftwareVersion\": \"1.0.0\"}"));
            Assert.True(stayed);
        }

        [Fact]
        public void ANewNumberShowsUpdateRequiredAndExits()
        {
            File.WriteAllText("version.txt", "1.0.0");
            Assert.StartsWith("Update Required: New update detected!", Run("{\"SoftwareVersion\": \"1.0.1\"}"));
            Assert.False(stayed);
        }

        [Theory]
        [InlineData(null)]
        [InlineData("not json")]
        public void AFailedCheckShowsTheErrorAndTheWindowStays(string body)
        {
            File.WriteAllText("version.txt", "1.0.0");
            Assert.StartsWith("Error: Failed to check version: ", Run(body));
            Assert.True(stayed);
            Assert.Equal("1.0.0", File.ReadAllText("version.txt"));
        }
    }
}
