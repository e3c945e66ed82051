/*
 * Runs the built sql-client.dll through dotnet in a child process whose XDG_CONFIG_HOME is a fresh
 * temporary folder; on Unix, .NET resolves ApplicationData from that variable, so the program's
 * configuration lands in Folder. Input feeds stdin and returns the exit code, stdout and stderr.
 * Declare uses Input to register the base "db", Journal and DebugLog read the log files back, and
 * Dispose deletes the whole folder.
 */
using System.Diagnostics;

namespace SqlClient.Tests;

/// <summary>Runs sql-client as its user does: a process of its own, with a configuration folder of its own.</summary>
public sealed class Cli : IDisposable
{
    public const string Password = "tester-pw";

    public string Home { get; } = Directory.CreateTempSubdirectory("sql-client-").FullName;
    public Dictionary<string, string> Env { get; } = new();
    public string Folder => Path.Combine(Home, "sql-client");

    public sealed record Result(int Code, string Out, string Err);

    public Result Run(params string[] args) => Input("", args);

    public Result Input(string stdin, params string[] args)
    {
        var info = new ProcessStartInfo("dotnet")
        {
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
        };
        info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "sql-client.dll"));
        args.ToList().ForEach(info.ArgumentList.Add);
        info.Environment["XDG_CONFIG_HOME"] = Home;
        // Session variables from the runner's own shell are dropped so they cannot steer a run;
        // Env is applied afterwards, so a test can set them again.
        info.Environment.Remove("SQLCLIENT_SESSION");
        info.Environment.Remove("SQLCLIENT_NO_SESSIONS");
        foreach (var (name, value) in Env)
        {
            info.Environment[name] = value;
        }

        // Stdin is closed before any reading so the program sees end of input. Stdout is read
        // asynchronously while stderr is read to the end, so a full pipe on either side cannot
        // block the child.
        using var process = Process.Start(info)!;
        process.StandardInput.Write(stdin);
        process.StandardInput.Close();
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEnd();
        process.WaitForExit();
        return new Result(process.ExitCode, output.Result, error);
    }

    /// <summary>Declares the base "db"; without a port, the test server of the provider that tests/run.sh started.</summary>
    public void Declare(string provider, string? port = null)
    {
        // mysql takes the MariaDB port; any other provider name takes the PostgreSQL port.
        port ??= Environment.GetEnvironmentVariable(provider == "mysql" ? "SQLCLIENT_TEST_MARIADB_PORT" : "SQLCLIENT_TEST_PG_PORT")
            ?? throw new InvalidOperationException("no test server: run the tests with tests/run.sh");
        var result = Input(Password, "database", "add", "db", "--provider", provider, "--host", "127.0.0.1", "--port", port,
            "--dbname", "app", "--user", "tester", "--password-stdin");
        Assert.Equal(0, result.Code);
    }

    public string Journal() => ReadAll(Path.Combine(Folder, "logs", "sessions"), "*.jsonl");

    public string DebugLog() => ReadAll(Path.Combine(Folder, "logs"), "sql-debug-*.log");

    /// <summary>
    /// Returns an empty string when the folder was never created, and concatenates every matching
    /// file otherwise.
    /// </summary>
    private static string ReadAll(string directory, string pattern)
        => Directory.Exists(directory) ? string.Concat(Directory.GetFiles(directory, pattern).Select(File.ReadAllText)) : "";

    public void Dispose() => Directory.Delete(Home, true);
}
