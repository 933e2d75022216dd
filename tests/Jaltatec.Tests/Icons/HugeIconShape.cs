// Test-side copy of 002_JaltatecApp/src/Icons/HugeIconShape.cs. That file imports WinUI namespaces, which
// this net10.0 project lacks, so the linked HugeIconElement.cs and HugeIconData.cs use this enum instead.
// Keep the members in step with the App's enum.
namespace Jaltatec_App.Icons;

/// <summary>Kinds of shape a catalog icon may be drawn from.</summary>
internal enum HugeIconShape
{
    Path,
    Circle,
    Ellipse,
    Rect,
}
