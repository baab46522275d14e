namespace Tunnel;

/// <summary>
/// Общий замок чтения 1С: соединение с 1С однопоточное, поэтому отчёты всех баз и проверка
/// подключения в мастере идут по одному.
/// </summary>
internal static class ComGate
{
    public static readonly object Lock = new();
}
