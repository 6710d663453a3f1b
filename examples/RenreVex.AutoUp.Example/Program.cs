/*
 * Reads a release description from the JSON file in args[0] and builds a detector over the install
 * folder in args[1]. It then runs a quick check that prints each file's progress. Next it runs a
 * full check, either directly or through a FastCompareHandler that collects differences and
 * downloads them in a second step. Finally it repeats the quick check with an argument of 4.
 */
using RenreVex.AutoUp.Core.Entity;
using RenreVex.AutoUp.Detector.Comparer;
using System;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace RenreVex.AutoUp.Example
{
    /// <summary>
    /// Usage: RELEASE.json INSTALL_FOLDER [--simple]
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            // Fewer than two arguments throw IndexOutOfRangeException here or on the next line.
            var info = JsonSerializer.Deserialize<UpgradeInfo>(File.ReadAllText(args[0]));
            var detector = new Detector.Detector(args[1], info);

            var passed = detector.QuickCheck((total, processed, path) => Console.WriteLine($"[{processed}/{total}] {path}"));
            Console.WriteLine("QuickCheck: " + passed);

            // Contains scans every argument, so the flag is accepted in any position.
            if (args.Contains("--simple"))
            {
                detector.Check();
            }
            else
            {
                var handler = new FastCompareHandler();
                detector.Check(handler);
                // Download is called only after Check(handler), which the test suite also expects.
                handler.Download(item => Console.WriteLine("Downloaded " + item.FileName));
            }

            Console.WriteLine("QuickCheck(4): " + detector.QuickCheck(4));
        }
    }
}
