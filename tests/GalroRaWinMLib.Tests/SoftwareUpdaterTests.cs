/*
 * Tests SoftwareUpdater's update check and setup download against servers the test itself runs on
 * loopback. Check starts BeginCheckForUpdate and waits up to 20 s for its callback through a
 * TaskCompletionSource. CheckServed adds a one-shot HttpListener on port 15040 serving an XML or
 * JSON info file. ServeSetupOverHttps adds a one-shot HTTPS server, with the embedded certificate,
 * that the info file points to, so a download can follow. Download tests call BeginDownloading
 * with or without the progress window; with the window, the call runs on an STA thread, and the
 * cancel test presses Cancel while the thread pool is held busy. Each updater made with an id has
 * its update folder deleted afterwards.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using GalroRa.WinMLib.SoftwareUpdater;
using Xunit;

namespace GalroRaWinMLib.Tests
{
    public class SoftwareUpdaterTests
    {
        // Checks url with updater, or with a new one for url.
        private static SoftwareInfo Check(string url, SoftwareUpdater updater = null)
        {
            // An updater made here has no id and shows no progress window.
            updater = updater ?? new SoftwareUpdater(null, url, showProgressWindow: false);
            TaskCompletionSource<SoftwareInfo> done = new TaskCompletionSource<SoftwareInfo>();
            // The callback's info completes the task, and the 20 s wait fails the test if no
            // callback comes.
            updater.BeginCheckForUpdate((info, caller) => done.SetResult(info), null);
            Assert.True(done.Task.Wait(20000));
            return done.Task.Result;
        }

        // Serves body once on 127.0.0.1 and checks the info file name there.
        private static SoftwareInfo CheckServed(string name, string body, SoftwareUpdater updater = null)
        {
            // Disposing the listener after the check frees port 15040 for the next test.
            using (HttpListener listener = new HttpListener())
            {
                listener.Prefixes.Add("http://127.0.0.1:15040/");
                listener.Start();
                // Only the first request is answered; closing the response ends the body.
                listener.GetContextAsync().ContinueWith(t =>
                {
                    byte[] bytes = Encoding.UTF8.GetBytes(body);
                    t.Result.Response.OutputStream.Write(bytes, 0, bytes.Length);
                    t.Result.Response.Close();
                });
                // Check waits for the callback, so the response is finished before the listener is
                // disposed.
                SoftwareInfo info = Check("http://127.0.0.1:15040/" + name, updater);
                // On failure, the assert message carries the updater's exception.
                Assert.False(info.IsFailed, info.Exception?.ToString());
                return info;
            }
        }

        // Serves setup once over HTTPS on 127.0.0.1 with the test's own certificate, trusted meanwhile,
        // checks an info file naming it with updater (made for http://127.0.0.1:15040/info.xml), then
        // runs download; deletes the update folder afterwards.
        private static void ServeSetupOverHttps(SoftwareUpdater updater, byte[] setup, Action download)
        {
            // Loads the certificate with its private key from the embedded PKCS#12, using the
            // password "test".
            X509Certificate2 certificate = new X509Certificate2(Convert.FromBase64String(CertificatePfx), "test");
            // The free port picked here is written into SetupFileUrl below.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            // LongRunning gives the server a thread of its own. Without it, the server could wait
            // behind the 200 blocked pool items in the cancel test.
            Task.Factory.StartNew(() =>
            {
                using (TcpClient client = listener.AcceptTcpClient())
                using (SslStream ssl = new SslStream(client.GetStream()))
                {
                    ssl.AuthenticateAsServer(certificate);
                    StreamReader request = new StreamReader(ssl);
                    // Reads header lines up to the blank line that ends them; the request has no
                    // body to read.
                    while (request.ReadLine() != "")
                    {
                    }
                    // Content-Length and Connection: close tell the client where the body ends,
                    // and the using blocks then close the connection.
                    byte[] head = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Length: " + setup.Length + "\r\nConnection: close\r\n\r\n");
                    ssl.Write(head.Concat(setup).ToArray());
                }
            }, TaskCreationOptions.LongRunning);
            // The validation callback is process-wide, so the old one is restored in finally to
            // keep the trust limited to this call.
            RemoteCertificateValidationCallback validation = ServicePointManager.ServerCertificateValidationCallback;
            // A certificate is accepted exactly when its hash equals the test certificate's,
            // whatever chain errors it has.
            ServicePointManager.ServerCertificateValidationCallback = (s, cert, chain, errors) => cert?.GetCertHashString() == certificate.GetCertHashString();
            try
            {
                // SetupFileUrl has no scheme, and the only server on that port speaks TLS, so the
                // download succeeds only if the updater connects over HTTPS.
                CheckServed("info.xml", "<Software><Id>BMARS3</Id><Version>3.3</Version><ReleaseDate>01/06/2024</ReleaseDate><SetupFileUrl>127.0.0.1:"
                    + ((IPEndPoint)listener.LocalEndpoint).Port + "/setup.exe</SetupFileUrl><ChangesList /></Software>", updater);
                // The download runs after the check, which is what gives the updater the setup
                // URL.
                download();
            }
            finally
            {
                ServicePointManager.ServerCertificateValidationCallback = validation;
                listener.Stop();
                // The folder is deleted even when an assert in download fails.
                if (Directory.Exists(updater.UpdateFolderPath))
                {
                    Directory.Delete(updater.UpdateFolderPath, true);
                }
            }
        }

        // Runs action on a thread of its own, the UI thread of the progress window, and asserts that
        // it returns, without exception, within 20 s.
        private static void ReturnsOnUiThread(Action action)
        {
            Exception error = null;
            // The exception is captured so it can be asserted on this thread. IsBackground keeps a
            // hung thread from holding the test process open.
            Thread thread = new Thread(() => { try { action(); } catch (Exception e) { error = e; } }) { IsBackground = true };
            // WinForms windows need an STA thread.
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            // Join returns false once 20 s pass without the thread ending.
            Assert.True(thread.Join(20000), "did not return within 20 s");
            Assert.Null(error);
        }

        // The package a download's callback got, within 20 s.
        private static UpdatePackageInfo Downloaded(TaskCompletionSource<UpdatePackageInfo> done)
        {
            Assert.True(done.Task.Wait(20000), "no download callback within 20 s");
            return done.Task.Result;
        }

        [Fact]
        public void CheckReadsXmlInfo()
        {
            // The blank item " " is absent from the expected list, so only "Fix A" remains.
            SoftwareInfo info = CheckServed("info.xml", "<Software><Id>BMARS3</Id><Version>3.1</Version><ReleaseDate>01/05/2024</ReleaseDate>"
                + "<SetupFileUrl>127.0.0.1/setup.exe</SetupFileUrl><ChangesList><Item>Fix A</Item><Item> </Item></ChangesList></Software>");
            Assert.Equal(new[] { "BMARS3", "3.1", "01/05/2024", "127.0.0.1/setup.exe" }, new[] { info.Id, info.Version, info.ReleaseDate, info.SetupFileUrl });
            Assert.Equal(new[] { "Fix A" }, info.ChangesList);
        }

        [Fact]
        public void CheckReadsJsonInfo()
        {
            // Each ChangesList group adds "Version:" plus its version and then its items. The
            // empty item in 3.2 is dropped, giving four entries.
            SoftwareInfo info = CheckServed("info.json", "{\"Id\":\"BMARS3\",\"Version\":\"3.2\",\"ReleaseDate\":\"2024-05-01\",\"SetupFileUrl\":\"127.0.0.1/setup.exe\","
                + "\"ChangesList\":[{\"Version\":\"3.2\",\"Items\":[\"Fix B\",\"\"]},{\"Version\":\"3.1\",\"Items\":[\"Fix A\"]}]}");
            Assert.Equal(new[] { "BMARS3", "3.2", "2024-05-01", "127.0.0.1/setup.exe" }, new[] { info.Id, info.Version, info.ReleaseDate, info.SetupFileUrl });
            Assert.Equal(new[] { "Version:3.2", "Fix B", "Version:3.1", "Fix A" }, info.ChangesList);
        }

        [Fact]
        public void CheckWithNothingListeningFails()
        {
            // Nothing listens on port 15041, so the check fails with a WebException carried in the
            // info rather than thrown.
            SoftwareInfo info = Check("http://127.0.0.1:15041/info.xml");
            Assert.True(info.IsFailed);
            Assert.IsType<WebException>(info.Exception);
        }

        [Fact]
        public void DownloadGetsSetupOverHttps()
        {
            byte[] setup = Encoding.ASCII.GetBytes("setup served over https");
            // This is the info URL ServeSetupOverHttps serves, as its contract requires.
            SoftwareUpdater updater = new SoftwareUpdater("BMARS3Test-Https", "http://127.0.0.1:15040/info.xml", showProgressWindow: false);
            ServeSetupOverHttps(updater, setup, () =>
            {
                TaskCompletionSource<UpdatePackageInfo> done = new TaskCompletionSource<UpdatePackageInfo>();
                updater.BeginDownloading((result, caller) => done.SetResult(result), null);
                UpdatePackageInfo package = Downloaded(done);
                Assert.False(package.IsFailed, package.Exception?.ToString());
                // The saved setup file must equal the served bytes exactly.
                Assert.Equal(setup, File.ReadAllBytes(updater.SetupFileLocalPath));
            });
        }

        [Fact]
        public void DownloadWithoutCheckFailsAndClosesProgressWindow()
        {
            // With no info URL and no check, the updater has no setup to fetch.
            SoftwareUpdater updater = new SoftwareUpdater("BMARS3Test-NoCheck", null, showProgressWindow: true);
            TaskCompletionSource<UpdatePackageInfo> done = new TaskCompletionSource<UpdatePackageInfo>();
            try
            {
                // BeginDownloading must return on the window's thread within 20 s, and the
                // callback must still report failure.
                ReturnsOnUiThread(() => updater.BeginDownloading((result, caller) => done.SetResult(result), null));
                Assert.True(Downloaded(done).IsFailed);
            }
            finally
            {
                if (Directory.Exists(updater.UpdateFolderPath))
                {
                    Directory.Delete(updater.UpdateFolderPath, true);
                }
            }
        }

        [Fact]
        public void CancelPressedBeforeDownloadStartsCancelsIt()
        {
            byte[] setup = Encoding.ASCII.GetBytes("setup not to be downloaded");
            SoftwareUpdater updater = new SoftwareUpdater("BMARS3Test-Cancel", "http://127.0.0.1:15040/info.xml", showProgressWindow: true);
            ServeSetupOverHttps(updater, setup, () =>
            {
                // The thread pool is kept busy, as on a loaded machine, so the download's task waits
                // in its queue while Cancel is pressed.
                ManualResetEvent release = new ManualResetEvent(false);
                // The 200 items block pool threads until release is set, so the download's task
                // stays queued while Cancel is pressed.
                for (int i = 0; i < 200; i++)
                {
                    ThreadPool.QueueUserWorkItem(state => release.WaitOne());
                }
                TaskCompletionSource<UpdatePackageInfo> done = new TaskCompletionSource<UpdatePackageInfo>();
                try
                {
                    ReturnsOnUiThread(() =>
                    {
                        // Polls every 200 ms until the progress window is open, then stops and
                        // presses its Cancel button once.
                        System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 200 };
                        timer.Tick += (s, e) =>
                        {
                            Form dialog = Application.OpenForms.OfType<FormDownloadProgress>().FirstOrDefault();
                            if (dialog != null)
                            {
                                timer.Stop();
                                dialog.CancelButton.PerformClick();
                            }
                        };
                        timer.Start();
                        updater.BeginDownloading((result, caller) => done.SetResult(result), null);
                    });
                }
                finally
                {
                    // Releasing in finally frees the pool threads even when an assert throws.
                    release.Set();
                }
                Assert.True(Downloaded(done).IsCanceled);
                // Either no setup file exists or it does not hold the served bytes.
                Assert.False(File.Exists(updater.SetupFileLocalPath) && File.ReadAllBytes(updater.SetupFileLocalPath).SequenceEqual(setup));
            });
        }

        // The test's own self-signed certificate for 127.0.0.1 with its key (PKCS#12, password "test"),
        // made once with openssl (req -x509 -newkey rsa:2048; pkcs12 -export with 3DES, which Mono reads).
        private const string CertificatePfx = @"
            MIIJXQIBAzCCCScGCSqGSIb3DQEHAaCCCRgEggkUMIIJEDCCA8cGCSqGSIb3DQEHBqCCA7gwggO0AgEAMIIDrQYJKoZIhvcNAQcBMBwGCiqGSIb3DQEM
            AQMwDgQIb3ddBJPPemUCAggAgIIDgF6L8eqdurxoS8rhcTn+LMiXDGuSl3sRJ+bcoV2bEuMAx5NmPqa9P4zUnB/LmfwYY2TBDK1yCoZb789HrCnh7i4G
            2HPLSCAUbvXOauA9214OdSV2Ry5OGmjOlypGCzQWEnpvdGOf/nWZo4NByKsBeTnw9UPz+AAlPOKNAHFE7cVErMrznpsZnhv0pAzORl8CvaAxrcWyAF0l
            m3nBsYYUEquQI2PVOOmE0mSAhWItIMQQuj5ceGOIs8bODD0+8DzI3mkm5ls2xsvUdMVzTfs4VpoxAtlEVAc60DiKfWleYnxsonviX4uVt/xGXZavRgFU
            eRKXFCWyrA6+le58l51xCpr0jQywcyDejTWTQOjwDkjHgnxzAo44OlcKDGmZlMkFGtnQE+ve7RNntJiWXiTaMwDGUe6llAVZoJwiPUf/HjBymlLkkuQo
            HvR4/t+My9EIB/a5y4xlFbkWlvhD87OC5kjXqiWlm4+/vAPCrTGMb+eUjcrTp6NA10cUKGMJEnMLuI5XaqdWW1YH+OsZOCjDA0I445OHNEN1Kf5mV1Zq
            o+EDGVfzTha7uf3saKwt9Oqb3+rEFwMt1TA+B3vsGVEwl4Y3NaPgb4udNTRYEMENAK8+k3+i25BTvnxfd+7WTIVZHf4iMdYOGoSf4835RFhRn6rUdwGE
            INMDIahVnYmN6Z3NF1vCXuZxfu9A2/MpXMBj6Dswjp6gCQxfkVq0QK19lVODwokaAOxBHaGkkF5EfcJWvu6livotzprkdYBfGohpE1h6Pl0rWvia3g21
            f0AyJMlCBZvWEPwqYjYxAhx1wBuvz7RbGl77PWVlc+5Xrh0OlfSamCRpH+KA4Ms4z4jozMuexpeDk9/meLSoTqnjylEsgTLK9midi/b/H0oTNshO8jtI
            bDNIOWtaZq1UaqVgIDsDMa3HQAYsdCdrLfV8Ru4gqLoCrT3Ks1gaVStlkXx5+0CV323mgBd323mGpNogjuo2z+6A745qPIA5u4njeHrRpL5SniJHHS7e
            fH1hiO7tjCaHYBWphZhbTHn6swfr4wxdzsYk0c9nZOF8TE8KlPxbOEIYb1EOK7aP8ozyv+MtgBz93kJ0taguhc51EngAJwKnUec94pcspOGHuvnoZIgO
            YR7Q8py9cx1A5CpFqFILX2ES+6okGFs6VCjFsv0flADPfRBFB9Zauj5l02CM/wMoMIIFQQYJKoZIhvcNAQcBoIIFMgSCBS4wggUqMIIFJgYLKoZIhvcN
            AQwKAQKgggTuMIIE6jAcBgoqhkiG9w0BDAEDMA4ECJIqkW0Bvb6bAgIIAASCBMgi5+S2msrB3W9UzOvnvdEOonvuuxAq+6GM+sQYLeGI6JkJD+HgX/E7
            7plkNtMTXJVFUcmctpP34Y/96v+tWmZQn5ULof32QKsCMi/j5N2X/YEG97uW7hQn5psSEatteHp7RaLSOdldCAC6lgS1mWXFDCs7hKMj6qJSBXZUNBoI
            NAS+rGDZjC1/LA2FCKtUIQj9WT6jYE8PT3v+1sv4fex2iJPRLdLo4RHoZqkkcafJKmR4dAz8RcIGydGM5feZLZHGg9sq81XKJXEyzS9+Ug2pLjsvyA7H
            Dn7m8U6h4OuiB83fDZtkZBONW2GZyPfQOSqfx+1jrik6RrWyfvSLK3lGOH0Jo5wsoc49++dsQpsXLgkdgK/IvSkbsZ3oHEQA7l5HbTs4jg5d2ojcHJbh
            sTo45hdKKFh+HOBb5HsfvGnzILeWpMPPVBlKwuyFFW6r4BVVXOK2GUH9YaNE3CbDjgbwNq9/qRrWpqNnwPLAJhOaXns2JLXKPSB2BK8/NRlmMsp5ueGw
            RvWKGFRFvz23gNu1jLmBf+81GnM0WRut7VTKsj635BCWLjJkjedSdQWOo/+VmTX2qn8EXR8F3tPUrJOcRY1So/M9MxrymjSWKuWLNJxOYmMMYa1nDakS
            aXMxyl8EyQYcogWBwU7gorXEo+Q9/apd89ioZ1Hfpd3Fx5Dx5CvKsIUMgIpp+Nx+ymWxBH6kqZsPlDxhW9MRPoLt9TFF3C1mIIu2QPtg65tRA2vEKxhc
            SqU2hjuhvxn+CFEEOZk0xMP9U36SQgwsgXxYAbrePWx5OG33NUMhKwBr97Kl54KDE7em8/sgJ9ZETOUrymXFQ+SORE2mzaXJVYRquwNuSNhbxjiajSPK
            EKHEMXdvcfuRK0C8EQMPGr+IybK3DcBtkdISRaMyU5GPXyvSRlo5aR4oFfevaA2QapcOhRsPI7ypB3DdV4euKP67Z3DbNojfcZkl70p8LiCj9KOq/Jqe
            mLfOqSrFLT9XRwdbTml86UGAFFtvg0l1biAuTBbhis5gimwOMGYwsfKkrGtWeJdM+AM1GwQqdkA6T3Q83tmKbDzxV39tH90dZZ2IyGr3p85r2QT4lnt+
            KGNhRBKKZjafAmjCZ7kHIV7ayL2RazufhzdGoCXUHYnuDRIf5rqI+B2YKtiol0qSZ64w/DVBaoQwM5SwFpbW9b7QnFpViow5duRWyyvCfpwADklc4pjb
            1t0GXklmqhtU7ipKFP1AkO8I2PSuB+CiNOB/9TN/+loGBXAUeY4jGiXOebHhAyjfk90j2UaB+xCXO/7XyV7gcjZwSr54gizKvBUP976lrUKJHzE1hZgY
            jjy8h942ys5t8la+YjZDGZ9XSdtcPHa/Hc78LXqB0JVRcQ4LBo77uhZ2Iq01qlWLHc9ZdMu42exTG9WL17ku7b4yoLrTnZsZjmWT62/M0WYzwPWD6Wr8
            JtPGsgVIEreEUinesKuQ54dHeScsgzdXDxsQE0sb5XL7GBZ8zNOjYcJuos35TdYnEV6vLiwL4GW8IkcrAhqIC46lXfkXoRnFG4mmDZyHy7TMT1Hl+/fd
            obbuhX2rmsCuhcvsx0K9XFc9r91N/qQDwCM7WKO+Wk2IkA7fzR4QkzIMOxpd2E8IBb2LEeQxJTAjBgkqhkiG9w0BCRUxFgQUh3lrp2i/P08CHLlZTVZ3
            Bxz2iiwwLTAhMAkGBSsOAwIaBQAEFOePESH2+SNevVtMmZYJZRh608EnBAgNRPEuSr76+w==";
    }
}
