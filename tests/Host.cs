using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BTSOU_Plus.Tests
{
    /// <summary>
    /// What the program meets in a test: a copy of stubs/registry as Mono's registry, a folder on PATH that
    /// logs the pages the shell is handed, and a local listener as http_proxy that serves each queued UpData.txt once,
    /// over TLS as updates.example with a certificate that Mono's user store trusts, and answers 404 to everything else.
    /// </summary>
    internal static class Host
    {
        private const string NdpKey = @"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full";
        public static readonly ConcurrentQueue<string> UpdateInfo = new ConcurrentQueue<string>();
        private static readonly string ShellLog;
        private static readonly string bin;
        private static readonly X509Certificate2 certificate;

        static Host()
        {
            var root = Path.Combine(Path.GetTempPath(), "btsou-tests-" + Guid.NewGuid().ToString("N"));
            var source = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "registry");
            foreach (var file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
            {
                var target = Path.Combine(root, "registry", file.Substring(source.Length + 1));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target);
            }
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(root, "registry"));

            bin = Directory.CreateDirectory(Path.Combine(root, "bin")).FullName;
            ShellLog = Path.Combine(root, "shell.log");
            Environment.SetEnvironmentVariable("PATH", bin + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));

            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", root);
            System.Diagnostics.Process.Start("openssl", $"req -x509 -newkey rsa:2048 -nodes -days 2 -subj /CN=updates.example " +
                $"-addext subjectAltName=DNS:updates.example -keyout {root}/key.pem -out {root}/cert.pem").WaitForExit();
            System.Diagnostics.Process.Start("openssl", "pkcs12 -export -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg sha1 " +
                $"-passout pass: -inkey {root}/key.pem -in {root}/cert.pem -out {root}/cert.pfx").WaitForExit();
            System.Diagnostics.Process.Start("cert-sync", $"--quiet --user {root}/cert.pem").WaitForExit();
            certificate = new X509Certificate2(root + "/cert.pfx", "");

            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Environment.SetEnvironmentVariable("http_proxy", "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port);
            new Thread(() => { while (true) using (var client = listener.AcceptTcpClient()) try { Serve(client.GetStream(), false); } catch (Exception) { } }) { IsBackground = true }.Start();
        }

        private static void Serve(Stream stream, bool tunnelled)
        {
            var reader = new StreamReader(stream, Encoding.ASCII);
            var requestLine = reader.ReadLine() ?? "";
            while (!string.IsNullOrEmpty(reader.ReadLine())) { }
            if (requestLine.StartsWith("CONNECT updates.example:443 "))
            {
                var established = Encoding.ASCII.GetBytes("HTTP/1.1 200 Connection established\r\n\r\n");
                stream.Write(established, 0, established.Length);
                using (var tls = new SslStream(stream))
                {
                    tls.AuthenticateAsServer(certificate);
                    Serve(tls, true);
                }
                return;
            }
            var body = tunnelled && requestLine.Contains("/UpData.txt ") && UpdateInfo.TryDequeue(out var text) ? Encoding.UTF8.GetBytes(text) : null;
            // HTTP/1.0, one request a connection: through a proxy Mono looks for close in Proxy-Connection, not in
            // Connection, so after an HTTP/1.1 answer it could send the next request down this closed connection.
            var head = Encoding.ASCII.GetBytes((body == null ? "HTTP/1.0 404 Not Found" : "HTTP/1.0 200 OK") +
                $"\r\nContent-Length: {body?.Length ?? 0}\r\nConnection: close\r\n\r\n");
            stream.Write(head, 0, head.Length);
            if (body != null) stream.Write(body, 0, body.Length);
        }

        /// <summary>
        /// Mono's shell looks a URL up on PATH before it gives up on it, so an executable named by the URL
        /// under bin/ records that the shell was handed it. Without one this Mono has no way to open it.
        /// </summary>
        public static void Browser(string url)
        {
            Directory.Delete(bin, true);
            File.Delete(ShellLog);
            if (url == null) Directory.CreateDirectory(bin);
            else
            {
                var file = bin + "/" + url;
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                File.WriteAllText(file, $"#!/bin/sh\necho '{url}' >> '{ShellLog}'\n");
                System.Diagnostics.Process.Start("chmod", $"+x \"{file}\"").WaitForExit();
            }
        }

        /// <summary>Release as given: null removes the key, an int is a DWORD, anything else a string.</summary>
        public static void SetRelease(object release)
        {
            if (release == null)
            {
                Registry.LocalMachine.DeleteSubKeyTree(NdpKey, false);
                return;
            }
            using (var key = Registry.LocalMachine.CreateSubKey(NdpKey))
            {
                key.SetValue("Release", release, release is int ? RegistryValueKind.DWord : RegistryValueKind.String);
            }
        }

        /// <summary>What the shell was handed; the page opens in a process of its own, so it is given 5 seconds.</summary>
        public static string Opened()
        {
            var text = "";
            // The log may exist before its line is written: wait for the whole line.
            for (var i = 0; i < 50 && !text.EndsWith("\n"); i++)
            {
                Thread.Sleep(100);
                text = File.Exists(ShellLog) ? File.ReadAllText(ShellLog) : "";
            }
            return text;
        }

        /// <summary>Runs Program.Main as the runtime would.</summary>
        public static void RunMain(Func<Form, bool> onForm) =>
            Ui.Run(() => typeof(CustomMessageBox).Assembly.EntryPoint.Invoke(null, null), onForm);
    }

    internal static class Ui
    {
        // One UI thread for every test: Mono marshals async continuations to the thread that first used WinForms.
        private static readonly BlockingCollection<Action> work = new BlockingCollection<Action>();

        static Ui()
        {
            var thread = new Thread(() => { foreach (var action in work.GetConsumingEnumerable()) action(); }) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
        }

        /// <summary>
        /// Runs action on the UI thread; inside its message loop every open form is handed to onForm until
        /// onForm returns true for it. After 30 seconds every form is closed, which answers no dialog with Yes.
        /// </summary>
        public static void Run(Action action, Func<Form, bool> onForm)
        {
            Exception error = null;
            using (var finished = new ManualResetEventSlim())
            {
                work.Add(() =>
                {
                    var done = new HashSet<Form>();
                    var deadline = DateTime.Now.AddSeconds(30);
                    using (var timer = new System.Windows.Forms.Timer { Interval = 100 })
                    {
                        timer.Tick += (s, e) =>
                        {
                            foreach (var form in Application.OpenForms.Cast<Form>().Where(f => f.Visible).ToArray())
                            {
                                try
                                {
                                    if (DateTime.Now > deadline) form.Close();
                                    else if (!done.Contains(form) && onForm(form)) done.Add(form);
                                }
                                catch (Exception ex)
                                {
                                    error = error ?? ex;
                                    form.Close();
                                }
                            }
                        };
                        timer.Start();
                        try { action(); }
                        catch (Exception ex) { error = error ?? ex; }
                    }
                    finished.Set();
                });
                finished.Wait();
            }
            if (error != null) throw new Exception("UI run failed", error);
        }

        public static string Message(Form form) => form.Controls.OfType<Label>().Single().Text;

        public static Button[] Buttons(Form form) =>
            form.Controls.OfType<FlowLayoutPanel>().Single().Controls.OfType<Button>().ToArray();

        public static bool Click(Form form, string text)
        {
            Buttons(form).Single(b => b.Text == text).PerformClick();
            return true;
        }

        public static string Status(Form form) => form.Controls.OfType<StatusStrip>().Single().Items[0].Text;
    }
}
