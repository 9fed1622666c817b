using System.Net;
using System.Text;
using System.Threading.Tasks;
using GalroRa.WinMLib.SoftwareUpdater;
using Xunit;

namespace GalroRaWinMLib.Tests
{
    public class SoftwareUpdaterTests
    {
        private static SoftwareInfo Check(string url)
        {
            SoftwareUpdater updater = new SoftwareUpdater(null, url, showProgressWindow: false);
            TaskCompletionSource<SoftwareInfo> done = new TaskCompletionSource<SoftwareInfo>();
            updater.BeginCheckForUpdate((info, caller) => done.SetResult(info), null);
            Assert.True(done.Task.Wait(20000));
            return done.Task.Result;
        }

        // Serves body once on 127.0.0.1 and checks the info file name there.
        private static SoftwareInfo CheckServed(string name, string body)
        {
            using (HttpListener listener = new HttpListener())
            {
                listener.Prefixes.Add("http://127.0.0.1:15040/");
                listener.Start();
                listener.GetContextAsync().ContinueWith(t =>
                {
                    byte[] bytes = Encoding.UTF8.GetBytes(body);
                    t.Result.Response.OutputStream.Write(bytes, 0, bytes.Length);
                    t.Result.Response.Close();
                });
                SoftwareInfo info = Check("http://127.0.0.1:15040/" + name);
                Assert.False(info.IsFailed, info.Exception?.ToString());
                return info;
            }
        }

        [Fact]
        public void CheckReadsXmlInfo()
        {
            SoftwareInfo info = CheckServed("info.xml", "<Software><Id>BMARS3</Id><Version>3.1</Version><ReleaseDate>01/05/2024</ReleaseDate>"
                + "<SetupFileUrl>127.0.0.1/setup.exe</SetupFileUrl><ChangesList><Item>Fix A</Item><Item> </Item></ChangesList></Software>");
            Assert.Equal(new[] { "BMARS3", "3.1", "01/05/2024", "127.0.0.1/setup.exe" }, new[] { info.Id, info.Version, info.ReleaseDate, info.SetupFileUrl });
            Assert.Equal(new[] { "Fix A" }, info.ChangesList);
        }

        [Fact]
        public void CheckReadsJsonInfo()
        {
            SoftwareInfo info = CheckServed("info.json", "{\"Id\":\"BMARS3\",\"Version\":\"3.2\",\"ReleaseDate\":\"2024-05-01\",\"SetupFileUrl\":\"127.0.0.1/setup.exe\","
                + "\"ChangesList\":[{\"Version\":\"3.2\",\"Items\":[\"Fix B\",\"\"]},{\"Version\":\"3.1\",\"Items\":[\"Fix A\"]}]}");
            Assert.Equal(new[] { "BMARS3", "3.2", "2024-05-01", "127.0.0.1/setup.exe" }, new[] { info.Id, info.Version, info.ReleaseDate, info.SetupFileUrl });
            Assert.Equal(new[] { "Version:3.2", "Fix B", "Version:3.1", "Fix A" }, info.ChangesList);
        }

        [Fact]
        public void CheckWithNothingListeningFails()
        {
            SoftwareInfo info = Check("http://127.0.0.1:15041/info.xml");
            Assert.True(info.IsFailed);
            Assert.IsType<WebException>(info.Exception);
        }
    }
}
