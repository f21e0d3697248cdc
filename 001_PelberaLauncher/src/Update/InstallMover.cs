// SKELETON: to be implemented (issue 5)
namespace Pelbera.Launcher.Update;

public static class InstallMover
{
    public sealed class MoveException(string code, string message) : Exception(message)
    {
        public string Code { get; } = code;
    }

    public static void Move(string source, string target, Action<long, long> progress, CancellationToken ct) => throw new NotImplementedException();
}
