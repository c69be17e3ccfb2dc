using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

namespace JobTests
{
    // Starts the gateway stand-in and every application from its own build, each as its own
    // process on a free loopback port, with its settings given by environment variables.
    public class Apps : IDisposable
    {
        private static readonly string Root = FindRoot();
        private readonly Dictionary<string, Process> _processes = new Dictionary<string, Process>();
        private readonly Dictionary<string, StringBuilder> _output = new Dictionary<string, StringBuilder>();
        private readonly Dictionary<string, string> _urls = new Dictionary<string, string>();

        private static readonly Dictionary<string, string> Projects = new Dictionary<string, string>
        {
            ["Gateway"] = "stubs/Gateway/Gateway",
            ["001"] = "001_ActivateDeactivateRecurring/src/ActivateDeactivateRecurring/001.ActivateDeactivateRecurring",
            ["002"] = "002_WebApplication2/src/WebApplication2/002.WebApplication2",
            ["003"] = "003_VoidProcess/src/VoidProcess/003.VoidProcess",
            ["004"] = "004_RegisterConfirmWithoutAuth/src/RegisterRecurring/004.RegisterRecurring",
            ["005"] = "005_RegisterConfirmWithoutAuthContro/src/005.RegisterConfirmWithoutAuth",
            ["006"] = "006_RefundProcess/src/RefundProcess/006.RefundProcess",
            ["007"] = "007_HostedPaymentsPage/src/RegisterAndPayByToken/007.RegisterAndPayByToken",
            ["008"] = "008_RegisterConfirmWithoutAuth/src/008.RegisterConfirmWithoutAuth",
            ["009"] = "009_RegisterToken/src/RegisterToken/009.RegisterToken",
            ["010"] = "010_RegisterConfirmWithoutAuth/src/RegisterRecurring/010.RegisterRecurring",
            ["SaleWithPreAuth"] = "010_RegisterConfirmWithoutAuth/src/SaleWithPreAuth/010.SaleWithPreAuth",
            ["011"] = "011_SaleWithDCC/src/RegisterRecurring/011.RegisterRecurring",
        };

        public Apps()
        {
            foreach (string app in Projects.Keys)
                _urls[app] = "http://127.0.0.1:" + FreePort();
            foreach (string app in Projects.Keys)
                Start(app);
            foreach (string app in Projects.Keys)
                WaitFor(app, "Application started");
        }

        public string Url(string app) => _urls[app];

        public string Output(string app)
        {
            lock (_output[app])
                return _output[app].ToString();
        }

        // Waits until the application's log holds the text, and fails the test when it never does.
        public void WaitFor(string app, string text)
        {
            for (var watch = Stopwatch.StartNew(); !Output(app).Contains(text); Thread.Sleep(100))
            {
                Assert.False(_processes[app].HasExited, app + " has exited:\n" + Output(app));
                Assert.True(watch.Elapsed < TimeSpan.FromSeconds(60), app + " never logged " + text + ":\n" + Output(app));
            }
        }

