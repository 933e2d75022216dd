using System;
using Jaltatec.Widgets.Abstractions;


namespace Jaltatec_App.Icons;


/// <summary>
/// Позволяет загружать локальные иконки во время создания widget-моделей.
/// </summary>
/// <param name="Manifest">Manifest, который объявил иконку.</param>
/// <param name="PackageDirectory">Корень пакета с проверенной файловой структурой.</param>
/// <param name="Failed">Необязательный отчёт о неисправимой ошибке иконки.</param>
public sealed record WidgetIconContext(
	WidgetManifest Manifest,
	string PackageDirectory,
	Action<string, string>? Failed = null );
