using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;

namespace StepLauncher
{
    /// <summary>
    /// Command line: a process id to wait for, then pairs of program path and argument string. Each
    /// program but the last is run to completion in turn; the last is started and not waited on.
    /// </summary>
    class Program
    {
        static int StrToInt(string s, int defaultValue = 0)
        {
            int w = defaultValue;
            if (!int.TryParse(s, out w))
                w = defaultValue;
            return w;
        }

        static void WaitProcess(int id)
        {
            Process p;
            try
            {
                p = Process.GetProcessById(id);
                // Polled, as Mono's WaitForExit returns at once for a process that is not our child.
                while (!p.HasExited)
                    Thread.Sleep(100);
            }
            catch (Exception)
            {
                // An id that is not running, that failed to parse and became 0, or that can't be
                // opened or waited on returns here so the commands run at once.
                return;
            }
        }

        static int Main(string[] args)
        {
            try
            {
                if (args.Length > 0)
                {
                    WaitProcess(StrToInt(args[0], 0));
                    // Pairs are built lazily, so Count, Take and Last each enumerate args again.
                    // An odd trailing path makes Skip(1).First() throw, and the catch in Main
                    // reports it.
                    var exes = args.Skip(1).Partition(2)
                        .Select(x => new { path = x.First(), args = x.Skip(1).First() });

                    // With no pairs, Count is zero and Take(-1) yields nothing, then Last throws
                    // into the catch.
                    foreach (var e in exes.Take(exes.Count() - 1))
                    {
                        Process p = Process.Start(e.path, e.args);
                        p.WaitForExit();
                    }
                    var e2 = exes.Last();
                    Process.Start(e2.path, e2.args);
                }
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.Message);
                return 1;
            }
            return 0;
        }
    }

    public static class Extensions
    {
        public static IEnumerable<IEnumerable<T>> Partition<T>(this IEnumerable<T> list, int partitionSize)
        {
            // Only zero is rejected here; a negative size reaches the List constructor, which
            // throws.
            if (partitionSize == 0)
                throw new ArgumentOutOfRangeException("partitionSize", partitionSize, "parameter must be positive integer");
            List<T> part = new List<T>(partitionSize);
            foreach (var item in list)
            {
                part.Add(item);
                if (part.Count == partitionSize)
                {
                    yield return part.ToArray();
                    part.Clear();
                }
            }
            if (part.Count > 0)
                yield return part.ToArray();
            part.Clear();
        }
    }
}
