using System.Collections.Generic;

namespace Jaltatec.Core.Models;

/// <summary>
/// Uma área resolvida para desenhar: id, nome, âncora materializada e a lista de itens válidos.
/// <para>
/// Consolida as regras de [#bar-areas]. As áreas legadas (trilhas esquerda/centro/direita sem área
/// definida) são promovidas a áreas virtuais <c>left</c>, <c>center</c> e <c>right</c> nesta
/// resolução, de forma que o componente de UI itere apenas sobre uma lista homogênea.
/// Cada item é um id de widget (nativo já canonicalizado ou pacote "<c>namespace/id</c>").
/// </para>
/// </summary>
public sealed record ResolvedArea(string Id, string Name, WidgetRegion Anchor, IReadOnlyList<string> Items);
