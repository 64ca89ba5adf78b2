/*
 * Runs the built ServerAdmin assembly with dotnet inside a temporary git clone, with a stub server
 * executable linked in and a custom time zone. It then checks the program's output, what reached
 * the bare remote and the stub's log. Each case sets the program's local clock and names the
 * output text that ends reading.
 */
using System;
using System.Buffers.Binary;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using Xunit;

public class ServerAdminTests
{
    [Theory]
    [InlineData("12:00", "@@@@@@@@@@@@git end", 1)]
    [InlineData("05:59", "Start Server Restart", 2)]
    public async Task StartsBacksUpAndRestartsAtSix(string time, string waitFor, int starts)
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        var save = Path.Combine(dir, "save");
        Git(dir, "init --bare remote.git");
        Git(dir, "clone remote.git save");
        Git(save, "config user.name Admin");
        Git(save, "config user.email admin@example.com");
        File.CreateSymbolicLink(Path.Combine(save, @"..\Binaries\Win64\PalServer-Win64-Test-Cmd.exe"),
            Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../stubs/PalServer-Win64-Test-Cmd.exe")));
        // Enough saves that git commit's output fills a pipe
        for (int i = 0; i < 3000; i++) File.WriteAllText(Path.Combine(save, $"save{i}.sav"), "");

        var start = new ProcessStartInfo("dotnet", typeof(ServerAdmin).Assembly.Location) { WorkingDirectory = save, RedirectStandardOutput = true };
        // Minutes from now (UTC) to the case's time; the double modulo keeps negatives in 0..1439,
        // e.g. 12:00 at 13:00 UTC gives 1380.
        int offset = (((int)TimeSpan.Parse(time).TotalMinutes - (int)DateTime.UtcNow.TimeOfDay.TotalMinutes) % 1440 + 1440) % 1440;
        // Folds into -719..720, so 1380 becomes -60.
        if (offset > 720) offset -= 1440;
        // A zone file whose one offset puts the program's clock at the case's time
        var zone = Path.Combine(dir, "zone");
        // A TZif header whose type count is one and abbreviation count is four, followed by one
        // local-time type whose UTC offset in seconds sits at byte 44.
        var bytes = new byte[54];
        "TZif"u8.CopyTo(bytes);
        bytes[39] = 1;
        bytes[43] = 4;
        BinaryPrimitives.WriteInt32BigEndian(bytes.AsSpan(44), offset * 60);
        File.WriteAllBytes(zone, bytes);
        start.Environment["TZ"] = zone;
        using var p = Process.Start(start);
        try
        {
            var output = "";
            // WaitAsync throws after 90 s but does not stop the reading task; the finally block
            // ends the process.
            await Task.Run(() =>
            {
                string line;
                while (!output.Contains(waitFor) && (line = p.StandardOutput.ReadLine()) != null) output += line + "\n";
            }).WaitAsync(TimeSpan.FromSeconds(90));
            var log = Path.Combine(save, "palserver.log");
            // Polls up to 5 s for two log lines without failing itself; the count is asserted
            // below.
            for (int i = 0; i < 50 && File.ReadAllLines(log).Length < 2; i++) await Task.Delay(100);

            Assert.Matches(@"git begin\n[\s\S]*new branch[\s\S]*git end", output);
            Assert.Contains("palserver.log", Git(dir, "--git-dir remote.git ls-tree -r --name-only HEAD"));
            var lines = File.ReadAllLines(log);
            Assert.Equal(starts, lines.Length);
            Assert.All(lines, l => Assert.EndsWith(" port=8211 players=32 EpicApp=PalServer -useperfthreads -NoAsyncLoadingThread -UseMultithreadForDS -ServerName=BelveRo", l));
        }
        finally
        {
            // Kills the whole process tree.
            p.Kill(true);
        }
    }

    private static string Git(string dir, string arguments)
    {
        var p = Process.Start(new ProcessStartInfo("git", arguments) { WorkingDirectory = dir, RedirectStandardOutput = true });
        // Reading to the end before waiting keeps a full pipe from blocking git.
        var output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return output;
    }
}
