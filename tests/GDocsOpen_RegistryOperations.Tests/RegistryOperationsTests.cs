/*
 * Runs the built registry helper under Mono, one process per call, against a private copy of the
 * stub registry, then checks the keys it wrote. Each test starts with a fresh copy made by the
 * constructor, which is deleted in Dispose. Run sets the environment so that both the machine hive
 * and the user hive point into that copy. ClassValue and UserValue read the result back from
 * Mono's on-disk registry format through Value.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace GDocsOpen_RegistryOperations.Tests
{
    /// <summary>
    /// Starts the built helper under Mono against a fresh copy of stubs/registry and reads the
    /// outcome from the registry's files.
    /// </summary>
    public class RegistryOperationsTests : IDisposable
    {
        /// <summary>
        /// Path of the per-user extension keys, relative to the user hive. It is written with
        /// backslashes, which Value turns into folders.
        /// </summary>
        private const string FileExts = @"software\microsoft\windows\currentversion\explorer\fileexts\";

        /// <summary>
        /// The extensions that stubs/registry seeds, with their handlers.
        /// </summary>
        private static readonly string[][] Seeded =
        {
            new[] { ".doc", "Word.Document.8" },
            new[] { ".docx", "Word.Document.12" },
            new[] { ".txt", "txtfile" },
            new[] { ".rtf", "Word.RTF.8" },
            new[] { ".xls", "Excel.Sheet.8" },
            new[] { ".xlsx", "Excel.Sheet.12" },
            new[] { ".csv", "Excel.CSV" },
            new[] { ".ppt", "PowerPoint.Show.8" },
            new[] { ".pps", "PowerPoint.SlideShow.8" },
        };

        /// <summary>
        /// xUnit makes a new instance for each test, so every test gets its own randomly named
        /// folder and cannot see another test's changes.
        /// </summary>
        private readonly string _root = Path.Combine(Path.GetTempPath(), "gdo-test-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// The trailing separator is trimmed so that Path.GetDirectoryName in the constructor moves
        /// up to the parent folder instead of only dropping the slash.
        /// </summary>
        private readonly string _exeDir = AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);

        public RegistryOperationsTests()
        {
            // Walks up from the build output until a folder holding stubs is found. If there is
            // none, GetDirectoryName returns null at the root and Path.Combine throws.
            string dir = _exeDir;
            while (!Directory.Exists(Path.Combine(dir, "stubs")))
                dir = Path.GetDirectoryName(dir);
            CopyTree(Path.Combine(dir, "stubs", "registry"), _root);
        }

        public void Dispose()
        {
            Directory.Delete(_root, true);
        }

        [Fact]
        public void NoSwitchesRebuildsEveryProgIdAndReplacesStaleValues()
        {
            // Seeds an old icon under the GDO.doc ProgID so the run has to overwrite an existing
            // value, not only create new ones.
            Directory.CreateDirectory(Path.Combine(_root, "machine", "ClassesRoot", "gdo.doc", "defaulticon"));
            File.WriteAllText(Path.Combine(_root, "machine", "ClassesRoot", "gdo.doc", "defaulticon", "values.xml"),
                "<values>\n<value name=\"\"\ntype=\"string\">stale.ico</value>\n</values>\n");

            Run();

            string opener = "\"" + Path.Combine(_exeDir, "GDocsOpen.exe") + "\" \"%1\"";
            // The order matters: indices 0–5 are Document, 6–11 SpreadSheet and 12–13
            // Presentation. For example, "csv" is index 9, so its expected description is
            // "GDocsOpen SpreadSheet File (.csv)".
            string[] keys = { "doc", "docx", "txt", "rtf", "odt", "sxw", "xls", "xlsx", "ods", "csv", "tsv", "tsb", "ppt", "pps" };
            for (int i = 0; i < keys.Length; i++)
            {
                string key = "GDO." + keys[i];
                string group = i < 6 ? "Document" : i < 12 ? "SpreadSheet" : "Presentation";
                Assert.Equal("GDocsOpen " + group + " File (." + keys[i] + ")", ClassValue(key, ""));
                // The icon name is the group's first letter in lower case, giving d.ico, s.ico or
                // p.ico next to the executable.
                Assert.Equal(Path.Combine(_exeDir, group.Substring(0, 1).ToLowerInvariant() + ".ico"), ClassValue(key + @"\DefaultIcon", ""));
                Assert.Equal("Open", ClassValue(key + @"\shell", ""));
                Assert.Equal(opener, ClassValue(key + @"\shell\Open\command", ""));
                Assert.Equal(opener, ClassValue(key + @"\shell\OpenWithGDO\command", ""));
            }
        }

        [Fact]
        public void PlusSwitchesPointEachGroupAtItsProgIdAndKeepTheHandler()
        {
            Run("+w", "+e", "+p");

            foreach (string[] ext in Seeded)
            {
                Assert.Equal("GDO" + ext[0], ClassValue(ext[0], ""));
                // The handler the extension had before is expected to be kept in the GDO.backup
                // value.
                Assert.Equal(ext[1], ClassValue(ext[0], "GDO.backup"));
            }
        }

        [Fact]
        public void MinusSwitchesPutEachGroupsHandlerBack()
        {
            Run("+w", "+e", "+p");
            Run("-w", "-e", "-p");

            foreach (string[] ext in Seeded)
            {
                Assert.Equal(ext[1], ClassValue(ext[0], ""));
                Assert.Null(ClassValue(ext[0], "GDO.backup"));
            }
        }

        [Fact]
        public void SwitchesAreTrimmedMatchedIgnoringCaseAndAppliedInOrder()
        {
            // Checks that " +W " is trimmed and matched regardless of case. It also checks that
            // "/unknown" is ignored, because Run fails on any exit code other than 0.
            Run(" +W ", "/unknown");
            Assert.Equal("GDO.doc", ClassValue(".doc", ""));

            // Within one run, +e and then -E cancel out, which shows the switches are applied left
            // to right.
            Run("+e", "-E");
            Assert.Equal("Excel.Sheet.8", ClassValue(".xls", ""));
            Assert.Null(ClassValue(".xls", "GDO.backup"));
        }

        [Fact]
        public void SecondPlusKeepsTheFirstBackupAndAbsentExtensionsStayAbsent()
        {
            Run("+w");
            Run("+w");

            // The second +w must not overwrite the backup with GDO.doc.
            Assert.Equal("Word.Document.8", ClassValue(".doc", "GDO.backup"));
            // .odt is not in the stub registry, and +w must not create a key for it.
            Assert.False(Directory.Exists(Path.Combine(_root, "machine", "ClassesRoot", ".odt")));
        }

        [Fact]
        public void MinusWithoutBackupKeepsTheHandler()
        {
            // With no earlier +w there is no backup, so the seeded handler must stay in place.
            Run("-w");

            Assert.Equal("Word.Document.8", ClassValue(".doc", ""));
        }

        [Fact]
        public void UserChoiceIsRedirectedAndPutBack()
        {
            Run("+w");
            // Besides the class keys, the per-user UserChoice ProgID is also swapped and backed
            // up.
            Assert.Equal("GDO.txt", UserValue(FileExts + @".txt\UserChoice", "Progid"));
            Assert.Equal("txtfile", UserValue(FileExts + @".txt\UserChoice", "GDO.backup"));

            Run("-w");
            Assert.Equal("txtfile", UserValue(FileExts + @".txt\UserChoice", "Progid"));
            Assert.Null(UserValue(FileExts + @".txt\UserChoice", "GDO.backup"));
        }

        /// <summary>
        /// Starts the helper as a user does, with no display so that an error box fails the run.
        /// </summary>
        private void Run(params string[] args)
        {
            // Each argument is wrapped in quotes so that values with spaces, such as " +W ", reach
            // the helper unchanged.
            var info = new ProcessStartInfo("mono")
            {
                Arguments = "\"" + Path.Combine(_exeDir, "GDocsOpen_RegistryOperations.exe") + "\" "
                    + string.Join(" ", args.Select(a => "\"" + a + "\"")),
                UseShellExecute = false,
            };
            // Mono keeps the user hive under HOME/.mono/registry, so this moves the user hive into
            // the test folder.
            info.EnvironmentVariables["HOME"] = Path.Combine(_root, "home");
            info.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(_root, "machine");
            info.EnvironmentVariables.Remove("DISPLAY");

            using (Process process = Process.Start(info))
            {
                // Waits at most 60 seconds. A helper that is still running after that fails the
                // test.
                Assert.True(process.WaitForExit(60000), "the helper did not end");
                Assert.Equal(0, process.ExitCode);
            }
        }

        private string ClassValue(string key, string name)
        {
            return Value(Path.Combine(_root, "machine", "ClassesRoot"), key, name);
        }

        private string UserValue(string key, string name)
        {
            return Value(Path.Combine(_root, "home", ".mono", "registry", "CurrentUser"), key, name);
        }

        /// <summary>
        /// Reads a value from Mono's file registry: a folder per key with lower-case names, the
        /// values in values.xml; null when the key or value is missing.
        /// </summary>
        private static string Value(string hive, string key, string name)
        {
            // Turns a key into a folder path. For example, FileExts + @".txt\UserChoice" becomes
            // …/fileexts/.txt/userchoice/values.xml.
            string file = Path.Combine(hive, key.ToLowerInvariant().Replace('\\', Path.DirectorySeparatorChar), "values.xml");
            if (!File.Exists(file))
                return null;
            // A value element with no name attribute casts to null, so it never matches a string
            // name. FirstOrDefault returns null when nothing matches.
            return XDocument.Load(file).Root.Elements("value")
                .Where(v => (string)v.Attribute("name") == name)
                .Select(v => v.Value).FirstOrDefault();
        }

        /// <summary>
        /// Recursive copy. File.Copy does not overwrite, which works here because the target folder
        /// is new.
        /// </summary>
        private static void CopyTree(string from, string to)
        {
            Directory.CreateDirectory(to);
            foreach (string file in Directory.GetFiles(from))
                File.Copy(file, Path.Combine(to, Path.GetFileName(file)));
            foreach (string dir in Directory.GetDirectories(from))
                CopyTree(dir, Path.Combine(to, Path.GetFileName(dir)));
        }
    }
}
