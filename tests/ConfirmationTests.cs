// Confirmation download: on the timer in asynchronous mode, and the synchronous reply.
using System;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using Xunit;
using ZALNEZA.TELNORIA.Server;
using ZALNEZA.TELNORIA.Setting;

namespace TelnoriaTests
{
    public class ConfirmationTests
    {
        private static string Configured(string file, string table, params string[] keysAndValues)
        {
            PipeSettings settings = new PipeSettings();
            settings.Depersist(Installation.Config(file));
            for (int i = 0; i < keysAndValues.Length; i += 2)
                settings.SetConfigKey(table, keysAndValues[i], keysAndValues[i + 1]);
            string copy = Path.Combine(Path.GetTempPath(), Harness.Unique("telnoria-") + "-" + file);
            settings.Persist(copy);
            return copy;
        }

        public static object TimerDownload(string controlId)
        {
            string webservice = Installation.Config("PipeWebService.cfg");
            string saved = File.ReadAllText(webservice);
            File.Copy(Configured("PipeWebService.cfg", "Configuration_MessageConfirmation", "Download_Interval", "0.05"), webservice, true);
            Listener listener = new Listener(Installation.Config("listener.cfg"), Installation.Config("dictionary.cfg"));
            listener.Start();
            try
            {
                string root = Harness.Bin + "ConfirmationViewer/";
                Harness.WaitFor(() => File.Exists(root + "index.xml") && File.ReadAllText(root + "index.xml").Contains("<MCID>" + controlId + "</MCID>"));
                string file = Directory.GetFiles(root + "Messages").Single(f => f.Contains("_" + controlId + "_Confirmation_"));
                Assert.Contains("<MessageRelais><StatutId>1</StatutId>", File.ReadAllText(file));
                Assert.True(File.Exists(root + "ADTA05/" + DateTime.Now.ToString("yyyy-MM-dd") + "/" + Path.GetFileName(file)));
            }
            finally
            {
                listener.Stop();
                File.WriteAllText(webservice, saved);
            }
            return null;
        }

        [Fact]
        public void TheTimerDownloadsTheConfirmationsUnderMessageRootAndSendsTheTicket()
        {
            string id = Harness.Unique("DL");
            Harness.Example(Harness.Adt("A05", id, Harness.Unique("R")), "CreationDemandeService");

            Installation.Current.Call<object>(typeof(ConfirmationTests), "TimerDownload", id);

            Harness.WaitFor(() => (string)Harness.Archived(id)["Exported"] == "true");
        }

        public static string[] Synchronous(string accepted, string refused)
        {
            string config = Configured("listener.cfg", "Configuration_Principale", "Mode_Synchronous", "true",
                                       "Synchronous_Premier_Delai", "200", "Synchronous_Delai_Suivant", "500", "Synchronous_Message_Timeout", "1");
            Listener listener = new Listener(config, Installation.Config("dictionary.cfg"));
            listener.Start();
            try
            {
                string[] replies = new string[2];
                using (TcpClient first = Harness.Connect())
                using (TcpClient resend = Harness.Connect())
                {
                    // The same text sent again waits on the reply of the first; the reply goes to
                    // the connection that sent last.
                    Harness.Write(first, accepted);
                    Thread.Sleep(500);
                    Harness.Write(resend, accepted);
                    Harness.Example(accepted, "CreationDemandeService");
                    replies[0] = Harness.Read(resend);
                }
                Thread.Sleep(1000);
                using (TcpClient client = Harness.Connect())
                {
                    Harness.Write(client, refused);
                    Harness.Example(refused, "ModificationDemandeService");
                    replies[1] = Harness.Read(client);
                }
                return replies;
            }
            finally
            {
                listener.Stop();
            }
        }

        [Fact]
        public void InSynchronousModeTheReplyWaitsForTheConfirmationOfItsMessage()
        {
            string accepted = Harness.Unique("SA"), refused = Harness.Unique("SR");

            string[] replies = Installation.Current.Call<string[]>(typeof(ConfirmationTests), "Synchronous",
                Harness.Adt("A05", accepted, Harness.Unique("R")), Harness.Adt("A08", refused, Harness.Unique("R")));

            Assert.Equal("MSA|AA|" + accepted + "|12345,", replies[0].Split('\r')[1]);
            string error = "<Errors><Error><ErrorCode>1003</ErrorCode><ErrorDescription>Demande inexistante</ErrorDescription></Error></Errors>";
            Assert.Equal("MSA|AE|" + refused + "|" + error.Substring(0, 80), replies[1].Split('\r')[1]);
        }
    }
}
