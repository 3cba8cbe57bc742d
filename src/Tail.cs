/*
 * Follows a growing firewall log like tail -f, printing each new line coloured by its verdict and
 * followed by the resolved host name of its second IP address. The outer loop picks the file (the
 * first argument, or otherwise the default log named after today's date) and opens it. The inner
 * loop polls the file's length every 100 ms and reads only what was appended. With no argument, a
 * day change breaks the inner loop so the next day's log is opened, and an open or read failure
 * asks whether to retry.
 */
using System;
using System.IO;
using System.Threading;
using System.Text.RegularExpressions;
using System.Net;

namespace TailCsharp
{
    class Tail
    {
        [STAThread]
        static void Main(string[] args)
        {
            string File = "";
            // Holds the day the default log was opened for; the inner loop compares it with today
            // to spot a day change.
            DateTime date = DateTime.Today;
            string fecha;
            long LastFilePointer;

            while (true)
            {
                if (args.Length == 0)
                {
                    date = DateTime.Today;
                    fecha = date.ToString("yyyyMMdd");
                    // The date is formatted as eight digits (year, month, day), so the default
                    // name changes once a day.
                    File = @"c:\Windows\security\logs\wipfw" + fecha + ".log";
                }
                if (args.Length != 0) { File = args[0]; }
                try
                {
                    // FileShare.ReadWrite lets the logging process keep writing while this reader
                    // holds the file open.
                    using (var reader = new StreamReader(new FileStream(File, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                    {
                        // Starting at the current end means only lines written after opening are
                        // shown.
                        LastFilePointer = reader.BaseStream.Length;

                        Console.Title = "Tail con C# - Monitorizando " + File + " - By Autor Ejemplo - 2.011 - http://tail-autor.example";
                        // The window size is only wished for: a smaller screen or redirected output keeps its own.
                        try { Console.SetWindowSize(140, 30); }
                        catch (ArgumentOutOfRangeException) { }
                        catch (IOException) { }
                        Console.BackgroundColor = ConsoleColor.Blue;
                        Console.ForegroundColor = ConsoleColor.White;

                        while (true)
                        {
                            Thread.Sleep(100);
                            // A log that got shorter was truncated or replaced, so it is read again from its start.
                            if (reader.BaseStream.Length < LastFilePointer) { LastFilePointer = 0; }
                            // Once the old day's log is read out, the new day's default log is opened.
                            if (reader.BaseStream.Length == LastFilePointer && args.Length == 0 && DateTime.Today != date) { break; }
                            // Nothing new has been appended, so polling goes on.
                            if (reader.BaseStream.Length == LastFilePointer) { continue; }
                            reader.BaseStream.Seek(LastFilePointer, SeekOrigin.Begin);
                            string line = "", host = "";
                            while ((line = reader.ReadLine()) != null)
                            {
                                if (line.IndexOf("Accept") != -1)
                                {
                                    Console.BackgroundColor = ConsoleColor.Blue;
                                    if (line.IndexOf("UDP") != -1) { Console.BackgroundColor = ConsoleColor.DarkGreen; }

                                }
                                // Checked after Accept, so a line containing both words gets the
                                // Deny colours; a line with neither keeps the previous line's
                                // background.
                                if (line.IndexOf("Deny") != -1)
                                {
                                    Console.BackgroundColor = ConsoleColor.Red;
                                    if (line.IndexOf("UDP") != -1) { Console.BackgroundColor = ConsoleColor.DarkYellow; }
                                }

                                // Every printed line beeps, whatever its verdict.
                                Console.Beep();
                                line = line.Replace("[no if info]", "|");
                                line = line.Replace("\t", " ");
                                var RegexObj = new Regex(@"\b\d{1,3}\.\d{1,3}\.\d{1,3}\.\d{1,3}\b");
                                MatchCollection Matches = RegexObj.Matches(line);
                                try
                                {
                                    // Index 1 is the second address found; a line with fewer than
                                    // two addresses throws and falls to the catch, as does a
                                    // failed lookup.
                                    IPHostEntry iphe = Dns.GetHostEntry(Matches[1].ToString());
                                    host = iphe.HostName;
                                }
                                catch (Exception)
                                {
                                    host = "no se resuelve";
                                }
                                Console.WriteLine(line + "| dst: " + host);
                            }
                            // The next pass reads from where this one stopped.
                            LastFilePointer = reader.BaseStream.Position;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // The full exception is shown before the retry prompt.
                    Console.WriteLine(ex.ToString());
                    Console.Write("No hay eventos. Puede que no exista el fichero " + File + "\n ¿Deseas reabrir el fichero? Y/N:");
                    // Only Y or y reopens the file; any other answer, or none, ends the program.
                    if (Console.ReadLine()?.ToUpper() == "Y") { continue; }
                    break;
                }
            }
        }
    }
}
