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

        static string ConfigWith(string address, string moved)
        {
            string config = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".config");
            File.WriteAllText(config, File.ReadAllText(AppDomain.CurrentDomain.SetupInformation.ConfigurationFile).Replace(address, moved));
            return config;
        }

        static AppDomain Domain(string config)
        {
            return AppDomain.CreateDomain(config, null, new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory, ConfigurationFile = config });
        }

        static Process StandIn(int port, string options)
        {
            Process standIn = Process.Start(new ProcessStartInfo("mono", "\"" + Environment.GetEnvironmentVariable("STANDIN") + "\" --port " + port + options) { UseShellExecute = false });
            for (int i = 0; i < 50 && !Listening(port); i++) System.Threading.Thread.Sleep(200);
            return standIn;
        }

        static void RefusedInstance(string config)
        {
            AppDomain domain = Domain(config);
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
            string drifted = ConfigWith("8642/actualtime.cgi", "8643/actualtime.cgi");
            Process nist = StandIn(8643, " --nist-offset-minutes 16");
            try
            {
                Exception refused = Assert.Throws<Exception>(() => RefusedInstance(drifted));
                Assert.Equal(Common.ExceptionMessageSystemClockDriftExceedsThreshold, refused.Message);
            }
            finally
            {
                nist.Kill();
                File.Delete(drifted);
            }
        }

        [Fact]
        public void AnInstanceCanBeCreatedOnceCyveTroAnswersAfterAFailedStart()
        {
            string config = ConfigWith("8642/CyveTro.asmx", "8644/CyveTro.asmx");
            AppDomain domain = Domain(config);
            Process cyveTro = null;
            try
            {
                Exception refused = Assert.Throws<Exception>(() => domain.DoCallBack(() => new ATMS("cyvetro-agency", null)));
                Assert.Equal(Common.ExceptionMessageCannotConnet, refused.Message);
                cyveTro = StandIn(8644, "");
                domain.DoCallBack(() => new ATMS("cyvetro-agency", null));
            }
            finally
            {
                if (cyveTro != null) cyveTro.Kill();
                AppDomain.Unload(domain);
                File.Delete(config);
            }
        }
    }
}
