using System.Collections.Generic;
using System.Linq;

namespace Jaltatec.Core.Models;

/// <summary>
/// Inflação e validação da configuração das áreas livres da barra ([#bar-areas]): materializa os
/// modelos mutáveis da Configuração a partir do layout legado e resolve, para renderização, o que é
/// válido de fato contra o catálogo instalado no momento. O resultado do usuário nunca é reescrito
/// aqui — só a visão calculada.
/// </summary>
public static class BarAreas
{
    /// <summary>
    /// Materializa o que a Configuração de Barra mostra como "área": as áreas explícitas quando
    /// existem ([#bar-areas]); caso contrário, infla o layout legado (trilhas esquerda/centro/direita
    /// como três áreas ancoradas implícitas, com os nativos do catálogo) — a mesma visão de
    /// <see cref="WidgetLayout.ResolveRegions" />, agora grafada como áreas. Itens sem descritor
    /// resolvido não aparecem (visão, não reescrita); ids repetidos valem na primeira ocorrência.
    /// Nas áreas explícitas, nativos que o catálogo conhece são canonicalizados para o id equivalente;
    /// pacotes, com id próprio, ficam como estão (já que o catálogo já os filtrou).
    /// Recém-instalados (ou desabilitados) caem no fim da área ancorada correspondente, sempre em
    /// aberto, enquanto o item não estiver em área nenhuma; o usuário arrasta, move ou apaga daí em
    /// diante.
    /// </summary>
    public static List<BarArea> Materialize(WidgetSettings widgets)
    {
        List<BarArea> areas;
        if (widgets.Areas is null)
        {
            BarLayout legacy = WidgetLayout.ResolveRegions(widgets, _ => true);
            areas =
            [
                new BarArea { Id = "left", Name = "Esquerda", Anchor = "left", Items = legacy.Left.ToList() },
                new BarArea { Id = "center", Name = "Centro", Anchor = "center", Items = legacy.Center.ToList() },
                new BarArea { Id = "right", Name = "Direita", Anchor = "right", Items = legacy.Right.ToList() }
            ];
        }
        else
        {
            // Items is reassigned on every area below, so the stored areas are taken through
            // Copy() rather than edited in place.
            areas = widgets.Areas.Select(area => area.Copy()).ToList();
        }

        // This set is shared by all areas and is case-insensitive, so an id is kept only at its
        // first occurrence across the bar. For example, "Clock" in left and "clock" in right
        // leaves it only in left.
        HashSet<string> placed = new(System.StringComparer.OrdinalIgnoreCase);
        foreach (BarArea area in areas)
        {
            // The canonical id is the one recorded in placed. Unknown non-package ids become null
            // and are dropped before the placed.Add filter.
            area.Items = [.. area.Items.Select(id => WidgetCatalog.Find(id)?.Id ?? (WidgetCatalog.IsPackageId(id) ? id : null)).OfType<string>().Where(placed.Add)];
        }

        // This loop runs only after every area is scanned, because placed must hold all ids before
        // it can tell which widgets are new.
        foreach (WidgetDescriptor descriptor in WidgetCatalog.All)
        {
            if (placed.Contains(descriptor.Id))
            {
                continue;
            }

            string anchor = WidgetSettings.FormatRegion(descriptor.Region);
            // The last area with the same anchor takes the item, so the item lands at the end of
            // that anchor's group. If there is no such area, a new one is appended.
            BarArea? host = areas.LastOrDefault(area => area.Anchor == anchor);
            if (host is null)
            {
                host = new BarArea { Name = DefaultName(descriptor.Region), Anchor = anchor };
                areas.Add(host);
            }

            host.Items.Add(descriptor.Id);
        }

        return areas;
    }

    /// <summary>
    /// Resolve o que a barra desenha: áreas materializadas (explícitas ou inflação do legado),
    /// filtradas pelo catálogo — itens desconhecidos ficam fora.
    /// Só entram os itens habilitados.
    /// </summary>
    public static IReadOnlyList<ResolvedArea> Resolve(WidgetSettings widgets)
    {
        List<ResolvedArea> resolved = [];
        resolved.AddRange(
            Materialize(widgets)
                .Select(area =>
                {
                    string id = area.Id;
                    string name = area.Name;
                    // An anchor that does not parse is drawn as right.
                    WidgetRegion anchor = WidgetSettings.TryParseRegion(area.Anchor, out WidgetRegion parsed) ? parsed : WidgetRegion.Right;
                    List<string> items = [];
                    items.AddRange(area.Items.Where(id => WidgetCatalog.Find(id) is not null && widgets.IsEnabled(id)));
                    return new ResolvedArea(id, name, anchor, items.AsReadOnly());
                })
                .OrderBy(area => (int)area.Anchor));

        return resolved.AsReadOnly();
    }

    /// <summary>
    /// Preserva a ordem de <paramref name="original" /> legado ao cruzar com <paramref name="edited" />:
    /// entradas que satisfazem <paramref name="isMissing" /> vão fixas na posição original; as demais,
    /// na ordem na qual apareciam em <paramref name="edited" />.
    /// </summary>
    public static List<string> MergeMissing(IReadOnlyList<string> original, IReadOnlyList<string> edited, System.Func<string, bool> isMissing)
    {
        List<string> merged = new(original.Count + edited.Count);
        int index = 0;
        // For example, original [a, b, c] with b missing and edited [x, y] gives [x, b, y]. Once
        // edited runs out, later non-missing slots are skipped, and any leftover edited entries
        // are appended below.
        foreach (string id in original)
        {
            if (isMissing(id))
            {
                merged.Add(id);
            }
            else if (index < edited.Count)
            {
                merged.Add(edited[index++]);
            }
        }

        while (index < edited.Count)
        {
            merged.Add(edited[index++]);
        }

        return merged;
    }

    /// <summary>Nome padrão de uma área ancorada recém-criada.</summary>
    public static string DefaultName(WidgetRegion region)
        => region switch
        {
            WidgetRegion.Left => "Esquerda",
            WidgetRegion.Center => "Centro",
            _ => "Direita"
        };
}
