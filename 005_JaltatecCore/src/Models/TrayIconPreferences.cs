namespace Jaltatec.Core.Models;

/// <summary>
/// Preferências de exibição dos ícones da notification area. A chave de cada entrada é a
/// propriedade <c>PreferenceKey</c> do <c>NotificationAreaItem</c> correspondente.
/// </summary>
public sealed class TrayIconPreferences
{
    public Dictionary<string, bool> Visibility { get; init; } = new(StringComparer.Ordinal);

    public List<string> Order { get; init; } = [];

    /// <summary>
    /// Returns a copy with null collections replaced by empty ones, blank keys dropped and repeated
    /// Order keys kept only at their first position, always with ordinal comparison.
    /// </summary>
    internal TrayIconPreferences Normalize() => new()
    {
        Visibility = (Visibility ?? [])
            .Where(entry => !string.IsNullOrWhiteSpace(entry.Key))
            .ToDictionary(entry => entry.Key, entry => entry.Value, StringComparer.Ordinal),
        Order = (Order ?? [])
            .Where(key => !string.IsNullOrWhiteSpace(key))
            .Distinct(StringComparer.Ordinal)
            .ToList(),
    };

    /// <summary>
    /// Particiona os ícones descobertos em (visíveis, ocultos), aplicando a decisão do usuário por
    /// chave. Ícones ainda sem decisão seguem a promoção automática: os promovidos ocupam até
    /// <c>automaticLimit</c> vagas no total (incluindo as já escolhidas como visíveis) e os
    /// excedentes ficam ocultos; os não promovidos só entram nos ocultos se
    /// <paramref name="showHidden" />.
    /// </summary>
    public (IReadOnlyList<Interfaces.NotificationAreaItem> Visible,
            IReadOnlyList<Interfaces.NotificationAreaItem> Hidden)
        Partition(IEnumerable<Interfaces.NotificationAreaItem> items,
            int automaticLimit, bool showHidden, bool excludeSystem)
    {
        var visible = new List<Interfaces.NotificationAreaItem>();
        var hidden = new List<Interfaces.NotificationAreaItem>();
        var candidates = items
            .Where(item => !excludeSystem || !item.IsSystem)
            .ToArray();
        // Only explicit choices among the current candidates use up automatic slots; keys of
        // absent icons do not. For example, a limit of 5 with 2 chosen visible leaves 3 automatic
        // slots.
        var chosenVisibleCount = candidates.Count(item =>
            item.PreferenceKey is { } key && Visibility.GetValueOrDefault(key));
        var capacity = Math.Max(0, automaticLimit - chosenVisibleCount);

        foreach (var item in candidates)
        {
            // An explicit choice always wins, even past the automatic limit.
            if (item.PreferenceKey is { } key && Visibility.TryGetValue(key, out var explicitChoice))
            {
                (explicitChoice ? visible : hidden).Add(item);
            }
            else if (IsPromoted(item) && capacity > 0)
            {
                visible.Add(item);
                capacity--;
            }
            else if (IsPromoted(item) || showHidden)
            {
                hidden.Add(item);
            }
        }

        var positions = Order
            .Select((key, index) => (key, index))
            .ToDictionary(entry => entry.key, entry => entry.index, StringComparer.Ordinal);

        // OrderBy is stable, so visible icons with no stored position keep discovery order after
        // the ordered ones. Hidden stays in discovery order.
        return (
            visible.OrderBy(item => item.PreferenceKey is { } key
                ? positions.GetValueOrDefault(key, int.MaxValue)
                : int.MaxValue).ToArray(),
            hidden);
    }

    /// <summary>
    /// When the item gives no promotion hint, any icon not marked hidden counts as promoted.
    /// </summary>
    private static bool IsPromoted(Interfaces.NotificationAreaItem item) =>
        item.IsPromoted ?? !item.IsHidden;

    /// <summary>
    /// Cria a próxima preferência após mover uma chave. Um índice null significa oculto; um índice
    /// não-null é inserido/preservado na sequência visual informada pelos ícones realmente visíveis.
    /// Todos os ícones exibidos passam a ter ordem explícita, de modo que a exibição não oscile
    /// entre a ordem automática e a escolhida pelo usuário.
    /// </summary>
    public TrayIconPreferences Move(string key, int? insertionIndex, IEnumerable<string> visibleKeys)
    {
        // A null index only flips visibility to false and leaves Order untouched.
        var nextVisibility = new Dictionary<string, bool>(Visibility, StringComparer.Ordinal)
        {
            [key] = insertionIndex.HasValue,
        };
        var nextOrder = Order.ToList();

        if (insertionIndex is { } index)
        {
            // The key is removed first so that reinserting it cannot duplicate it. The index is
            // clamped, so with 3 other keys an index of 7 appends at position 3.
            var finalVisibleKeys = visibleKeys.Where(other => other != key).ToList();
            finalVisibleKeys.Insert(Math.Clamp(index, 0, finalVisibleKeys.Count), key);
            // Null entries from visibleKeys are dropped here.
            var uniqueVisibleKeys = finalVisibleKeys
                .OfType<string>()
                .Distinct(StringComparer.Ordinal)
                .ToArray();
            var visibleSet = uniqueVisibleKeys.ToHashSet(StringComparer.Ordinal);
            // Visible keys move to the end of Order in their displayed sequence. Keys of icons not
            // currently visible keep their earlier relative order ahead of them.
            nextOrder.RemoveAll(visibleSet.Contains);
            nextOrder.AddRange(uniqueVisibleKeys);
        }

        return new TrayIconPreferences
        {
            Visibility = nextVisibility,
            Order = nextOrder,
        };
    }
}
