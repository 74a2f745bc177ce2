// Confirmation download: on the timer in asynchronous mode, and the synchronous reply.
using System;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using SHL7MessageConfirmationMessageManagement;
using Xunit;
using ZALNEZA.TELNORIA.Server;
using ZALNEZA.TELNORIA.Setting;

namespace TelnoriaTests
{
    /// <summary>
    /// The [Fact] methods run in the test domain, while the public static helpers run through
    /// Installation.Current.Call, inside the AppDomain configured as SHServiceManager, so the
    /// listener and the confirmation manager read the installed configuration.
    /// </summary>
    public class ConfirmationTests
    {
        /// <summary>
        /// Loads a file from the config folder, sets the given keys of one table and saves the
        /// result to a new temp file, leaving the original alone. keysAndValues is read as key,
        /// value, key, value, so an odd count throws IndexOutOfRangeException on the last key.
        /// </summary>
        private static string Configured(string file, string table, params string[] keysAndValues)
        {
            PipeSettings settings = new PipeSettings();
            settings.Depersist(Installation.Config(file));
            for (int i = 0; i < keysAndValues.Length; i += 2)
                settings.SetConfigKey(table, keysAndValues[i], keysAndValues[i + 1]);
            // Unique keeps copies made in one run apart, and the original file name is kept at the
            // end of the path.
            string copy = Path.Combine(Path.GetTempPath(), Harness.Unique("telnoria-") + "-" + file);
            settings.Persist(copy);
            return copy;
        }

        /// <summary>
        /// Puts a short-interval copy over PipeWebService.cfg so the manager's timer downloads
        /// soon. It then waits for the confirmation of controlId and checks the files it leaves.
        /// </summary>
        public static object TimerDownload(string controlId)
        {
            string webservice = Installation.Config("PipeWebService.cfg");
            // The text is kept before the overwrite so the finally block can put it back, even
            // when an assertion fails.
            string saved = File.ReadAllText(webservice);
            File.Copy(Configured("PipeWebService.cfg", "Configuration_MessageConfirmation", "Download_Interval", "0.05"), webservice, true);
            Listener listener = new Listener(Installation.Config("listener.cfg"), Installation.Config("dictionary.cfg"));
            listener.Start();
            try
            {
                string root = Harness.Bin + "ConfirmationViewer/";
                // WaitFor fails the test after 30 seconds if index.xml never names this control
                // id.
                Harness.WaitFor(() => File.Exists(root + "index.xml") && File.ReadAllText(root + "index.xml").Contains("<MCID>" + controlId + "</MCID>"));
                // Single throws when no file or more than one file carries the control id, so
                // exactly one confirmation file must have been written.
                string file = Directory.GetFiles(root + "Messages").Single(f => f.Contains("_" + controlId + "_Confirmation_"));
                Assert.Contains("<MessageRelais><StatutId>1</StatutId>", File.ReadAllText(file));
                // A copy is also expected under ADTA05 and today's date in yyyy-MM-dd form.
                Assert.True(File.Exists(root + "ADTA05/" + DateTime.Now.ToString("yyyy-MM-dd") + "/" + Path.GetFileName(file)));
            }
            finally
            {
                listener.Stop();
                File.WriteAllText(webservice, saved);
            }
            return null;
        }

        /// <summary>A download into a folder where the index can't be written.</summary>
        public static bool UnwritableIndex(string controlId)
        {
            string root = Path.Combine(Path.GetTempPath(), Harness.Unique("telnoria-root-")) + "/";
            Directory.CreateDirectory(root + "index.xml");
            SHL7MessageConfirmationMessageManager manager = SHL7MessageConfirmationMessageManager.Instance;
            // The second entry of Installation.Answers is the confirmation service URL, on the
            // port WebHost listens on by default.
            manager.WebServiceUrl = Installation.Answers[1];
            manager.Username = Harness.User;
            manager.MessageRoot = root;
            manager.CertificateEnabled = false;
            MCRootNode downloaded = null;
            return manager.downloadSHL7MessageConfirmation(controlId, ref downloaded);
        }

        [Fact]
        public void TheTimerDownloadsTheConfirmationsUnderMessageRootAndSendsTheTicket()
        {
            string id = Harness.Unique("DL");
            // The orchestration host sends the message, so that its confirmation is archived
            // before any download.
            Harness.Example(Harness.Adt("A05", id, Harness.Unique("R")), "CreationDemandeService");

            // A download that can't write the index fails and sends no ticket, so the next one
            // gets the confirmation again.
            Assert.False(Installation.Current.Call<bool>(typeof(ConfirmationTests), "UnwritableIndex", id));
            Assert.Equal("false", Harness.Archived(id)["Exported"]);
            Installation.Current.Call<object>(typeof(ConfirmationTests), "TimerDownload", id);

            // Exported becomes "true" only when the ticket goes back to the service, and WaitFor
            // polls the store file until then.
            Harness.WaitFor(() => (string)Harness.Archived(id)["Exported"] == "true");
        }

        public static string[] Synchronous(string accepted, string refused)
        {
            // The three delays and the timeout are set so that the replies wait on the example
            // runs below.
            string config = Configured("listener.cfg", "Configuration_Principale", "Mode_Synchronous", "true",
                                       "Synchronous_Premier_Delai", "200", "Synchronous_Delai_Suivant", "500", "Synchronous_Message_Timeout", "1");
            Listener listener = new Listener(config, Installation.Config("dictionary.cfg"));
            listener.Start();
            try
            {
                string[] replies = new string[2];
                using (TcpClient resend = Harness.Connect())
                using (TcpClient last = Harness.Connect())
                {
                    // The same text sent again waits on the reply of the first; the reply goes to
                    // the connection that sent last, whether the one before was closed or not.
                    using (TcpClient first = Harness.Connect())
                    {
                        Harness.Write(first, accepted);
                        // The pauses let the listener take in each message before the next
                        // connection sends.
                        Thread.Sleep(500);
                    }
                    Thread.Sleep(500);
                    Harness.Write(resend, accepted);
                    Thread.Sleep(500);
                    Harness.Write(last, accepted);
                    // The example runs only after the three sends, so the message waits in the
                    // listener until its confirmation exists.
                    Harness.Example(accepted, "CreationDemandeService");
                    replies[0] = Harness.Read(last);
                }
                Thread.Sleep(1000);
                using (TcpClient client = Harness.Connect())
                {
                    // Another connection closing while the message waits leaves its reply alone.
                    Harness.Write(client, refused);
                    Thread.Sleep(500);
                    Harness.Connect().Close();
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

            // Split on '\r', the second segment of the reply is the MSA. AA carries the control id
            // of the accepted message.
            Assert.Equal("MSA|AA|" + accepted + "|12345,", replies[0].Split('\r')[1]);
            string error = "<Errors><Error><ErrorCode>1003</ErrorCode><ErrorDescription>Demande inexistante</ErrorDescription></Error></Errors>";
            Assert.Equal("MSA|AE|" + refused + "|" + error.Substring(0, 80), replies[1].Split('\r')[1]);
        }
    }
}
