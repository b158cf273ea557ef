namespace GdbSchemaParser;

/// <summary>
/// Результат измерения живого обновления опубликованного real-source layout.
/// </summary>
/// <param name="Passed">Истинно, когда обновление дошло до полного проекта и причины простаивают.</param>
/// <param name="ImmediateFeedbackMilliseconds">Мгновенная обратная связь маркера, изменения и плана.</param>
/// <param name="HotProvisionalMilliseconds">Горячий черновик в пределах бюджета провайдера.</param>
/// <param name="ColdCommitMilliseconds">Холодная публикация полного проекта.</param>
/// <param name="HotCommitMilliseconds">Горячая публикация из надежного кэша.</param>
/// <param name="ColdPixelHash">Попиксельный отпечаток холодной карты.</param>
/// <param name="HotPixelHash">Попиксельный отпечаток горячей карты.</param>
/// <param name="PersistenceIntegrity">Истинно, когда кэш остался исполняемым и целостным.</param>
/// <param name="Failure">Краткое объяснение, если проверка не пройдена.</param>
internal readonly record struct RealLayoutLiveRefreshSmokeResult(
    bool Passed,
    double ImmediateFeedbackMilliseconds,
    double? HotProvisionalMilliseconds,
    double? ColdCommitMilliseconds,
    double? HotCommitMilliseconds,
    string ColdPixelHash,
    string HotPixelHash,
    bool PersistenceIntegrity,
    string Failure);
