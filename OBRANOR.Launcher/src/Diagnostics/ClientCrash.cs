using System;

namespace OBRANOR.Launcher.Diagnostics;

/// <summary>A crash of the game client process.</summary>
/// <param name="ExitCode">The process exit code, when known.</param>
/// <param name="DialogTitle">The title of the error dialog the client showed, if any.</param>
/// <param name="DumpPath">The path of the minidump, if one was written.</param>
/// <param name="NoticedAtUtc">When the crash was noticed.</param>
public sealed record ClientCrash(
    int? ExitCode,
    string? DialogTitle,
    string? DumpPath,
    DateTimeOffset NoticedAtUtc);
