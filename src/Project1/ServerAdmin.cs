/*
 * Starts a game server executable from a relative path, then checks the clock once a second in an
 * endless loop. When more than three hours have passed since the last save, or the clock first
 * enters hour 6, it runs git add, commit and push through CreateProcess. During hour 6 it also
 * kills and restarts the server. The loop ends only when a restart fails.
 */
using System;
using System.Diagnostics;
using System.Threading;

public static class ServerAdmin
{

    private const int PushInterval = 3; // Interval for git push in hours
    private const string ServerFileName = @"..\Binaries\Win64\PalServer-Win64-Test-Cmd.exe";
    private const string Arguments = "port=8211 players=32 EpicApp=PalServer -useperfthreads -NoAsyncLoadingThread -UseMultithreadForDS  -ServerName=\"BelveRo\"";
    /// <summary>
    /// Set far back so the first check after start triggers a push at once.
    /// </summary>
    private static DateTime _lastSaveTime = new DateTime(2024, 1, 24);
    private static Process _process;


	static void Main(string[] args)
	{
        // Start the server process
        _process = Process.Start(ServerFileName, Arguments);

        if (_process == null || _process.HasExited == true)
        {
            Console.WriteLine("Start Server Failed!!!");
            return;
        }

        while (true)
        {
            Thread.Sleep(1000);

            // 定时读档（提交数据
            var now = DateTime.Now;
            var sinceLastSave = now - _lastSaveTime;
            // Example: a last save at 02:00 and now 05:10 gives 3.17 hours, so it pushes; at 06:00
            // after a 05:00 save only the hour clause fires, and _lastSaveTime then holds hour 6,
            // so it cannot refire within that hour.
            if ((sinceLastSave.Days > 0) || (sinceLastSave.TotalHours > PushInterval) || (now.Hour == 6 && _lastSaveTime.Hour != 6))
            {
                _lastSaveTime = now;
                
                Thread.Sleep(1000);
                Console.WriteLine("@@@@@@@@@@@@git begin");
                
                // Return values are ignored, so a failed add or commit still goes on to push.
                CreateProcess("git", "add .", out _);
                CreateProcess("git", $"commit -m \"{DateTime.Now:yyyy-MM-dd HH:mm:ss}\"", out _);
                CreateProcess("git", "push", out var output);
                Console.WriteLine(output);

                Thread.Sleep(1000);
                Console.WriteLine("@@@@@@@@@@@@git end");

                // 定时重启
                if (_process != null)
                {
                    if (DateTime.Now.Hour == 6)
                    {
                        _process.Kill();
                        _process.Dispose();

                        // Start the server again; stop if it fails to start
                        Console.WriteLine($"Start Server Restart {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
                        _process = Process.Start(ServerFileName, Arguments);

                        if (_process == null || _process.HasExited == true)
                        {
                            break;
                        }

                    }
                }
            }
        }

        Console.WriteLine("Start Server Failed!!!");
    }

    private static bool CreateProcess(string command, string arguments, out string output)
    {
        Process p = new Process();
        p.StartInfo.FileName = command;
        p.StartInfo.Arguments = arguments;
        p.StartInfo.RedirectStandardOutput = true;
        p.StartInfo.RedirectStandardError = true;
        p.StartInfo.UseShellExecute = false;
        p.Start();

        // Stdout is read asynchronously while stderr is drained synchronously, so neither pipe can
        // fill up and stall the child.
        var standardOutput = p.StandardOutput.ReadToEndAsync();
        var errorOutput = p.StandardError.ReadToEnd();
        output = standardOutput.Result + errorOutput;
        p.WaitForExit();

        // Any text on stderr counts as failure, even when stdout also has output.
        if (!string.IsNullOrEmpty(errorOutput))
        {
            return false;
        }

        return true;
    }

}
