// SHL7Message's jobs, through the example that plays the orchestration host.
using System;
using System.Data;
using System.IO;
using System.Linq;
using SHL7Library;
using Xunit;

namespace TelnoriaTests
{
    /// <summary>
    /// Checks the message library's jobs by running an example program through Harness.Example,
    /// which prints one "Call: result" line for each library call it makes. Each fact builds an ADT
    /// message with Harness.Adt and unique ids, so runs don't meet earlier records. It then reads
    /// results with Line and the saved Message and Archive rows with Row or Harness.Archived. The
    /// message id printed by SaveInMSMQ keys both stored rows. One scenario runs inside the
    /// installation and moves the library's files aside to see a failed load retried.
    /// </summary>
    public class LibraryTests
    {
        /// <summary>
        /// Single requires the call to have printed exactly one line; the two extra characters skip
        /// the colon and space, so SaveInMSMQ: 42 yields 42.
        /// </summary>
        private static string Line(string[] output, string call)
        {
            return output.Single(line => line.StartsWith(call + ": ")).Substring(call.Length + 2);
        }

        private static DataRow Row(string table, string id)
        {
            // The id is quoted into a DataTable filter expression, and Single fails unless exactly
            // one row matches.
            return Harness.Store(table).Select("ID = '" + id + "'").Single();
        }

        [Fact]
        public void TheMessageIsSavedItsOutDateRecordedAndItIsArchived()
        {
            string id = Harness.Unique("IN");
            string[] output = Harness.Example(Harness.Adt("A05", id, Harness.Unique("R")), "CreationDemandeService");

            string messageId = Line(output, "SaveInMSMQ");
            Assert.True(int.Parse(messageId) > 0);
            DataRow message = Row("Message", messageId);
            Assert.Equal(Harness.User, message["UserName"]);
            // Both dates are stored as text; the out date may equal the in date but not precede
            // it.
            Assert.True(DateTime.Parse((string)message["MsmqOutDate"]) >= DateTime.Parse((string)message["MsmqInDate"]));
            DataRow archive = Row("Archive", messageId);
            // Status 1 is what a message that went through is archived with; the empty
            // ErrorDescription is a database null, not an empty string.
            Assert.Equal(new object[] { "ADTA05", "1", id }, new[] { archive["MessageType"], archive["MessageStatutID"], archive["MessageControlID"] });
            Assert.StartsWith("<DemandeService", (string)archive["DemandeServiceAsXml"]);
            Assert.Contains("<cCode_erreur>0</cCode_erreur>", (string)archive["ConfirmationAsXml"]);
            Assert.Equal(DBNull.Value, archive["ErrorDescription"]);
        }

        [Fact]
        public void AClientWithAWrongAccountIsRecordedAndThenRefused()
        {
            // A random 10.9.x.y address keeps bans from earlier runs from affecting this one. The
            // first call passes a wrong account as its fourth argument; the second comes from the
            // same address without it.
            string ip = "10.9." + new Random().Next(255) + "." + new Random().Next(255);
            string message = Harness.Adt("A05", Harness.Unique("BAN"), Harness.Unique("R"));

            string[] refused = Harness.Example(message, "CreationDemandeService", ip, "wrong");
            string[] banned = Harness.Example(message, "CreationDemandeService", ip);

            // The refused call was not yet banned and failed account validation. The next call is
            // reported banned and never reaches ValideCompte, so the ban is checked first.
            Assert.Equal(new[] { "False", "False", ip }, new[] { Line(refused, "IsBanned"), Line(refused, "ValideCompte"), Line(refused, "CheckBanie") });
            Assert.Equal("True", Line(banned, "IsBanned"));
            Assert.DoesNotContain(banned, line => line.StartsWith("ValideCompte"));
        }

