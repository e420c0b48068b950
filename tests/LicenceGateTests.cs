/*
 * Runs the built program as a separate mono process from a temporary copy, with a fresh HOME so
 * that it starts with no key or state. Run reads its output character by character and kills it
 * once a marker text appears, or otherwise waits for it to exit. One test checks first-start
 * registration and the saved activation code. The other checks that a license.json without a valid
 * server signature ends the run with exit code 1.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Xunit;

// Лицензионный шлюз через настоящую программу: отдельный процесс mono со своим HOME (новые ключ и состояние)
// и своей папкой программы; сервер лицензий — заглушка stubs/licence-server, которая лицензию не выдаёт.
public class LicenceGateTests : IDisposable
{
    /// <summary>
    /// dir is the temporary root that Dispose deletes; app holds the copied program and its
    /// license.json; home is the child's HOME.
    /// </summary>
    private readonly string dir, app, home;

    public LicenceGateTests()
    {
        dir = Path.Combine(Path.GetTempPath(), "wbkiz-test-" + Guid.NewGuid().ToString("N"));
        app = Directory.CreateDirectory(Path.Combine(dir, "app")).FullName;
        home = Directory.CreateDirectory(Path.Combine(dir, "home")).FullName;
        string built = AppDomain.CurrentDomain.BaseDirectory;
        foreach (string name in new[] { "wb-kiz-client.exe", "wb-kiz-client.exe.config", "BouncyCastle.Cryptography.dll" })
            File.Copy(Path.Combine(built, name), Path.Combine(app, name));
    }

    public void Dispose() { Directory.Delete(dir, true); }

    /// <summary>
    /// This is the default XDG data location under HOME, which is used only because Run removes the
    /// XDG variables.
    /// </summary>
    private string StateFile(string name) { return Path.Combine(home, ".local", "share", "WBKizProtected", "state_" + name + ".bin"); }

    private int Run(string stopAt, out string output)
    {
        ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + Path.Combine(app, "wb-kiz-client.exe") + "\"")
        {
            UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, StandardOutputEncoding = Encoding.UTF8
        };
        start.EnvironmentVariables["HOME"] = home;
        // The child inherits this process's environment, where ExportTests may already have set
        // XDG_DATA_HOME and XDG_CONFIG_HOME; removing them makes the program fall back to HOME.
        start.EnvironmentVariables.Remove("XDG_DATA_HOME");
        start.EnvironmentVariables.Remove("XDG_CONFIG_HOME");
        StringBuilder text = new StringBuilder();
        using (Process process = Process.Start(start))
        {
            // With stdin closed, any read of input gets end of stream instead of blocking.
            process.StandardInput.Close();
            Task read = Task.Run(() =>
            {
                int next;
                while ((next = process.StandardOutput.Read()) >= 0)
                {
                    text.Append((char)next);
                    // Output is compared after every character, so the process is killed as soon
                    // as the marker appears, which is needed where the program would otherwise
                    // keep waiting.
                    if (stopAt != null && text.ToString().EndsWith(stopAt, StringComparison.Ordinal)) { process.Kill(); break; }
                }
            });
            // A 60-second limit; after a kill, the code still waits for the exit and for the
            // reader to finish so that the output is complete.
            if (!read.Wait(60000)) process.Kill();
            process.WaitForExit();
            read.Wait();
            output = text.ToString();
            return process.ExitCode;
        }
    }

    [Fact]
    public void FirstStartRegistersShowsCodeAndWaitsForActivation()
    {
        string output;
        Run("Ожидание активации", out output);
        Match code = Regex.Match(output, "КОД АКТИВАЦИИ: ([0-9A-F]{6})\r?\n");
        Assert.True(code.Success, output);
        Assert.EndsWith("Ожидание активации", output);
        // The state file holds exactly the displayed six hex digits, with no line break.
        Assert.Equal(code.Groups[1].Value, File.ReadAllText(StateFile("activation-code")));
        Assert.False(File.Exists(Path.Combine(app, "license.json")));
    }

    [Fact]
    public void LicenceNotSignedByServerStopsAfterStatus()
    {
        string payload = Convert.ToBase64String(Encoding.UTF8.GetBytes("{\"licenseId\":\"L1\",\"expiresUtc\":\"2099-01-01T00:00:00Z\"}"));
        // The payload has a far-future expiry, while the signature is 64 zero bytes, the r||s
        // length, so only the signature check can fail.
        File.WriteAllText(Path.Combine(app, "license.json"), "{\"payload\":\"" + payload + "\",\"signature\":\"" + Convert.ToBase64String(new byte[64]) + "\"}");
        string output;
        // stopAt is null, so the program runs until it exits by itself.
        int exit = Run(null, out output);
        Assert.Contains("ОШИБКА: Подпись license.json неверна.", output);
        Assert.Equal(1, exit);
        Assert.Matches("^[0-9A-F]{6}$", File.ReadAllText(StateFile("activation-code")));
    }
}