        private void Start(string app)
        {
            string project = Path.Combine(Root, Projects[app]);
            string directory = Path.GetDirectoryName(project);
            // The tests run from tests/bin/<Configuration>/net10.0, and the applications were built alike.
            string configuration = Path.GetFileName(Path.GetDirectoryName(AppContext.BaseDirectory.TrimEnd('/')));
            var start = new ProcessStartInfo("dotnet")
            {
                WorkingDirectory = directory,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            start.ArgumentList.Add(Path.Combine(directory, "bin", configuration, "net10.0", Path.GetFileName(project) + ".dll"));
            start.ArgumentList.Add("--urls");
            start.ArgumentList.Add(_urls[app]);
            start.Environment["ASPNETCORE_ENVIRONMENT"] = "Production";
            start.Environment["APIDetails__ServiceURL"] = Url("Gateway") + "/acqapi/service.ashx";
            start.Environment["APIDetails__NotificationURL"] = _urls[app] + "/Notification/";
            start.Environment["APIDetails__SuccessfulURL"] = _urls[app] + "/?result=Successful";
            start.Environment["APIDetails__NonSuccessfulURL"] = _urls[app] + "/?result=NonSuccessful";
            // Logs the arguments that each action receives, such as the notification's data.
            start.Environment["Logging__LogLevel__Microsoft.AspNetCore.Mvc.Infrastructure"] = "Trace";

            var output = _output[app] = new StringBuilder();
            var process = _processes[app] = new Process { StartInfo = start };
            DataReceivedEventHandler log = (sender, e) => { lock (output) output.AppendLine(e.Data); };
            process.OutputDataReceived += log;
            process.ErrorDataReceived += log;
            process.Start();
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
        }

        public void Dispose()
        {
            foreach (Process process in _processes.Values)
            {
                if (!process.HasExited)
                    process.Kill(true);
                process.Dispose();
            }
        }

        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private static string FindRoot()
        {
            string directory = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(directory, "Payments.slnx")))
                directory = Path.GetDirectoryName(directory);
            return directory;
        }
    }

    [CollectionDefinition("Apps")]
    public class AppsCollection : ICollectionFixture<Apps>
    {
    }

    // Follows pages as a browser does: it keeps cookies, loads frames and submits forms with their
    // hidden fields, without following redirects.
    public class Browser
    {
        private readonly HttpClient _client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });

        public string Url { get; private set; }
        public HttpResponseMessage Response { get; private set; }

        public Task<string> Get(string url) => Send(HttpMethod.Get, url, null);

        public Task<string> Post(string url, params (string Name, string Value)[] fields) =>
            Send(HttpMethod.Post, url, new FormUrlEncodedContent(fields.Select(f => KeyValuePair.Create(f.Name, f.Value))));

        // Loads the frame of the page, as a browser does when it shows the page.
        public Task<string> Frame(string html) =>
            Get(new Uri(new Uri(Url), Match(html, "<iframe[^>]*src='([^']*)'")).ToString());

        // Submits the page's form with its hidden fields and the given ones.
        public Task<string> Submit(string html, params (string Name, string Value)[] fields)
        {
            string form = Match(html, "(<form.*?</form>)");
            string action = Regex.Match(form, "<form[^>]*action=['\"]([^'\"]*)['\"]").Groups[1].Value;
            var hidden = Regex.Matches(form, "<input type=['\"]hidden['\"] name=['\"]([^'\"]*)['\"] value=['\"]([^'\"]*)['\"]")
                .Select(m => (m.Groups[1].Value, WebUtility.HtmlDecode(m.Groups[2].Value)));
            return Post(new Uri(new Uri(Url), action).ToString(), hidden.Concat(fields).ToArray());
        }

        // The 3-D Secure steps of a page that shows the BankiFrame: the frame's form to the ACS
        // page, the secure code, and the answer page's form back to the application's TermURL.
        public async Task<string> SecureCode(string html, string code) => await Authenticate(await Frame(html), code);

        // The same steps from the frame's page on, for a frame that was loaded before.
        public async Task<string> Authenticate(string frame, string code)
        {
            string acs = await Submit(frame);
            Assert.Contains("Secure code", acs);
            return await Submit(await Submit(acs, ("code", code)));
        }

        // Sells 1000 through the amount form of the application at url (010) with the test card and
        // its secure code; returns the sale's TxCode.
        public async Task<string> Sale(string url)
        {
            string page = await Post(url, ("TotalAmount", "1000"));
            string txCode = Match(page, "Transaction Code</b>: <u>([^<]*)</u>");
            Assert.Contains("0044 - Successful Transaction", await SecureCode(page, "1234"));
            return txCode;
        }

        public static string Match(string html, string pattern)
        {
            var match = Regex.Match(html, pattern, RegexOptions.Singleline);
            Assert.True(match.Success, "No " + pattern + " in:\n" + html);
            return match.Groups[1].Value;
        }

        private async Task<string> Send(HttpMethod method, string url, HttpContent content)
        {
            Url = url;
            Response = await _client.SendAsync(new HttpRequestMessage(method, url) { Content = content });
            string body = await Response.Content.ReadAsStringAsync();
            Assert.True(Response.IsSuccessStatusCode || Response.StatusCode == HttpStatusCode.Redirect, method + " " + url + ": " + Response.StatusCode + "\n" + body);
            return body;
        }
    }
}
