/*
 * Finds the repository root and the built program files, starts a program as a separate process
 * and returns its exit code and output. Every other test class runs the programs only through
 * these helpers.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace V2GDecoderNet.Tests
{
    /// <summary>
    /// Starts the built programs as a user does and reads their output back
    /// </summary>
    static class Programs
    {
        public static readonly string Root = FindRoot();
        /// <summary>
        /// The test binaries live in bin/&lt;configuration&gt;/&lt;framework&gt;, so the parent
        /// folder's name is the configuration (for example Debug), and the programs are taken from
        /// the same one.
        /// </summary>
        static readonly string Configuration = new DirectoryInfo(AppContext.BaseDirectory).Parent!.Name;

        public static string Main => Path.Combine(Root, "V2GDecoderNet", "bin", Configuration, "net10.0", "V2GDecoderNet.dll");
        public static string Exact => Path.Combine(Root, "V2GDecoderNet", "Exact", "bin", Configuration, "net10.0", "V2GDecoderNetExact.dll");
        /// <summary>
        /// The net48 build is an .exe, which Run starts through mono.
        /// </summary>
        public static string Fx => Path.Combine(Root, "V2GDecoderNetFx", "bin", Configuration, "net48", "V2GDecoderNetFx.exe");

        public static string Sample(int number) => Path.Combine(Root, $"test{number}.exi");

        /// <summary>The sample's EXI body, without its 8-byte V2GTP header</summary>
        public static byte[] SampleBody(int number) => File.ReadAllBytes(Sample(number))[8..];

        public static string NewTempDirectory()
        {
            // A GUID name gives each test its own empty folder.
            string path = Path.Combine(Path.GetTempPath(), "v2g-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path);
            return path;
        }

        public static (int ExitCode, byte[] Stdout, string Stderr) Run(string program, string workingDirectory, params string[] args)
        {
            // Managed .dll builds run through dotnet and the .exe through mono, with the program
            // path as the first argument.
            var info = new ProcessStartInfo(program.EndsWith(".exe") ? "mono" : "dotnet")
            {
                WorkingDirectory = workingDirectory,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            // ArgumentList passes each argument as it is, with no quoting, so paths with spaces
            // stay intact.
            info.ArgumentList.Add(program);
            foreach (string arg in args) info.ArgumentList.Add(arg);

            using var process = Process.Start(info)!;
            // Reading stderr in the background while stdout is drained keeps the child process
            // from blocking on a full pipe.
            var stderr = process.StandardError.ReadToEndAsync();
            var stdout = new MemoryStream();
            // Stdout is kept as raw bytes, because -encode writes binary EXI to it.
            process.StandardOutput.BaseStream.CopyTo(stdout);
            process.WaitForExit();
            return (process.ExitCode, stdout.ToArray(), stderr.Result);
        }

        public static string RunText(string program, string workingDirectory, params string[] args) =>
            Encoding.UTF8.GetString(Run(program, workingDirectory, args).Stdout);

        static string FindRoot()
        {
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            while (!File.Exists(Path.Combine(dir.FullName, "V2GDecoderNet.slnx"))) dir = dir.Parent!;
            return dir.FullName;
        }
    }
}
