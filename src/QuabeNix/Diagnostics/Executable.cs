/*
 * Starts a program without the shell and captures its standard output and error as text. It then
 * waits for the program to exit and keeps its exit code; the three properties are set only when
 * Run returns.
 */
using System.Diagnostics;

namespace QuabeNix.Diagnostics
{
    /// <summary>A program run to its end, with its output and error text.</summary>
    public sealed class Executable
    {
        readonly string _fileName;
        readonly string _arguments;

        public Executable(string fileName, string arguments)
        {
            _fileName = fileName;
            _arguments = arguments;
        }

        public int ExitCode { get; private set; }

        public string OutputData { get; private set; }

        public string ErrorData { get; private set; }

        public void Run()
        {
            var startInfo = new ProcessStartInfo(_fileName, _arguments)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            using (var process = Process.Start(startInfo))
            {
                // Error is read in the background while output is read here, so a child that fills
                // one pipe cannot block both processes waiting on the other.
                var error = process.StandardError.ReadToEndAsync();
                OutputData = process.StandardOutput.ReadToEnd();
                // Result blocks until the error stream ends.
                ErrorData = error.Result;
                // ExitCode can be read only once the process has exited.
                process.WaitForExit();
                ExitCode = process.ExitCode;
            }
        }
    }
}
