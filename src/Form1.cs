/*
 * Fetches a JSON document from the URL in the VERSION_URL environment variable (or a default),
 * reads its SoftwareVersion field and compares it with the text stored in version.txt in the
 * working directory. A missing file is created with the fetched version and counts as current. A
 * mismatch shows a warning and exits the application. Network or parse errors show an error box
 * but still return true, so the form keeps running.
 */
using System;
using System.IO;
using System.Windows.Forms;
using Newtonsoft.Json;
using System.Net.Http;
using System.Threading.Tasks;

namespace Bootstrapper_Executor
{
    public partial class Form1 : Form
    {
        private bool versionCheck;
        public Form1()
        {
            InitializeComponent();
        }


        private async Task<bool> CheckVersion()
        {
            try
            {
                using (HttpClient client = new HttpClient())
                {
                    string json = await client.GetStringAsync(Environment.GetEnvironmentVariable("VERSION_URL") ?? "https://versions.example/raw/version.json");
                    dynamic data = JsonConvert.DeserializeObject(json);
                    string latestVersion = data.SoftwareVersion;

                    string versionFilePath = "version.txt";

                    // On first run there is nothing to compare, so the fetched version is recorded
                    // and accepted.
                    if (!File.Exists(versionFilePath))
                    {
                        File.WriteAllText(versionFilePath, latestVersion);
                        return true;
                    }

                    // Trim lets a saved "1.2\n" match "1.2", but the fetched value is not trimmed.
                    string currentVersion = File.ReadAllText(versionFilePath).Trim();
                    if (currentVersion != latestVersion)
                    {
                        Invoke(new MethodInvoker(() =>
                        {
                            MessageBox.Show("New update detected! Please delete the current executor folder and run the bootstrapper.", "Update Required", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                            Application.Exit(); 
                        }));
                        return false;
                    }
                }
            }
            catch (Exception ex)
            {
                Invoke(new MethodInvoker(() =>
                {
                    MessageBox.Show("Failed to check version: " + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }));
            }
            return true;
        }
        private async void Form1_LoadAsync(object sender, EventArgs e)
        {
            versionCheck = await CheckVersion();
            if (!versionCheck) return;
        }
    }
}
