using System;
using System.Diagnostics;
using System.IO;
using IntegrationAPI.API;
using Xunit;

namespace IntegrationAPI.Tests
{
    public class ClockTests
    {
        static bool Listening(int port)
        {
            try
            {
                new System.Net.Sockets.TcpClient("127.0.0.1", port).Close();
                return true;
            }
            catch (System.Net.Sockets.SocketException)
            {
                return false;
            }
        }

        static void RefusedInstance(string config)
        {
            AppDomain domain = AppDomain.CreateDomain("drifted", null, new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory, ConfigurationFile = config });
            try
            {
                domain.DoCallBack(() => new ATMS("clock-agency", null));
            }
            finally
            {
                AppDomain.Unload(domain);
            }
        }

        [Fact]
        public void AnInstanceIsRefusedWhenTheClockDriftsMoreThan15Minutes()
        {
            string config = AppDomain.CurrentDomain.SetupInformation.ConfigurationFile;
            string drifted = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".config");
            File.WriteAllText(drifted, File.ReadAllText(config).Replace("8642/actualtime.cgi", "8643/actualtime.cgi"));
            Process nist = Process.Start(new ProcessStartInfo("mono", "\"" + Environment.GetEnvironmentVariable("STANDIN") + "\" --port 8643 --nist-offset-minutes 16") { UseShellExecute = false });
            try
            {
                for (int i = 0; i < 50 && !Listening(8643); i++) System.Threading.Thread.Sleep(200);
                Exception refused = Assert.Throws<Exception>(() => RefusedInstance(drifted));
                Assert.Equal(Common.ExceptionMessageSystemClockDriftExceedsThreshold, refused.Message);
            }
            finally
            {
                nist.Kill();
                File.Delete(drifted);
            }
        }
    }
}
