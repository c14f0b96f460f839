using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace uploader.Tests {
    public class UploaderTests : IDisposable {
        private readonly string root = Path.Combine(Path.GetTempPath(), "uploader-tests-" + Guid.NewGuid().ToString("N"));

        public UploaderTests() {
            Directory.CreateDirectory(root);
        }

        public void Dispose() {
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
            using (Process process = Process.Start(start)) {
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output;
            }
        }

        private string NewFolder(string name) {
            return Directory.CreateDirectory(Path.Combine(root, name)).FullName;
        }

        [Fact]
        public void EmptyFolderSendsNothing() {
            string empty = NewFolder("empty");
            string status = Path.Combine(root, "status.txt");

            string output = RunUploader("http://127.0.0.1:9/up", empty, "t", status);

            Assert.Equal("No files found in folder given in args.", output.Trim());
            Assert.False(File.Exists(status));
        }

        [Fact]
        public void MissingPathIsReported() {
            string status = Path.Combine(root, "status.txt");

            string output = RunUploader("http://127.0.0.1:9/up", Path.Combine(root, "missing"), "t", status);

            Assert.StartsWith("Exception : Getting all files from", output);
            Assert.False(File.Exists(status));
        }
    }
}
