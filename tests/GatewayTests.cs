/*
 * Runs the built SecurePayment program as a separate process, either against the Gateway program
 * started on a free local port or against an in-test HttpListener whose replies the program cannot
 * read, and checks the output file and log it writes. Each test gets a fresh working folder, and
 * Pay supplies a full set of payment arguments that a test can override. A started gateway process
 * is killed when the test class is disposed.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace SecurePayment.Tests
{
    /// <summary>
    /// Payments run end to end: the built program against the gateway stand-in in stubs/Gateway,
    /// or against a listener that gives a reply the program cannot read.
    /// </summary>
    public class GatewayTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own empty folder to
        /// hold sp-response.txt and securepay.txt.
        /// </summary>
        String dir = Directory.CreateTempSubdirectory().FullName;
        Process gateway;

        /// <summary>
        /// Binding to port 0 lets the system choose an unused port; the port is read and released
        /// so that a gateway or listener can take it next.
        /// </summary>
        static int FreePort()
        {
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            return port;
        }

        /// <summary>
        /// Starts Gateway.dll with merchant ABC0001 and password abc1234!!, the same values Pay
        /// sends.
        /// </summary>
        String StartGateway()
        {
            int port = FreePort();
            ProcessStartInfo start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
            foreach (String arg in new[] { Path.Combine(AppContext.BaseDirectory, "Gateway.dll"), port.ToString(), "ABC0001", "abc1234!!" }) start.ArgumentList.Add(arg);
            gateway = Process.Start(start);
            // The gateway prints its first line only after its listener has started, so waiting
            // for that line keeps the program from calling before requests are accepted.
            gateway.StandardOutput.ReadLine();
            return "url=http://127.0.0.1:" + port + "/xmlapi/payment";
        }

        public void Dispose()
        {
            // Tests that never call StartGateway leave gateway null.
            if (gateway != null) gateway.Kill();
        }

        String Pay(String url, params String[] args)
        {
            // Args are appended after these defaults and getParameters keeps the last value for a
            // name, so "amount=1051" replaces amount=1000. The card passes the gateway's Luhn
            // check (digit sum 60) and 1000 % 100 is 0, so the defaults are approved.
            String[] payment = { "ref=R1", "merchant=ABC0001", "card=4444333322221111", "expiry=09/30", "cvv=123", "amount=1000", "password=abc1234!!", url };
            return ProgramTests.Run(dir, "sp-response.txt", [.. payment, .. args]);
        }

        [Fact]
        public void ApprovedPaymentsGetTheirOwnTxnID()
        {
            String url = StartGateway();
            String first = Pay(url);
            Assert.StartsWith("ErrorID=0\nMessage=Normal\napproved=Yes\nresponseText=Approved\ntxnID=", first);
            // The gateway numbers each approval from its own counter, so a second approval carries
            // a different txnID.
            Assert.NotEqual(first, Pay(url));
        }

        [Fact]
        public void DeclinedPaymentIsNotApproved()
        {
            // 1051 % 100 is 51, so the gateway declines with response code 51.
            Assert.Contains("approved=No\nresponseText=Declined\n", Pay(StartGateway(), "amount=1051"));
        }

        [Fact]
        public void RefusedRequestReportsTheGatewayStatus()
        {
            // The gateway answers status 550 without a Txn, and the output holds only the status
            // code and description.
            Assert.Equal("ErrorID=550\nMessage=Invalid password\n", Pay(StartGateway(), "password=wrong"));
        }

        [Fact]
        public void TestModeLogsTheParametersWithThePasswordHidden()
        {
            Assert.StartsWith("ErrorID=0", Pay(StartGateway(), "mode=test"));
            // In test mode the log records every parameter; the card number appears in full while
            // the password's value is masked.
            String log = File.ReadAllText(Path.Combine(dir, "securepay.txt"));
            Assert.Contains("card=4444333322221111", log);
            Assert.Contains("password=*", log);
            Assert.DoesNotContain("abc1234!!", log);
        }

        [Fact]
        public void GatewayNotReached()
        {
            // Nothing listens on a fresh port, so the request cannot connect.
            Assert.StartsWith("ErrorID=5\n", Pay("url=http://127.0.0.1:" + FreePort() + "/xmlapi/payment"));
        }

        [Fact]
        public void UnreadableReplyIsReported()
        {
            int port = FreePort();
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            // Served one per request in this order: text that is not XML, XML with no Status, and
            // a statusCode that is not a number.
            String[] replies = { "not xml", "<SecurePayMessage/>", "<SecurePayMessage><Status><statusCode>x</statusCode></Status></SecurePayMessage>" };
            Task.Run(() =>
            {
                foreach (String reply in replies)
                {
                    HttpListenerContext context = listener.GetContext();
                    context.Response.OutputStream.Write(Encoding.UTF8.GetBytes(reply));
                    context.Response.Close();
                }
            });
            String url = "url=http://127.0.0.1:" + port + "/";
            // Each Pay waits for the program to exit, so the three calls take the three replies in
            // turn.
            Assert.Equal("ErrorID=7\nMessage=not xml\n", Pay(url));
            Assert.StartsWith("ErrorID=8\n", Pay(url));
            Assert.Equal("ErrorID=9\nMessage=Could not decipher response check log\n", Pay(url));
            // The reply that could not be deciphered is written to the log in full.
            Assert.Contains(replies[2], File.ReadAllText(Path.Combine(dir, "securepay.txt")));
            listener.Stop();
        }
    }
}
