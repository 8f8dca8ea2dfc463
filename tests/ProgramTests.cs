/*
 * End-to-end tests that run UDWsEllas.exe under Mono with real arguments and check its exit code
 * and the files it leaves. The SOAP server comes from stubs. Each test creates its fixtures,
 * starts the server and the program, and steps through each window in turn with Answer. Dispose
 * then stops any process still running and deletes the test's temporary folder. Parallel runs are
 * switched off because every server uses port 51700 and xdotool works on the one shared display.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace UDWsEllas.Tests
{
    // Each test starts the built program as the parent system does, from a copy of its folder, under the display of
    // xvfb-run, and answers its windows with xdotool; the web service is the stand-in of stubs/ConsultaSiscomex,
    // on the port that App.config names, with a data folder that the test fills.
    public class ProgramTests : IDisposable
    {
        /// <summary>
        /// xdotool takes these names as regular expressions, so ".*" stands in for the accented
        /// letters of the title.
        /// </summary>
        const string Box        = "Servi.*o de Automa.*o Ellas";
        const string FileDialog = "Selecione um certificado";
        /// <summary>
        /// Used both to export the PFX and to type into the password box, so the two stay equal.
        /// </summary>
        const string Senha      = "segredo";
        /// <summary>
        /// BaseDirectory is tests/bin/Debug/&lt;framework&gt;/, and four ".." steps reach the
        /// folder that holds src and stubs.
        /// </summary>
        static readonly string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", ".."));

        /// <summary>
        /// xUnit creates a new instance for each test, so every test gets its own folder under the
        /// temp path.
        /// </summary>
        readonly string dir  = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "udwsellas-" + Guid.NewGuid().ToString("N"))).FullName;
        readonly string app;
        readonly string data;
        Process server;
        Process program;

        public ProgramTests()
        {
            app  = Directory.CreateDirectory(Path.Combine(dir, "app")).FullName;
            data = Directory.CreateDirectory(Path.Combine(dir, "data")).FullName;
            // The program runs from a copy so that tests can change its .config or add an ini file
            // without touching the build output.
            foreach (string file in Directory.GetFiles(Path.Combine(Root, "src", "bin", "Debug", "net48")))
                File.Copy(file, Path.Combine(app, Path.GetFileName(file)));
        }

        public void Dispose()
        {
            // A test that never starts the server leaves it null, and the Where skips it.
            foreach (Process process in new[] { server, program }.Where(p => p != null && !p.HasExited))
            {
                process.Kill();
                process.WaitForExit();
            }
            Directory.Delete(dir, true);
        }

        [Fact]
        public void WithoutArguments_ShowsTheBoxAndEnds()
        {
            // With no arguments the program only shows the box, and confirming it ends the run
            // with code 0.
            Program();
            Answer(Box);
            Assert.Equal(0, Ended());
        }

        [Fact]
        public void Download_WritesEachFileOfTheDocument()
        {
            // Bytes i*7 wrap around modulo 256, so the file holds non-text bytes that only survive
            // an exact base64 round trip.
            byte[] pdf = Enumerable.Range(0, 3000).Select(i => (byte)(i * 7)).ToArray();
            // For the prefix DOC1 the server matches DOC1.xml and DOC1_extrato.pdf but not
            // DOC2.xml, and sends the name remainders ".xml" and "_extrato.pdf" with each file's
            // content.
            File.WriteAllBytes(Path.Combine(Key("DOC1.xml", "DOC2.xml"), "DOC1_extrato.pdf"), pdf);
            StartServer();

            // Job "1" downloads: key, output folder, then the documents.
            Program("1", "CHAVE", Path.Combine(dir, "saida"), "DOC1");
            Assert.Equal(0, Ended());
            Assert.Equal(new[] { "DOC1.xml", "DOC1_extrato.pdf" }, Directory.GetFiles(Path.Combine(dir, "saida", "DOC1")).Select(Path.GetFileName).OrderBy(f => f));
            Assert.Equal(pdf, File.ReadAllBytes(Path.Combine(dir, "saida", "DOC1", "DOC1_extrato.pdf")));
            Assert.Equal("DOC1.xml", File.ReadAllText(Path.Combine(dir, "saida", "DOC1", "DOC1.xml")));
        }

        [Fact]
        public void Download_OfADocumentTheServiceLacks_EndsWithItsCode()
        {
            Key("DOC1.xml");
            StartServer();

            // With no file starting with DOC9 the server answers "102", and the program's exit
            // code carries that number.
            Program("1", "CHAVE", Path.Combine(dir, "saida"), "DOC9");
            Assert.Equal(102, Ended());
        }

        [Fact]
        public void DownloadBatch_GivesAFolderForEachDocument_AndGoesOnPastAMissingOne()
        {
            Key("A.xml", "B.xml");
            StartServer();

            // C has no files, so its folder exists but is empty, and the later B is still fetched.
            Program("1", "CHAVE", Path.Combine(dir, "saida"), "A,C,B");
            Assert.Equal(0, Ended());
            Assert.Equal("A.xml", File.ReadAllText(Path.Combine(dir, "saida", "A", "A.xml")));
            Assert.Equal("B.xml", File.ReadAllText(Path.Combine(dir, "saida", "B", "B.xml")));
            Assert.Empty(Directory.GetFiles(Path.Combine(dir, "saida", "C")));
        }

        [Fact]
        public void SendCertificate_StoresItWithTheCpfOfItsCN()
        {
            // The server takes the CPF from the text after ':' in the CN.
            string pfx = Send("/C=BR/O=Teste/CN=NOME:12345678901", false);
            Answer(Box);
            Assert.Equal(0, Ended());
            Assert.Equal(File.ReadAllBytes(pfx), File.ReadAllBytes(Path.Combine(data, "CHAVE", "12345678901.pfx")));
            Assert.Equal("LOG1;12345678901", File.ReadAllText(Path.Combine(data, "CHAVE", "envios.log")).Trim());
        }

        [Fact]
        public void SendCertificate_WithoutADocument_SendsTheCpfTypedWithoutItsPunctuation()
        {
            // The CN has no ':', so the program asks for the CPF in the box. Punctuation typed
            // there must not reach the log.
            Send("/C=BR/O=Teste/CN=NOME", false);
            Answer(Box, "123.456.789-01");
            Answer(Box);
            Assert.Equal(0, Ended());
            Assert.Equal("LOG1;12345678901", File.ReadAllText(Path.Combine(data, "CHAVE", "envios.log")).Trim());
        }

        [Fact]
        public void SendCertificate_WithoutADocument_AsksTheCpf_AndWithNoneStoresNothing()
        {
            Send("/C=BR/O=Teste/CN=NOME", false);
            // An empty answer still reaches the server, which returns "109" before it creates the
            // key's folder.
            Answer(Box);
            Answer(Box);
            Assert.Equal(0, Ended());
            Assert.False(Directory.Exists(Path.Combine(data, "CHAVE")));
        }

        [Fact]
        public void SendCertificate_ExpiredOrWrongPassword_BringsTheDialogBack()
        {
            // Sequence: message about the expired certificate, the dialog again with the same
            // file, a wrong password, its message, then Escape on the dialog. Nothing is ever
            // stored.
            string pfx = Send("/C=BR/O=Teste/CN=NOME:12345678901", true);
            Answer(Box);
            Answer(FileDialog, pfx);
            Answer(Box, "errada");
            Answer(Box);
            Answer(FileDialog, "", "Escape");
            Assert.Equal(0, Ended());
            Assert.False(Directory.Exists(Path.Combine(data, "CHAVE")));
        }

        [Fact]
        public void ProxyOfTheIniFile_CarriesTheCall()
        {
            // Port 0 lets the system choose a free port.
            TcpListener proxy = new TcpListener(IPAddress.Loopback, 0);
            proxy.Start();
            File.WriteAllText(Path.Combine(app, "transfsisco.ini"), "[TRANSFSISCO]\r\nPROXY=http://127.0.0.1:" + ((IPEndPoint)proxy.LocalEndpoint).Port + "\r\n");
            // A proxy never carries a call to localhost: the service is named by this machine's host name.
            string config = Path.Combine(app, "UDWsEllas.exe.config"), url = "http://" + Dns.GetHostName() + ":51700/ConsultaSiscomex.asmx";
            // No server is started here, so the proxy is the only place the call can arrive.
            File.WriteAllText(config, File.ReadAllText(config).Replace("http://localhost:51700/ConsultaSiscomex.asmx", url));

            Program("1", "CHAVE", Path.Combine(dir, "saida"), "DOC1");
            Task<TcpClient> call = proxy.AcceptTcpClientAsync();
            // Only the request line is read. Through a proxy it carries the full URL, which shows
            // that the program used the ini's proxy.
            Assert.True(call.Wait(30000), "no call reached the proxy");
            string requestLine;
            using (TcpClient client = call.Result)
                requestLine = new StreamReader(client.GetStream()).ReadLine();
            // The call then fails without an answer. Only the program's ending is awaited, and its
            // exit code is not checked.
            proxy.Stop();
            Answer(Box);
            Ended();
            Assert.Equal("POST " + url + " HTTP/1.1", requestLine);
        }

        // The folder of the key CHAVE in the service's data, with files whose content is their name.
        string Key(params string[] files)
        {
            // CreateDirectory succeeds when the folder already exists, so several calls add to the
            // same key.
            string folder = Directory.CreateDirectory(Path.Combine(data, "CHAVE")).FullName;
            foreach (string file in files)
                File.WriteAllText(Path.Combine(folder, file), file);
            return folder;
        }

        // Starts the job "send a certificate" and gives it a PFX of this subject, valid for a month or expired since
        // yesterday, in the old encryption that Mono reads, and its password.
        string Send(string subject, bool expired)
        {
            string key = Path.Combine(dir, "key.pem"), cert = Path.Combine(dir, "cert.pem"), pfx = Path.Combine(dir, "cert.pfx");
            Run("openssl", "req", "-x509", "-newkey", "rsa:2048", "-nodes", "-subj", subject, "-days", "30", "-keyout", key, "-out", cert);
            // The certificate is signed again with "-days -1", which moves its end date into the
            // past.
            if (expired)
                Run("openssl", "x509", "-in", cert, "-key", key, "-days", "-1", "-out", cert);
            Run("openssl", "pkcs12", "-export", "-certpbe", "PBE-SHA1-3DES", "-keypbe", "PBE-SHA1-3DES", "-macalg", "sha1",
                "-inkey", key, "-in", cert, "-out", pfx, "-passout", "pass:" + Senha);
            StartServer();
            // Job "2" sends a certificate with the key and the log text. The dialog and the
            // password box then come in that order.
            Program("2", "CHAVE", "LOG1");
            Answer(FileDialog, pfx);
            Answer(Box, Senha);
            return pfx;
        }

        void StartServer()
        {
            // The port must equal the one in App.config, 51700.
            server = Mono(Path.Combine(Root, "stubs", "ConsultaSiscomex", "bin", "Debug", "net48", "ConsultaSiscomex.exe"), "51700", data);
            // Polls up to 100 times, 100 ms apart. On the last try the filter is false, so the
            // SocketException propagates and the test fails.
            for (int i = 0; ; i++)
            {
                try
                {
                    using (new TcpClient("localhost", 51700))
                        return;
                }
                catch (SocketException) when (i < 100)
                {
                    Thread.Sleep(100);
                }
            }
        }

        Process Program(params string[] args)
        {
            // Kept in the field so that Ended and Dispose find it. There is one program per test.
            return program = Mono(Path.Combine(app, "UDWsEllas.exe"), args);
        }

        // Under a home of the test's own, the file dialog opens where no earlier run left it.
        Process Mono(string exe, params string[] args)
        {
            ProcessStartInfo info = new ProcessStartInfo("mono", Quoted(new[] { exe }.Concat(args))) { UseShellExecute = false };
            // Lets Mono resolve paths regardless of case or backslashes.
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            info.EnvironmentVariables["HOME"]       = dir;
            return Process.Start(info);
        }

        int Ended()
        {
            // 30 seconds. A program still waiting on a window fails here instead of hanging the
            // run.
            Assert.True(program.WaitForExit(30000), "the program did not end");
            return program.ExitCode;
        }

        // Waits for a visible window whose name matches and lets it finish showing (a key sent at once can be lost),
        // types text into it, presses the key and waits for it to go.
        static void Answer(string name, string text = "", string key = "Return")
        {
            string window = Visible(name, w => w != null);
            Thread.Sleep(300);
            Run("xdotool", "windowfocus", "--sync", window);
            if (text != "")
                Run("xdotool", "type", "--delay", "20", text);
            Run("xdotool", "key", key);
            // Waits until the first match differs, which includes a new window of the same name
            // replacing this one.
            Visible(name, w => w != window);
        }

        static string Visible(string name, Func<string, bool> until)
        {
            // 300 tries 100 ms apart give about 30 seconds. FirstOrDefault yields null when
            // xdotool prints nothing.
            for (int i = 0; i < 300; i++, Thread.Sleep(100))
            {
                string window = Run("xdotool", "search", "--onlyvisible", "--name", name).Split('\n').FirstOrDefault(w => w != "");
                if (until(window))
                    return window;
            }
            throw new TimeoutException("window " + name);
        }

        static string Run(string command, params string[] args)
        {
            ProcessStartInfo info = new ProcessStartInfo(command, Quoted(args)) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            using (Process process = Process.Start(info))
            {
                // Standard output is read to the end before waiting, so a full pipe cannot block
                // the child.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output;
            }
        }

        static string Quoted(System.Collections.Generic.IEnumerable<string> args)
        {
            // Quoting keeps arguments with spaces, such as paths or a typed CPF, as one argument
            // each.
            return string.Join(" ", args.Select(a => "\"" + a + "\""));
        }
    }
}
