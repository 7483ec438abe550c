// Stand-in for the game client that the launcher starts (GameProcessLauncher): it records the
// command line and MONO_EXTERNAL_ENCODINGS it got in game-run.log beside itself, shows a small
// window for a few seconds, then exits. It reaches a game folder only through the launcher's
// update (the resource host publishes this exe).
using System;
using System.Drawing;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace StandInGame
{
    internal static class Program
    {
        private const int RunSeconds = 4;

        [STAThread]
        private static int Main(string[] args)
        {
            var record = new StringBuilder();
            record.AppendLine("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "] started");
            record.AppendLine("CommandLine: " + Environment.CommandLine);
            for (int i = 0; i < args.Length; i++)
            {
                record.AppendLine("arg[" + i + "]: " + args[i]);
            }
            record.AppendLine("MONO_EXTERNAL_ENCODINGS: " + Environment.GetEnvironmentVariable("MONO_EXTERNAL_ENCODINGS"));
            record.AppendLine("WorkingDirectory: " + Environment.CurrentDirectory);
            string folder = AppDomain.CurrentDomain.BaseDirectory;
            File.AppendAllText(Path.Combine(folder, "game-run.log"), record.ToString(), new UTF8Encoding(false));

            try
            {
                var form = new Form
                {
                    Text = "Stand-in game",
                    ClientSize = new Size(520, 160),
                    StartPosition = FormStartPosition.CenterScreen,
                };
                form.Controls.Add(new Label
                {
                    Dock = DockStyle.Fill,
                    Text = "Stand-in game is running (closes in " + RunSeconds + " s).\n\n" + string.Join("\n", args),
                });
                var timer = new Timer { Interval = RunSeconds * 1000 };
                timer.Tick += (s, e) => form.Close();
                timer.Start();
                Application.Run(form);
            }
            catch (Exception ex)
            {
                // No display: stay running as long as the window would have.
                Console.WriteLine("Stand-in game running without a window: " + ex.Message);
                System.Threading.Thread.Sleep(RunSeconds * 1000);
            }

            return 0;
        }
    }
}
