/*
 * Holds a backup's progress: items done, the total, and a display label.
 */
namespace MelveRo.Core.Services;

using System.Text.Json;
using MelveRo.Core.Abstractions;
using MelveRo.Core.Models;

public readonly record struct BackupProgressInfo(int Done, int Total, string Label);
