#pragma warning disable CA1416
namespace Jaltatec_App.Widgets.Memory;

public sealed partial class MemoryPopover
{
}
