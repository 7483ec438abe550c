/*
 * Extracts an archive by running Tools\7za.exe from the application base directory. It reports
 * failure through a false result and an error message instead of exceptions. Every failure sets
 * error, whether it is a missing archive, a missing tool, a failed start, a nonzero exit code or a
 * thrown exception.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace GameLauncher.Utils
{
    public static class ZipHelper
    {
        public static bool ExtractZip(string zipPath, string destinationDirectory, out string error)
        {
            error = string.Empty;

            try
            {
                if (!File.Exists(zipPath))
                {
                    error = "压缩包不存在: " + zipPath;
                    return false;
                }

                if (!Directory.Exists(destinationDirectory))
                {
                    // The destination is created before the tool check, so it can exist even when
                    // extraction later fails.
                    Directory.CreateDirectory(destinationDirectory);
                }

                string sevenZip = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Tools", "7za.exe");
                if (!File.Exists(sevenZip))
                {
                    error = "未找到 7za.exe: " + sevenZip;
                    return false;
                }

                ProcessStartInfo psi = new ProcessStartInfo();
                psi.FileName = sevenZip;
                // x keeps the folder paths, -y answers yes to prompts and -aoa overwrites existing
                // files; the -o switch takes its path with no space after it.
                psi.Arguments = "x -y -aoa " + QuoteArg(zipPath) + " -o" + QuoteArg(destinationDirectory);
                psi.UseShellExecute = false;
                psi.CreateNoWindow = true;
                psi.RedirectStandardOutput = true;
                psi.RedirectStandardError = true;

                using (Process process = Process.Start(psi))
                {
                    if (process == null)
                    {
                        error = "无法启动 7za";
                        return false;
                    }

                    // Both streams are read to the end before WaitForExit, standard error on its own
                    // task, since a redirected pipe that is not read can fill and block 7za.
                    System.Threading.Tasks.Task<string> stdErrTask = process.StandardError.ReadToEndAsync();
                    string stdOut = process.StandardOutput.ReadToEnd();
                    string stdErr = stdErrTask.Result;
                    process.WaitForExit();
                    if (process.ExitCode != 0)
                    {
                        // The message is the exit code followed by stderr and then stdout,
                        // trimmed.
                        error = "7za ExitCode=" + process.ExitCode + " " + (stdErr + " " + stdOut).Trim();
                        return false;
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }
        }

        private static string QuoteArg(string value)
        {
            if (value == null)
            {
                value = string.Empty;
            }

            // Wraps the value in double quotes and escapes embedded quotes with a backslash; null
            // becomes an empty quoted string.
            return "\"" + value.Replace("\"", "\\\"") + "\"";
        }
    }
}