        [Fact]
        public void UnparsableAndInvalidMessagesAreArchivedWithTheirStatus()
        {
            // Plain text fails parsing and is still saved, archived with type Unkown and status 4.
            // An empty patient parses but fails validation and is archived with status 2.
            string[] unparsable = Harness.Example("ceci n'est pas un message HL7", "CreationDemandeService");
            string[] invalid = Harness.Example(Harness.Adt("A05", Harness.Unique("INV"), Harness.Unique("R"), patient: ""), "CreationDemandeService");

            Assert.Equal("False", Line(unparsable, "IsParsedMessage"));
            Assert.Equal(new object[] { "Unkown", "4" }, new[] { Row("Archive", Line(unparsable, "SaveInMSMQ"))["MessageType"], Row("Archive", Line(unparsable, "SaveInMSMQ"))["MessageStatutID"] });
            Assert.Equal(new[] { "True", "False", "ADTA05" }, new[] { Line(invalid, "IsParsedMessage"), Line(invalid, "IsValidMessage"), Line(invalid, "MessageType") });
            Assert.Equal("2", Row("Archive", Line(invalid, "SaveInMSMQ"))["MessageStatutID"]);
        }

        [Fact]
        public void ThePluginsRunOnTheMessageAndTheirErrorsMakeItInvalid()
        {
            // The nam argument gives a patient number the validation plugin rejects. Its critical
            // error heads both the result XML and the archived ErrorDescription, and it marks the
            // message invalid.
            string[] output = Harness.Example(Harness.Adt("A05", Harness.Unique("NAM"), Harness.Unique("R"), nam: "TREM65531219"), "CreationDemandeService");

            string errors = "<Errors><Error><Code>-1</Code><Message>Erreur Validation RAMQ (validateur), Nam :TREM65531219</Message><MessageLevel>ERROR_LVL_CRITICAL</MessageLevel>";
            Assert.StartsWith(errors, Line(output, "GetResultAsXml"));
            Assert.Equal("False", Line(output, "IsValidMessage"));
            Assert.StartsWith(errors, (string)Row("Archive", Line(output, "SaveInMSMQ"))["ErrorDescription"]);
        }

        [Fact]
        public void EachDemandeOperationSendsTheXmlBuiltFromTheMessageAndArchivesTheReplyStatus()
        {
            // All ten messages share one value, which appears as cReq_interne in the built XML.
            string preadmit = Harness.Unique("R");
            string[][] operations =
            {
                new[] { "A05", "CreationDemandeService", "1" }, new[] { "A08", "ModificationDemandeService", "1" },
                new[] { "A40", "FusionDossiers", "1" }, new[] { "A49", "RenumerotationDossier", "1" },
                new[] { "A21", "DebutNonDisponibilite", "1" }, new[] { "A22", "FinNonDisponibilite", "1" },
                new[] { "A31", "ModificationPatient", "1" }, new[] { "A03", "FermetureDemandeService", "1" },
                new[] { "A38", "AnnulationDemandeService", "1" }, new[] { "A08", "ModificationDemandeService", "5" },
            };
            // ToArray forces the lazy Select, sending the messages one by one in table order.
            string[] ids = operations.Select(operation =>
            {
                string id = Harness.Unique("OP");
                Harness.Example(Harness.Adt(operation[0], id, preadmit), operation[1]);
                return id;
            }).ToArray();

            // Archived finds each row by control id; only the second A08 expects status 5, and its
            // confirmation carries error code 1003.
            Assert.Equal(operations.Select(operation => operation[2]), ids.Select(id => (string)Harness.Archived(id)["MessageStatutID"]));
            Assert.Equal("<DemandeService xmlns=\"http://telnoria/DemandeService.xsd\"><cCode_etablissement>HOPITAL</cCode_etablissement>"
                + "<cCode_installation>HOPITAL</cCode_installation><cReq_interne>" + preadmit + "</cReq_interne><cEvenement>A05</cEvenement>"
                + "<dEvenement>2026-12-14T10:15:00.000-05:00</dEvenement><bUrgent>false</bUrgent><Patient><cNom>Tremblay Marie</cNom>"
                + "<dNaissance>1965-03-12T00:00:00.000-05:00</dNaissance><cSexe>F</cSexe><cNAM>TREM65531218</cNAM><dExpiration_NAM>2030-12-31</dExpiration_NAM>"
                + "<Telephones><cDomicile>(514)555-1234</cDomicile></Telephones></Patient><Identifiants><Identifiant><cNumero>12345</cNumero>"
                + "<cType>MR</cType><cCategorie>Dossier</cCategorie></Identifiant><Identifiant><cNumero>TREM65531218</cNumero><cType>JHN</cType>"
                + "<cCategorie>Assurance maladie</cCategorie></Identifiant></Identifiants><Assurances><Assurance><cAssureur>RAMQ</cAssureur>"
                + "</Assurance></Assurances></DemandeService>", Harness.Archived(ids[0])["DemandeServiceAsXml"]);
            // ADTA31 keeps its empty elements, has no namespace, and reports the HL7 elements it lacks.
            DataRow patient = Harness.Archived(ids[6]);
            Assert.Contains("<cTravail></cTravail>", (string)patient["DemandeServiceAsXml"]);
            Assert.DoesNotContain("xmlns", (string)patient["DemandeServiceAsXml"]);
            Assert.Contains("Element :PID/PhoneNumberBusiness[0]/PhoneNumber", (string)patient["ErrorDescription"]);
            Assert.Contains("<cCode_erreur>1003</cCode_erreur>", (string)Harness.Archived(ids[9])["ConfirmationAsXml"]);
        }

