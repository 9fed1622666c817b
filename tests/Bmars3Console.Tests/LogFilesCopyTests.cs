/*
 * Copies a small tree with files at three depths through FormLogFilesCopy. It checks that the
 * dialog ends with OK, lists every source path it copied, and recreates the same relative paths
 * with the same content under the destination.
 */
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Bmars3Console.UIForms;
using Xunit;

namespace Bmars3Console.Tests
{
    public class LogFilesCopyTests
    {
        [Fact]
        public void CopiesEveryFileKeepingSubFolders()
        {
            TestProgram.Setup();
            string src = Path.Combine(TestProgram.Dir, "data");
            string dest = Path.Combine(TestProgram.Dir, "usb");
            string[] names = { "a.xlsx", Path.Combine("sub", "b.db"), Path.Combine("sub", "deeper", "c.txt") };
            Directory.CreateDirectory(Path.Combine(src, "sub", "deeper"));
            Directory.CreateDirectory(dest);
            foreach (string name in names)
                File.WriteAllText(Path.Combine(src, name), "content of " + name);

            // The destination ends with a path separator, and sub and sub/deeper are not created
            // under it beforehand.
            using (FormLogFilesCopy frm = new FormLogFilesCopy { SrcDirectory = src, DestDirectory = dest + Path.DirectorySeparatorChar })
            {
                Assert.Equal(DialogResult.OK, frm.ShowDialog());
                Assert.Equal(names.Select(n => Path.Combine(src, n)).OrderBy(f => f), frm.CopiedFiles.OrderBy(f => f));
            }
            foreach (string name in names)
                Assert.Equal("content of " + name, File.ReadAllText(Path.Combine(dest, name)));
        }
    }
}
