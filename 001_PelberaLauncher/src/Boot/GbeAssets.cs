// SKELETON: to be implemented (issue 7)
namespace Pelbera.Launcher.Boot;

public sealed class GbeAssets
{
}
