using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using CallaVex;

namespace Launcher.Tests
{
    /// <summary>
    /// The site and client folder that ./run.sh test publishes to out/test and serves as
    /// https://downloads.example, and what the tests do with them.
    /// </summary>
    internal static class TestSite
    {
        public static readonly string Root = Environment.GetEnvironmentVariable("JALVALOR_TEST_ROOT") ?? "";
        public static readonly string Site = Path.Combine(Root, "site");
        public static readonly string PrivateKey = Path.GetFullPath(Path.Combine(Root, "..", "..", "stubs", "dev-update-private-key.xml"));
        public static readonly string Updates = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "JALVALOR", "updates");

        public static string NewFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), "jalvalor-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>
        /// A fresh copy of the published client folder.
        /// </summary>
        public static string NewClient()
        {
            string client = NewFolder();
            string source = Path.Combine(Root, "client");
            foreach (string file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
            {
                string target = Path.Combine(client, file.Substring(source.Length + 1));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target);
            }
            return client;
        }

        public static LauncherForm NewForm(string client)
        {
            return new LauncherForm(false, client, Path.Combine(client, "launcher.exe"));
        }

        public static string Sign(string payload)
        {
            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
            {
                rsa.PersistKeyInCsp = false;
                rsa.FromXmlString(File.ReadAllText(PrivateKey));
                return Convert.ToBase64String(rsa.SignData(Encoding.UTF8.GetBytes(payload), CryptoConfig.MapNameToOID("SHA256")));
            }
        }

        public static string Sha256(byte[] data)
        {
            using (SHA256 sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>
        /// Serves other content at a site path until disposed.
        /// </summary>
        public static IDisposable Serve(string sitePath, byte[] content)
        {
            string path = Path.Combine(Site, sitePath);
            byte[] original = File.ReadAllBytes(path);
            File.WriteAllBytes(path, content);
            return new Restore(delegate { File.WriteAllBytes(path, original); });
        }

        /// <summary>
        /// A script in the client folder that stands where the runner restarts the launcher, and
        /// writes its arguments to restarted.txt beside it.
        /// </summary>
        public static string RestartScript(string client)
        {
            string script = Path.Combine(client, "restart.sh");
            File.WriteAllText(script, "#!/bin/sh\necho \"started $*\" > \"$(dirname \"$0\")/restarted.txt\"\n");
            using (Process chmod = Process.Start("chmod", "+x \"" + script + "\""))
                chmod.WaitForExit();
            return script;
        }

        /// <summary>
        /// Runs an update runner as the launcher does, but with no display, so that the message
        /// box of a failure ends the process instead of waiting for a click.
        /// </summary>
        public static void RunRunner(string runner, params string[] arguments)
        {
            StringBuilder line = new StringBuilder();
            foreach (string argument in arguments)
                line.Append(" \"").Append(argument).Append('"');
            ProcessStartInfo start = new ProcessStartInfo(runner, line.ToString());
            start.UseShellExecute = false;
            start.RedirectStandardError = true;
            start.RedirectStandardOutput = true;
            start.EnvironmentVariables.Remove("DISPLAY");
            using (Process process = Process.Start(start))
            {
                process.StandardError.ReadToEnd();
                process.StandardOutput.ReadToEnd();
                process.WaitForExit();
            }
        }

        public static string ErrorLog()
        {
            string log = Path.Combine(Updates, "update-error.log");
            return File.Exists(log) ? File.ReadAllText(log) : "";
        }

        private sealed class Restore : IDisposable
        {
            private readonly Action action;
            public Restore(Action action) { this.action = action; }
            public void Dispose() { action(); }
        }
    }
}