        /// <summary>
        /// The four files are moved aside by relative path, so the working directory must be the
        /// installation folder; each singleton's Factory then throws. The finally restores them
        /// even when an assertion fails. The same singletons then load, so a failed load is not
        /// kept for later calls.
        /// </summary>
        public static object FailedLoads()
        {
            string[] files = { "config/SHL7/Plugins.cfg", "config/SHL7/SchemaMapping.xml", "config/SHL7/FunctoidWorkingData.xml", "pcf/HL7v231.pcf" };
            foreach (string file in files)
                File.Move(file, file + ".absent");
            try
            {
                Assert.ThrowsAny<Exception>(() => DictionnaryConfig.Current.Factory);
                Assert.ThrowsAny<Exception>(() => SchemaMapping.Current.Factory);
                Assert.ThrowsAny<Exception>(() => FunctoidWorkingData.Current.Factory);
                Assert.ThrowsAny<Exception>(() => SHL7Factory.Current.Factory);
            }
            finally
            {
                foreach (string file in files)
                    File.Move(file + ".absent", file);
            }
            Assert.NotNull(DictionnaryConfig.Current.Factory.DocumentElement);
            Assert.NotNull(SchemaMapping.Current.Factory.DocumentElement);
            Assert.NotNull(FunctoidWorkingData.Current.Factory.DocumentElement);
            Assert.Equal(1, SHL7Factory.Current.Factory.IsDefinitionLoaded());
            return null;
        }

        [Fact]
        public void AFileThatFailedToLoadIsLoadedOnTheNextCall()
        {
            // Runs FailedLoads as the example program under the orchestration event log, so the
            // relative paths and the library's static instances are the installation's.
            Installation.RunAs("SHL7Example", Harness.OrchestrationEventLog, typeof(LibraryTests), "FailedLoads");
        }

        [Fact]
        public void RequeteExistanteAnswersFromTheDemandesTheServiceHolds()
        {
            // The held message is created first; RequeteExistante answers True for it and False
            // for a fresh one.
            string held = Harness.Adt("A05", Harness.Unique("RQ"), Harness.Unique("R"));
            Harness.Example(held, "CreationDemandeService");

            Assert.Equal("True", Line(Harness.Example(held, "RequeteExistante"), "RequeteExistante"));
            Assert.Equal("False", Line(Harness.Example(Harness.Adt("A05", Harness.Unique("RQ"), Harness.Unique("R")), "RequeteExistante"), "RequeteExistante"));
        }
    }
}
