// The example start. The mod loader and the game can't be had here, so this does their part and
// no more: it builds the game stand-in's title screen, loads the plug-in the way the mod loader
// does (its [BepInPlugin] metadata, Info.Location in the plug-in folder given, a GameObject with
// the plug-in added, so that Awake runs), raises the Titlescreen scene load and runs frames for a
// while at about 60 a second, while the loader prints the plug-in's log.
// Usage: dotnet run --project exemplo -- <plug-in folder> [seconds]
using System;
using System.Diagnostics;
using System.IO;
using BepInEx;
using JiMEHistorias;
using UnityEngine;

public static class Programa
{
    public static int Main(string[] args)
    {
        if (args.Length < 1)
        {
            Console.Error.WriteLine("uso: dotnet run --project exemplo -- <pasta do plug-in> [segundos]");
            return 2;
        }
        string pasta = args[0];
        float segundos = args.Length > 1 ? float.Parse(args[1], System.Globalization.CultureInfo.InvariantCulture) : 10f;
        Directory.CreateDirectory(pasta);

        Conteudo.Titulo();
        Carregador.Carregar<Plugin>(pasta);
        Motor.CarregarCena("Titlescreen");

        var relogio = Stopwatch.StartNew();
        int quadros = 0;
        while (relogio.Elapsed.TotalSeconds < segundos)
        {
            Motor.Quadro(1f / 60f);
            quadros++;
            var falta = TimeSpan.FromSeconds(quadros / 60.0) - relogio.Elapsed;
            if (falta > TimeSpan.Zero) System.Threading.Thread.Sleep(falta);
        }
        Console.WriteLine($"[exemplo] {quadros} quadros em {relogio.Elapsed.TotalSeconds:0.0} s");
        return 0;
    }
}
