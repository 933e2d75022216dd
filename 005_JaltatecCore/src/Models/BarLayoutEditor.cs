using System.Linq;

namespace Jaltatec.Core.Models;

/// <summary>
/// Operações de edição do layout da barra sobre uma cópia de trabalho da configuração. O modelo de
/// <see cref="BarAreas" /> é materializado sobre a cópia e reinjetado em
/// <c>Widgets.Areas</c>, de modo que legado e áreas nunca coexistem.
/// </summary>
public static class BarLayoutEditor
{
    /// <summary>
    /// Reposiciona <paramref name="id" /> na área indicada: remove-o da área de origem, posiciona-o
    /// antes de <paramref name="beforeId" /> (um item da área de destino, para o arraste entre
    /// áreas), ou no fim, e o habilita. Um id que não é um widget conhecido pelo catálogo, ou uma área
    /// inexistente, não mudam nada.
    /// </summary>
    public static JaltatecSettings MoveItem(JaltatecSettings settings, string id, string areaId, string? beforeId)
    {
        (JaltatecSettings copy, System.Collections.Generic.List<BarArea> areas) = Edit(settings);
        string? canonical = WidgetCatalog.Find(id)?.Id;
        BarArea? area = areas.FirstOrDefault(area => area.Id == areaId);
        if (canonical is null || area is null)
        {
            // Invalid input returns the clone without calling Done, so Areas is not written and
            // Normalize does not run.
            return copy;
        }

        // Removal comes first and covers every area, so the id ends up in exactly one place. It
        // also means beforeIndex is measured without the id: moving a before c in [a, b, c] gives
        // [b, a, c].
        foreach (BarArea scanned in areas)
        {
            scanned.Items.RemoveAll(item => string.Equals(item, canonical, System.StringComparison.OrdinalIgnoreCase));
        }

        // If beforeId is not in the target area, including when it is the moved id itself, the
        // item is appended at the end.
        int beforeIndex = beforeId is null ? -1 : area.Items.FindIndex(item => string.Equals(item, beforeId, System.StringComparison.OrdinalIgnoreCase));
        area.Items.Insert(beforeIndex < 0 ? area.Items.Count : beforeIndex, canonical);
        copy.Widgets.SetEnabled(canonical, true);
        return Done(copy, areas);
    }

    /// <summary>
    /// Remove <paramref name="id" /> da barra: ele é desabilitado, mas continua registrado na sua
    /// área.
    /// </summary>
    public static JaltatecSettings RemoveItem(JaltatecSettings settings, string id)
    {
        (JaltatecSettings copy, System.Collections.Generic.List<BarArea> areas) = Edit(settings);
        // Area membership is left unchanged, so AddItem brings the item back at the same position.
        copy.Widgets.SetEnabled(id, false);
        return Done(copy, areas);
    }

    /// <summary>
    /// Traz o desabilitado <paramref name="id" /> de volta (o "adicionar" da Configuração): ele
    /// reaparece na área em que estava.
    /// </summary>
    public static JaltatecSettings AddItem(JaltatecSettings settings, string id)
    {
        (JaltatecSettings copy, System.Collections.Generic.List<BarArea> areas) = Edit(settings);
        copy.Widgets.SetEnabled(id, true);
        return Done(copy, areas);
    }

    /// <summary>
    /// Cria uma área nova (vazia) na âncora indicada — depois da última do mesmo grupo, ou no fim — e
    /// devolve o id dela em <paramref name="areaId" />, para a tela focá-la e entrar em modo de
    /// renomeação.
    /// </summary>
    public static JaltatecSettings AddArea(JaltatecSettings settings, WidgetRegion anchor, out string areaId)
    {
        (JaltatecSettings copy, System.Collections.Generic.List<BarArea> areas) = Edit(settings);
        // Numbering starts at count + 1 and skips names already taken. With three areas and an
        // existing "Área 4", the new area is "Área 5".
        int number = areas.Count + 1;
        while (areas.Any(area => area.Name == $"Área {number}"))
        {
            number++;
        }

        BarArea created = new BarArea { Name = $"Área {number}", Anchor = WidgetSettings.FormatRegion(anchor) };
        areaId = created.Id;
        // The new area goes right after the last area with the same anchor, or at the end if there
        // is none.
        int afterLast = areas.FindLastIndex(area => area.Anchor == created.Anchor);
        areas.Insert(afterLast < 0 ? areas.Count : afterLast + 1, created);
        return Done(copy, areas);
    }

