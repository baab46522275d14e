namespace Tunnel.Tests;

/// <summary>Запуск сборки тестов как программы: `Tunnel.Tests.exe sample &lt;папка&gt;` пишет учебную базу.</summary>
public static class Sample
{
    public static int Main(string[] args)
    {
        if (args.Length != 2 || args[0] != "sample")
        {
            Console.WriteLine("Tunnel.Tests.exe sample <папка> — записать учебную базу 1Cv8.1CD в папку");
            return 2;
        }
        Directory.CreateDirectory(args[1]);
        SampleBase.Write(args[1]);
        Console.WriteLine("Записано: " + Path.Combine(args[1], "1Cv8.1CD"));
        return 0;
    }
}
