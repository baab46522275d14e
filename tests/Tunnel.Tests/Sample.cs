namespace Tunnel.Tests;

/// <summary>
/// Запуск сборки тестов как программы: `Tunnel.Tests.exe sample &lt;папка&gt;` пишет учебную базу;
/// с `--pg &lt;строка Npgsql&gt;` ещё и создаёт из неё серверную базу в PostgreSQL (см. SqlFixture.Load).
/// </summary>
public static class Sample
{
    public static int Main(string[] args)
    {
        if (args.Length is not (2 or 4) || args[0] != "sample" || args.Length == 4 && args[2] != "--pg")
        {
            Console.WriteLine("Tunnel.Tests.exe sample <папка> [--pg <строка подключения Npgsql>] — записать учебную базу 1Cv8.1CD в папку"
                + " (и создать из неё базу PostgreSQL для чтения как MS SQL)");
            return 2;
        }
        Directory.CreateDirectory(args[1]);
        SampleBase.Write(args[1]);
        Console.WriteLine("Записано: " + Path.Combine(args[1], "1Cv8.1CD"));
        if (args.Length == 4)
        {
            SqlFixture.Load(Path.Combine(args[1], "1Cv8.1CD"), args[3]);
            Console.WriteLine("Создана база PostgreSQL: " + new Npgsql.NpgsqlConnectionStringBuilder(args[3]).Database);
        }
        return 0;
    }
}
