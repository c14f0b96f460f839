/*
 * Runs the built uploader as a separate dotnet process against an in-process HttpListener upload
 * server on a free loopback port, then checks the files it saved under root/received, the status
 * file and the uploader's standard output. Each test instance gets its own temporary root folder,
 * and Dispose closes any server and deletes that folder. The server always accepts the token
 * "secret", so a run with any other token should be answered with 401 and leave no status file.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace uploader.Tests {
    public class UploaderTests : IDisposable {
        /// <summary>
        /// The Guid suffix gives each test instance its own folder, so tests never see each other's
        /// files.
        /// </summary>
        private readonly string root = Path.Combine(Path.GetTempPath(), "uploader-tests-" + Guid.NewGuid().ToString("N"));

        private readonly string status;

        /// <summary>
        /// Stays null in tests that never call StartServer, which is why Dispose closes it through
        /// ?.
        /// </summary>
        private HttpListener server;

        public UploaderTests() {
            Directory.CreateDirectory(root);
            status = Path.Combine(root, "status.txt");
        }

        public void Dispose() {
            server?.Close();
            Directory.Delete(root, true);
        }

        // Runs the built uploader as its caller does: a separate process, standard output read.
        private static string RunUploader(params string[] args) {
            ProcessStartInfo start = new ProcessStartInfo("dotnet") {
                RedirectStandardOutput = true,
                UseShellExecute = false
            };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "uploader.dll"));
            foreach (string arg in args) {
                start.ArgumentList.Add(arg);
            }
            // Standard output is read to the end before WaitForExit, so the child cannot stall on
            // a full output pipe while the test waits.
            using (Process process = Process.Start(start)) {
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output;
            }
        }

        // A folder to send, each file holding its own name as text.
        private string FolderToSend(params string[] names) {
            string folder = Directory.CreateDirectory(Path.Combine(root, "send")).FullName;
            foreach (string name in names) {
                File.WriteAllText(Path.Combine(folder, name), name);
            }
            return folder;
        }

        private static string[] Lines(string output) {
            return output.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
        }

        /// <summary>
        /// Binding port 0 lets the system pick a free port, and stopping the probe frees it again
        /// for the caller. Nothing listens on the returned URL until StartServer starts the server
        /// there. The trailing slash is required of HttpListener prefixes.
        /// </summary>
        private static string FreeLoopbackUrl() {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return "http://127.0.0.1:" + port + "/upload/";
        }

        // Starts the upload server stand-in, saving into root/received, and returns its URL.
        private string StartServer() {
            string url = FreeLoopbackUrl();
            server = UploadServer.Program.Start(url, "secret", Path.Combine(root, "received"));
            return url;
        }

        [Fact]
        public void FolderIsUploadedWithProgressAndStatus() {
            string folder = FolderToSend(".skp", "notes.txt");
            byte[] zip = new byte[30000];
            new Random(1).NextBytes(zip);
            // Random(1) gives the same 30000 bytes on every run, and the later assertion expects
            // this file to arrive named a.zip.
            File.WriteAllBytes(Path.Combine(folder, "a.zip.zip"), zip);

            string output = RunUploader(StartServer(), folder, "secret", status);

            string received = Path.Combine(root, "received");
            // The saved names show what the uploader must send: "a.zip.zip" arrives as a.zip, and
            // ".skp" arrives as file.skp.
            Assert.Equal(zip, File.ReadAllBytes(Path.Combine(received, "a.zip")));
            Assert.Equal(".skp", File.ReadAllText(Path.Combine(received, "file.skp")));
            Assert.Equal("notes.txt", File.ReadAllText(Path.Combine(received, "notes.txt")));
            string reply = File.ReadAllText(status);
            Assert.Contains("\"a.zip\"", reply);
            Assert.Contains("\"file.skp\"", reply);
            Assert.Contains("\"notes.txt\"", reply);
            string[] lines = Lines(output);
            // Every output line must be a progress line of exactly 13 characters ending in "%",
            // such as seven spaces followed by "100.0%".
            Assert.All(lines, line => Assert.True(line.Length == 13 && line.EndsWith("%"), line));
            Assert.Contains("       100.0%", lines);
        }

        [Fact]
        public void SingleFileIsUploadedAlone() {
            string folder = FolderToSend("one.txt", "two.txt");

            // Only one.txt must be sent, even though two.txt sits in the same folder.
            RunUploader(StartServer(), Path.Combine(folder, "one.txt"), "secret", status);

            string received = Path.Combine(root, "received");
            Assert.Equal(new[] { "one.txt" }, Directory.GetFiles(received).Select(Path.GetFileName));
            // The file is sent as the form field file0.
            Assert.Contains("\"field\":\"file0\"", File.ReadAllText(status));
        }

        [Fact]
        public void RefusedTokenPrintsErrorAndWritesNoStatus() {
            string folder = FolderToSend("one.txt");

            string output = RunUploader(StartServer(), folder, "wrong", status);

            Assert.Contains("Error code: 401 : Unauthorized", Lines(output));
            Assert.Contains("The token is refused.", output);
            Assert.False(File.Exists(status));
        }

        [Fact]
        public void UnreachableServerIsReported() {
            string folder = FolderToSend("one.txt");

            // No server is started here, so the connection is refused.
            string output = RunUploader(FreeLoopbackUrl(), folder, "secret", status);

            Assert.Contains(Lines(output), line => line.StartsWith("Exception : Uploading : Connection refused"));
            Assert.False(File.Exists(status));
        }

        [Fact]
        public void EmptyFolderSendsNothing() {
            string empty = FolderToSend();

            // With an empty folder the output must be this message alone, so the unused port 9 URL
            // never produces a connection error.
            string output = RunUploader("http://127.0.0.1:9/up", empty, "t", status);

            Assert.Equal("No files found in folder given in args.", output.Trim());
            Assert.False(File.Exists(status));
        }

        [Fact]
        public void MissingPathIsReported() {

            // The path is never created, so the uploader must report the failure to list files.
            string output = RunUploader("http://127.0.0.1:9/up", Path.Combine(root, "missing"), "t", status);

            Assert.StartsWith("Exception : Getting all files from", output);
            Assert.False(File.Exists(status));
        }
    }
}
