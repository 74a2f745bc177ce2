// The pipeline components on their own: validation, NAM, acknowledgement.
using System.Linq;
using SYMPHONIA3ENGINELib;
using Xunit;
using ZALNEZA.TELNORIA.Pipeline;
using ZALNEZA.TELNORIA.Setting;
using ZALNEZA.TELNORIA.Util;

namespace TelnoriaTests
{
    public class PipelineTests
    {
        /// <summary>
        /// Loads the named configuration file from the build's config folder into the component's
        /// settings and hands it a message factory built from the HL7 2.3.1 definition, then
        /// returns the same instance so tests can write it inline. The generic constraint only asks
        /// for ISetting, so a component that does not also implement ISymphoniaFactory fails at the
        /// cast with an InvalidCastException.
        /// </summary>
        private static T Component<T>(T component, string settings) where T : ISetting
        {
            component.Setting.Depersist(Harness.Bin + "config/" + settings);
            MessageFactoryClass factory = new MessageFactoryClass();
            factory.LoadDefinition(Harness.Bin + "pcf/HL7v231.pcf");
            ((ZALNEZA.TELNORIA.Symphonia.ISymphoniaFactory)component).FactoryObject = factory;
            return component;
        }

        /// <summary>
        /// Returns null when ExecPipeline completes, or the Errors collection it throws. The reply
        /// is thrown away, but the message is passed by reference, so callers see any rewriting the
        /// component did.
        /// </summary>
        private static Errors Run(IPipelineElement element, ref string message)
        {
            string reply = "";
            try
            {
                element.ExecPipeline(ref message, ref reply);
                return null;
            }
            catch (Errors errors)
            {
                return errors;
            }
        }

        [Fact]
        public void AKeyedSettingSetWhereNoRowMatchesIsFoundAgainByItsKey()
        {
            PipeSettings settings = new PipeSettings();
            // Both calls use the same key path and differ only in the value, so the second call
            // must overwrite the first row instead of adding another one; the row count check
            // below proves this.
            settings.SetConfigKey("Attachement", "Destination", "Source", "MSH/SendingApplication", "MSH/ReceivingApplication");
            settings.SetConfigKey("Attachement", "Destination", "Source", "MSH/SendingApplication", "MSH/ReceivingFacility");

            Assert.Equal("MSH/ReceivingFacility", settings.GetConfigKey("Attachement", "Destination", "Source", "MSH/SendingApplication"));
            Assert.Equal(1, settings.Tables["Attachement"].Rows.Count);
        }

        [Fact]
        public void ValidationReportsEveryMissingOrTooLongElementAtOnce()
        {
            PipeValidation validation = Component(new PipeValidation(), "PipeValidation.cfg");
            // MSH-10, the control ID, is 21 nines, one more than the 20 allowed. The EVN, PID and
            // PV1 segments carry only their first field, so their required fields are missing.
            string message = "MSH|^~\\&|HIS|HOPITAL|||||ADT^A05|" + new string('9', 21) + "|P|2.3.1\rEVN|A05\rPID|1\rPV1|1\r";

            Errors errors = Run(validation, ref message);

            // Each error is flattened to Code plus Message, so one assertion checks both content
            // and order. Getting all five entries shows validation keeps collecting errors rather
            // than stopping at the first one.
            string[] found = Enumerable.Range(0, errors.Count()).Select(i => errors.Item(i).Code + errors.Item(i).Message).ToArray();
            Assert.Equal(new[]
            {
                "102, Path=MSH/MessageControlID,Longueur maximale de 20 depassee",
                "101, Path=EVN/RecordedDateTime,Champ obligatoire manquant",
                "101, Path=PID/PatientIdentifierList,Champ obligatoire manquant",
                "101, Path=PID/PatientName,Champ obligatoire manquant",
                "101, Path=PV1/PatientClass,Champ obligatoire manquant",
            }, found);
        }

        [Fact]
        public void NamIsKeptFixedRefusedOrLeftAsItsCodeSays()
        {
            PipeNam nam = Component(new PipeNam(), "PipeNam.cfg");

            string valid = Harness.Adt("A05", "1", "R1");
            Assert.Null(Run(nam, ref valid));
            Assert.Contains("\rIN1|1|TREM65531218|1|", valid);

            // Differs from the valid NAM only in its last digit, so it passes the base format
            // check and is rejected by the RAMQ validator.
            string wrongDigit = Harness.Adt("A05", "2", "R1", nam: "TREM65531219");
            Assert.Equal("Erreur Validation RAMQ (validateur), Nam :TREM65531219", Run(nam, ref wrongDigit).Item(0).Message);

            string wrongFormat = Harness.Adt("A05", "3", "R1", nam: "GAGJ80011511");
            Assert.Equal("Erreur Validation de base du Nam, Nam :GAGJ80011511", Run(nam, ref wrongFormat).Item(0).Message);

            // Swapping the insurer from RAMQ to SSQ makes the component leave the message alone.
            // Strings are immutable, so untouched keeps the original text while Run may reassign
            // otherInsurer through ref.
            string otherInsurer = Harness.Adt("A05", "4", "R1", nam: "POLICE1").Replace("|RAMQ||", "|SSQ||");
            string untouched = otherInsurer;
            Assert.Null(Run(nam, ref otherInsurer));
            Assert.Equal(untouched, otherInsurer);

            string noBirthDate = Harness.Adt("A05", "5", "R1").Replace("|19650312|", "||");
            Assert.Null(Run(nam, ref noBirthDate));
            // Without a birth date the NAM stays in its component form with the RAMQ insurer after
            // it. This differs from the IN1 layout produced in the valid case above.
            Assert.Contains("\rIN1|1|^TREM65531218|RAMQ|", noBirthDate);
        }

        [Fact]
        public void AckFallsBackToTheDefaultValueAndCutsItsTextAt80()
        {
            PipeAck ack = Component(new PipeAck(), "PipeAck.cfg");
            Errors errors = new Errors();
            // The component reads errors raised by earlier steps from ErrorsObject, so one is
            // placed there before the run.
            errors.AddError(7, new string('x', 100), Error.ErrorLevel.Medium, "test");
            ack.ErrorsObject = errors;
            // Blanking these two fields leaves the ack no sender to copy, so it must fall back to
            // the configured default.
            string message = Harness.Adt("A05", "M1", "R1").Replace("|TELNORIA|RELAIS|", "|||");
            string reply = "";

            ack.ExecPipeline(ref message, ref reply);

            string[] msa = reply.Split('\r')[1].Split('|');
            // Splitting the whole reply on '|' gives "MSH", the encoding characters, then the
            // sending application at index 2.
            Assert.Equal("TELNORIA", reply.Split('|')[2]);
            Assert.Equal("AE", msa[1]);
            // "12345,7, " is 9 characters, so the 80-character text keeps only 71 of the 100 x's.
            Assert.Equal(("12345,7, " + new string('x', 100)).Substring(0, 80), msa[3]);
        }
    }
}
