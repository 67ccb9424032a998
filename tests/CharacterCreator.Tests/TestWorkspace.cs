using System.IO.Compression;
using System.Text.Json;
using PrinoVex.Asset;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CharacterCreator.Tests;

/// <summary>A temporary folder with a project file, driven through the command-line tool's own entry point.</summary>
internal sealed class TestWorkspace
{
    public string Dir { get; } = Directory.CreateTempSubdirectory("character-creator-").FullName;
    public string Project => Path.Combine(Dir, "demo.jarvis-character-project.json");
    public string PackId { get; } = "test-pack-" + Guid.NewGuid().ToString("N")[..12];

    /// <summary>Runs COMMAND --project this.Project OPTIONS and returns the JSON line and the exit code.</summary>
    public (JsonElement Line, int ExitCode) Run(string command, params string[] options)
        => RunRaw([command, "--project", Project, .. options]);

    public static (JsonElement Line, int ExitCode) RunRaw(params string[] args)
    {
        var output = new StringWriter();
        TextWriter previous = Console.Out;
        Console.SetOut(output);
        try { typeof(WorkspaceProject).Assembly.EntryPoint!.Invoke(null, [args]); }
        finally { Console.SetOut(previous); }
        int exitCode = Environment.ExitCode;
        Environment.ExitCode = 0;
        string[] lines = output.ToString().Split('\n', StringSplitOptions.RemoveEmptyEntries);
        Assert.Single(lines);
        return (JsonDocument.Parse(lines[0]).RootElement.Clone(), exitCode);
    }

    public JsonElement Ok(string command, params string[] options)
    {
        var (line, exitCode) = Run(command, options);
        Assert.True(line.GetProperty("ok").GetBoolean(), line.ToString());
        Assert.Equal(0, exitCode);
        return line.GetProperty("data");
    }

    /// <summary>Runs a command that must fail, with ok false and exit code 1, and returns its error.</summary>
    public string Fail(string command, params string[] options) => FailRaw([command, "--project", Project, .. options]);

    public static string FailRaw(params string[] args)
    {
        var (line, exitCode) = RunRaw(args);
        Assert.Equal((false, 1), (line.GetProperty("ok").GetBoolean(), exitCode));
        return line.GetProperty("error").GetString()!;
    }

    public string Png(string name)
    {
        string path = Path.Combine(Dir, name);
        File.WriteAllBytes(path, [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A]);
        return path;
    }

    /// <summary>A project that validates: one layer, one point, one animation.</summary>
    public TestWorkspace Ready()
    {
        Ok("new", "--pack-id", PackId, "--name", "Demo", "--summary", "Un personaggio");
        Ok("import-layer", "--file", Png("head.png"), "--kind", "head");
        Ok("add-point", "--id", "eye", "--x", "300", "--y", "320");
        Ok("add-keyframe", "--animation", "idle", "--time-ms", "0");
        return this;
    }

    public WorkspaceProject Load() => CharacterProjectService.Load(Project);

    /// <summary>The JSON file NAME inside a built pack.</summary>
    public static JsonElement ZipJson(ZipArchive archive, string name)
    {
        using Stream stream = archive.GetEntry(name)!.Open();
        return JsonDocument.Parse(stream).RootElement.Clone();
    }

    /// <summary>A shell script that writes its arguments, one a line, to argsFile.</summary>
    public static string Recorder(string argsFile)
        => $"#!/bin/sh\nprintf '%s\\n' \"$@\" > '{argsFile}.tmp' && mv '{argsFile}.tmp' '{argsFile}'\n";

    public static string[] WaitForArgs(string argsFile)
    {
        for (int i = 0; i < 100 && !File.Exists(argsFile); i++) Thread.Sleep(100);
        return File.ReadAllLines(argsFile);
    }
}
