using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace FromTSV2SQL.Tests
{
    // Runs the built program as its users do, against the SQL Server stand-in, and reads the rows it stored
    public class LoadTests
    {
        public static string repositoryRoot = FindRepositoryRoot();

        [Fact]
        public void LoadsEveryLineAsARowWithMissingTrailingFieldsEmpty()
        {
            string fullLine = string.Join("\t", Enumerable.Range(0, 26).Select(i => "a" + i));
            string shortLine = "rs1\tA/G\tchr1\t10\t11";
            string lastLine = string.Join("\t", Enumerable.Range(0, 26).Select(i => "b" + i));

            string[] rows = Load(new string[] { fullLine, shortLine, lastLine }, true);

            // The short line has 5 fields, so 21 more tabs give it the 26 fields of the full
            // lines, and each added field is empty.
            Assert.Equal(new string[] { fullLine, shortLine + new string('\t', 21), lastLine }, rows);
        }

        [Fact]
        public void LoadsTheLinesPastOneBatchOf100000()
        {
            // 100001 lines is one more than 100000, so row 100000 checks the one line past the
            // first 100000.
            string[] lines = Enumerable.Range(0, 100001).Select(i => "rs" + i + "\tA/G\tchr1\t" + i + "\t" + (i + 1)).ToArray();

            string[] rows = Load(lines, true);

            Assert.Equal(100001, rows.Length);
            Assert.Equal(lines[0] + new string('\t', 21), rows[0]);
            Assert.Equal(lines[100000] + new string('\t', 21), rows[100000]);
        }

        [Fact]
        public void FailsWhenABatchIsNotCopied()
        {
            // 300 characters do not fit the column's NVARCHAR(255), so SqlBulkCopy refuses the batch
            string[] rows = Load(new string[] { "rs1\t" + new string('A', 300) }, false);

            Assert.Empty(rows);
        }

        // Writes the lines to a TSV file, starts the stand-in on a free port, runs the program on the file,
        // checks whether it succeeded and returns the lines of the stand-in's SNPTable.tsv, if any
        public static string[] Load(string[] lines, bool succeeds)
        {
            string folder = Directory.CreateTempSubdirectory("FromTSV2SQL").FullName;
            string tsvFile = Path.Combine(folder, "input.tsv");
            File.WriteAllLines(tsvFile, lines);
            TcpListener freePort = new TcpListener(IPAddress.Loopback, 0);
            freePort.Start();
            int port = ((IPEndPoint)freePort.LocalEndpoint).Port;
            freePort.Stop();

            using (Process server = Start("SqlServerStandIn.dll", port.ToString(), Path.Combine(repositoryRoot, "src", "ConsoleApplication1", "SNPTable.sql"), Path.Combine(folder, "data")))
            {
                try
                {
                    server.StandardOutput.ReadLine();
                    using (Process program = Start("ConsoleApplication1.dll", tsvFile, "127.0.0.1," + port))
                    {
                        // After 120000 ms, two minutes, the process tree is killed, so a hung
                        // program fails the test instead of blocking it.
                        bool exited = program.WaitForExit(120000);
                        if (!exited)
                            program.Kill(true);
                        Assert.True(exited);
                        Assert.Equal(succeeds, program.ExitCode == 0);
                    }
                }
                finally
                {
                    server.Kill(true);
                }
            }
            try
            {
                string table = Path.Combine(folder, "data", "SNPTable.tsv");
                return File.Exists(table) ? File.ReadAllLines(table) : new string[0];
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }

        public static Process Start(string assembly, params string[] args)
        {
            ProcessStartInfo startInfo = new ProcessStartInfo("dotnet");
            startInfo.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, assembly));
            foreach (string arg in args)
                startInfo.ArgumentList.Add(arg);
            startInfo.Environment["NTLM_USER_FILE"] = Path.Combine(repositoryRoot, "stubs", "ntlm_users");
            startInfo.RedirectStandardOutput = true;
            return Process.Start(startInfo);
        }

        public static string FindRepositoryRoot()
        {
            string folder = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(folder, "FromTSV2SQL.slnx")))
                folder = Path.GetDirectoryName(folder.TrimEnd(Path.DirectorySeparatorChar));
            return folder;
        }
    }
}
