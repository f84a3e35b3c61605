namespace ZennoZo.Adapters.Etrn.Astral;

internal sealed partial class AstralPlatformClient
{
    /// <summary>
    /// Базовый URL контура по текущему окружению (<see cref="AstralOptions.ResolveBaseUri"/>);
    /// пусто, если адрес не задан (вызовы до этого не доходят: адаптер проверяет настройку).
    /// </summary>
    private string EffectiveBaseUrl(AstralOptions options) =>
        options.ResolveBaseUri(_environment())?.ToString() ?? "";
}
