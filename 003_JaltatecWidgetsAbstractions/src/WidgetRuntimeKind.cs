/*
 * Three runtime kinds: native, declarative and script.
 */
namespace Jaltatec.Widgets.Abstractions;

public enum WidgetRuntimeKind
{
    Native,
    Declarative,
    Script,
}