    /// <summary>
    /// Apaga uma área: seus itens são desabilitados; a área some.
    /// </summary>
    public static JaltatecSettings RemoveArea(JaltatecSettings settings, string areaId)
    {
        (JaltatecSettings copy, System.Collections.Generic.List<BarArea> areas) = Edit(settings);
        BarArea? area = areas.FirstOrDefault(item => item.Id == areaId);
        if (area is null)
        {
            return copy;
        }

        // Catalog widgets from the deleted area end up in no area, so the next Materialize appends
        // them, still disabled, to the last area of their anchor.
        foreach (string item in area.Items)
        {
            copy.Widgets.SetEnabled(item, false);
        }

        areas.Remove(area);
        return Done(copy, areas);
    }

    /// <summary>
    /// Move a área inteira (cabeçalho arrastável): muda a âncora e a posiciona antes de
    /// <paramref name="beforeAreaId" />, ou no fim do grupo da âncora indicada.
    /// </summary>
    public static JaltatecSettings MoveArea(JaltatecSettings settings, string areaId, WidgetRegion anchor, string? beforeAreaId)
    {
        (JaltatecSettings copy, System.Collections.Generic.List<BarArea> areas) = Edit(settings);
        BarArea? area = areas.FirstOrDefault(item => item.Id == areaId);
        if (area is null)
        {
            return copy;
        }

        // The area is removed before indexing, so positions refer to the list without it. A
        // beforeAreaId equal to areaId falls back to the end of the anchor group.
        areas.Remove(area);
        area.Anchor = WidgetSettings.FormatRegion(anchor);
        int beforeIndex = beforeAreaId is null ? -1 : areas.FindIndex(item => item.Id == beforeAreaId);
        if (beforeIndex < 0)
        {
            // Anchor has already been updated, so this finds the end of the new anchor's group.
            int afterLast = areas.FindLastIndex(item => item.Anchor == area.Anchor);
            beforeIndex = afterLast < 0 ? areas.Count : afterLast + 1;
        }

        areas.Insert(beforeIndex, area);
        return Done(copy, areas);
    }

    /// <summary>Renomeia a área; nome em branco é ignorado (mantém o anterior).</summary>
    public static JaltatecSettings RenameArea(JaltatecSettings settings, string areaId, string name)
    {
        (JaltatecSettings copy, System.Collections.Generic.List<BarArea> areas) = Edit(settings);
        BarArea? area = areas.FirstOrDefault(item => item.Id == areaId);
        // Done runs even when the name is ignored, so the materialized areas are still written
        // back.
        if (area is not null && !string.IsNullOrWhiteSpace(name))
        {
            area.Name = name.Trim();
        }

        return Done(copy, areas);
    }

    /// <summary>
    /// Apaga as áreas: tudo volta ao layout padrão, preservando apenas as opções dos widgets e as
    /// opções de clima.
    /// </summary>
    public static JaltatecSettings ResetLayout(JaltatecSettings settings)
    {
        JaltatecSettings copy = settings.Clone();
        System.Collections.Generic.Dictionary<string, System.Collections.Generic.Dictionary<string, string>> options = copy.Widgets.Options;
        // Only Options and WeatherOptions survive, and Options is the clone's own dictionary.
        // Every other widget setting, Areas included, returns to its WidgetSettings default.
        copy.Widgets = new WidgetSettings { Options = options, WeatherOptions = copy.Widgets.WeatherOptions };
        copy.Normalize();
        return copy;
    }

    private static (JaltatecSettings Copy, System.Collections.Generic.List<BarArea> Areas) Edit(JaltatecSettings settings)
    {
        JaltatecSettings copy = settings.Clone();
        // Materializing from the copy means every edit starts from explicit areas, with the legacy
        // layout and newly installed widgets already folded in.
        return (copy, BarAreas.Materialize(copy.Widgets));
    }

    private static JaltatecSettings Done(JaltatecSettings copy, System.Collections.Generic.List<BarArea> areas)
    {
        // Writing Areas back makes the materialized areas the stored layout from this edit on.
        copy.Widgets.Areas = areas;
        copy.Normalize();
        return copy;
    }
}
