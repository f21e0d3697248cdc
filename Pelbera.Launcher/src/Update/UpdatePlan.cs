using System.Security.Cryptography;
using Pelbera.Launcher.Boot;
using Pelbera.Shared;

namespace Pelbera.Launcher.Update;

/// <summary>What must be fetched and what is merely retired.</summary>
public sealed class UpdatePlan
{
  public required IReadOnlyList<ManifestFile> Apply { get; init; }

  public required IReadOnlyList<string> Delete { get; init; }

  /// <summary>The distinct objects those files reference, each with its compressed size —
  /// the byte cost of `Apply`.</summary>
  public IReadOnlyList<(string Sha, long ZSize)> Objects =>
    [.. Apply.GroupBy(f => f.Sha256).Select(g => (g.Key, g.First().ZSize))];

  public long DownloadBytes => Objects.Sum(o => o.ZSize);

  /// <summary>
  /// A delete-only plan is not empty even though DownloadBytes is 0.
  /// </summary>
  public bool IsEmpty => Apply.Count == 0 && Delete.Count == 0;
}
