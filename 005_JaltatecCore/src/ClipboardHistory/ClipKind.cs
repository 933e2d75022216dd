namespace Jaltatec.Core.ClipboardHistory;

/// <summary>Kind of a clipboard entry. Stored by name in the encrypted history.</summary>
public enum ClipKind
{
    Text,
    Link,
    Code,
    Color,
    Image,
}
