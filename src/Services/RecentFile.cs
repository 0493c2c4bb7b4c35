using System;

namespace NfoViewer.Services;

/// <summary>A recently opened file.</summary>
public sealed record RecentFile(string Path, DateTimeOffset OpenedAt);
