using System;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AdminAnimals.Tests;

/// <summary>A fresh world a test, in a folder of its own, with the console's output captured.</summary>
public abstract class HostTest : IDisposable
{
    protected readonly string Folder = Directory.CreateTempSubdirectory("adminanimals").FullName;
    private readonly StringWriter output = new();
    private readonly TextWriter console = Console.Out;

    protected HostTest() => Console.SetOut(output);

    protected string Printed => output.ToString();

    protected Player Start(string name = "Admin", string account = "Steam_1", int port = 0, string connect = null, bool birdAddon = false)
    {
        Program.Start(Folder, name, account, 1, port, connect, birdAddon);
        World.Frame();
        return Player.m_localPlayer;
    }

    /// <summary>Types the line as the host's part does, runs the frames, and returns what was printed.</summary>
    protected string Type(string line, int frames = 1)
    {
        int from = output.GetStringBuilder().Length;
        Program.Line(line);
        World.Frame(frames);
        return output.ToString().Substring(from);
    }

    public virtual void Dispose()
    {
        World.Destroy();
        Console.SetOut(console);
        Directory.Delete(Folder, true);
    }
}
