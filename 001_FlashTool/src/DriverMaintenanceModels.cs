/*
 * Two positional records hold driver maintenance data: one records an operation's UTC time, paths,
 * driver detection flags with reasons, script and tool availability, and matching files and
 * directories; the other pairs it with a file path.
 */
using System;
using System.Collections.Generic;

namespace FlashTool;

/// <summary>
/// Each count is stored apart from its list, so nothing keeps it equal to the list's length.
/// </summary>
public sealed record DriverMaintenanceSnapshot(
    string Operation,
    DateTime CreatedAtUtc,
    string ResolvedRoot,
    string BaseDirectory,
    string DriversRoot,
    bool DriversRootExists,
    string DriverPresenceReason,
    bool DriversDetected,
    string AdbDriverPresenceReason,
    bool AdbDriversDetected,
    string InstalledVersion,
    string InstalledDate,
    string DriverInf,
    string DriverAction,
    string ForceCleanScriptPath,
    bool ForceCleanScriptAvailable,
    string CheckDevConScriptPath,
    bool CheckDevConScriptAvailable,
    string DevConPath,
    bool DevConAvailable,
    int MatchingInfCount,
    IReadOnlyList<string> MatchingInfFiles,
    int DriverStoreMatchCount,
    IReadOnlyList<string> DriverStoreDirectories,
    IReadOnlyList<string> ReportDirectories);

/// <summary>
/// Record equality compares the list properties by reference, not by their contents.
/// </summary>
public sealed record DriverSnapshotResult(
    DriverMaintenanceSnapshot Snapshot,
    string FilePath);
