using System;

namespace Diablo09Launcher.Core;

/// <summary>An error whose message is written for the player and shown as it is.</summary>
public sealed class LauncherException : Exception
{
    public LauncherException(string message)
        : base(message)
    {
    }

    public LauncherException(string message, Exception inner)
        : base(message, inner)
    {
    }
}
