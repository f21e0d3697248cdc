// SKELETON: to be implemented (issue 8)
using Pelbera.Launcher.Bridge;

namespace Pelbera.Launcher.Assistant;

public static class GsiJson
{
    public static RawJson Raw(MatchUpdate state) => throw new NotImplementedException();
}
