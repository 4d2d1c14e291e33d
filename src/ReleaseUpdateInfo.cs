/*
 * Immutable positional record holding one release's update details, most fields kept as plain
 * strings.
 */
namespace Taskly.Windows;

internal sealed record ReleaseUpdateInfo(
  string Version,
  string Title,
  string Summary,
  string Url,
  string UpdateType,
  string Importance,
  bool Required,
  string MinSupportedVersion,
  string ReleasedAt,
  UpdateSeverity Severity
);
