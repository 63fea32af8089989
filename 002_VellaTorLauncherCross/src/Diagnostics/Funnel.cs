using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using VellaTor.Core.Diagnostics;

namespace VellaTor.Launcher.Cross.Diagnostics;

/// <summary>
/// Воронка пользователя лаунчера: именованные шаги сессии (open → ready → signin → sync → hub …)
/// в локальный журнал и в журнал сервера. Событие несёт только имя шага и платформу — ни пути,
/// ни email, ни идентификаторы файлов не передаются; идентификатор устройства — непрозрачный
/// случайный номер, отдельный от учётной записи.
/// </summary>
public static class Funnel
{
    /// <summary>
    /// One shared client for all posts; a post slower than 8 seconds is abandoned and its failure
    /// swallowed.
    /// </summary>
    private static readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(8) };
    private static string _serverUrl = string.Empty;
    private static string _deviceId = string.Empty;
    private static volatile bool _enabled = true;
    private static readonly string _os = RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? "windows" : RuntimeInformation.IsOSPlatform(OSPlatform.OSX) ? "macos" : RuntimeInformation.IsOSPlatform(OSPlatform.Linux) ? "linux" : "other";

    /// <summary>Настраивает отправку; до вызова события только пишутся в локальный журнал.</summary>
    public static void Configure(string serverUrl, string? deviceId = null)
    {
        // An empty server keeps the funnel local-only; otherwise the configured origin
        // is resolved to its primary API base URL.
        _serverUrl = string.IsNullOrWhiteSpace(serverUrl)
            ? string.Empty
            : VellaTor.Core.NetworkFallback.RelayFallbackEndpoints.ResolvePrimaryApiBaseUrl(serverUrl);
        VellaTor.Core.Diagnostics.ProductAnalytics.ConfigureServerHost(_serverUrl);
        // A blank deviceId keeps the previous one, so device_id is sent empty until a non-blank id
        // is configured.
        if (!string.IsNullOrWhiteSpace(deviceId))
            _deviceId = deviceId.Trim();
    }

    /// <summary>
    /// Включает или выключает только продуктовую телеметрию. Локальный журнал шагов остаётся:
    /// он нужен для диагностики проблем и не покидает установку автоматически.
    /// </summary>
    public static void SetEnabled(bool enabled)
        => _enabled = enabled;

    /// <summary>True, когда обычная еженедельная телеметрия разрешена пользователем.</summary>
    public static bool IsEnabled
        => _enabled;

    /// <summary>Отмечает шаг воронки фоновой отправкой. Исключения проглатываются.</summary>
    public static void Event(string name, string? detail = null)
    {
        if (string.IsNullOrWhiteSpace(name))
            return;
        var trimmedName = name.Trim();
        var kind = string.IsNullOrWhiteSpace(detail) ? string.Empty : " " + detail;
        // Written before the enabled check, so the local step log survives opting out; detail only
        // ever reaches this local line.
        DiagLog.Write("[FUNNEL] " + trimmedName + kind);
        if (!_enabled)
            return;
        // Product analytics is captured whenever enabled, even with no funnel server configured.
        ProductAnalytics.Capture("funnel_step", new Dictionary<string, object?>
        {
            ["step"] = trimmedName
        });
        // Read once so a concurrent Configure cannot change the target of this event; empty means
        // local-only and nothing is posted.
        var baseUrl = _serverUrl;
        if (string.IsNullOrEmpty(baseUrl))
            return;
        // captured once: tests can then flip the static state between event and post-back
        var trafficType = VellaTor.Core.Diagnostics.ProductAnalytics.CurrentTrafficType;
        // Fire-and-forget: posts are unordered relative to each other, the response status is
        // ignored, and every exception is swallowed.
        _ = Task.Run(async () =>
        {
            try
            {
                var json = JsonSerializer.Serialize(new
                {
                    e = trimmedName,
                    os = _os,
                    src = "app",
                    app = "pelverel",
                    t = trafficType,
                    device_id = _deviceId
                });
                using var content = new StringContent(json, Encoding.UTF8, "application/json");
                await _http.PostAsync(baseUrl + "/funnel", content).ConfigureAwait(false);
            }
            catch
            {
            }
        });
    }
}
