// The relay service's jobs: ACK over TCP, error ACKs, start and stop; the pipeline processor.
using System;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using SYMPHONIA3ENGINELib;
using Xunit;
using ZALNEZA.TELNORIA.Pipeline;
using ZALNEZA.TELNORIA.Server;
using ZALNEZA.TELNORIA.Setting;

namespace TelnoriaTests
{
    public class RelayTests
    {
        /// <summary>
        /// In the installation: a Listener on the installed configuration, started, each message
        /// sent on its own connection, stopped.
        /// </summary>
        public static string[] Exchange(string[] messages)
        {
            Listener listener = new Listener(Installation.Config("listener.cfg"), Installation.Config("dictionary.cfg"));
            listener.Start();
            try
            {
                // ToArray forces every send inside the try. A lazy Select would only run after the
                // finally had already stopped the listener.
                return messages.Select(Harness.Send).ToArray();
            }
            finally
            {
                // Stop sits in finally so the port is released even when a send throws.
                listener.Stop();
            }
        }

        private static string[] Segment(string message, int index)
        {
            // Splits the message into segments on '\r', then the chosen segment into fields on
            // '|'. Index 0 is MSH.
            return message.Split('\r')[index].Split('|');
        }

        [Fact]
        public void AnAdtMessageIsAnsweredOnItsConnectionWithTheConfiguredAck()
        {
            string id = Harness.Unique("MSG");
            // Exchange is reached through Installation.Current.Call by type and method name, which
            // is why it is public and static. The cast to object keeps the string array from being
            // taken as the argument list itself.
            string ack = Installation.Current.Call<string[]>(typeof(RelayTests), "Exchange", (object)new[] { Harness.Adt("A05", id, "R1") })[0];

            string[] msh = Segment(ack, 0);
            // Fields 2 to 5 hold the ack's sending application and facility, then its receiving
            // application and facility.
            Assert.Equal(new[] { "TELNORIA", "RELAIS", "HIS", "HOPITAL" }, msh.Skip(2).Take(4));
            Assert.Matches(@"^\d{18}$", msh[6]);
            Assert.Equal("ACK^A05", msh[8]);
            Assert.Equal("P", msh[10]);
            // AA accepts the message, the control ID is echoed back, and the text is the "12345,"
            // prefix with nothing after it because there is no error.
            Assert.Equal(new[] { "MSA", "AA", id, "12345," }, Segment(ack, 1));
        }

        [Fact]
        public void UnknownVersionsUnparsableAndInvalidMessagesAreAnsweredWithTheErrorAck()
        {
            // Three separate faults: an unsupported version, an undefined trigger event, and an
            // empty patient name.
            string[] messages =
            {
                Harness.Adt("A05", "V1", "R1", version: "2.4"),
                Harness.Adt("A05", "T1", "R1").Replace("ADT^A05", "ADT^Z99"),
                Harness.Adt("A05", "P1", "R1", patient: ""),
            };
            string[] acks = Installation.Current.Call<string[]>(typeof(RelayTests), "Exchange", (object)messages);

            // Version and parse failures report code -1; the validation failure carries its own
            // code 101.
            Assert.Equal(new[] { "MSA", "AE", "V1", "12345,-1, Version de message non geree : 2.4" }, Segment(acks[0], 1));
            Assert.Equal(new[] { "MSA", "AE", "T1", "12345,-1, Erreur avec Symphonia Type de message non défini: ADTZ99" }, Segment(acks[1], 1));
            Assert.Equal(new[] { "MSA", "AE", "P1", "12345,101, , Path=PID/PatientName,Champ obligatoire manquant" }, Segment(acks[2], 1));
        }

        public static bool[] StartAndStop()
        {
            Listener listener = new Listener(Installation.Config("listener.cfg"), Installation.Config("dictionary.cfg"));
            // The port must be closed before the listener starts, or the later checks prove
            // nothing.
            bool before = Harness.PortOpen();
            // While another program holds the port, Start fails and a later Start still works.
            TcpListener other = new TcpListener(IPAddress.Any, Harness.Port);
            other.Start();
            // Start returns without throwing while the port is taken and leaves the state at stop;
            // the next steps depend on this.
            listener.Start();
            bool refused = listener.State == Listener.ServerMode.stop;
            other.Stop();
            // Once the other program frees the port, the same Listener instance can start.
            listener.Start();
            bool started = Harness.PortOpen() && listener.State == Listener.ServerMode.started;
            listener.Stop();
            bool stopped = !Harness.PortOpen();
            listener.Start();
            try
            {
                // After a Stop, a fresh Start still answers messages.
                bool restarted = Harness.Send(Harness.Adt("A05", "RS1", "R1")).Contains("\rMSA|AA|RS1|");
                return new[] { before, refused, started, stopped, restarted };
            }
            finally
            {
                listener.Stop();
            }
        }

        [Fact]
        public void StartOpensThePortAndStopClosesIt()
        {
            Assert.Equal(new[] { false, true, true, true, true }, Installation.Current.Call<bool[]>(typeof(RelayTests), "StartAndStop"));
        }

        public static string[] Process(string[] messages)
        {
            PipeProcessor processor = new PipeProcessor();
            processor.Setting.Depersist(Installation.Config("PipeProcessor.cfg"));
            processor.ComponentDictionnary = new ConfigDictionary(Installation.Config("dictionary.cfg"));
            processor.EventObject = new EventLog("TELNORIARelais", Dns.GetHostName(), "Listener-TELNORIARelais");
            MessageFactoryClass factory = new MessageFactoryClass();
            factory.LoadDefinition(Harness.Bin + "pcf/HL7v231.pcf");
            processor.FactoryObject = factory;
            // Initialize runs only after the settings, dictionary, event log and factory have all
            // been assigned.
            processor.Initialize();
            return messages.Select(message =>
            {
                string reply = "";
                // The result is not caught here, so any error has to arrive as an error ack in
                // reply rather than as an exception.
                processor.ExecPipeline(ref message, ref reply);
                return reply;
            }).ToArray();
        }

        [Fact]
        public void AfterAFailedStepOnlyTheStepsThatContinueOnErrorRun()
        {
            string[] acks = Installation.Current.Call<string[]>(typeof(RelayTests), "Process", (object)new[]
            {
                Harness.Adt("A05", "N1", "R1", nam: "TREM65531219"),
                Harness.Adt("A05", "N2", "R1", nam: "TREM65531219", patient: ""),
            });

            // PipeNam runs when validation passed, and is skipped after it failed; PipeAck always answers.
            Assert.Equal("12345,-1, Erreur Validation RAMQ (validateur), Nam :TREM65531219", Segment(acks[0], 1)[3]);
            // Only the validation error is reported, so the NAM step did not run for N2.
            Assert.Equal("12345,101, , Path=PID/PatientName,Champ obligatoire manquant", Segment(acks[1], 1)[3]);
        }
    }
}
